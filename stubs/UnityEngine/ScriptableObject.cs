// Stand-in for UnityEngine.ScriptableObject (Unity can't be had here).
using System;

namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            // An abstract type throws here; Unity returns null.
            var o = (ScriptableObject)Activator.CreateInstance(type, true);
            StandIn.Invoke(o, "Awake");
            StandIn.Invoke(o, "OnEnable");
            return o;
        }
    }
}
