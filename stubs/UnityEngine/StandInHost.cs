// Stand-in for Unity's engine (UnityEngine): the player loop that Unity runs natively, driven by
// a host (the player stand-in or a test) one frame, scene load or input change at a time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class StandInHost
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<string> s_SceneNames = new List<string>();
        private static int s_Frame;

        public static bool QuitRequested { get; internal set; }

        /// <summary>
        /// One frame in Unity's order: Start for behaviours not yet started, Update, coroutines
        /// waiting on null (from an earlier frame), LateUpdate, coroutines waiting on
        /// WaitForEndOfFrame; then the clock steps 1/60 s and key presses stop counting as new.
        /// </summary>
        public static void RunFrame()
        {
            s_Frame++;
            MonoBehaviour[] live = Live();
            foreach (MonoBehaviour b in live)
            {
                if (!b.m_Started && Running(b))
                {
                    b.m_Started = true;
                    Send(b, "Start");
                }
            }
            Each(live, "Update");
            Resume(false);
            Each(live, "LateUpdate");
            Resume(true);
            Time.unscaledTime = s_Frame / 60f;
            Input.s_Down.Clear();
        }

        /// <summary>
        /// Destroys every root object not kept by DontDestroyOnLoad, makes NAME the active scene,
        /// lets populate create the new scene's objects (so they get Awake and OnEnable first, as
        /// a loaded scene's objects do), then fires SceneManager.sceneLoaded.
        /// </summary>
        public static void LoadScene(string name, Action populate = null)
        {
            foreach (GameObject go in Objects.ToArray())
            {
                if (go.transform.parent == null && !go.m_Kept) Object.Destroy(go);
            }
            if (!s_SceneNames.Contains(name)) s_SceneNames.Add(name);
            populate?.Invoke();
            SceneManager.OnLoaded(new Scene(name, s_SceneNames.IndexOf(name)));
        }

        /// <summary>
        /// Mouse0..Mouse6 are keys too, as Unity's KeyCode has them.
        /// </summary>
        public static void SetKey(KeyCode key, bool held)
        {
            if (!held) Input.s_Held.Remove(key);
            else if (Input.s_Held.Add(key)) Input.s_Down.Add(key);
        }

        public static void SetMousePosition(Vector3 position)
        {
            Input.mousePosition = position;
        }

        public static void SetJoystickNames(params string[] names)
        {
            Input.s_JoystickNames = names;
        }

        public static void SetAxis(string axisName, float value)
        {
            Input.s_Axes[axisName] = value;
        }

        public static void SetFocus(bool focused)
        {
            Application.isFocused = focused;
            foreach (MonoBehaviour b in Live())
            {
                if (b.gameObject.activeInHierarchy) Send(b, "OnApplicationFocus", focused);
            }
        }

        internal static MonoBehaviour[] Live()
        {
            return Objects.SelectMany(go => go.m_Components.OfType<MonoBehaviour>()).ToArray();
        }

        private static bool Running(MonoBehaviour b)
        {
            return b != null && b.enabled && b.gameObject.activeInHierarchy;
        }

        private static void Each(MonoBehaviour[] live, string message)
        {
            foreach (MonoBehaviour b in live)
            {
                if (b.m_Started && Running(b)) Send(b, message);
            }
        }

        /// <summary>
        /// Unity stops a coroutine whose behaviour is destroyed or whose object goes inactive.
        /// </summary>
        private static void Resume(bool endOfFrame)
        {
            foreach (Coroutine co in Coroutines.ToArray())
            {
                if (co.m_Owner == null || !co.m_Owner.gameObject.activeInHierarchy) Coroutines.Remove(co);
                else if (co.m_AtEndOfFrame == endOfFrame && (endOfFrame || co.m_Frame < s_Frame)) Step(co);
            }
        }

        /// <summary>
        /// Advances the coroutine to its next wait. A finished nested routine hands back to the
        /// one that yielded it at once, as Unity resumes the outer routine when the inner ends.
        /// </summary>
        internal static void Step(Coroutine co)
        {
            while (co.m_Routines.Count > 0)
            {
                IEnumerator top = co.m_Routines.Peek();
                try
                {
                    if (!top.MoveNext())
                    {
                        co.m_Routines.Pop();
                        continue;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                    break;
                }
                if (top.Current is IEnumerator nested)
                {
                    co.m_Routines.Push(nested);
                    continue;
                }
                co.m_AtEndOfFrame = top.Current is WaitForEndOfFrame;
                co.m_Frame = s_Frame;
                return;
            }
            Coroutines.Remove(co);
        }

        /// <summary>
        /// Calls the message method if the behaviour's class (or a base class) declares one,
        /// private or not. As in Unity, an exception is logged and the frame goes on, and an
        /// IEnumerator result (e.g. from Start) runs as a coroutine.
        /// </summary>
        internal static void Send(MonoBehaviour b, string message, params object[] args)
        {
            const BindingFlags Declared = BindingFlags.DeclaredOnly | BindingFlags.Instance
                | BindingFlags.Public | BindingFlags.NonPublic;
            for (Type t = b.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, Declared);
                if (m == null) continue;
                try
                {
                    object result = m.Invoke(b, m.GetParameters().Length == 0 ? null : args);
                    if (result is IEnumerator routine) b.StartCoroutine(routine);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogError(e.InnerException);
                }
                return;
            }
        }

        internal static void Awaken(MonoBehaviour b)
        {
            if (!b.m_Awoken)
            {
                b.m_Awoken = true;
                Send(b, "Awake");
            }
            if (b.enabled) Send(b, "OnEnable");
        }

        /// <summary>
        /// Called for an object that has just become active in the hierarchy: its behaviours and
        /// those of its active children get Awake (first time only) and OnEnable.
        /// </summary>
        internal static void Activate(GameObject go)
        {
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is MonoBehaviour b) Awaken(b);
            }
            for (int i = 0; i < go.transform.childCount; i++)
            {
                GameObject child = go.transform.GetChild(i).gameObject;
                if (child.activeSelf) Activate(child);
            }
        }

        internal static void Forget(GameObject go)
        {
            for (int i = 0; i < go.transform.childCount; i++) Forget(go.transform.GetChild(i).gameObject);
            foreach (Component c in go.m_Components) c.m_Destroyed = true;
            go.m_Destroyed = true;
            Objects.Remove(go);
        }
    }
}
