// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Transform,
// Behaviour, MonoBehaviour, ScriptableObject). Own code written from the plug-in's calls:
// a destroyed object compares equal to null, components are found on a GameObject and its
// children or parents, and Instantiate clones a hierarchy with its components.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextInstanceId = 1;
        private readonly int _instanceId = _nextInstanceId++;
        private string _name = string.Empty;

        internal bool IsDestroyed { get; set; }

        public virtual string name
        {
            get => _name;
            set => _name = value ?? string.Empty;
        }

        public int GetInstanceID() => _instanceId;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.IsDestroyed;
            bool bNull = ReferenceEquals(b, null) || b.IsDestroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }

            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object obj ? this == obj : other == null && IsDestroyed;

        public override int GetHashCode() => _instanceId;

        public override string ToString() => name + " (" + GetType().Name + ")";

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        /// <summary>Destroys at the end of the current frame, or after t seconds of frames.</summary>
        public static void Destroy(Object obj, float t)
        {
            if (obj == null)
            {
                return;
            }

            EngineLoop.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null)
            {
                return;
            }

            obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            IsDestroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)InstantiateObject(original, null, null, null);

        /// <summary>
        /// The clone keeps its world pose because SetParent(parent) uses worldPositionStays true.
        /// Unity's Instantiate(original, parent) does the opposite: it keeps the original's
        /// position and rotation as local values under the parent.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)InstantiateObject(original, parent, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)InstantiateObject(original, null, position, rotation);

        private static Object InstantiateObject(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }

            GameObject sourceObject = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceObject == null)
            {
                // MemberwiseClone also copies the readonly _instanceId, so the copy shares
                // GetInstanceID and GetHashCode with the original, unlike Unity, which gives every
                // new object its own ID. Components cloned through ShallowCopy in CloneInactive
                // share IDs in the same way.
                Object copy = (Object)original.MemberwiseClone();
                copy.IsDestroyed = false;
                copy.name = original.name + "(Clone)";
                return copy;
            }

            GameObject clone = GameObject.CloneHierarchy(sourceObject, parent, position, rotation);
            if (original is GameObject)
            {
                return clone;
            }

            int index = Array.IndexOf(sourceObject.GetComponents<Component>(), (Component)original);
            return clone.GetComponents<Component>()[index];
        }

        internal Object ShallowCopy() => (Object)MemberwiseClone();

        internal void ResetIdentity()
        {
            IsDestroyed = false;
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name)
            : this(name, Array.Empty<Type>())
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rectTransform = components.Any(type => typeof(RectTransform).IsAssignableFrom(type));
            Transform transform = rectTransform ? new RectTransform() : new Transform();
            transform.Attach(this);
            _components.Add(transform);
            EngineLoop.RootObjects.Add(this);
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                {
                    AddComponent(type);
                }
            }
        }

        public Transform transform => (Transform)_components[0];

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy =>
            !IsDestroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value)
            {
                return;
            }

            bool wasActive = activeInHierarchy;
            _activeSelf = value;
            if (!wasActive && activeInHierarchy)
            {
                ActivateHierarchy();
            }
            else if (wasActive && !activeInHierarchy)
            {
                // Unity sends OnDisable only to behaviours that were active in the hierarchy. This
                // stub gathers the whole subtree with includeInactive true, so a child that was
                // already inactive, or a behaviour that was never Awoken, also gets OnDisable
                // here.
                foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (behaviour.enabled)
                    {
                        behaviour.SendMessageIfPresent("OnDisable");
                    }
                }
            }
        }

        internal void ActivateHierarchy()
        {
            foreach (Component component in _components.ToArray())
            {
                if (component is MonoBehaviour behaviour)
                {
                    behaviour.OnBecameActive();
                }
            }

            foreach (Transform child in transform.Children.ToArray())
            {
                if (child.gameObject.activeSelf)
                {
                    child.gameObject.ActivateHierarchy();
                }
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.Attach(this);
            _components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                EngineLoop.Register(behaviour);
                if (activeInHierarchy)
                {
                    behaviour.OnBecameActive();
                }
            }

            return component;
        }

        internal void RemoveComponent(Component component) => _components.Remove(component);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => _components.FirstOrDefault(c => !c.IsDestroyed && type.IsInstanceOfType(c));

        public T[] GetComponents<T>() => _components.Where(c => !c.IsDestroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject gameObject, bool includeInactive, List<T> found)
        {
            if (gameObject.IsDestroyed || (!includeInactive && !gameObject.activeInHierarchy))
            {
                return;
            }

            found.AddRange(gameObject.GetComponents<T>());
            foreach (Transform child in gameObject.transform.Children)
            {
                Collect(child.gameObject, includeInactive, found);
            }
        }

        /// <summary>
        /// Unity's parameterless GetComponentInParent skips inactive GameObjects. This stub does
        /// not check activeInHierarchy, so it can return a component from an inactive object.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                T component = current.gameObject.GetComponent<T>();
                if (component != null)
                {
                    return component;
                }
            }

            return default;
        }

        internal override void DestroyNow()
        {
            if (IsDestroyed)
            {
                return;
            }

            foreach (Transform child in transform.Children.ToArray())
            {
                child.gameObject.DestroyNow();
            }

            bool wasActive = activeInHierarchy;
            foreach (Component component in _components.ToArray())
            {
                if (component is MonoBehaviour behaviour)
                {
                    if (wasActive && behaviour.enabled)
                    {
                        behaviour.SendMessageIfPresent("OnDisable");
                    }

                    if (behaviour.Awoken)
                    {
                        behaviour.SendMessageIfPresent("OnDestroy");
                    }
                }

                component.IsDestroyed = true;
            }

            transform.SetParent(null);
            IsDestroyed = true;
            EngineLoop.RootObjects.Remove(this);
        }

        internal static GameObject CloneHierarchy(GameObject source, Transform parent, Vector3? position, Quaternion? rotation)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject clone = CloneInactive(source, map);
            clone.name = source.name + "(Clone)";
            foreach (Object copy in map.Values)
            {
                RemapReferences(copy, map);
            }

            clone.transform.SetParent(parent);
            if (position.HasValue)
            {
                clone.transform.position = position.Value;
            }

            if (rotation.HasValue)
            {
                clone.transform.rotation = rotation.Value;
            }

            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Value is MonoBehaviour behaviour)
                {
                    EngineLoop.Register(behaviour);
                }
            }

            if (clone.activeInHierarchy)
            {
                clone.ActivateHierarchy();
            }

            return clone;
        }

        private static GameObject CloneInactive(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject clone = new GameObject(source.name, Array.Empty<Type>());
            clone._components.Clear();
            clone._activeSelf = source._activeSelf;
            map[source] = clone;
            foreach (Component component in source._components)
            {
                if (component.IsDestroyed)
                {
                    continue;
                }

                Component copy = (Component)component.ShallowCopy();
                copy.ResetIdentity();
                copy.Attach(clone);
                copy.OnCloned();
                clone._components.Add(copy);
                map[component] = copy;
            }

            foreach (Transform child in source.transform.Children)
            {
                GameObject childClone = CloneInactive(child.gameObject, map);
                childClone.transform.SetParentRaw(clone.transform);
                childClone.transform.localPosition = child.localPosition;
                childClone.transform.localRotation = child.localRotation;
            }

            return clone;
        }

        private static void RemapReferences(Object copy, Dictionary<Object, Object> map)
        {
            for (Type type = copy.GetType(); type != null && type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Object).IsAssignableFrom(field.FieldType)
                        && field.GetValue(copy) is Object value
                        && map.TryGetValue(value, out Object mapped))
                    {
                        field.SetValue(copy, mapped);
                    }
                }
            }
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;

        public GameObject gameObject => _gameObject;

        public Transform transform => _gameObject?.transform;

        public override string name
        {
            get => _gameObject != null ? _gameObject.name : base.name;
            set
            {
                if (_gameObject != null)
                {
                    _gameObject.name = value;
                }
            }
        }

        internal void Attach(GameObject owner) => _gameObject = owner;

        internal virtual void OnCloned()
        {
        }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => _gameObject.GetComponent(type);

        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();

        internal override void DestroyNow()
        {
            if (IsDestroyed)
            {
                return;
            }

            // Unity refuses to destroy a Transform and logs an error. This stub destroys the whole
            // GameObject instead.
            if (this is Transform)
            {
                _gameObject.DestroyNow();
                return;
            }

            if (this is MonoBehaviour behaviour)
            {
                if (behaviour.enabled && _gameObject.activeInHierarchy)
                {
                    behaviour.SendMessageIfPresent("OnDisable");
                }

                if (behaviour.Awoken)
                {
                    behaviour.SendMessageIfPresent("OnDestroy");
                }
            }

            IsDestroyed = true;
            _gameObject.RemoveComponent(this);
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;

        internal List<Transform> Children => _children;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value);
        }

        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        public Vector3 localPosition
        {
            get => _localPosition;
            set => _localPosition = value;
        }

        public Quaternion localRotation
        {
            get => _localRotation;
            set => _localRotation = value;
        }

        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>
        /// Unity applies localScale and the parents' scale to world positions. This stub ignores
        /// scale: the world position is built only from parent positions and rotations, so the
        /// localScale property below has no effect here.
        /// </summary>
        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.position + _parent.rotation * _localPosition;
            set => _localPosition = _parent == null ? value : Inverse(_parent.rotation) * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Inverse(_parent.rotation) * value;
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right => rotation * Vector3.right;

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            SetParentRaw(newParent);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        internal void SetParentRaw(Transform newParent)
        {
            _parent?._children.Remove(this);
            _parent = newParent;
            newParent?._children.Add(this);
            if (newParent == null)
            {
                if (!gameObject.IsDestroyed && !EngineLoop.RootObjects.Contains(gameObject))
                {
                    EngineLoop.RootObjects.Add(gameObject);
                }
            }
            else
            {
                EngineLoop.RootObjects.Remove(gameObject);
            }
        }

        public void SetAsLastSibling()
        {
            if (_parent != null)
            {
                _parent._children.Remove(this);
                _parent._children.Add(this);
            }
        }

        /// <summary>True when this is the parent itself or lies anywhere below it.</summary>
        public bool IsChildOf(Transform parent)
        {
            for (Transform current = this; current != null; current = current.parent)
            {
                if (current == parent)
                {
                    return true;
                }
            }

            return false;
        }

        internal override void OnCloned()
        {
            typeof(Transform).GetField(nameof(_children), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, new List<Transform>());
            _parent = null;
        }

        private static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                {
                    return;
                }

                _enabled = value;
                if (this is MonoBehaviour behaviour && gameObject != null && gameObject.activeInHierarchy && behaviour.Awoken)
                {
                    behaviour.SendMessageIfPresent(value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Awake runs when the behaviour is added to (or its object becomes) an active object, Start
    /// before its first Update, Update/FixedUpdate/LateUpdate every frame while it is enabled and
    /// active, and OnDestroy when it is destroyed. The messages are private methods found by name.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal bool Awoken { get; private set; }

        internal bool Started { get; set; }

        internal void OnBecameActive()
        {
            if (!Awoken)
            {
                Awoken = true;
                SendMessageIfPresent("Awake");
            }

            if (enabled && !IsDestroyed)
            {
                SendMessageIfPresent("OnEnable");
            }
        }

        internal override void OnCloned()
        {
            Awoken = false;
            Started = false;
        }

        internal void SendMessageIfPresent(string message)
        {
            MethodInfo method = FindMessage(GetType(), message);
            if (method == null)
            {
                return;
            }

            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException exception)
            {
                EngineLoop.ReportException(exception.InnerException ?? exception);
            }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            lock (Messages)
            {
                if (!Messages.TryGetValue((type, message), out MethodInfo method))
                {
                    for (Type current = type; current != null && method == null; current = current.BaseType)
                    {
                        method = current.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    }

                    Messages[(type, message)] = method;
                }

                return method;
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        /// <summary>
        /// Unity sends Awake and OnEnable to a new ScriptableObject. This stub only constructs the
        /// instance, so neither message is ever sent.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }
}
