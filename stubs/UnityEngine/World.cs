// Stand-in for the engine's player loop: the one scene of live objects, their lifecycle calls
// (Awake, OnEnable, Start, FixedUpdate, Update, OnDisable, OnDestroy), invoke timers, coroutines,
// delayed destruction, and copying objects (Instantiate) with references inside the copy
// pointed at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class World
    {
        static readonly List<GameObject> roots = new();
        static readonly List<(Object obj, float at)> pendingDestroy = new();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new();
        /// <summary>While true, new GameObjects are assets (not in the world): used when loading data.</summary>
        public static bool BuildingAssets;
        /// <summary>Systems of the game that run once a fixed step, after the objects' FixedUpdate.</summary>
        public static event Action onFixedStep;
        /// <summary>Anything the world wants the person at the console to see.</summary>
        public static Action<string> log = s => Console.WriteLine(s);

        public static IEnumerable<GameObject> Objects => roots.ToArray().Where(g => g && g.transform.parent == null).SelectMany(g => g.SelfAndDescendants(true));
        public static IEnumerable<GameObject> Roots => roots.Where(g => g && g.transform.parent == null);

        internal static void Add(GameObject g) { if (!roots.Contains(g)) roots.Add(g); }

        internal static MethodInfo Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1);
            return methods[(type, name)] = m;
        }

        internal static void Call(MonoBehaviour b, string name, object arg = null)
        {
            var m = Find(b.GetType(), name);
            if (m == null) return;
            try
            {
                object result = m.Invoke(b, m.GetParameters().Length == 1 ? new[] { arg } : null);
                if (result is IEnumerator routine) b.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                // The script's exception is rethrown out of the loop and ends the step. Unity
                // catches an exception in a message method, logs it and goes on with the other
                // scripts.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        static bool Live(MonoBehaviour b) => b && b.gameObject && b.gameObject.inWorld && b.gameObject.activeInHierarchy;

        internal static void ComponentAdded(Component c)
        {
            if (c is not MonoBehaviour b || !c.gameObject.inWorld) return;
            Wake(b);
        }

        static void Wake(MonoBehaviour b)
        {
            if (!b.gameObject.activeInHierarchy || b.awoken) return;
            b.awoken = true;
            Call(b, "Awake");
            if (b && b.enabled && Live(b)) Call(b, "OnEnable");
        }

        internal static void ActivationChanged(GameObject g, bool active)
        {
            foreach (var b in g.SelfAndDescendants(true).SelectMany(x => x.components).OfType<MonoBehaviour>().ToArray())
            {
                if (!b) continue;
                if (active) { if (!b.awoken) Wake(b); else if (b.enabled && Live(b)) Call(b, "OnEnable"); }
                else if (b.awoken && b.enabled) Call(b, "OnDisable");
            }
        }

        /// <summary>An asset made a child of a live object joins the world.</summary>
        internal static void Adopt(GameObject g)
        {
            var all = g.SelfAndDescendants(true).ToList();
            foreach (var x in all) x.inWorld = true;
            foreach (var b in all.SelectMany(x => x.components).OfType<MonoBehaviour>().ToArray()) if (b) Wake(b);
        }

        public static void Destroy(Object obj, float delay)
        {
            if (!obj) return;
            pendingDestroy.Add((obj, Time.fixedTime + delay));
        }

        public static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject g)
            {
                // Every behaviour is disabled, then every one destroyed, and only then do the
                // objects test false: in OnDisable/OnDestroy the others are still there.
                var all = g.SelfAndDescendants(true).Reverse().ToList();
                foreach (var x in all)
                    foreach (var b in x.components.OfType<MonoBehaviour>().ToArray())
                        if (x.inWorld && b.awoken && b.enabled && x.activeInHierarchy) Call(b, "OnDisable");
                foreach (var x in all)
                    foreach (var b in x.components.OfType<MonoBehaviour>().ToArray())
                        if (x.inWorld && b.awoken) Call(b, "OnDestroy");
                foreach (var x in all)
                {
                    foreach (var c in x.components) c.destroyed = true;
                    x.destroyed = true;
                }
                g.transform.parent?.children.Remove(g.transform);
                roots.Remove(g);
            }
            else if (obj is Component c)
            {
                if (c is Transform) return;
                if (c is MonoBehaviour b && b.gameObject.inWorld && b.awoken)
                {
                    if (b.enabled && b.gameObject.activeInHierarchy) Call(b, "OnDisable");
                    Call(b, "OnDestroy");
                }
                c.destroyed = true;
                c.gameObject.components.Remove(c);
            }
            else obj.destroyed = true;
        }

        /// <summary>Carries out the destructions whose time has come.</summary>
        public static void Flush()
        {
            var due = pendingDestroy.Where(p => p.at <= Time.fixedTime + 1e-4f).ToList();
            pendingDestroy.RemoveAll(p => p.at <= Time.fixedTime + 1e-4f);
            foreach (var (obj, _) in due) DestroyNow(obj);
        }

        /// <summary>Runs the world for the given seconds in fixed steps.</summary>
        public static void Step(float seconds)
        {
            int steps = Math.Max(1, (int)Math.Round(seconds / Time.fixedDeltaTime));
            for (int i = 0; i < steps; i++) FixedStep();
        }

        public static void FixedStep()
        {
            Time.deltaTime = Time.fixedDeltaTime;
            var live = Objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<MonoBehaviour>().ToList();
            foreach (var b in live) if (Live(b) && b.enabled && !b.started) { b.started = true; Call(b, "Start"); }
            foreach (var b in live) if (Live(b) && b.enabled && b.started) Call(b, "FixedUpdate");
            Physics.Triggers();
            onFixedStep?.Invoke();
            Time.time += Time.fixedDeltaTime;
            Time.fixedTime = Time.time;
            // Update and LateUpdate run once per fixed step here, with Time.deltaTime equal to
            // fixedDeltaTime. Unity runs them once per rendered frame, apart from the fixed step.
            foreach (var b in live) if (Live(b) && b.enabled && b.started) Call(b, "Update");
            foreach (var b in live) if (Live(b) && b.enabled && b.started) Call(b, "LateUpdate");
            foreach (var b in live) if (Live(b)) { RunInvokes(b); RunRoutines(b); }
            Flush();
        }

        static void RunInvokes(MonoBehaviour b)
        {
            for (int i = 0; i < b.invokes.Count; i++)
            {
                var (method, due, repeat) = b.invokes[i];
                if (due > Time.fixedTime + 1e-4f) continue;
                if (repeat > 0) b.invokes[i] = (method, due + repeat, repeat);
                else b.invokes.RemoveAt(i--);
                Call(b, method);
                if (!b) return;
            }
        }

        internal static void RunRoutines(MonoBehaviour b)
        {
            for (int i = 0; i < b.routines.Count; i++)
            {
                var (routine, wake) = b.routines[i];
                if (wake > Time.fixedTime + 1e-4f) continue;
                if (!routine.MoveNext()) { b.routines.RemoveAt(i--); continue; }
                float wait = routine.Current is WaitForSeconds w ? w.seconds : Time.fixedDeltaTime;
                b.routines[i] = (routine, Time.fixedTime + wait);
            }
        }

        /// <summary>Instantiate: a copy of a GameObject's whole hierarchy (or of a component's
        /// object, returning the copied component, or of any other asset).</summary>
        internal static Object Copy(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            if (original is GameObject go) return CopyHierarchy(go, parent, position, rotation, true);
            if (original is Component comp)
            {
                var copy = CopyHierarchy(comp.gameObject, parent, position, rotation, true);
                int index = comp.gameObject.components.IndexOf(comp);
                return copy.components[index];
            }
            // A shallow MemberwiseClone, so any list or array inside is shared with the original.
            // Unity copies a ScriptableObject's serialized fields by serialization, so its lists
            // become new ones.
            var clone = (Object)CloneMember.Invoke(original, null);
            clone.name = original.name + "(Clone)";
            return clone;
        }

        static readonly MethodInfo CloneMember = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        public static GameObject CopyHierarchy(GameObject original, Transform parent, Vector3? position, Quaternion? rotation, bool intoWorld)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CopyNode(original, map);
            copy.name = original.name + (intoWorld ? "(Clone)" : "");
            foreach (var c in map.Values.OfType<Component>().ToList()) Remap(c, map);
            if (parent != null) { copy.transform.SetParent(parent, false); }
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            if (intoWorld && (parent == null || parent.gameObject.inWorld))
            {
                if (parent == null) Add(copy);
                var all = copy.SelfAndDescendants(true).ToList();
                foreach (var g in all) g.inWorld = true;
                foreach (var b in all.SelectMany(g => g.components).OfType<MonoBehaviour>().ToList()) if (b) Wake(b);
            }
            return copy;
        }

        static GameObject CopyNode(GameObject original, Dictionary<Object, Object> map)
        {
            var t = (Transform)CloneMember.Invoke(original.transform, null);
            typeof(Transform).GetField("children", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(t, new List<Transform>());
            typeof(Transform).GetField("_parent", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(t, null);
            var copy = new GameObject(original.name, false, t);
            copy.layer = original.layer; copy.tag = original.tag;
            if (!original.activeSelf) copy.SetActive(false);
            map[original] = copy; map[original.transform] = t;
            foreach (var c in original.components.Skip(1))
            {
                if (!c) continue;
                var cc = CopyComponent(c);
                cc.owner = copy;
                copy.components.Add(cc);
                map[c] = cc;
            }
            foreach (var child in original.transform.children)
            {
                var cg = CopyNode(child.gameObject, map);
                cg.transform.localPosition = child.localPosition;
                cg.transform.localRotation = child.localRotation;
                cg.transform.localScale = child.localScale;
                typeof(Transform).GetField("_parent", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(cg.transform, t);
                t.children.Add(cg.transform);
            }
            return copy;
        }

        /// <summary>A component's copy as the engine makes it: the engine's own state and a script's
        /// public fields are copied; the rest starts as the class's field initializers make it.</summary>
        static Component CopyComponent(Component c)
        {
            var cc = (Component)Activator.CreateInstance(c.GetType(), true);
            for (var type = c.GetType(); type != typeof(Component); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (type.Namespace == "UnityEngine" ? type != typeof(MonoBehaviour) : f.IsPublic && !f.IsInitOnly && !f.IsNotSerialized)
                        f.SetValue(cc, f.GetValue(c));
            return cc;
        }

        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var type = c.GetType(); type != typeof(Component) && type != null; type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && f.DeclaringType.Namespace == "UnityEngine") continue;
                    var v = f.GetValue(c);
                    var r = RemapValue(v, map, 0);
                    if (!ReferenceEquals(r, v) || v is ValueType) f.SetValue(c, r);
                }
        }

        static object RemapValue(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null || depth > 4) return v;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : v;
            var type = v.GetType();
            if (v is Array arr)
            {
                var copy = (Array)arr.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(RemapValue(copy.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var x in (IList)v) list.Add(RemapValue(x, map, depth + 1));
                return list;
            }
            if (type.IsValueType && !type.IsPrimitive && !type.IsEnum && type.Namespace != "UnityEngine" && type.Namespace != "System")
            {
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var fv = f.GetValue(v);
                    var r = RemapValue(fv, map, depth + 1);
                    if (!ReferenceEquals(r, fv) || fv is ValueType) f.SetValue(v, r);
                }
            }
            // A field holding an instance of a plain class is returned as it is. The copy then
            // shares that instance, and references inside it still point into the original
            // hierarchy. Unity copies a [Serializable] class field by value.
            return v;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public static class Debug
    {
        /// <summary>
        /// Each message goes to World.log with a level prefix. Unity's Debug.Log writes to its own
        /// console and log without these tags.
        /// </summary>
        public static void Log(object message) => World.log("[Info] " + message);
        public static void LogWarning(object message) => World.log("[Warning] " + message);
        public static void LogError(object message) => World.log("[Error] " + message);
    }
}
