// Stand-in for Unity's player loop (Unity can't be had here): the host drives frames through this API.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public static partial class StandIn
    {
        private static readonly List<Object> objects = new List<Object>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<KeyValuePair<Object, double>> pendingDestroys = new List<KeyValuePair<Object, double>>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        private static bool behavioursDirty;
        private static string dataPath;

        public static string DataPath
        {
            get { return dataPath ?? Path.Combine(Directory.GetCurrentDirectory(), "run"); }
            set { dataPath = value; }
        }

        public static void Frame(float deltaTime)
        {
            // Destroys asked for between frames (at load) take effect before the frame, as in Unity.
            ProcessDestroys(false);
            Time.BeginFrame(deltaTime);
            Input.BeginFrame();
            RunStarts();
            while (Time.NextFixedStep())
            {
                RunStarts();
                Call("FixedUpdate");
                Physics.Simulate(Time.fixedDeltaTime);
                Time.EndFixedStep();
            }
            Call("Update");
            Coroutines.Resume(Coroutines.Phase.Update);
            Call("LateUpdate");
            // Only the main camera renders here, whereas Unity renders every enabled camera each
            // frame.
            if (Camera.main != null) Camera.main.Render();
            // OnGUI runs once per frame here. Unity calls it once per GUI event, which means at
            // least a Layout pass and a Repaint pass every frame.
            Call("OnGUI");
            Event.current = null; // a fresh Repaint event for the next frame
            Coroutines.Resume(Coroutines.Phase.EndOfFrame);
            // Pending destroys take effect only after rendering and OnGUI here. Unity performs
            // destruction after the current Update loop but before rendering.
            ProcessDestroys(false);
            Input.EndFrame();
            objects.RemoveAll(o => o.destroyed);
        }

        public static void Reset()
        {
            foreach (Object o in objects.ToArray())
                if (o is GameObject go && !go.destroyed && go.transform.parent == null) DestroyNow(go);
            foreach (Object o in objects) o.destroyed = true;
            objects.Clear();
            behaviours.Clear();
            pendingDestroys.Clear();
            Coroutines.Clear();
            Time.Reset();
            Input.Reset();
        }

        public static void KeyDown(KeyCode key) => Input.Tap(key);

        public static void SetKey(KeyCode key, bool held) => Input.Set(key, held);

        // Marks a GameObject hierarchy as an asset (a prefab outside the scene): no life cycle, not found by Find*.
        public static void MakeAsset(GameObject go)
        {
            bool before = Live(go);
            go.isAsset = true;
            ActivityChanged(go, before);
        }

        internal static void Register(Object o)
        {
            objects.Add(o);
            if (o is MonoBehaviour m)
            {
                behaviours.Add(m);
                behavioursDirty = true;
            }
        }

        internal static List<Object> Find(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            int count = objects.Count;
            for (int i = 0; i < count; i++)
            {
                Object o = objects[i];
                if (o.destroyed || !type.IsInstanceOfType(o)) continue;
                GameObject go = o is GameObject g ? g : (o as Component)?.gameObject;
                if (go != null && (go.IsAsset || !includeInactive && !go.activeInHierarchy)) continue;
                found.Add(o);
            }
            return found;
        }

        internal static List<Object> FindAll(Type type)
        {
            var found = new List<Object>();
            foreach (Object o in objects)
                if (!o.destroyed && type.IsInstanceOfType(o)) found.Add(o);
            return found;
        }

        internal static bool Live(GameObject go) => go != null && !go.destroyed && go.activeInHierarchy && !go.IsAsset;

        internal static void ComponentAdded(Component c)
        {
            if (c is MonoBehaviour m && Live(c.gameObject)) Wake(m);
        }

        private static void Wake(MonoBehaviour m)
        {
            if (!m.awoken)
            {
                m.awoken = true;
                Invoke(m, "Awake");
            }
            if (m.selfEnabled && !m.destroyed && Live(m.gameObject)) Invoke(m, "OnEnable");
        }

        internal static void ActivityChanged(GameObject go, bool before)
        {
            bool after = Live(go);
            if (before == after) return;
            var list = new List<MonoBehaviour>();
            CollectLive(go.transform, list);
            foreach (MonoBehaviour m in list)
            {
                if (m.destroyed) continue;
                if (after) Wake(m);
                else
                {
                    Coroutines.StopAll(m);
                    if (m.awoken && m.selfEnabled) Invoke(m, "OnDisable");
                }
            }
        }

        private static void CollectLive(Transform t, List<MonoBehaviour> list)
        {
            foreach (Component c in t.gameObject.components)
                if (c is MonoBehaviour m) list.Add(m);
            foreach (Transform child in t.children)
                if (child.gameObject.selfActive) CollectLive(child, list);
        }

        internal static void EnabledChanged(Behaviour b, bool before)
        {
            if (!(b is MonoBehaviour m) || !Live(b.gameObject)) return;
            if (!m.awoken) Wake(m);
            else Invoke(m, m.selfEnabled ? "OnEnable" : "OnDisable");
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            pendingDestroys.Add(new KeyValuePair<Object, double>(obj, Time.timeAsDouble + delay));
        }

        private static void ProcessDestroys(bool all)
        {
            for (int i = 0; i < pendingDestroys.Count; i++)
            {
                KeyValuePair<Object, double> p = pendingDestroys[i];
                if (!all && p.Value > Time.timeAsDouble + 1e-6) continue;
                pendingDestroys.RemoveAt(i--);
                if (!p.Key.destroyed) DestroyNow(p.Key);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            // A Transform is skipped silently here, while Unity refuses to destroy a Transform and
            // logs an error.
            if (obj.destroyed || obj is Transform) return;
            if (obj is GameObject go)
            {
                var all = new List<GameObject>();
                CollectTree(go.transform, all);
                if (Live(go))
                {
                    var live = new List<MonoBehaviour>();
                    CollectLive(go.transform, live);
                    foreach (MonoBehaviour m in live)
                        if (m.awoken && m.selfEnabled && !m.destroyed) Invoke(m, "OnDisable");
                }
                foreach (GameObject g in all)
                    foreach (Component c in g.components.ToArray())
                        if (c is MonoBehaviour m && m.awoken && !m.destroyed) Invoke(m, "OnDestroy");
                Transform parent = go.transform.parentTransform;
                if (parent != null) parent.children.Remove(go.transform);
                foreach (GameObject g in all)
                {
                    g.destroyed = true;
                    foreach (Component c in g.components) Forget(c);
                }
                return;
            }
            if (obj is MonoBehaviour mb)
            {
                if (mb.awoken && mb.selfEnabled && Live(mb.gameObject)) Invoke(mb, "OnDisable");
                if (mb.awoken) Invoke(mb, "OnDestroy");
            }
            if (obj is Component comp) comp.gameObject?.components.Remove(comp);
            Forget(obj);
        }

        private static void Forget(Object o)
        {
            o.destroyed = true;
            if (o is MonoBehaviour m)
            {
                Coroutines.StopAll(m);
                behaviours.Remove(m);
            }
        }

        private static void CollectTree(Transform t, List<GameObject> list)
        {
            list.Add(t.gameObject);
            foreach (Transform c in t.children) CollectTree(c, list);
        }

        private static List<MonoBehaviour> Ordered()
        {
            if (behavioursDirty)
            {
                behaviours.RemoveAll(b => b.destroyed);
                // Ties in DefaultExecutionOrder are broken by instanceId, which gives a fixed
                // order. Unity promises no order among scripts that share the same execution
                // order.
                behaviours.Sort((a, b) =>
                {
                    int c = Order(a.GetType()).CompareTo(Order(b.GetType()));
                    return c != 0 ? c : a.instanceId.CompareTo(b.instanceId);
                });
                behavioursDirty = false;
            }
            return new List<MonoBehaviour>(behaviours);
        }

        private static int Order(Type t)
        {
            if (!orders.TryGetValue(t, out int order))
            {
                var a = (DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), true);
                orders[t] = order = a != null ? a.order : 0;
            }
            return order;
        }

        private static void RunStarts()
        {
            foreach (MonoBehaviour m in Ordered())
            {
                if (m.started || m.destroyed || !m.awoken || !m.isActiveAndEnabled || m.gameObject.IsAsset) continue;
                m.started = true;
                if (Invoke(m, "Start") is IEnumerator routine) m.StartCoroutine(routine);
            }
        }

        private static void Call(string method)
        {
            foreach (MonoBehaviour m in Ordered())
            {
                if (!m.started || m.destroyed || !m.isActiveAndEnabled || m.gameObject.IsAsset) continue;
                Invoke(m, method);
            }
        }

        private static MethodInfo Method(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out MethodInfo mi)) return mi;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; mi == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                mi = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
            methods[(type, name)] = mi;
            return mi;
        }

        internal static object Invoke(Object m, string name)
        {
            MethodInfo mi = Method(m.GetType(), name);
            if (mi == null) return null;
            try
            {
                return mi.Invoke(m, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, m);
            }
            catch (Exception e)
            {
                Debug.LogException(e, m);
            }
            return null;
        }
    }

    public partial class MonoBehaviour
    {
        internal bool awoken, started;
    }
}
