// Stand-in for UnityEngine (Unity engine): objects, game objects, components and transforms.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        private static int _nextInstanceId = 1;
        private int _instanceId = _nextInstanceId++;
        internal bool Destroyed;

        public Object() { Engine.Live.Add(this); }
        public Object(IntPtr pointer) : this() { }

        public virtual string name { get; set; } = "";

        public int GetInstanceID() => _instanceId;
        internal void TakeNewInstanceId() => _instanceId = _nextInstanceId++;

        private static bool IsDead(Object o) => o is null || o.Destroyed;

        public static bool operator ==(Object a, Object b)
            => IsDead(a) || IsDead(b) ? IsDead(a) && IsDead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => _instanceId;
        public override string ToString() => name;

        /// <summary>Takes effect at the end of the frame, or once the delay has passed.</summary>
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!IsDead(obj)) Engine.ScheduleDestroy(obj, Time.realtimeSinceStartup + Mathf.Max(0f, t));
        }

        public static void DontDestroyOnLoad(Object target) => Engine.Persistent.Add(target);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is GameObject gameObject)
            {
                GameObject copy = Engine.Clone(gameObject);
                copy.transform.SetParent(parent, false);
                return (T)(Object)copy;
            }
            throw new NotSupportedException("Only GameObjects are instantiated here.");
        }

        /// <summary>Components of type T on active objects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
            => Engine.GameObjects().Where(g => g.activeInHierarchy)
                .SelectMany(g => g.Components).OfType<T>().Where(c => !c.Destroyed).ToArray();

        /// <summary>Destroys the object now: used for objects that are not destroyed through the frame.</summary>
        internal virtual void DestroyNow() => Destroyed = true;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class Coroutine { }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent) { Type = requiredComponent; }
        public Type Type { get; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            Components.Add(new Transform { Owner = this });
            Engine.Objects.Add(this);
        }

        public Transform transform => (Transform)Components[0];
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !Destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool wasActive = activeInHierarchy;
            _activeSelf = value;
            if (wasActive != activeInHierarchy) Engine.NotifyActivation(this, activeInHierarchy);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes<RequireComponent>(true))
                if (GetComponent(required.Type) == null) AddComponent(required.Type);
            ConstructorInfo pointerConstructor = type.GetConstructor(new[] { typeof(IntPtr) });
            // The mod's own behaviours have only the IL2CPP pointer constructor.
            var component = (Component)(pointerConstructor != null
                ? pointerConstructor.Invoke(new object[] { IntPtr.Zero })
                : Activator.CreateInstance(type, true));
            component.Owner = this;
            Components.Add(component);
            if (component is Behaviour behaviour && behaviour.enabled && activeInHierarchy) Engine.Send(behaviour, "OnEnable");
            return component;
        }

        public T GetComponent<T>() => Components.Where(c => !c.Destroyed).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => Components.FirstOrDefault(c => !c.Destroyed && type.IsInstanceOfType(c));

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject gameObject, bool includeInactive, List<T> found)
        {
            if (gameObject.Destroyed || (!includeInactive && !gameObject.activeInHierarchy)) return;
            found.AddRange(gameObject.Components.Where(c => !c.Destroyed).OfType<T>());
            foreach (Transform child in gameObject.transform.Children.ToArray())
                Collect(child.gameObject, includeInactive, found);
        }

        /// <summary>Calls the named method on every behaviour of this object.</summary>
        public void SendMessage(string methodName, object value)
        {
            foreach (MonoBehaviour behaviour in Components.OfType<MonoBehaviour>().ToArray())
                if (!behaviour.Destroyed) Engine.Send(behaviour, methodName, value);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var primitive = new GameObject(type.ToString());
            primitive.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString(), vertexCount = type == PrimitiveType.Quad ? 4 : 24 };
            primitive.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            Collider collider = type == PrimitiveType.Sphere ? primitive.AddComponent<SphereCollider>() : primitive.AddComponent<BoxCollider>();
            if (type == PrimitiveType.Quad) ((BoxCollider)collider).size = new Vector3(1f, 1f, 0f);
            return primitive;
        }

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            if (activeInHierarchy) Engine.NotifyActivation(this, false);
            MarkDestroyed();
            transform.SetParent(null, true);
        }

        private void MarkDestroyed()
        {
            Destroyed = true;
            foreach (Component component in Components) component.Destroyed = true;
            Engine.Objects.Remove(this);
            foreach (Transform child in transform.Children) child.gameObject.MarkDestroyed();
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;

        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject => Owner;
        public Transform transform => Owner?.transform;
        public override string name { get => Owner?.name ?? ""; set { if (Owner != null) Owner.name = value; } }

        public T GetComponent<T>() => Owner.GetComponent<T>();
        public T GetComponentInParent<T>() => Owner.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => Owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => Owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => Owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Owner.GetComponentsInChildren<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            if (this is Behaviour behaviour && behaviour.enabled && Owner.activeInHierarchy) Engine.Send(behaviour, "OnDisable");
            Destroyed = true;
            Owner.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (Owner != null && Owner.activeInHierarchy && !Destroyed) Engine.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }

        public void StopCoroutine(Coroutine routine) { }
        public void StopAllCoroutines() { }
        public void CancelInvoke() { }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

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

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point) => rotation * Vector3.Scale(lossyScale, point) + position;

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            Vector3 scale = lossyScale;
            return new Vector3(Divide(local.x, scale.x), Divide(local.y, scale.y), Divide(local.z, scale.z));
        }

        private static float Divide(float value, float scale) => scale == 0f ? 0f : value / scale;

        public void SetPositionAndRotation(Vector3 worldPosition, Quaternion worldRotation)
        {
            rotation = worldRotation;
            position = worldPosition;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (ReferenceEquals(newParent, _parent)) return;
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            _parent?.Children.Remove(this);
            _parent = newParent;
            _parent?.Children.Add(this);
            if (worldPositionStays)
            {
                rotation = worldRotation;
                position = worldPosition;
                Vector3 parentScale = _parent == null ? Vector3.one : _parent.lossyScale;
                localScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
            }
            if (wasActive != gameObject.activeInHierarchy) Engine.NotifyActivation(gameObject, gameObject.activeInHierarchy);
        }

        public bool IsChildOf(Transform candidate)
        {
            for (Transform t = this; t != null; t = t._parent)
                if (ReferenceEquals(t, candidate)) return true;
            return false;
        }

        internal override void DestroyNow() => Owner.DestroyNow();
    }
}
