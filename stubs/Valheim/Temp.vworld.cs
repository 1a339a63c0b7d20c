// Temporary stand-ins for types owned by other helpers (urender), only until main has them; deleted before the final commit.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Sprite : Object { }
    public partial class Renderer : Component { }
    public partial class MeshRenderer : Renderer { }
}
namespace UnityEngine.Audio { public partial class AudioMixerGroup : UnityEngine.Object { } }
namespace UnityEngine.UI { public partial class Slider : UnityEngine.MonoBehaviour { } public partial class Button : UnityEngine.MonoBehaviour { } }

