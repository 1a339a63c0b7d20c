// Stand-in for UnityEngine.GameObject (Unity can't be had here): components, activity, layer, tag, Find.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool selfActive = true;
        internal bool isAsset;
        private Transform ownTransform;

        public GameObject(string name) : this(name, Array.Empty<Type>())
        {
        }

        public GameObject(string name, params Type[] components)
        {
            objectName = name ?? "";
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            ownTransform = rect ? new RectTransform() : new Transform();
            ownTransform.Attach(this);
            this.components.Add(ownTransform);
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        internal GameObject(string name, Transform transformToUse)
        {
            objectName = name ?? "";
            ownTransform = transformToUse;
            ownTransform.Attach(this);
            components.Add(ownTransform);
        }

        public Transform transform => ownTransform;

        /// <summary>
        /// Any value is kept here; Unity accepts only layers 0 to 31 and reports an error for
        /// others.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// Any string is accepted as a tag here; Unity throws when the tag is not defined in its
        /// tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        /// <summary>
        /// Every object outside an asset reports one scene named SampleScene here; in Unity it is
        /// the scene the object actually belongs to.
        /// </summary>
        public Scene scene => new Scene(IsAsset ? null : "SampleScene");

        public bool activeSelf => selfActive;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = ownTransform; t != null; t = t.parentTransform)
                    if (!t.gameObject.selfActive) return false;
                return true;
            }
        }

        internal bool IsAsset => ownTransform.root.gameObject.isAsset;

        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (selfActive == value || destroyed) return;
            bool before = StandIn.Live(this);
            selfActive = value;
            StandIn.ActivityChanged(this, before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(ownTransform is RectTransform)) ReplaceTransform(new RectTransform());
                return ownTransform;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.Attach(this);
            components.Add(c);
            StandIn.ComponentAdded(c);
            return c;
        }

        internal void AttachCopy(Component c) { c.Attach(this); components.Add(c); }

        private void ReplaceTransform(Transform replacement)
        {
            Transform old = ownTransform;
            replacement.Attach(this);
            replacement.CopyFrom(old);
            components[components.IndexOf(old)] = replacement;
            ownTransform = replacement;
            old.destroyed = true;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in components)
                if (c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectChildren(ownTransform, includeInactive, list, true);
            return list.Count > 0 ? list[0] : default;
        }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            Component[] found = Collect(type, includeInactive);
            return found.Length > 0 ? found[0] : null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectChildren(ownTransform, includeInactive, list, false);
            return list.ToArray();
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => Collect(type, includeInactive);

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = ownTransform; t != null; t = t.parentTransform)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var list = new List<T>();
            for (Transform t = ownTransform; t != null; t = t.parentTransform)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        // Children below an inactive object are skipped unless includeInactive; the searched object itself always counts.
        private static void CollectChildren<T>(Transform t, bool includeInactive, List<T> list, bool firstOnly)
        {
            foreach (Component c in t.gameObject.components)
            {
                if (c is T found)
                {
                    list.Add(found);
                    if (firstOnly) return;
                }
            }
            foreach (Transform child in t.children)
            {
                if (!includeInactive && !child.gameObject.selfActive) continue;
                CollectChildren(child, includeInactive, list, firstOnly);
                if (firstOnly && list.Count > 0) return;
            }
        }

        private Component[] Collect(Type type, bool includeInactive)
        {
            var all = new List<Component>();
            CollectChildren(ownTransform, includeInactive, all, false);
            return all.FindAll(type.IsInstanceOfType).ToArray();
        }

        public static GameObject Find(string name)
        {
            foreach (Object o in StandIn.Find(typeof(GameObject), false))
            {
                var go = (GameObject)o;
                if (name.Contains('/'))
                {
                    string trimmed = name.TrimStart('/');
                    int slash = trimmed.IndexOf('/');
                    if (go.transform.parent != null || go.name != (slash < 0 ? trimmed : trimmed.Substring(0, slash))) continue;
                    if (slash < 0) return go;
                    Transform t = go.transform.Find(trimmed.Substring(slash + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                else if (go.name == name) return go;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            PrimitiveFactory.Build(go, type);
            return go;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        private readonly string sceneName;

        internal Scene(string name) { sceneName = name; }

        public string name => sceneName;

        public bool IsValid() => sceneName != null;
    }
}
