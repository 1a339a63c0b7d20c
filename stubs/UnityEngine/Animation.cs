// Stand-in for UnityEngine's legacy Animation, AnimationClip and the Animator (Unity can't be had here): plain holders; a clip may hold simple per-path curves that Sample applies.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    public sealed partial class AnimationClip : Object
    {
        private readonly List<(string path, string property, AnimationCurve curve)> curves = new List<(string, string, AnimationCurve)>();
        private float? fixedLength;

        public AnimationClip() { name = ""; }
        public float length
        {
            get
            {
                if (fixedLength.HasValue) return fixedLength.Value;
                float end = 0f;
                foreach (var c in curves) foreach (Keyframe k in c.curve.keys) end = Math.Max(end, k.time);
                return end;
            }
            internal set => fixedLength = value;
        }
        public bool legacy { get; set; }
        public WrapMode wrapMode { get; set; }
        public bool isLooping => wrapMode == WrapMode.Loop || wrapMode == WrapMode.PingPong;
        public bool empty => curves.Count == 0;

        // Curves drive "localPosition.x|y|z", "localEulerAngles.x|y|z" and "localScale.x|y|z" of the object at the relative path.
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            curves.RemoveAll(c => c.path == relativePath && c.property == propertyName);
            if (curve != null) curves.Add((relativePath, propertyName, curve));
        }

        /// <summary>
        /// Only the x, y or z of localPosition, localEulerAngles and localScale are written here.
        /// Unity's SampleAnimation applies every property the clip animates, so curves on other
        /// properties are skipped.
        /// </summary>
        public void SampleAnimation(GameObject go, float time)
        {
            foreach (var (path, property, curve) in curves)
            {
                Transform t = string.IsNullOrEmpty(path) ? go.transform : go.transform.Find(path);
                if (t == null) continue;
                float v = curve.Evaluate(time);
                string p = property.StartsWith("m_", StringComparison.Ordinal) ? char.ToLowerInvariant(property[2]) + property.Substring(3) : property;
                int dot = p.LastIndexOf('.');
                if (dot < 0) continue;
                int axis = "xyz".IndexOf(p[dot + 1]);
                if (axis < 0) continue;
                switch (p.Substring(0, dot))
                {
                    case "localPosition": t.localPosition = With(t.localPosition, axis, v); break;
                    case "localEulerAngles": case "localEulerAnglesRaw": case "localEulerAnglesBaked": t.localEulerAngles = With(t.localEulerAngles, axis, v); break;
                    case "localScale": t.localScale = With(t.localScale, axis, v); break;
                }
            }
        }

        private static Vector3 With(Vector3 v, int axis, float value)
        {
            if (axis == 0) v.x = value; else if (axis == 1) v.y = value; else v.z = value;
            return v;
        }
    }

    [Serializable]
    public partial class AnimationState
    {
        private float baseTime;
        private double baseAt;
        private float stateSpeed = 1f;
        private bool on;

        internal AnimationState(AnimationClip clip, string name) { this.clip = clip; this.name = name; }

        public AnimationClip clip { get; }
        public string name { get; set; }
        public float weight { get; set; } = 1f;
        public WrapMode wrapMode { get; set; }
        public int layer { get; set; }
        public float length => clip != null ? clip.length : 0f;

        // While enabled, time runs on with Time at the state's speed.
        public bool enabled { get => on; set { baseTime = time; baseAt = Time.timeAsDouble; on = value; } }
        public float speed { get => stateSpeed; set { baseTime = time; baseAt = Time.timeAsDouble; stateSpeed = value; } }
        public float time
        {
            get => on ? baseTime + (float)(Time.timeAsDouble - baseAt) * stateSpeed : baseTime;
            set { baseTime = value; baseAt = Time.timeAsDouble; }
        }
        public float normalizedTime { get => length > 0f ? time / length : 0f; set => time = value * length; }
    }

    public sealed partial class Animation : Behaviour, IEnumerable
    {
        private List<AnimationState> states = new List<AnimationState>();

        public AnimationClip clip { get; set; }
        public WrapMode wrapMode { get; set; }
        public AnimationState this[string name] => states.Find(s => s.name == name);
        public IEnumerator GetEnumerator() => states.ToArray().GetEnumerator();

        public bool isPlaying
        {
            get
            {
                foreach (AnimationState s in states)
                    if (s.enabled && (Loops(s) || s.time < s.length)) return true;
                return false;
            }
        }
        private bool Loops(AnimationState s)
        {
            WrapMode w = s.wrapMode != WrapMode.Default ? s.wrapMode : wrapMode != WrapMode.Default ? wrapMode : s.clip != null ? s.clip.wrapMode : WrapMode.Default;
            return w == WrapMode.Loop || w == WrapMode.PingPong || w == WrapMode.ClampForever;
        }

        public void AddClip(AnimationClip clip, string newName)
        {
            if (clip == null) return;
            states.RemoveAll(s => s.name == newName);
            states.Add(new AnimationState(clip, newName));
            if (this.clip == null) this.clip = clip;
        }

        public bool Play() => Play(clip != null ? (states.Find(s => s.clip == clip)?.name ?? clip.name) : states.Count > 0 ? states[0].name : null);
        public bool Play(string animation)
        {
            AnimationState target = animation == null ? null : this[animation];
            if (target == null) return false;
            foreach (AnimationState s in states) if (s != target) s.enabled = false;
            // The target always restarts at time 0 here. Unity keeps an animation that is already
            // playing at its current time and only stops the others.
            target.time = 0f;
            target.enabled = true;
            return true;
        }
        public void Stop() { foreach (AnimationState s in states) { s.enabled = false; s.time = 0f; } }
        public void Stop(string name) { AnimationState s = this[name]; if (s != null) { s.enabled = false; s.time = 0f; } }

        // Applies the enabled states' clips at their current times.
        public void Sample()
        {
            // Nothing moves the objects between calls here. Unity applies an enabled Animation's
            // states every frame on its own.
            foreach (AnimationState s in states)
                if (s.enabled && s.clip != null) s.clip.SampleAnimation(gameObject, s.time);
        }
    }

    public partial class Animator : Behaviour
    {
        private readonly Dictionary<int, object> parameters = new Dictionary<int, object>();
        private readonly Dictionary<HumanBodyBones, Transform> humanBones = new Dictionary<HumanBodyBones, Transform>();

        // Unity's parameter hash is a CRC32 of the name; the stand-in uses the same.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return (int)~crc;
        }

        /// <summary>
        /// True here once the host names any bone, not from an avatar as in Unity.
        /// </summary>
        public bool isHuman => humanBones.Count > 0;
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }

        // Stand-in API: the host names the transform that GetBoneTransform returns for a human bone.
        public void StandInSetBone(HumanBodyBones bone, Transform t) => humanBones[bone] = t;
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => humanBones.TryGetValue(humanBoneId, out Transform t) ? t : null;

        private T Get<T>(int id) => parameters.TryGetValue(id, out object v) && v is T t ? t : default;
        /// <summary>
        /// Any name or id is stored and read back here. Unity only keeps parameters its controller
        /// defines and warns on others.
        /// </summary>
        public void SetBool(string name, bool value) => parameters[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => parameters[id] = value;
        public bool GetBool(string name) => Get<bool>(StringToHash(name));
        public bool GetBool(int id) => Get<bool>(id);
        public void SetFloat(string name, float value) => parameters[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => parameters[id] = value;
        public float GetFloat(string name) => Get<float>(StringToHash(name));
        public float GetFloat(int id) => Get<float>(id);
        public void SetInteger(string name, int value) => parameters[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => parameters[id] = value;
        /// <summary>
        /// A trigger stays true here until it is set otherwise. Unity resets it when a transition
        /// uses it.
        /// </summary>
        public void SetTrigger(string name) => parameters[StringToHash(name)] = true;
        public void SetTrigger(int id) => parameters[id] = true;
        /// <summary>
        /// Does nothing here, unlike Unity, which switches the Animator to the named state.
        /// </summary>
        public void Play(string stateName) { }
    }
}
