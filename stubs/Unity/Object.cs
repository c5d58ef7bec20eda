// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Transform,
// RectTransform, Behaviour, MonoBehaviour and their attributes): a real hierarchy with real
// transform math, components found by type (interfaces too), Instantiate that clones serialized
// fields, Destroy at the end of the frame, and "destroyed equals null" as in Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        string m_name = "";
        internal bool m_destroyed;
        public HideFlags hideFlags;

        public virtual string name { get => m_name; set => m_name = value ?? ""; }

        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && IsNull(this);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool world_position_stays) where T : Object =>
            (T)Cloner.Clone(original, parent, world_position_stays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Cloner.Clone(original, parent, false, position, rotation);
        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null, null);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            Engine.DestroyLater(obj, t);
        }
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        /// <summary>
        /// The flag is ignored and assets are destroyed like any other object, whereas Unity
        /// refuses to destroy an asset unless allow_destroying_assets is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allow_destroying_assets) => Engine.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // A child or its component marks the whole hierarchy from its root as kept, whereas
            // Unity only keeps root objects and warns when given anything else.
            if (go != null) go.transform.root.gameObject.m_dont_destroy = true;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool include_inactive) where T : Object
        {
            if (typeof(GameObject).IsAssignableFrom(typeof(T)))
                return Engine.SceneObjects().Where(g => include_inactive || g.activeInHierarchy).Cast<T>().ToArray();
            return Engine.SceneObjects().Where(g => include_inactive || g.activeInHierarchy)
                .SelectMany(g => g.m_components).OfType<T>().ToArray();
        }
    }

    public class GameObject : Object
    {
        internal List<Component> m_components = new List<Component>();
        internal bool m_active_self = true;
        internal bool m_dont_destroy;
        internal bool m_is_asset;
        Transform m_transform;

        public string tag = "Untagged";
        public int layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_is_asset = Engine.s_building_assets;
            m_transform = new Transform();
            m_transform.m_game_object = this;
            m_components.Add(m_transform);
            Engine.Register(this);
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => m_transform;
        public bool activeSelf => m_active_self;
        public bool activeInHierarchy => m_active_self && !m_destroyed && (m_transform.m_parent == null || m_transform.m_parent.gameObject.activeInHierarchy);
        public Scene scene => m_is_asset || IsAssetRoot() ? default : SceneManager.GetActiveScene();
        bool IsAssetRoot() => transform.root.gameObject.m_is_asset;
        internal bool IsLive => !m_destroyed && !transform.root.gameObject.m_is_asset;

        public void SetActive(bool value)
        {
            if (value == m_active_self) return;
            var was = activeInHierarchy;
            m_active_self = value;
            var now = activeInHierarchy;
            if (was != now) Engine.ActivationChanged(this, now);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (req != null && GetComponent(req) == null) AddComponent(req);
            if (type == typeof(RectTransform) || type == typeof(Transform))
            {
                if (type == typeof(RectTransform) && !(m_transform is RectTransform)) ReplaceTransform(new RectTransform());
                return m_transform;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_game_object = this;
            m_components.Add(c);
            Engine.ComponentAdded(c);
            return c;
        }

        void ReplaceTransform(Transform t)
        {
            var old = m_transform;
            t.m_game_object = this;
            t.m_local_position = old.m_local_position;
            t.m_local_rotation = old.m_local_rotation;
            t.m_local_scale = old.m_local_scale;
            t.m_children = old.m_children;
            foreach (var ch in t.m_children) ch.m_parent = t;
            t.m_parent = old.m_parent;
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = t;
            m_components[m_components.IndexOf(old)] = t;
            m_transform = t;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.m_destroyed);
        public Component GetComponent(string type) => m_components.FirstOrDefault(c => c.GetType().Name == type && !c.m_destroyed);
        public T[] GetComponents<T>() => m_components.Where(c => c is T && !c.m_destroyed).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T GetComponentInChildren<T>(bool include_inactive) => GetComponentsInChildren<T>(include_inactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool include_inactive)
        {
            var list = new List<T>();
            Collect(this, include_inactive, list);
            return list.ToArray();
        }
        static void Collect<T>(GameObject go, bool include_inactive, List<T> list)
        {
            if (!include_inactive && !go.activeInHierarchy) return;
            list.AddRange(go.GetComponents<T>());
            foreach (var ch in go.transform.m_children.ToArray()) Collect(ch.gameObject, include_inactive, list);
        }
        public T GetComponentInParent<T>() => GetComponentsInParent<T>().FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool include_inactive = false)
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.m_parent)
                if (include_inactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        /// <summary>Finds an active object by name, or by a path of names separated by '/'.</summary>
        public static GameObject Find(string name)
        {
            var parts = name.Trim('/').Split('/');
            foreach (var go in Engine.SceneObjects())
            {
                if (!go.activeInHierarchy || go.name != parts[parts.Length - 1]) continue;
                var t = go.transform;
                bool ok = true;
                for (int i = parts.Length - 2; i >= 0 && ok; i--) { t = t.m_parent; ok = t != null && t.name == parts[i]; }
                if (ok && (!name.StartsWith("/") || t.m_parent == null)) return go;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The mesh gets only the few vertices from PrimitiveVertices, with no triangles,
            // normals or UVs; Unity's built-in primitive meshes carry full geometry.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString(), vertices = PrimitiveVertices(type) };
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                // Cylinder, Plane and Quad all fall here and get a BoxCollider, whereas Unity
                // gives a Cylinder a CapsuleCollider and a Plane or Quad a MeshCollider.
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        /// <summary>A blank mesh's vertices: the primitive's corners (or axis ends), and the middle of a plane or quad.</summary>
        static Vector3[] PrimitiveVertices(PrimitiveType type)
        {
            var h = type == PrimitiveType.Plane ? 5f : 0.5f;
            var tall = type == PrimitiveType.Cylinder || type == PrimitiveType.Capsule ? 1f : 0.5f;
            if (type == PrimitiveType.Plane || type == PrimitiveType.Quad)
                return new[] { Vector3.zero, new Vector3(-h, 0, -h), new Vector3(h, 0, -h), new Vector3(-h, 0, h), new Vector3(h, 0, h) };
            return new[] { new Vector3(-0.5f, -tall, -0.5f), new Vector3(0.5f, -tall, -0.5f), new Vector3(-0.5f, -tall, 0.5f), new Vector3(0.5f, -tall, 0.5f),
                new Vector3(-0.5f, tall, -0.5f), new Vector3(0.5f, tall, -0.5f), new Vector3(-0.5f, tall, 0.5f), new Vector3(0.5f, tall, 0.5f) };
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        internal GameObject m_game_object;
        public GameObject gameObject => m_game_object;
        public Transform transform => m_game_object.transform;
        public string tag { get => m_game_object.tag; set => m_game_object.tag = value; }
        public override string name { get => m_game_object.name; set => m_game_object.name = value; }
        public bool CompareTag(string t) => m_game_object.tag == t;
        public T GetComponent<T>() => m_game_object.GetComponent<T>();
        public Component GetComponent(Type type) => m_game_object.GetComponent(type);
        public T[] GetComponents<T>() => m_game_object.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_game_object.GetComponents(results);
        public T GetComponentInChildren<T>() => m_game_object.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool include_inactive) => m_game_object.GetComponentInChildren<T>(include_inactive);
        public T[] GetComponentsInChildren<T>() => m_game_object.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool include_inactive) => m_game_object.GetComponentsInChildren<T>(include_inactive);
        public T GetComponentInParent<T>() => m_game_object.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>(bool include_inactive = false) => m_game_object.GetComponentsInParent<T>(include_inactive);
    }

    public class Behaviour : Component
    {
        [SerializeField] internal bool m_Enabled = true;
        internal bool m_awoken, m_started, m_on_enable_called;
        internal int m_order;
        internal long m_sequence;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                Engine.EnabledChanged(this);
            }
        }
        public bool isActiveAndEnabled => m_Enabled && m_game_object != null && m_game_object.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal List<Coroutine> m_coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine) => Coroutine.Start(this, routine, null);
        public Coroutine StartCoroutine(string method_name) => StartCoroutine(method_name, null);
        public Coroutine StartCoroutine(string method_name, object value)
        {
            var m = Engine.FindMethod(GetType(), method_name);
            var routine = (IEnumerator)m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { value });
            return Coroutine.Start(this, routine, method_name);
        }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in m_coroutines.ToArray()) if (c.m_root == routine) c.Stop(); }
        public void StopCoroutine(Coroutine routine) { routine?.Stop(); }
        public void StopCoroutine(string method_name) { foreach (var c in m_coroutines.ToArray()) if (c.m_method_name == method_name) c.Stop(); }
        public void StopAllCoroutines() { foreach (var c in m_coroutines.ToArray()) c.Stop(); }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        internal Vector3 m_local_position;
        internal Quaternion m_local_rotation = Quaternion.identity;
        internal Vector3 m_local_scale = Vector3.one;

        public bool hasChanged { get; set; }

        public Vector3 localPosition { get => m_local_position; set { m_local_position = value; hasChanged = true; } }
        public Quaternion localRotation { get => m_local_rotation; set { m_local_rotation = Quaternion.Normalize(value); hasChanged = true; } }
        public Vector3 localScale { get => m_local_scale; set { m_local_scale = value; hasChanged = true; } }
        public Vector3 localEulerAngles { get => m_local_rotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Matrix4x4 localToWorldMatrix => m_parent == null ? Matrix4x4.TRS(m_local_position, m_local_rotation, m_local_scale)
            : m_parent.localToWorldMatrix * Matrix4x4.TRS(m_local_position, m_local_rotation, m_local_scale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => m_parent == null ? m_local_position : m_parent.TransformPoint(m_local_position);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? m_local_rotation : m_parent.rotation * m_local_rotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => m_parent == null ? m_local_scale : Vector3.Scale(m_parent.lossyScale, m_local_scale);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void SetPositionAndRotation(Vector3 p, Quaternion q) { position = p; rotation = q; }
        public void Rotate(Vector3 euler) => Rotate(euler, Space.Self);
        public void Rotate(Vector3 euler, Space space)
        {
            var q = Quaternion.Euler(euler);
            if (space == Space.Self) localRotation = m_local_rotation * q;
            else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        public Transform GetChild(int i) => m_children[i];
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_parent) return;
            var was = gameObject.activeInHierarchy;
            var pos = position; var rot = rotation; var scale = lossyScale;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                var ps = p == null ? Vector3.one : p.lossyScale;
                m_local_scale = new Vector3(ps.x != 0 ? scale.x / ps.x : 0, ps.y != 0 ? scale.y / ps.y : 0, ps.z != 0 ? scale.z / ps.z : 0);
            }
            var now = gameObject.activeInHierarchy;
            if (was != now) Engine.ActivationChanged(gameObject, now);
        }
        public int GetSiblingIndex() => m_parent == null ? Engine.RootIndex(this) : m_parent.m_children.IndexOf(this);
        public void SetSiblingIndex(int i)
        {
            // A root object's order is left as it is here, whereas Unity's SetSiblingIndex also
            // reorders the root objects of a scene.
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(Mathf.Clamp(i, 0, m_parent.m_children.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);

        /// <summary>Finds a child by name, or a descendant by a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.m_children.FirstOrDefault(c => c.name == part && !c.m_destroyed);
                if (t == null) return null;
            }
            return t;
        }

        public string GetPath() => m_parent == null ? name : m_parent.GetPath() + "/" + name;
    }

    public enum Space { World, Self }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type t) { m_Type0 = t; }
        public RequireComponent(Type t0, Type t1) { m_Type0 = t0; m_Type1 = t1; }
        public RequireComponent(Type t0, Type t1, Type t2) { m_Type0 = t0; m_Type1 = t1; m_Type2 = t2; }
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    /// <summary>
    /// The header text is dropped here, whereas Unity's HeaderAttribute keeps it in its header
    /// field.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    /// <summary>
    /// The bounds are dropped here, whereas Unity's RangeAttribute keeps them in its min and max
    /// fields, and MinAttribute below likewise keeps its min in Unity.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class MinAttribute : Attribute { public MinAttribute(float min) { } }
}
