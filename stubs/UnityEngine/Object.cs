// Stand-in for the Unity engine's API, for running the mod outside the game.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        static int s_nextId;
        int _id = Interlocked.Increment(ref s_nextId);
        string _name = "";
        internal bool destroyed;

        public virtual string name
        {
            get { return _name; }
            set { _name = value; }
        }

        public int GetInstanceID()
        {
            return _id;
        }

        // Gives a memberwise copy its own identity.
        internal void NewIdentity()
        {
            _id = Interlocked.Increment(ref s_nextId);
            destroyed = false;
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
        }

        // A reference that is null or points at a destroyed object.
        internal static bool IsDead(Object o)
        {
            return o is null || o.destroyed;
        }

        public static void Destroy(Object obj)
        {
            if (IsDead(obj)) return;
            // Unity destroys the object at the end of the frame, but this stub marks it destroyed
            // at once, so it compares equal to null right after Destroy.
            obj.DestroyNow();
        }

        // There are no scene loads here, so every object is kept already.
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static GameObject Instantiate(GameObject original)
        {
            if (IsDead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var copy = original.CloneTree();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aDead = IsDead(a), bDead = IsDead(b);
            if (aDead || bDead) return aDead && bDead;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            if (other is null) return destroyed;
            return other is Object o && this == o;
        }

        public override int GetHashCode()
        {
            return _id;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;

        public override string name
        {
            get { return owner is null ? base.name : owner.name; }
            set
            {
                if (owner is null) base.name = value;
                else owner.name = value;
            }
        }

        public T GetComponent<T>()
        {
            return owner.GetComponent<T>();
        }

        public T[] GetComponentsInChildren<T>()
        {
            return owner.GetComponentsInChildren<T>(false);
        }

        // Memberwise copy for Instantiate; the new GameObject attaches it.
        internal Component CloneForCopy()
        {
            var c = (Component)MemberwiseClone();
            c.NewIdentity();
            c.owner = null;
            c.OnCloned();
            return c;
        }

        internal virtual void OnCloned()
        {
        }

        /// <summary>
        /// Unity refuses to destroy a Transform and logs an error, but this stub returns without a
        /// message.
        /// </summary>
        internal override void DestroyNow()
        {
            // A Transform lives and dies with its GameObject.
            if (this is Transform) return;
            owner?.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    /// Runs LateUpdate on the live MonoBehaviours; the host calls RunFrame once per frame.
    public static class EngineLoop
    {
        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static readonly Dictionary<Type, MethodInfo> s_lateUpdate = new Dictionary<Type, MethodInfo>();

        internal static void Register(MonoBehaviour behaviour)
        {
            s_behaviours.Add(behaviour);
        }

        public static void RunFrame()
        {
            s_behaviours.RemoveAll(b => b.destroyed);
            // Behaviours added while this frame runs are not in the snapshot and start next frame.
            var frame = s_behaviours.ToArray();
            foreach (var b in frame)
            {
                if (b.destroyed || Object.IsDead(b.owner) || !b.owner.activeInHierarchy) continue;
                var method = FindLateUpdate(b.GetType());
                if (method == null) continue;
                try
                {
                    method.Invoke(b, null);
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    // Unity logs an exception thrown from LateUpdate and goes on with the other
                    // behaviours, but here it is rethrown with its original stack, which ends
                    // RunFrame.
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            }
        }

        static MethodInfo FindLateUpdate(Type type)
        {
            if (s_lateUpdate.TryGetValue(type, out var found)) return found;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod("LateUpdate", flags, null, Type.EmptyTypes, null);
                if (m != null && !m.IsAbstract)
                {
                    found = m;
                    break;
                }
            }
            s_lateUpdate[type] = found;
            return found;
        }
    }
}
