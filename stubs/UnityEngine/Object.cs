// Stand-in for Unity's engine (UnityEngine): objects, game objects and components, with the
// lifetime rules that callers rely on (a destroyed object equals null; only active objects are
// found) and the messages that StandInHost sends.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public class Object
    {
        internal bool m_Destroyed;

        public virtual string name { get; set; }

        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// A destroyed object compares equal to null, as Unity's native objects do once freed.
        /// </summary>
        public static bool operator ==(Object x, Object y)
        {
            return IsNull(x) ? IsNull(y) : !IsNull(y) && ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public static implicit operator bool(Object exists)
        {
            return !IsNull(exists);
        }

        public override bool Equals(object other)
        {
            return other is Object o ? this == o : other == null && IsNull(this);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        private static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.m_Destroyed;
        }

        /// <summary>
        /// Destroying is immediate here; Unity defers it to the end of the frame, which no caller
        /// depends on.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go)
            {
                go.transform.SetParent(null);
                StandInHost.Forget(go);
            }
            else if (obj is Component c && !(c is Transform))
            {
                c.gameObject.m_Components.Remove(c);
                c.m_Destroyed = true;
            }
            else if (!(obj is Component))
            {
                obj.m_Destroyed = true;
            }
        }

        /// <summary>
        /// Marks the object's game object so that StandInHost.LoadScene keeps it; as in Unity, it
        /// takes effect on root objects.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.m_Kept = true;
        }

        /// <summary>
        /// As in Unity, only components on active objects are returned (disabled behaviours
        /// included), and none whose object has HideFlags.DontSave.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in StandInHost.Objects)
            {
                if (!go.activeInHierarchy || (go.hideFlags & HideFlags.DontSave) != 0) continue;
                foreach (Component c in go.m_Components)
                {
                    if (c is T t) found.Add(t);
                }
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_Kept;

        public GameObject(string name)
        {
            this.name = name;
            activeSelf = true;
            transform = (Transform)AddComponent(typeof(Transform));
            StandInHost.Objects.Add(this);
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; }

        public bool activeInHierarchy
        {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            if (activeInHierarchy) StandInHost.Activate(this);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>
        /// On an active object a new behaviour gets Awake and OnEnable at once, as in Unity.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this;
            m_Components.Add(c);
            if (c is MonoBehaviour b && activeInHierarchy) StandInHost.Awaken(b);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
            {
                if (c is T t) return t;
            }
            return default(T);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        /// <summary>
        /// As in Unity, a component's name is its game object's name.
        /// </summary>
        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> m_Children = new List<Transform>();
        private Transform m_Parent;

        public Transform parent
        {
            get { return m_Parent; }
            set { SetParent(value); }
        }

        public int childCount
        {
            get { return m_Children.Count; }
        }

        public void SetParent(Transform newParent)
        {
            m_Parent?.m_Children.Remove(this);
            m_Parent = newParent;
            newParent?.m_Children.Add(this);
        }

        /// <summary>
        /// Inactive children are counted and returned too, as in Unity.
        /// </summary>
        public Transform GetChild(int index)
        {
            return m_Children[index];
        }
    }

    public class Behaviour : Component
    {
        private bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (value && this is MonoBehaviour b && b.m_Awoken && gameObject.activeInHierarchy)
                {
                    StandInHost.Send(b, "OnEnable");
                }
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        internal bool m_Started;

        /// <summary>
        /// Runs the routine to its first yield now; StandInHost resumes it in later frames.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine co = new Coroutine(this, routine);
            StandInHost.Coroutines.Add(co);
            StandInHost.Step(co);
            return co;
        }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; }
    }

    /// <summary>
    /// A running coroutine: the stack of routines (a yielded IEnumerator runs nested on top of the
    /// one that yielded it) and what the top one waits for.
    /// </summary>
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Routines = new Stack<IEnumerator>();
        internal bool m_AtEndOfFrame;
        internal int m_Frame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Routines.Push(routine);
        }
    }

    public sealed class WaitForEndOfFrame
    {
    }
}
