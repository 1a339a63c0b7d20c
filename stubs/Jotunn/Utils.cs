// Stand-in for Jotunn's Utils, GUI and Extensions namespaces (Jotunn can't be had here): only what the mod names.
using System;
using UnityEngine;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod = 2
    }

    public enum VersionStrictness
    {
        Patch = 3
    }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

// The mod imports these namespaces without calling anything from them.
namespace Jotunn.GUI
{
    public partial class DragWindowCntrl : MonoBehaviour
    {
    }
}

namespace Jotunn.Extensions
{
    public static partial class GameObjectExtensions
    {
    }
}
