// Stand-in for the Unity engine's API, for running the mod outside the game.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        readonly Transform _transform;
        bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            _transform = new Transform();
            _transform.owner = this;
            components.Add(_transform);
        }

        public Transform transform => _transform;
        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || !_activeSelf) return false;
                var p = _transform.parentInternal;
                return p is null || p.owner.activeInHierarchy;
            }
        }

        /// <summary>
        /// The stub only stores the flag, while Unity also calls OnEnable or OnDisable on the
        /// object's scripts when its active state in the hierarchy changes.
        /// </summary>
        public void SetActive(bool value)
        {
            _activeSelf = value;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components)
            {
                if (c is T t) return t;
            }
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in components)
            {
                if (type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == null) throw new ArgumentNullException(nameof(componentType));
            if (!typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract || componentType == typeof(Transform))
            {
                throw new ArgumentException("Cannot add a component of type " + componentType.FullName);
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            return c;
        }

        internal void Attach(Component c)
        {
            c.owner = this;
            components.Add(c);
            if (c is MonoBehaviour mb) EngineLoop.Register(mb);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        // This object first, then its children depth-first.
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        void Collect<T>(List<T> into, bool includeInactive)
        {
            if (destroyed || (!includeInactive && !activeInHierarchy)) return;
            foreach (var c in components)
            {
                if (c is T t) into.Add(t);
            }
            foreach (var child in _transform.children)
            {
                child.owner.Collect(into, includeInactive);
            }
        }

        internal GameObject CloneTree()
        {
            var copy = new GameObject(name);
            copy._activeSelf = _activeSelf;
            copy._transform.localScale = _transform.localScale;
            foreach (var c in components)
            {
                if (!(c is Transform)) copy.Attach(c.CloneForCopy());
            }
            foreach (var child in _transform.children)
            {
                child.owner.CloneTree()._transform.SetParent(copy._transform, false);
            }
            return copy;
        }

        internal override void DestroyNow()
        {
            _transform.SetParent(null, false);
            MarkDestroyed();
        }

        void MarkDestroyed()
        {
            destroyed = true;
            foreach (var c in components) c.destroyed = true;
            foreach (var child in _transform.children) child.owner.MarkDestroyed();
        }
    }

    public class Transform : Component
    {
        Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform()
        {
        }

        internal Transform parentInternal => _parent;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => _parent;

        /// <summary>
        /// Only local scale enters this matrix in the stub, while Unity's localToWorldMatrix also
        /// folds in the position and rotation of each transform up the chain.
        /// </summary>
        public Matrix4x4 localToWorldMatrix =>
            (_parent is null ? Matrix4x4.identity : _parent.localToWorldMatrix) * Matrix4x4.Scale(localScale);

        /// <summary>
        /// The stub ignores worldPositionStays, while in Unity true changes the local position,
        /// rotation and scale so that the world pose stays the same under the new parent.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            for (var t = parent; !(t is null); t = t._parent)
            {
                if (ReferenceEquals(t, this)) throw new ArgumentException("A transform cannot be parented under itself or its children.");
            }
            _parent?.children.Remove(this);
            _parent = parent;
            parent?.children.Add(this);
        }
    }
}
