// Stand-in for Unity's engine (UnityEngine): input, screen, application, time and console, as
// state that StandInHost sets and the game reads.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        internal static string[] s_JoystickNames = new string[0];

        /// <summary>
        /// The axes of Unity's default input settings; StandInHost.SetAxis may add others.
        /// </summary>
        internal static readonly Dictionary<string, float> s_Axes = new Dictionary<string, float>
        {
            { "Horizontal", 0f }, { "Vertical", 0f },
        };

        public static Vector3 mousePosition { get; internal set; }

        public static bool GetKey(KeyCode key)
        {
            return s_Held.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return s_Down.Contains(key);
        }

        public static bool GetMouseButtonDown(int button)
        {
            return GetKeyDown(KeyCode.Mouse0 + button);
        }

        public static string[] GetJoystickNames()
        {
            return (string[])s_JoystickNames.Clone();
        }

        public static float GetAxisRaw(string axisName)
        {
            if (!s_Axes.TryGetValue(axisName, out float value))
            {
                throw new ArgumentException("Input Axis " + axisName + " is not setup.");
            }
            return value;
        }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1280;

        public static int height { get; private set; } = 720;

        public static bool fullScreen { get; private set; }

        /// <summary>
        /// Applies at once; Unity applies it at the end of the frame, which no caller depends on.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }
    }

    public static class Application
    {
        public static bool runInBackground { get; set; }

        public static int targetFrameRate { get; set; } = -1;

        public static bool isFocused { get; internal set; } = true;

        /// <summary>
        /// Sends OnApplicationQuit to every live behaviour, once; the host then ends the run.
        /// </summary>
        public static void Quit()
        {
            if (StandInHost.QuitRequested) return;
            StandInHost.QuitRequested = true;
            foreach (MonoBehaviour b in StandInHost.Live())
            {
                StandInHost.Send(b, "OnApplicationQuit");
            }
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine("[Log] " + message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("[Warning] " + message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("[Error] " + message);
        }
    }
}
