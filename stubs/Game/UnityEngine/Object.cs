// Stand-in for Unity's object model (the engine can't be had here): Object, GameObject,
// Component, Behaviour, MonoBehaviour and Transform, with Unity's rules that the plug-in relies on:
// AddComponent runs Awake, Instantiate copies a prefab with its components, fields and children,
// Destroy makes the object compare equal to null. Engine.Step runs one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string _name = "";
        internal bool destroyed;
        private static int s_nextId = 1;
        private readonly int _id = s_nextId++;

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public int GetInstanceID() => _id;
        public override string ToString() => $"{name} ({GetType().FullName})";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);
        public static Object Instantiate(Object original) => Clone(original, null, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, position, rotation);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Clone(original, parent, position, rotation);

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            Transform source = original is Component c ? c.transform : (original as GameObject)?.transform;
            return instantiateInWorldSpace && source != null ? Clone(original, parent, source.position, source.rotation) : Clone(original, parent, null, null);
        }

        private static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original is Component c ? c.gameObject : original as GameObject;
            if (source == null) return Copier.CloneAsset(original);
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = Copier.CloneHierarchy(source, map);
            copy.name = source.name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, false);
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            copy.PlaceInScene();
            return original is Component ? (Object)map[original] : copy;
        }

        /// <summary>
        /// The delay t is ignored and the object is destroyed at once, so it compares equal to null
        /// straight after this call. Unity destroys after t seconds, and no sooner than the end of
        /// the current frame.
        /// </summary>
        public static void Destroy(Object obj, float t = 0f) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            // Destroying a Transform takes its whole GameObject down here, while Unity refuses to
            // destroy a Transform and logs an error.
            if (obj is GameObject go) go.DestroyAll();
            else if (obj is Transform tr) tr.gameObject.DestroyAll();
            else if (obj is Component comp) comp.DestroyComponent();
            else obj.destroyed = true;
        }


        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.s_scene.ToArray().SelectMany(g => g.GetComponentsInChildren<T>()).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Component : Object
    {
        internal bool awoken;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public override string name { get => gameObject?.name ?? base.name; set { if (gameObject != null) gameObject.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
        public bool CompareTag(string tag) => gameObject.tag == tag;

        internal virtual void DestroyComponent()
        {
            if (destroyed) return;
            // Only OnDestroy is called, while Unity first calls OnDisable on an enabled behaviour
            // of an active object.
            if (awoken) Lifecycle.Call(this, "OnDestroy");
            destroyed = true;
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain property: setting it calls neither OnEnable nor OnDisable, while Unity's
        /// setter calls them.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal readonly List<IEnumerator> coroutines = new();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            if (coroutine.Step()) coroutines.Add(routine);
            return coroutine;
        }

        public void Invoke(string methodName, float time) => StartCoroutine(Delayed(methodName, time, -1f));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => StartCoroutine(Delayed(methodName, time, repeatRate));

        private IEnumerator Delayed(string methodName, float time, float repeatRate)
        {
            yield return new WaitForSeconds(time);
            do
            {
                Lifecycle.Call(this, methodName);
                if (repeatRate >= 0f) yield return new WaitForSeconds(repeatRate);
            } while (repeatRate >= 0f);
        }
    }

    public class YieldInstruction { }
    /// <summary>
    /// This class has no keepWaiting and Coroutine.Step does not wait on it, while Unity keeps a
    /// routine waiting as long as keepWaiting is true.
    /// </summary>
    public class CustomYieldInstruction : YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float until;
        public WaitForSeconds(float seconds) => until = Time.time + seconds;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly IEnumerator routine;
        internal Coroutine(IEnumerator routine) => this.routine = routine;

        /// <summary>Runs the routine on to its next wait; false once it has finished.</summary>
        internal bool Step()
        {
            // Only WaitForSeconds holds a routine back. Any other yield, a Coroutine included,
            // resumes at the next step, while Unity waits for a yielded Coroutine to finish.
            if (routine.Current is WaitForSeconds wait && Time.time < wait.until) return true;
            return routine.MoveNext();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_scene = new();
        internal readonly List<Component> components = new();
        internal bool inScene;
        private bool _active = true;

        public Transform transform { get; }
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components) : this(name, true)
        {
            foreach (Type type in components) AddComponent(type);
        }

        /// <summary>inScene false makes an asset: a prefab as a bundle holds it, never awoken or updated.</summary>
        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            if (inScene) { this.inScene = true; s_scene.Add(this); }
        }

        public static GameObject CreateAsset(string name) => new GameObject(name, false);

        /// <summary>
        /// s_scene holds only root objects, because SetParent takes a parented object out of it, so
        /// a child is never found. Unity searches all active objects and also accepts a path with
        /// '/'.
        /// </summary>
        public static GameObject Find(string name) => s_scene.FirstOrDefault(g => g.activeInHierarchy && g.name == name);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Only Awake runs here, while Unity also calls OnEnable on an enabled behaviour added
            // to an active object.
            if (inScene && activeInHierarchy) Wake(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return Array.Empty<T>();
            var result = new List<T>(GetComponents<T>());
            foreach (Transform child in transform.children.ToArray())
                result.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return result.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) result.AddRange(t.gameObject.GetComponents<T>());
            return result.ToArray();
        }

        public bool CompareTag(string tag) => this.tag == tag;

        /// <summary>
        /// Beyond the flag, only activation does anything, by waking components not yet awoken.
        /// Neither OnEnable nor OnDisable is called, unlike in Unity.
        /// </summary>
        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            if (value && inScene) WakeHierarchy();
        }

        internal void PlaceInScene()
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.inScene && t != transform) { MarkInScene(false); WakeHierarchy(); return; }
            MarkInScene(transform.parent == null);
            WakeHierarchy();
        }

        private void MarkInScene(bool isRoot)
        {
            inScene = true;
            if (isRoot && !s_scene.Contains(this)) s_scene.Add(this);
            foreach (Transform child in transform.children) child.gameObject.MarkInScene(false);
        }

        private void WakeHierarchy()
        {
            if (!activeInHierarchy) return;
            foreach (Component component in components.ToArray())
                if (!component.destroyed) Wake(component);
            foreach (Transform child in transform.children.ToArray()) child.gameObject.WakeHierarchy();
        }

        private static void Wake(Component component)
        {
            if (component.awoken) return;
            component.awoken = true;
            Lifecycle.Call(component, "Awake");
        }

        internal void DestroyAll()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyAll();
            foreach (Component component in components.ToArray())
                if (component is not Transform) component.DestroyComponent();
            transform.SetParent(null);
            s_scene.Remove(this);
            transform.destroyed = true;
            destroyed = true;
        }

        /// <summary>Every behaviour of the scene, parents before children.</summary>
        internal static IEnumerable<MonoBehaviour> LiveBehaviours()
        {
            foreach (GameObject root in s_scene.ToArray())
                foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>())
                    if (behaviour.isActiveAndEnabled && !behaviour.destroyed) yield return behaviour;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new();
        private Transform _parent;

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root => _parent == null ? this : _parent.root;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            _parent?.children.Remove(this);
            _parent = newParent;
            newParent?.children.Add(this);
            if (gameObject.inScene)
            {
                if (newParent == null) { if (!GameObject.s_scene.Contains(gameObject)) GameObject.s_scene.Add(gameObject); }
                else GameObject.s_scene.Remove(gameObject);
            }
            if (worldPositionStays) { position = worldPosition; rotation = worldRotation; }
        }

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            Vector3 scale = lossyScale;
            return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public void Rotate(Vector3 eulers) => localRotation = localRotation * Quaternion.Euler(eulers);
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position);
        public void LookAt(Transform target) => LookAt(target.position);
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.gameObject.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public Transform FindChild(string name) => Find(name);
    }

    /// <summary>Calls a lifecycle method (Awake, Start, Update ...) of any visibility, as the engine does.</summary>
    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new();

        public static void Call(object target, string method)
        {
            Type type = target.GetType();
            if (!s_methods.TryGetValue((type, method), out MethodInfo info))
            {
                for (Type t = type; t != null && info == null; t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_methods[(type, method)] = info;
            }
            if (info == null) return;
            try { info.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }

    /// <summary>Copies a prefab's hierarchy as Instantiate does: components with their fields, children, references into the copy remapped.</summary>
    internal static class Copier
    {
        public static GameObject CloneHierarchy(GameObject source, Dictionary<object, object> map)
        {
            var pairs = new List<(Component from, Component to)>();
            GameObject copy = CopyObjects(source, map, pairs);
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            return copy;
        }

        private static GameObject CopyObjects(GameObject source, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var copy = new GameObject(source.name, false) { tag = source.tag, layer = source.layer };
            copy.SetActive(source.activeSelf);
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component component in source.components)
            {
                if (ReferenceEquals(component, source.transform)) continue;
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.gameObject = copy;
                copy.components.Add(clone);
                map[component] = clone;
                pairs.Add((component, clone));
            }
            foreach (Transform child in source.transform.children)
                CopyObjects(child.gameObject, map, pairs).transform.SetParent(copy.transform, false);
            return copy;
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            // readonly fields pass this filter and are set by reflection, while Unity serializes
            // no readonly field. So in Unity, Instantiate leaves those fields at their constructor
            // values.
            for (Type t = from.GetType(); t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((field.IsPublic || field.IsDefined(typeof(SerializeField))) && !field.IsNotSerialized && IsSerialized(field.FieldType))
                        field.SetValue(to, CopyValue(field.GetValue(from), map));
        }

        /// <summary>What Unity serializes, and so copies: values, Objects, lists and arrays of them, [Serializable] classes.</summary>
        private static bool IsSerialized(Type type)
        {
            if (type.IsArray) return IsSerialized(type.GetElementType());
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return IsSerialized(type.GetGenericArguments()[0]);
            // Any struct counts here, while Unity serializes only its own structs and those marked
            // [Serializable].
            return type.IsValueType || type == typeof(string) || typeof(Object).IsAssignableFrom(type) || type.IsSerializable && !typeof(IEnumerable).IsAssignableFrom(type);
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum) return value;
            if (map.TryGetValue(value, out object mapped)) return mapped;
            if (value is Object) return value;
            Type type = value.GetType();
            if (type.IsArray)
            {
                var array = (Array)value;
                var copy = Array.CreateInstance(type.GetElementType()!, array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList source)
            {
                var list = (IList)Activator.CreateInstance(type)!;
                foreach (object item in source) list.Add(CopyValue(item, map));
                return list;
            }
            if (type.IsValueType) return value;
            object result = Activator.CreateInstance(type, true)!;
            // Recording the copy in the map makes it shared: two fields pointing to one plain
            // object get one common copy here. Unity serializes such classes inline, so each field
            // gets its own copy.
            map[value] = result;
            CopyFields(value, result, map);
            return result;
        }

        public static Object CloneAsset(Object original)
        {
            var copy = (Object)Activator.CreateInstance(original.GetType(), true)!;
            CopyFields(original, copy, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
            copy.name = original.name + "(Clone)";
            return copy;
        }
    }
}
