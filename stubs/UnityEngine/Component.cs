// Stand-in for UnityEngine's Component, Behaviour and MonoBehaviour (Unity can't be had here).
using System;
using System.Collections;

namespace UnityEngine
{
    public partial class Component : Object
    {
        private GameObject owner;

        internal void Attach(GameObject go) { owner = go; }

        public GameObject gameObject => owner;

        public Transform transform => owner?.transform;

        public override string name
        {
            get { return owner != null ? owner.name : objectName; }
            set { if (owner != null) owner.name = value; else objectName = value ?? ""; }
        }

        public string tag
        {
            get { return owner.tag; }
            set { owner.tag = value; }
        }

        public bool CompareTag(string tag) => owner.CompareTag(tag);

        public T GetComponent<T>() => owner.GetComponent<T>();

        public Component GetComponent(Type type) => owner.GetComponent(type);

        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);

        public T[] GetComponents<T>() => owner.GetComponents<T>();

        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);

        public Component GetComponentInChildren(Type t, bool includeInactive) => owner.GetComponentInChildren(t, includeInactive);

        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);

        public Component[] GetComponentsInChildren(Type t, bool includeInactive) => owner.GetComponentsInChildren(t, includeInactive);

        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>(false);

        public T[] GetComponentsInParent<T>() => owner.GetComponentsInParent<T>(false);

        public T[] GetComponentsInParent<T>(bool includeInactive) => owner.GetComponentsInParent<T>(includeInactive);
    }

    public partial class Behaviour : Component
    {
        internal bool selfEnabled = true;

        public bool enabled
        {
            get { return selfEnabled; }
            set
            {
                // On a destroyed behaviour this setter silently does nothing in this stub, whereas
                // Unity throws a MissingReferenceException when enabled is set on a destroyed
                // component.
                if (selfEnabled == value || destroyed) return;
                bool before = isActiveAndEnabled;
                selfEnabled = value;
                StandIn.EnabledChanged(this, before);
            }
        }

        public bool isActiveAndEnabled => selfEnabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine) => Coroutines.Stop(this, routine, null);

        public void StopCoroutine(IEnumerator routine) => Coroutines.Stop(this, null, routine);

        public void StopAllCoroutines() => Coroutines.StopAll(this);
    }
}
