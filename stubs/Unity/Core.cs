// Stand-in for the engine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StandIn;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum Space { World, Self }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    /// <summary>
    /// The type argument is dropped, so AddComponent never adds the listed components here, unlike
    /// Unity, which adds any required component that is missing.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute { public RequireComponent(Type type) { } }

    public class Object
    {
        private static int nextId;
        internal int instanceId = ++nextId;
        internal bool destroyed;
        internal bool destroyPending;
        private string objectName = "";

        public Object() { Host.Track(this); }

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => instanceId;
        /// <summary>
        /// Only the short type name follows the name, where Unity prints the full one, as in
        /// "UnityEngine.GameObject".
        /// </summary>
        public override string ToString() => name + " (" + GetType().Name + ")";

        internal static bool Alive(Object o) => o is not null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool aa = Alive(a), ba = Alive(b);
            if (!aa || !ba) return aa == ba;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !Alive(this);
        public override int GetHashCode() => instanceId;

        // Copies a non-GameObject asset (material, texture, scriptable object...); types holding
        // mutable collections override this to copy them.
        protected internal virtual Object CloneObject()
        {
            Object copy = (Object)MemberwiseClone();
            copy.instanceId = ++nextId;
            copy.destroyed = false;
            copy.destroyPending = false;
            Host.Track(copy);
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Cloner.Clone(original, parent, true, position, rotation);
        public static Object Instantiate(Object original) => Cloner.Clone(original, null, true, null, null);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj) || obj.destroyPending) return;
            obj.destroyPending = true;
            Host.ScheduleDestroy(obj, Time.time + t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored and an asset is destroyed like any other object, unlike
        /// Unity, which refuses to destroy an asset unless that argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Host.DestroyNow(obj);
        /// <summary>
        /// Empty in this stub, whose only scene is handle 1, whereas Unity moves the object out of
        /// its scene so it survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// The sort mode is ignored in both overloads, so InstanceID gives no sorted order here as
        /// it does in Unity.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object =>
            Host.FindLive(typeof(T), inactive == FindObjectsInactive.Include).Cast<T>().ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Host.Invoke(so, "Awake");
            Host.Invoke(so, "OnEnable");
            return so;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go?.name ?? ""; set { if (go != null) go.name = value; } }
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string t) => go.CompareTag(t);
        public T GetComponent<T>() => Alive(this) ? go.GetComponent<T>() : throw new MissingReferenceException(this);
        public Component GetComponent(Type type) => go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => go.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => go.GetComponentsInParent<T>(includeInactive);
    }

    // What the engine throws when a destroyed object is still used.
    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(Object o) : base("A destroyed " + o.GetType().Name + " is still used.") { }
    }

    public class Behaviour : Component
    {
        private bool enabledFlag = true;
        internal bool awoken, enabledLive, started;
        public bool enabled
        {
            get => enabledFlag;
            set { if (enabledFlag == value) return; enabledFlag = value; if (go != null) Host.Refresh(this); }
        }
        public bool isActiveAndEnabled => enabledLive;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) return null;
            if (!Alive(this) || !gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            coroutines.Add(c);
            Host.coroutines.Add(c);
            c.Advance();
            return c;
        }
        public Coroutine StartCoroutine(string methodName)
        {
            MethodInfo m = Host.FindMessage(GetType(), methodName);
            return m == null ? null : StartCoroutine((IEnumerator)m.Invoke(this, null));
        }
        /// <summary>
        /// Internal in this stub, so game code cannot call it, whereas Unity's
        /// MonoBehaviour.StopAllCoroutines is public.
        /// </summary>
        internal void StopAllCoroutines() { foreach (Coroutine c in coroutines.ToArray()) c.Stop(); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal Transform transformRef;
        internal bool isAsset;
        private bool activeFlag = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Contains(typeof(RectTransform));
            transformRef = rect ? new RectTransform() : new Transform();
            transformRef.go = this;
            this.components.Add(transformRef);
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => transformRef;
        public GameObject gameObject => this;
        /// <summary>
        /// Any number is kept, unlike Unity, which accepts only layers 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is kept, unlike Unity, which throws when the tag is not defined in its tag
        /// manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => activeFlag;
        public bool activeInHierarchy => activeFlag && !destroyed && (transformRef.parentRef == null || transformRef.parentRef.go.activeInHierarchy);
        public SceneManagement.Scene scene => IsAssetTree ? default : new SceneManagement.Scene(1);
        internal bool IsAssetTree => transformRef.root.go.isAsset;

        public void SetActive(bool value)
        {
            if (activeFlag == value) return;
            activeFlag = value;
            Host.RefreshTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) || type == typeof(Transform))
            {
                if (type == typeof(RectTransform) && transformRef is not RectTransform) transformRef.BecomeRect();
                return transformRef;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            if (c is Behaviour b) Host.Refresh(b);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (Component c in components) if (Alive(c) && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => Alive(c) && c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(this, includeInactive, result);
        }
        private static void Collect<T>(GameObject g, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            foreach (Component c in g.components) if (Alive(c) && c is T t) result.Add(t);
            foreach (Transform child in g.transformRef.children.ToArray()) Collect(child.go, includeInactive, result);
        }
        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = transformRef; t != null; t = t.parentRef)
                if (includeInactive || t.go.activeInHierarchy)
                    foreach (Component c in t.go.components) if (Alive(c) && c is T x) list.Add(x);
            return list.ToArray();
        }

        /// <summary>
        /// Compares the whole name only, so a path such as "Parent/Child", which Unity resolves
        /// through the hierarchy, finds nothing here.
        /// </summary>
        public static GameObject Find(string name) =>
            Host.FindLive(typeof(Transform), false).Cast<Transform>().Select(t => t.go).FirstOrDefault(g => g.name == name);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        private readonly int handle;
        internal Scene(int handle) { this.handle = handle; }
        public bool IsValid() => handle != 0;
        /// <summary>
        /// Every valid scene here is called "Level" and shares handle 1, where Unity gives the
        /// loaded scene's own name.
        /// </summary>
        public string name => handle != 0 ? "Level" : null;
        public GameObject[] GetRootGameObjects() =>
            Host.FindLive(typeof(Transform), true).Cast<Transform>().Where(t => t.parentRef == null).Select(t => t.go).ToArray();
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public bool Equals(Scene o) => handle == o.handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new(1);
    }

}
