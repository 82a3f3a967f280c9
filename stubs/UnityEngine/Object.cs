// Stand-in for the Unity engine: objects, the scene graph and the MonoBehaviour messages.
// Nothing is drawn; a host advances time with EngineHost.Advance and clears the scene with
// EngineHost.Clear.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public class Object
    {
        internal bool m_destroyed;

        private string m_name = string.Empty;

        public virtual string name { get => m_name; set => m_name = value; }

        internal bool IsAlive => !m_destroyed;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

        public static bool operator ==(Object a, Object b) =>
            IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);

        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, false, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            Clone(original, parent, false, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            Clone(original, parent, worldPositionStays, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Clone(original, null, false, (position, rotation));

        private static T Clone<T>(T original, Transform parent, bool worldStays, (Vector3, Quaternion)? pose)
            where T : Object
        {
            switch (original)
            {
                case Mesh mesh:
                    return (T)(Object)mesh.Copy();
                case Material material:
                    return (T)(Object)new Material(material);
                case GameObject go:
                    return (T)(Object)Cloner.Clone(go, parent, worldStays, pose, out _);
                case Component component:
                    Cloner.Clone(component.gameObject, parent, worldStays, pose, out var map);
                    return (T)map[component];
                default:
                    // Any type other than Mesh, Material, GameObject or Component throws here,
                    // unlike Unity, which can also instantiate other objects such as
                    // ScriptableObject assets.
                    throw new ArgumentException("Can't instantiate " + original);
            }
        }

        /// <summary>
        /// Destroy acts at once in this stub, unlike Unity, which defers destruction to the end of
        /// the current frame, so there the object still compares unequal to null until then.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            switch (obj)
            {
                case GameObject go:
                    go.DestroyTree();
                    break;
                case Transform _:
                    // Destroying a Transform throws here, unlike Unity, which logs an error and
                    // leaves the Transform in place.
                    throw new InvalidOperationException("A Transform can't be destroyed");
                case Component component:
                    component.gameObject.RemoveComponent(component);
                    break;
                default:
                    obj.m_destroyed = true;
                    break;
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // Any GameObject is marked here, root or child, unlike Unity, which only keeps root
            // GameObjects (or components on them) and warns when given one that has a parent.
            if (go != null) go.m_persistent = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        internal bool m_persistent;
        private readonly Transform m_transform;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            m_transform = new Transform { m_gameObject = this };
            m_components.Add(m_transform);
            EngineHost.Roots.Add(this);
        }

        public Transform transform => m_transform;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;

        public bool CompareTag(string value) => tag == value;

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            EngineHost.ActivityChanged(this, was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = AddRaw(type);
            if (activeInHierarchy) EngineHost.Wake(component);
            return component;
        }

        internal Component AddRaw(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.m_gameObject = this;
            m_components.Add(component);
            EngineHost.Register(component);
            return component;
        }

        internal void RemoveComponent(Component component)
        {
            if (component is MonoBehaviour b && b.isActiveAndEnabled && b.m_awoken) EngineHost.Send(b, "OnDisable");
            if (component is MonoBehaviour mb && mb.m_awoken) EngineHost.Send(mb, "OnDestroy");
            m_components.Remove(component);
            component.m_destroyed = true;
            EngineHost.Unregister(component);
        }

        internal void DestroyTree()
        {
            if (activeInHierarchy) EngineHost.ActivityChanged(this, true, force: false);
            foreach (Transform child in transform.Cast<Transform>().ToList()) child.gameObject.DestroyTree();
            foreach (Component c in m_components.ToList())
            {
                if (c is MonoBehaviour mb && mb.m_awoken) EngineHost.Send(mb, "OnDestroy");
                c.m_destroyed = true;
                EngineHost.Unregister(c);
            }
            transform.Detach();
            EngineHost.Roots.Remove(this);
            m_destroyed = true;
        }

        public T GetComponent<T>() => m_components.Where(c => c.IsAlive).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => m_components.Where(c => c.IsAlive).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform) Collect(child.gameObject, includeInactive, found);
        }

        /// <summary>
        /// This stub also returns components found on inactive GameObjects, unlike Unity, whose
        /// default search skips inactive parents.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        public bool CompareTag(string value) => m_gameObject.CompareTag(value);
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public override string ToString() => m_gameObject != null ? m_gameObject.name + " (" + GetType().Name + ")" : GetType().Name;
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb && gameObject.activeInHierarchy && mb.m_awoken)
                    EngineHost.Send(mb, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => IsAlive && m_Enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;

        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            EngineHost.Schedule(this, methodName, time, repeatRate);

        public void CancelInvoke(string methodName) => EngineHost.Cancel(this, methodName);
    }

    public sealed class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Transform m_parent;

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value, true);
        }

        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            if (newParent == m_parent) return;
            Vector3 position = this.position;
            Quaternion rotation = this.rotation;
            Vector3 scale = lossyScale;
            bool was = gameObject.activeInHierarchy;
            Detach();
            m_parent = newParent;
            if (newParent == null) EngineHost.Roots.Add(gameObject);
            else newParent.m_children.Add(this);
            if (worldPositionStays)
            {
                this.position = position;
                this.rotation = rotation;
                Vector3 p = newParent == null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(scale.x / p.x, scale.y / p.y, scale.z / p.z);
            }
            EngineHost.ActivityChanged(gameObject, was);
        }

        internal void Detach()
        {
            if (m_parent != null) m_parent.m_children.Remove(this);
            else EngineHost.Roots.Remove(gameObject);
            m_parent = null;
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return m_parent == null ? local : m_parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);
        public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.m_children.FirstOrDefault(c => c.gameObject.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t.m_parent)
                if (t == ancestor) return true;
            return false;
        }

        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
    }

    // Stand-in only: the host's side of the engine loop, the scene's roots and the live objects.
    public static class EngineHost
    {
        internal static readonly List<GameObject> Roots = new List<GameObject>();
        internal static readonly List<Collider> Colliders = new List<Collider>();
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<Invocation> Invocations = new List<Invocation>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        private sealed class Invocation
        {
            public MonoBehaviour Target;
            public string Method;
            public float Next;
            public float Rate;
        }

        public static float Time { get; private set; }
        public static float DeltaTime { get; private set; }

        // Runs Update and the due invocations, frame by frame, over the given time.
        public static void Advance(float seconds, float frame = 0.1f)
        {
            for (float left = seconds; left > 1e-6f; left -= frame)
            {
                DeltaTime = Mathf.Min(frame, left);
                Time += DeltaTime;
                foreach (MonoBehaviour b in Behaviours.ToList())
                    if (b.isActiveAndEnabled && b.m_awoken) Send(b, "Update");
                foreach (Invocation call in Invocations.ToList())
                {
                    if (call.Next > Time || !Invocations.Contains(call)) continue;
                    call.Next += call.Rate;
                    if (call.Target.isActiveAndEnabled) Send(call.Target, call.Method);
                }
            }
        }

        // Destroys every scene object but the ones kept across loads.
        public static void Clear()
        {
            foreach (GameObject root in Roots.Where(r => !r.m_persistent).ToList()) Object.DestroyImmediate(root);
        }

        internal static void Register(Component component)
        {
            if (component is Collider collider) Colliders.Add(collider);
            if (component is MonoBehaviour behaviour) Behaviours.Add(behaviour);
        }

        internal static void Unregister(Component component)
        {
            if (component is Collider collider) Colliders.Remove(collider);
            if (component is MonoBehaviour behaviour)
            {
                Behaviours.Remove(behaviour);
                Invocations.RemoveAll(i => i.Target == behaviour);
            }
        }

        internal static void Schedule(MonoBehaviour target, string method, float time, float rate) =>
            Invocations.Add(new Invocation { Target = target, Method = method, Next = Time + time, Rate = Mathf.Max(rate, 1e-3f) });

        internal static void Cancel(MonoBehaviour target, string method) =>
            Invocations.RemoveAll(i => ReferenceEquals(i.Target, target) && i.Method == method);

        internal static void Send(MonoBehaviour target, string message)
        {
            Type type = target.GetType();
            if (!Methods.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, message)] = method;
            }
            try
            {
                method?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                // An exception thrown by a message is rethrown to the caller here and breaks off
                // the rest of Advance or of the activation pass, unlike Unity, which logs an
                // exception from Awake, Update or another message and carries on with the other
                // scripts.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        // Awake once, then OnEnable, for a component whose object is active in the scene.
        internal static void Wake(Component component)
        {
            if (!(component is MonoBehaviour mb) || !mb.IsAlive) return;
            if (!mb.m_awoken)
            {
                mb.m_awoken = true;
                Send(mb, "Awake");
            }
            if (mb.isActiveAndEnabled) Send(mb, "OnEnable");
        }

        internal static void ActivityChanged(GameObject go, bool wasActive, bool force = true)
        {
            bool now = force && go.activeInHierarchy;
            if (now == wasActive) return;
            Propagate(go, now);
        }

        private static void Propagate(GameObject go, bool active)
        {
            if (!go.m_activeSelf || go.m_destroyed) return;
            foreach (Component c in go.m_components.ToList())
            {
                if (!(c is MonoBehaviour mb) || !mb.IsAlive) continue;
                if (active) Wake(mb);
                else if (mb.enabled && mb.m_awoken) Send(mb, "OnDisable");
            }
            foreach (Transform child in go.transform) Propagate(child.gameObject, active);
        }

        internal static void Activate(GameObject go)
        {
            if (go.activeInHierarchy) Propagate(go, true);
        }
    }

    // Copies a hierarchy the way Instantiate does: serialized fields copied, references into the
    // copied hierarchy pointed at their copies.
    internal static class Cloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> Fields = new Dictionary<Type, FieldInfo[]>();

        public static GameObject Clone(GameObject original, Transform parent, bool worldStays,
            (Vector3, Quaternion)? pose, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(original, map);
            copy.name = original.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map.ToList())
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
            copy.m_activeSelf = false;
            if (parent != null)
            {
                copy.transform.SetParent(parent, false);
                if (worldStays)
                {
                    copy.transform.position = original.transform.position;
                    copy.transform.rotation = original.transform.rotation;
                }
            }
            if (pose.HasValue)
            {
                copy.transform.position = pose.Value.Item1;
                copy.transform.rotation = pose.Value.Item2;
            }
            copy.m_activeSelf = original.m_activeSelf;
            EngineHost.Activate(copy);
            return copy;
        }

        private static GameObject CopyTree(GameObject original, Dictionary<Object, Object> map, Transform parent = null)
        {
            var copy = new GameObject(original.name) { tag = original.tag, layer = original.layer };
            copy.m_activeSelf = original.m_activeSelf;
            if (parent != null)
            {
                copy.transform.Detach();
                copy.transform.m_parent = parent;
                parent.m_children.Add(copy.transform);
            }
            map[original] = copy;
            map[original.transform] = copy.transform;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (Component c in original.m_components)
                if (!(c is Transform) && c.IsAlive) map[c] = copy.AddRaw(c.GetType());
            foreach (Transform child in original.transform) CopyTree(child.gameObject, map, copy.transform);
            return copy;
        }

        private static FieldInfo[] SerializedFields(Type type)
        {
            if (Fields.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) list.Add(f);
                }
            }
            return Fields[type] = list.ToArray();
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in SerializedFields(from.GetType())) f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _:
                    return value;
                case Delegate _:
                    return null;
                case Array array:
                    Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                    return copy;
                case IList list when value.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) newList.Add(CopyValue(item, map));
                    return newList;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum) return value;
            if (type.IsValueType)
            {
                object boxed = value;
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!f.FieldType.IsPrimitive) f.SetValue(boxed, CopyValue(f.GetValue(value), map));
                return boxed;
            }
            if (!type.IsSerializable) return null;
            object instance = Activator.CreateInstance(type, true);
            CopyFields(value, instance, map);
            return instance;
        }
    }
}
