// Stand-in for UnityEngine.Object (Unity can't be had here): identity, destroyed-is-null, Destroy, Instantiate, Find*.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }

    public partial class Object
    {
        private static int nextInstanceId;
        internal readonly int instanceId;
        internal string objectName = "";
        internal bool destroyed;

        public Object()
        {
            instanceId = ++nextInstanceId;
            StandIn.Register(this);
        }

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value ?? ""; }
        }

        public int GetInstanceID() => instanceId;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);

        public override int GetHashCode() => instanceId;

        internal static bool IsNull(Object o) => (object)o == null || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            StandIn.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// allowDestroyingAssets is ignored, so every object is destroyed; Unity refuses to destroy
        /// an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            StandIn.DestroyNow(obj);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, true, position, rotation);

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (Object o in StandIn.Find(typeof(T), false)) return (T)o;
            return null;
        }

        public static Object FindObjectOfType(Type type)
        {
            foreach (Object o in StandIn.Find(type, false)) return o;
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => ToArray<T>(StandIn.Find(typeof(T), false));

        /// <summary>
        /// sortMode is ignored, so even InstanceID gives the plain find order, where Unity sorts by
        /// instance ID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => ToArray<T>(StandIn.Find(typeof(T), false));

        private static T[] ToArray<T>(IEnumerable<Object> found) where T : Object
        {
            var list = new List<T>();
            foreach (Object o in found) list.Add((T)o);
            return list.ToArray();
        }
    }
}
