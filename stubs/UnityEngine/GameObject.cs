// Stand-in for Unity's GameObject, Component, Behaviour and MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool selfActive = true;
        Transform ownTransform;
        string ownTag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] types) : this(name, true)
        {
            foreach (Type t in types) AddComponent(t);
        }
        internal GameObject(string name, bool wake)
        {
            this.name = name;
            ownTransform = new Transform();
            ownTransform.StandInAttach(this);
            Live.Add(this);
        }

        public Transform transform => ownTransform;
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag, unlike Unity, which throws when the tag is not defined
        /// in the tag manager.
        /// </summary>
        public string tag { get => ownTag; set => ownTag = value; }
        public bool CompareTag(string t) => ownTag == t;
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => selfActive && (ownTransform.parent == null || ownTransform.parent.gameObject.activeInHierarchy);
        public bool isStatic { get; set; }
        public Scene scene => default;

        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            bool was = activeInHierarchy;
            selfActive = value;
            // On deactivation, OnDisable goes to every MonoBehaviour below this object. That
            // includes disabled ones, ones under children that were already inactive and ones that
            // never woke. Unity sends it only to behaviours that were active and enabled.
            if (!was && activeInHierarchy) Woken(false);
            else if (was && !activeInHierarchy)
                foreach (MonoBehaviour b in GetComponentsInChildren<MonoBehaviour>(true)) b.StandInSend("OnDisable");
        }

        // Awake (once) and OnEnable for every behaviour that is now active in the tree.
        internal void Woken(bool fresh)
        {
            if (!activeInHierarchy) return;
            foreach (Component c in components.ToList())
                if (c is Behaviour b && !b.destroyed) b.StandInWake(fresh);
            foreach (Transform child in ownTransform.children.ToList())
                if (child.gameObject.selfActive) child.gameObject.Woken(fresh);
        }

        internal void ReplaceTransform(Transform t)
        {
            t.CopyLocal(ownTransform);
            Transform parent = ownTransform.parent;
            foreach (Transform child in ownTransform.children.ToList()) child.SetParent(t, false);
            ownTransform.SetParent(null, false);
            components.Remove(ownTransform);
            ownTransform.destroyed = true;
            ownTransform = t;
            components.Insert(0, t);
            if (parent != null) t.SetParent(parent, false);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(ownTransform)) return ownTransform;
                var t = (Transform)Activator.CreateInstance(type, true);
                t.gameObject = this;
                ReplaceTransform(t);
                return t;
            }
            foreach (RequireComponent r in type.GetCustomAttributes<RequireComponent>(true)) if (GetComponent(r.required) == null) AddComponent(r.required);
            var c = (Component)Activator.CreateInstance(type, true);
            c.StandInAttach(this);
            if (c is Behaviour b && activeInHierarchy) b.StandInWake(true);
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            // OnDestroy is sent even to a behaviour that never got Awake, unlike Unity, which
            // calls OnDestroy only on objects that were active before.
            if (c is MonoBehaviour b) { if (b.isActiveAndEnabled) b.StandInSend("OnDisable"); b.StandInSend("OnDestroy"); }
            c.destroyed = true;
            components.Remove(c);
        }

        internal void Teardown()
        {
            foreach (Transform child in ownTransform.children.ToList()) child.gameObject.Teardown();
            foreach (Component c in components.ToList()) if (!(c is Transform)) RemoveComponent(c);
            ownTransform.SetParent(null, false);
            ownTransform.destroyed = true;
            destroyed = true;
            Live.Remove(this);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c));
        public Component GetComponent(string type) => components.FirstOrDefault(c => c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(components.OfType<T>()); }
        public Component[] GetComponents(Type type) => components.Where(type.IsInstanceOfType).ToArray();

        IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !selfActive) yield break;
            yield return this;
            foreach (Transform child in ownTransform.children.ToList())
                foreach (GameObject go in child.gameObject.Tree(includeInactive)) yield return go;
        }
        internal IEnumerable<Component> InChildren(Type type, bool includeInactive)
        {
            // Unity searches the object itself even when it is inactive, if asked directly.
            foreach (Component c in components) if (type.IsInstanceOfType(c)) yield return c;
            foreach (Transform child in ownTransform.children.ToList())
                foreach (GameObject go in child.gameObject.Tree(includeInactive))
                    foreach (Component c in go.components) if (type.IsInstanceOfType(c)) yield return c;
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)InChildren(typeof(T), includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => InChildren(type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => InChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>()); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => InChildren(type, includeInactive).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        /// <summary>
        /// includeInactive is ignored and inactive parents are searched too, unlike Unity, where
        /// without it only components on active objects are returned.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = ownTransform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        /// <summary>
        /// includeInactive is ignored, so components on inactive objects are always collected,
        /// unlike Unity, which skips them unless it is true.
        /// </summary>
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = ownTransform; t != null; t = t.parent) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        /// <summary>
        /// options is ignored and the message reaches components even on an inactive object. Unity
        /// sends no messages to inactive objects, and with RequireReceiver it logs an error when no
        /// component has the method; here a missing receiver is silent.
        /// </summary>
        public void SendMessage(string method, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (MonoBehaviour b in GetComponents<MonoBehaviour>()) b.StandInSend(method);
        }
        public void SendMessage(string method, object value, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (MonoBehaviour b in GetComponents<MonoBehaviour>()) b.StandInSend(method, value);
        }

        /// <summary>
        /// Only a whole name is matched, unlike Unity, where a name containing '/' is followed like
        /// a path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Live.FirstOrDefault(g => g && g.name == name && g.activeInHierarchy);
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Vector3 size = type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(1, 2, 1)
                : type == PrimitiveType.Plane ? new Vector3(10, 0, 10) : type == PrimitiveType.Quad ? new Vector3(1, 1, 0) : Vector3.one;
            Mesh mesh = Mesh.Box(type.ToString(), size);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public struct Scene { public string name => "main"; public bool IsValid() => true; }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject { get => owner; internal set => owner = value; }
        public Transform transform => owner?.transform;
        public override string name { get => owner?.name ?? base.name; set { if (owner != null) owner.name = value; else base.name = value; } }
        public string tag { get => owner.tag; set => owner.tag = value; }
        public bool CompareTag(string t) => owner.CompareTag(t);

        internal void StandInAttach(GameObject go)
        {
            owner = go;
            if (!go.components.Contains(this)) go.components.Add(this);
        }
        // Copies the state a stand-in component keeps outside serialized fields.
        internal virtual void StandInCopyState(Component to, Dictionary<object, object> map) { }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => owner.GetComponents(results);
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => owner.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => owner.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => owner.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => owner.SendMessage(method, value, options);
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        internal bool awoken, started;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (!(this is MonoBehaviour b) || !awoken || owner == null || !owner.activeInHierarchy) return;
                b.StandInSend(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => isEnabled && owner != null && owner.activeInHierarchy && !destroyed;
        internal void StandInWake(bool fresh)
        {
            if (!(this is MonoBehaviour b)) { awoken = true; return; }
            if (!awoken) { awoken = true; b.StandInSend("Awake"); }
            if (isEnabled && !destroyed && owner.activeInHierarchy) b.StandInSend("OnEnable");
        }
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo StandInFind(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1 && !x.IsGenericMethod);
            return methods[(type, name)] = m;
        }
        internal bool StandInHas(string name) => StandInFind(GetType(), name) != null;
        internal object StandInSend(string name, object arg = null)
        {
            MethodInfo m = StandInFind(GetType(), name);
            if (m == null) return null;
            try
            {
                object result = m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { arg });
                // Only a Start that returns an enumerator is run as a coroutine, unlike Unity,
                // which also runs messages such as collision and trigger callbacks as coroutines
                // when they return one.
                if (result is IEnumerator routine && (name == "Start")) StartCoroutine(routine);
                return result;
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        public bool useGUILayout { get; set; } = true;
        public Coroutine StartCoroutine(IEnumerator routine) => Scheduler.Start(this, routine);
        public Coroutine StartCoroutine(string method) => StartCoroutine((IEnumerator)StandInSend(method));
        public void StopCoroutine(Coroutine routine) => Scheduler.Stop(routine);
        public void StopCoroutine(IEnumerator routine) => Scheduler.Stop(this, routine);
        public void StopAllCoroutines() => Scheduler.StopAll(this);
        public void Invoke(string method, float delay) => Scheduler.Later(delay, () => { if (this) StandInSend(method); }, this, method);
        public void InvokeRepeating(string method, float delay, float rate) => Scheduler.Repeat(this, method, delay, rate);
        public void CancelInvoke() => Scheduler.Cancel(this, null);
        public void CancelInvoke(string method) => Scheduler.Cancel(this, method);
        public bool IsInvoking(string method) => Scheduler.IsInvoking(this, method);
        public static void print(object message) => Debug.Log(message);
    }
}
