using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using UnityEngine;

namespace SyleNia.Runtime.Tests
{
    /// <summary>
    /// The runtime and the Unity stand-in keep all their state in statics that load once a
    /// process, so every test starts here: a new data folder with its own settings.ini, the
    /// launcher variables, the runtime's statics back at their start values, and no objects,
    /// keys, joysticks or pads left from an earlier test.
    /// </summary>
    internal static class Fresh
    {
        private const BindingFlags Statics = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly string s_Base = Path.Combine(Path.GetTempPath(), "sylenia-rt-" + Environment.ProcessId);

        static Fresh()
        {
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(s_Base, true);
        }

        [DllImport("xinput1_4.dll")]
        private static extern void XInputStandInSetState(uint slot, int connected, ushort buttons,
            byte leftTrigger, byte rightTrigger, short thumbLX, short thumbLY, short thumbRX, short thumbRY);

        [DllImport("xinput1_4.dll")]
        private static extern void XInputStandInGetVibration(uint slot, out ushort left, out ushort right);

        /// <summary>
        /// Returns the new data root. RecompConfig is left unloaded, so the next Load (the test's,
        /// or the one that RuntimeBootstrap.Initialize makes) reads this folder's settings.ini.
        /// </summary>
        public static string Start(string ini = "", string pad = null, string mode = null)
        {
            var objects = (List<GameObject>)typeof(StandInHost).GetField("Objects", Statics).GetValue(null);
            foreach (GameObject go in objects.ToArray()) UnityEngine.Object.Destroy(go);
            ((HashSet<KeyCode>)typeof(Input).GetField("s_Held", Statics).GetValue(null)).Clear();
            ((HashSet<KeyCode>)typeof(Input).GetField("s_Down", Statics).GetValue(null)).Clear();
            StandInHost.SetJoystickNames();
            StandInHost.SetMousePosition(default(Vector3));
            StandInHost.SetFocus(true);
            Screen.SetResolution(1280, 720, false);
            for (int slot = 0; slot < 4; slot++) Unplug(slot);

            // HybridInput's constructor loads the config and its pulse array is readonly, so it is
            // zeroed in place rather than run again; RecompConfig is reset after it, not before.
            Zero(typeof(HybridInput));
            Array.Clear((int[])typeof(HybridInput).GetField("_simulatedPulseFrames", Statics).GetValue(null));
            string root = Path.Combine(s_Base, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "settings.ini"), ini);
            Environment.SetEnvironmentVariable("SYLENIA_DATA", root);
            Environment.SetEnvironmentVariable("RECOMPLAUNCHER_PAD", pad);
            Environment.SetEnvironmentVariable("RECOMPLAUNCHER_MODE", mode);
            Rerun(typeof(RecompConfig));
            Rerun(typeof(GamepadDetector));
            PromptManager.NotifySceneChanged();
            return root;
        }

        /// <summary>
        /// On .NET 10, TypeInitializer.Invoke does nothing for a type already initialised, so the
        /// initializer is called from emitted IL instead, after the fields it does not set are
        /// zeroed.
        /// </summary>
        private static void Rerun(Type type)
        {
            Zero(type);
            var method = new DynamicMethod("Rerun", null, null, type.Module, true);
            ILGenerator il = method.GetILGenerator();
            il.Emit(OpCodes.Call, type.TypeInitializer);
            il.Emit(OpCodes.Ret);
            method.Invoke(null, null);
        }

        private static void Zero(Type type)
        {
            foreach (FieldInfo f in type.GetFields(Statics))
            {
                if (!f.IsLiteral && !f.IsInitOnly)
                    f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
            }
        }

        public static void Pad(int slot, ushort buttons, byte leftTrigger = 0, short thumbLX = 0, short thumbLY = 0)
        {
            XInputStandInSetState((uint)slot, 1, buttons, leftTrigger, 0, thumbLX, thumbLY, 0, 0);
        }

        public static void Unplug(int slot)
        {
            XInputStandInSetState((uint)slot, 0, 0, 0, 0, 0, 0, 0, 0);
        }

        public static (int Left, int Right) Rumble(int slot)
        {
            XInputStandInGetVibration((uint)slot, out ushort left, out ushort right);
            return (left, right);
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) StandInHost.RunFrame();
        }

        /// <summary>
        /// A key held for one frame, so that GetKeyDown sees a new press each time.
        /// </summary>
        public static void Press(KeyCode key)
        {
            StandInHost.SetKey(key, true);
            StandInHost.RunFrame();
            StandInHost.SetKey(key, false);
        }
    }
}
