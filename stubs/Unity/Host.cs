// Stand-in host: steps frames for the start and the tests, keeps the live objects, prefabs and resources,
// runs the MonoBehaviour messages and coroutines, and copies object trees for Object.Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Host
    {
        private static readonly HashSet<Object> all = new(ReferenceEqualityComparer.Instance);
        private static readonly List<GameObject> gameObjects = new();
        internal static readonly Dictionary<string, Object> resources = new();
        internal static readonly List<Coroutine> coroutines = new();
        private static readonly List<(Object obj, float at)> pendingDestroys = new();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new();
        private static readonly HashSet<KeyCode> pressed = new();
        private static float fixedAccumulator;

        /// <summary>Every log line written by Debug and by the loader's log sources.</summary>
        public static readonly List<string> Log = new();
        /// <summary>Every exception thrown out of a message, coroutine or RPC, as the engine would log it.</summary>
        public static readonly List<Exception> Exceptions = new();
        /// <summary>The folder under which the loader's paths and the persistent data folder live.</summary>
        public static string RootFolder { get; set; } = Path.Combine(Path.GetTempPath(), "standin-root");
        public static float FrameDeltaTime { get; set; } = 1f / 60f;
        /// <summary>Raised by Reset, for stand-in parts that keep static state.</summary>
        public static event Action OnReset;

        internal static void Track(Object o)
        {
            all.Add(o);
            if (o is GameObject g) gameObjects.Add(g);
        }

        /// <summary>A GameObject that is an asset: neither it nor its children get messages or are found as live.</summary>
        public static GameObject NewPrefab(string name)
        {
            var g = new GameObject(name) { isAsset = true };
            return g;
        }

        public static void RegisterResource(string path, Object asset) => resources[path] = asset;

        /// <summary>Holds the key down during the next stepped frame.</summary>
        public static void Press(KeyCode key) => pressed.Add(key);

        /// <summary>Delivers a collision to the object: its behaviours get OnCollisionEnter now.</summary>
        public static void Collide(GameObject target)
        {
            foreach (Component c in target.components.ToArray())
                if (c is Behaviour b && Object.Alive(b)) Invoke(b, "OnCollisionEnter");
        }

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) Frame();
        }

        /// <summary>Steps frames until the condition holds; false if it did not within maxFrames.</summary>
        public static bool StepUntil(Func<bool> condition, int maxFrames = 600)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition()) return true;
                Frame();
            }
            return condition();
        }

        public static void StepSeconds(float seconds) => Step(Math.Max(1, (int)Math.Ceiling(seconds / FrameDeltaTime)));

        private static void Frame()
        {
            Time.frameCount++;
            Time.deltaTime = FrameDeltaTime * Time.timeScale;
            Time.unscaledDeltaTime = FrameDeltaTime;
            Time.time += Time.deltaTime;
            Time.unscaledTime += FrameDeltaTime;
            Time.realtimeSinceStartup += FrameDeltaTime;
            Input.down.Clear();
            Input.down.UnionWith(pressed);
            pressed.Clear();

            foreach (Behaviour b in LiveBehaviours())
            {
                if (b.started || !b.enabledLive) continue;
                b.started = true;
                if (Invoke(b, "Start") is IEnumerator routine && b is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            fixedAccumulator += Time.deltaTime;
            // No cap is applied, so one frame runs as many fixed steps as its time covers, unlike
            // Unity, where Time.maximumDeltaTime bounds the catch-up done in one frame.
            while (fixedAccumulator >= Time.fixedDeltaTime - 1e-6f)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                Broadcast("FixedUpdate");
            }
            Broadcast("Update");
            RunCoroutines();
            Broadcast("LateUpdate");
            ProcessDestroys();
        }

        private static void Broadcast(string message)
        {
            foreach (Behaviour b in LiveBehaviours())
                if (b.started && b.enabledLive && Object.Alive(b)) Invoke(b, message);
        }

        private static List<Behaviour> LiveBehaviours()
        {
            var list = new List<Behaviour>();
            foreach (GameObject g in gameObjects.ToArray())
            {
                if (!Object.Alive(g) || g.isAsset || !g.activeInHierarchy || g.IsAssetTree) continue;
                foreach (Component c in g.components.ToArray()) if (c is Behaviour b && Object.Alive(b)) list.Add(b);
            }
            return list;
        }

        private static void RunCoroutines()
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.done) continue;
                if (!Object.Alive(c.owner) || !c.owner.gameObject.activeInHierarchy) { c.Stop(); continue; }
                if (c.Ready()) c.Advance();
            }
            coroutines.RemoveAll(c => c.done);
        }

        private static void ProcessDestroys()
        {
            foreach (var (obj, at) in pendingDestroys.ToArray())
            {
                if (at > Time.time + 1e-6f) continue;
                pendingDestroys.Remove((obj, at));
                DestroyNow(obj);
            }
        }

        internal static void ScheduleDestroy(Object obj, float at) => pendingDestroys.Add((obj, at));

        internal static void DestroyNow(Object obj)
        {
            if (!Object.Alive(obj)) return;
            if (obj is GameObject g)
            {
                var tree = new List<GameObject>();
                Subtree(g, tree);
                foreach (GameObject x in tree)
                    foreach (Component c in x.components.ToArray()) Disable(c);
                foreach (GameObject x in tree)
                    foreach (Component c in x.components.ToArray()) if (c is Behaviour { awoken: true } b) Invoke(b, "OnDestroy");
                g.transformRef.parentRef?.children.Remove(g.transformRef);
                foreach (GameObject x in tree)
                {
                    foreach (Component c in x.components) Forget(c);
                    Forget(x);
                }
                gameObjects.RemoveAll(x => x.destroyed);
            }
            else if (obj is Component c)
            {
                if (c is Transform) { DestroyNow(c.gameObject); return; }
                Disable(c);
                if (c is Behaviour { awoken: true } b) Invoke(b, "OnDestroy");
                c.go?.components.Remove(c);
                Forget(c);
            }
            else
            {
                // A ScriptableObject gets only OnDestroy here, whereas Unity sends OnDisable first
                // and then OnDestroy when it is destroyed.
                Invoke(obj, "OnDestroy");
                Forget(obj);
            }
        }

        private static void Disable(Component c)
        {
            if (c is not Behaviour b) return;
            if (b.enabledLive) { b.enabledLive = false; Invoke(b, "OnDisable"); }
            if (b is MonoBehaviour mb) mb.StopAllCoroutines();
        }

        private static void Forget(Object o)
        {
            o.destroyed = true;
            all.Remove(o);
        }

        private static void Subtree(GameObject g, List<GameObject> into)
        {
            into.Add(g);
            foreach (Transform t in g.transformRef.children.ToArray()) Subtree(t.go, into);
        }

        /// <summary>Brings a behaviour's Awake/OnEnable/OnDisable state in line with its object.</summary>
        internal static void Refresh(Behaviour b)
        {
            GameObject g = b.go;
            bool live = Object.Alive(b) && Object.Alive(g) && !g.IsAssetTree && g.activeInHierarchy;
            if (live && !b.awoken)
            {
                b.awoken = true;
                Invoke(b, "Awake");
                if (!Object.Alive(b) || !g.activeInHierarchy) return;
            }
            bool enable = live && b.enabled;
            if (enable && !b.enabledLive) { b.enabledLive = true; Invoke(b, "OnEnable"); }
            else if (!enable && b.enabledLive) { b.enabledLive = false; Invoke(b, "OnDisable"); }
            if (!live && b is MonoBehaviour mb && b.awoken) mb.StopAllCoroutines();
        }

        internal static void RefreshTree(GameObject g)
        {
            if (!Object.Alive(g)) return;
            foreach (Component c in g.components.ToArray()) if (c is Behaviour b) Refresh(b);
            foreach (Transform t in g.transformRef.children.ToArray()) RefreshTree(t.go);
        }

        internal static IEnumerable<Object> FindLive(Type type, bool includeInactive)
        {
            if (typeof(Component).IsAssignableFrom(type))
            {
                foreach (GameObject g in gameObjects.ToArray())
                {
                    if (!Object.Alive(g) || g.IsAssetTree || (!includeInactive && !g.activeInHierarchy)) continue;
                    foreach (Component c in g.components.ToArray())
                        if (Object.Alive(c) && type.IsInstanceOfType(c)) yield return c;
                }
                yield break;
            }
            if (type == typeof(GameObject))
            {
                foreach (GameObject g in gameObjects.ToArray())
                    if (Object.Alive(g) && !g.IsAssetTree && (includeInactive || g.activeInHierarchy)) yield return g;
                yield break;
            }
            foreach (Object o in FindAll(type)) yield return o;
        }

        internal static IEnumerable<Object> FindAll(Type type) =>
            all.Where(o => !o.destroyed && type.IsInstanceOfType(o)).OrderBy(o => o.instanceId).ToList();

        internal static MethodInfo FindMessage(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                // Only parameterless methods match, so a message declared with a parameter, such
                // as OnCollisionEnter(Collision), is never called by this stub, though Unity calls
                // either form.
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            return messages[(type, name)] = m;
        }

        internal static object Invoke(object target, string message)
        {
            MethodInfo m = FindMessage(target.GetType(), message);
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); return null; }
        }

        public static void Print(string line)
        {
            Log.Add(line);
            Console.WriteLine(line);
        }

        internal static void WriteLog(string level, object message) => Print("[" + level + "] " + message);

        public static void Report(Exception e)
        {
            while (e is TargetInvocationException { InnerException: not null } t) e = t.InnerException;
            Exceptions.Add(e);
            WriteLog("Exception", e);
        }

        /// <summary>Destroys every object, forgets prefabs and resources, and resets stand-in statics.</summary>
        public static void Reset()
        {
            foreach (Object o in all.ToArray()) o.destroyed = true;
            all.Clear();
            gameObjects.Clear();
            resources.Clear();
            coroutines.Clear();
            pendingDestroys.Clear();
            pressed.Clear();
            Log.Clear();
            Exceptions.Clear();
            OnReset?.Invoke();
        }
    }

    /// <summary>Copies objects for Object.Instantiate: a GameObject with its whole tree and components,
    /// references inside the tree pointing at the copies.</summary>
    internal static class Cloner
    {
        private static readonly HashSet<Type> engineBases =
            new() { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(GameObject) };
        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new();
        private static readonly object Skip = new();

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (!Object.Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject g) return CloneTree(g, parent, worldStays, position, rotation);
            if (original is Component c)
            {
                var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                CloneTree(c.gameObject, parent, worldStays, position, rotation, map);
                return (Object)map[c];
            }
            Object asset = original.CloneObject();
            asset.name = original.name + "(Clone)";
            return asset;
        }

        private static GameObject CloneTree(GameObject g, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation,
            Dictionary<object, object> map = null)
        {
            map ??= new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root = CopyObject(g, map);
            root.isAsset = true; // no messages while the copy is incomplete
            foreach (var pair in map.ToArray())
                if (pair.Key is Component from) CopyFields(from, pair.Value, map);
            root.name = g.name + "(Clone)";
            root.isAsset = false;
            Transform rt = root.transformRef;
            if (parent != null)
            {
                rt.parentRef = parent;
                parent.children.Add(rt);
                if (worldStays && position == null) { rt.position = g.transform.position; rt.rotation = g.transform.rotation; }
            }
            if (position != null) rt.position = position.Value;
            if (rotation != null) rt.rotation = rotation.Value;
            Host.RefreshTree(root);
            return root;
        }

        private static GameObject CopyObject(GameObject g, Dictionary<object, object> map)
        {
            var copy = g.transformRef is RectTransform ? new GameObject(g.name, typeof(RectTransform)) : new GameObject(g.name);
            copy.layer = g.layer;
            copy.tag = g.tag;
            copy.hideFlags = g.hideFlags;
            if (!g.activeSelf) copy.SetActive(false);
            map[g] = copy;
            map[g.transformRef] = copy.transformRef;
            copy.transformRef.CopyLocal(g.transformRef);
            foreach (Component c in g.components)
            {
                if (c is Transform || !Object.Alive(c)) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.go = copy;
                copy.components.Add(nc);
                map[c] = nc;
                if (c is Behaviour b) ((Behaviour)nc).enabled = b.enabled;
            }
            foreach (Transform child in g.transformRef.children)
            {
                GameObject cc = CopyObject(child.go, map);
                cc.transformRef.parentRef = copy.transformRef;
                copy.transformRef.children.Add(cc.transformRef);
            }
            return copy;
        }

        private static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out FieldInfo[] f)) return f;
            var list = new List<FieldInfo>();
            // Every instance field not marked NonSerialized is copied, including private fields
            // without SerializeField, unlike Unity, whose Instantiate copies only serialized
            // fields and leaves the others at the new object's initial values.
            for (Type t = type; t != null && !engineBases.Contains(t); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(x => !x.IsDefined(typeof(NonSerializedAttribute), false)));
            return fieldCache[type] = list.ToArray();
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in Fields(from.GetType()))
            {
                object v = Copy(f.GetValue(from), map);
                if (!ReferenceEquals(v, Skip)) f.SetValue(to, v);
            }
        }

        // Engine objects are remapped into the copy; lists, arrays and [Serializable] classes are copied;
        // delegates and other collections keep the new object's own initial value.
        private static object Copy(object v, Dictionary<object, object> map)
        {
            switch (v)
            {
                // A null field of a [Serializable] class type stays null in the copy, whereas
                // Unity's serializer fills such a field with a new instance.
                case null: return null;
                case Object o: return map.TryGetValue(o, out object m) ? m : o;
                case string: return v;
                case Delegate: return Skip;
                case Array a:
                {
                    var na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) { object e = Copy(a.GetValue(i), map); if (!ReferenceEquals(e, Skip)) na.SetValue(e, i); }
                    return na;
                }
            }
            Type t = v.GetType();
            if (t.IsValueType) return v;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v) { object x = Copy(e, map); nl.Add(ReferenceEquals(x, Skip) ? null : x); }
                return nl;
            }
            if (v is IEnumerable) return Skip;
            if ((t.Attributes & TypeAttributes.Serializable) != 0)
            {
                // The map keeps an instance shared by two fields shared in the copy and copies a
                // cycle as a cycle, unlike Unity, which serializes such classes inline, so shared
                // references become separate copies unless the field uses SerializeReference.
                if (map.TryGetValue(v, out object done)) return done;
                object n = RuntimeHelpers.GetUninitializedObject(t);
                map[v] = n;
                CopyFields(v, n, map);
                return n;
            }
            return v;
        }
    }
}
