// Stand-in for the Unity engine (not Unity's code): objects and their lifetime, game objects,
// components, the transform hierarchy, behaviours with their messages, and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        string objectName;
        internal bool destroyed, doomed;
        internal static readonly List<Object> pending = new List<Object>();

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        // A destroyed object equals null and converts to false, as Unity's do.
        static Object Live(Object o) => o is null || o.destroyed ? null : o;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(Live(a), Live(b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Live(o) != null;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        // Destroy takes effect at the end of the frame (Player.EndOfFrame calls FlushDestroys).
        public static void Destroy(Object obj)
        {
            if (!obj || obj.doomed) return;
            obj.doomed = true;
            pending.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj) obj.Kill();
        }

        internal virtual void Kill() => destroyed = true;

        internal static void FlushDestroys()
        {
            for (int i = 0; i < pending.Count; i++) pending[i].Kill();
            pending.Clear();
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                // An object that is neither a game object nor a component is shallow-copied and
                // keeps the original's name here. Unity's copy gets "(Clone)" added to its name.
                var copy = (T)original.MemberwiseClone();
                copy.doomed = false;
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject root = source.Copy(map);
            root.name = source.name + "(Clone)";
            foreach (Object o in map.Values) if (o is Component c) c.Remap(map);
            Transform t = root.transform, s = source.transform;
            if (worldPositionStays) { t.localPosition = s.position; t.localRotation = s.rotation; t.localScale = s.lossyScale; }
            t.SetParent(parent, worldPositionStays);
            if (root.activeInHierarchy) root.Propagate(true);
            return (T)map[original];
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (GameObject g in GameObject.all)
                if (!g.destroyed && g.activeInHierarchy)
                    foreach (Component c in g.components) if (c is T t) return t;
            return null;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name) : this(name, true) { }

        GameObject(string name, bool withTransform)
        {
            this.name = name;
            all.Add(this);
            if (withTransform) components.Add(new Transform { go = this });
        }

        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parentTransform == null || transform.parentTransform.go.activeInHierarchy);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            g.AddComponent<MeshRenderer>();
            // Every primitive gets a plain Collider here. Unity adds a shape-specific collider
            // instead, such as BoxCollider for a cube, SphereCollider for a sphere,
            // CapsuleCollider for a capsule or MeshCollider for a plane or quad.
            g.AddComponent<Collider>();
            return g;
        }

        /// <summary>
        /// Only an exact name match is found here. Unity treats a name containing '/' as a path
        /// through the hierarchy.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject g in all) if (!g.destroyed && g.name == name && g.activeInHierarchy) return g;
            return null;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Awake (and OnEnable) run inside AddComponent when the object is active.
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour b)
            {
                MonoBehaviour.all.Add(b);
                if (activeInHierarchy) b.Activate();
            }
            return c;
        }

        public void SetActive(bool value)
        {
            if (value == active) return;
            bool was = activeInHierarchy;
            active = value;
            ActiveChanged(was);
        }

        internal void ActiveChanged(bool was)
        {
            if (activeInHierarchy != was) Propagate(!was);
        }

        // Called when this object's activeInHierarchy turned to `now`: wakes or disables its behaviours
        // and those of its self-active children.
        internal void Propagate(bool now)
        {
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour b && !b.destroyed) { if (now) b.Activate(); else b.Deactivate(); }
            foreach (Transform child in transform.children.ToArray()) if (child.go.active) child.go.Propagate(now);
        }

        internal override void Kill()
        {
            if (destroyed) return;
            if (activeInHierarchy) Propagate(false);
            Bury();
            transform.parentTransform?.children.Remove(transform);
        }

        void Bury()
        {
            foreach (Component c in components.ToArray()) if (c is MonoBehaviour b && b.awoken && !b.destroyed) b.Send(Message.OnDestroy);
            foreach (Transform child in transform.children.ToArray()) child.go.Bury();
            destroyed = true;
            foreach (Component c in components) c.destroyed = true;
        }

        internal GameObject Copy(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name, false) { active = active, layer = layer, hideFlags = hideFlags };
            map[this] = copy;
            foreach (Component c in components)
            {
                Component k = c.CopyFor(copy);
                map[c] = k;
                copy.components.Add(k);
                if (k is MonoBehaviour b) MonoBehaviour.all.Add(b);
            }
            foreach (Transform child in transform.children)
            {
                Transform t = child.go.Copy(map).transform;
                t.parentTransform = copy.transform;
                copy.transform.children.Add(t);
            }
            return copy;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T t) return t;
            return default;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(list, includeInactive, AboveActive, true);
            return list.Count > 0 ? list[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(results, includeInactive, AboveActive, false);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parentTransform)
                if (t.go.activeInHierarchy)
                    foreach (Component c in t.go.components) if (c is T found) return found;
            return default;
        }

        bool AboveActive => transform.parentTransform == null || transform.parentTransform.go.activeInHierarchy;

        void Collect<T>(List<T> into, bool includeInactive, bool activeAbove, bool one)
        {
            bool on = activeAbove && active;
            if (!on && !includeInactive) return;
            foreach (Component c in components)
                if (c is T t) { into.Add(t); if (one) return; }
            foreach (Transform child in transform.children)
            {
                child.go.Collect(into, includeInactive, on, one);
                if (one && into.Count > 0) return;
            }
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();

        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);

        internal override void Kill()
        {
            // Destroying a Transform is silently ignored here. Unity also refuses it, but logs an
            // error telling the caller to destroy the game object instead.
            if (destroyed || this is Transform) return;
            go.components.Remove(this);
            destroyed = true;
        }

        internal virtual Component CopyFor(GameObject owner)
        {
            var copy = (Component)MemberwiseClone();
            copy.go = owner;
            copy.destroyed = copy.doomed = false;
            return copy;
        }

        // After an Instantiate: fields (and arrays/lists) pointing into the copied hierarchy are
        // pointed at the copies; arrays and lists are copied, as Unity's serialised copy does.
        internal void Remap(Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in Fields(GetType()))
            {
                object value = f.GetValue(this);
                if (value is Object o) { if (map.TryGetValue(o, out Object n)) f.SetValue(this, n); }
                else if (value is Array array)
                {
                    var copy = (Array)array.Clone();
                    if (Holds(array.GetType().GetElementType()))
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object e && map.TryGetValue(e, out Object n)) copy.SetValue(n, i);
                    f.SetValue(this, copy);
                }
                else if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
                {
                    var copy = (IList)Activator.CreateInstance(value.GetType(), value);
                    if (Holds(value.GetType().GetGenericArguments()[0]))
                        for (int i = 0; i < copy.Count; i++)
                            if (copy[i] is Object e && map.TryGetValue(e, out Object n)) copy[i] = n;
                    f.SetValue(this, copy);
                }
            }
        }

        static bool Holds(Type element) => typeof(Object).IsAssignableFrom(element) || element.IsAssignableFrom(typeof(Object));

        static FieldInfo[] Fields(Type type)
        {
            if (fields.TryGetValue(type, out FieldInfo[] found)) return found;
            var list = new List<FieldInfo>();
            for (Type t = type; t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(Transform); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return fields[type] = list.ToArray();
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => parentTransform;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        /// <summary>
        /// Only direct children with exactly this name are matched here. Unity's Transform.Find
        /// treats a name containing '/' as a path down the hierarchy.
        /// </summary>
        public Transform Find(string name)
        {
            foreach (Transform child in children) if (child.name == name) return child;
            return null;
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        /// <summary>
        /// The relativeTo argument is ignored in both Rotate overloads, so the rotation is always
        /// applied in local space. With Space.World, Unity rotates about world axes instead.
        /// </summary>
        public void Rotate(Vector3 axis, float angle, Space relativeTo) => localRotation = localRotation * Quaternion.AngleAxis(angle, axis);
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo) => localRotation = localRotation * Quaternion.Euler(xAngle, yAngle, zAngle);

        public void LookAt(Vector3 worldPosition)
        {
            Vector3 direction = worldPosition - position;
            if (direction.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(direction, Vector3.up);
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, parentTransform)) return;
            bool was = go.activeInHierarchy;
            Vector3 p = position, s = lossyScale;
            Quaternion r = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = p;
                rotation = r;
                Vector3 above = parent == null ? Vector3.one : parent.lossyScale;
                localScale = new Vector3(Divide(s.x, above.x), Divide(s.y, above.y), Divide(s.z, above.z));
            }
            go.ActiveChanged(was);
        }

        static float Divide(float a, float b) => b == 0f ? a : a / b;

        internal override Component CopyFor(GameObject owner)
        {
            var copy = (Transform)base.CopyFor(owner);
            copy.parentTransform = null;
            copy.children = new List<Transform>();
            return copy;
        }
    }

    public class Behaviour : Component
    {
        bool on = true;

        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (this is MonoBehaviour b && b.awoken && !destroyed && go.activeInHierarchy) b.Send(value ? Message.OnEnable : Message.OnDisable);
            }
        }

        public bool isActiveAndEnabled => on && !destroyed && go.activeInHierarchy;
    }

    /// <summary>
    /// Only these messages are ever looked up and sent here. Others that Unity calls, such as
    /// FixedUpdate, OnApplicationQuit or the physics callbacks, never run in this stub.
    /// </summary>
    internal enum Message { Awake, Start, Update, LateUpdate, OnGUI, OnEnable, OnDisable, OnDestroy }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> all = new List<MonoBehaviour>();
        static readonly Dictionary<Type, MethodInfo[]> cache = new Dictionary<Type, MethodInfo[]>();
        internal bool awoken, started;
        MethodInfo[] messages;

        // Messages are private or public instance methods without parameters, found once per type.
        internal bool Has(Message m) => Messages[(int)m] != null;

        MethodInfo[] Messages
        {
            get
            {
                if (messages != null) return messages;
                Type type = GetType();
                if (cache.TryGetValue(type, out messages)) return messages;
                string[] names = Enum.GetNames(typeof(Message));
                messages = new MethodInfo[names.Length];
                for (int i = 0; i < names.Length; i++)
                    for (Type t = type; t != typeof(MonoBehaviour) && messages[i] == null; t = t.BaseType)
                        messages[i] = t.GetMethod(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return cache[type] = messages;
            }
        }

        // An exception thrown by a message is logged and the frame goes on, as in Unity.
        internal void Send(Message m)
        {
            MethodInfo method = Messages[(int)m];
            if (method == null) return;
            try { method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal void Activate()
        {
            if (!awoken) { awoken = true; Send(Message.Awake); }
            if (enabled && !destroyed) Send(Message.OnEnable);
        }

        internal void Deactivate()
        {
            if (awoken && enabled) Send(Message.OnDisable);
            StopAllCoroutines();
        }

        internal override void Kill()
        {
            if (destroyed) return;
            if (awoken)
            {
                if (enabled && go.activeInHierarchy) Send(Message.OnDisable);
                Send(Message.OnDestroy);
            }
            StopAllCoroutines();
            base.Kill();
        }

        internal override Component CopyFor(GameObject owner)
        {
            var copy = (MonoBehaviour)base.CopyFor(owner);
            copy.awoken = copy.started = false;
            return copy;
        }

        // The coroutine runs at once up to its first yield, then once a frame after Update.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = this };
            c.stack.Push(routine);
            Coroutine.running.Add(c);
            c.Step();
            return c;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.owner == this) routine.done = true;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in Coroutine.running) if (ReferenceEquals(c.owner, this)) c.done = true;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    // Resources.UnloadUnusedAssets returns one; it is done at once, so a coroutine waiting on it goes
    // on in the next frame.
    public class AsyncOperation : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> running = new List<Coroutine>();
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal object wait;
        internal float until;
        internal int frame;
        internal bool done;

        internal bool AtEndOfFrame => wait is WaitForEndOfFrame;

        // Ready in the coroutine pass of a later frame than the one it yielded in.
        internal bool Ready => Time.frameCount > frame && (wait is WaitForSeconds ? Time.time >= until : !(wait is Coroutine c) || c.done);

        // Runs until the next yield; a yielded IEnumerator runs to completion before its caller goes on.
        internal void Step()
        {
            while (!done)
            {
                if (owner.destroyed) { done = true; return; }
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { done = true; Debug.LogException(e); return; }
                if (done) return;
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0) done = true;
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator inner) { stack.Push(inner); continue; }
                wait = yielded;
                frame = Time.frameCount;
                if (yielded is WaitForSeconds w) until = Time.time + w.seconds;
                return;
            }
        }
    }
}
