using MKGlowSystem;
using UnityEngine;
using UnityEngine.PS4;
using Xunit;

namespace SyleNia.Runtime.Tests
{
    /// <summary>
    /// The runtime's start, its host behaviour's hot keys and focus handling, and the scene-load
    /// fixes, driven through the Unity stand-in's frames and scene loads.
    /// </summary>
    public class HostTests
    {
        [Fact]
        public void HotKeysCyclePromptsToggleFullscreenAndSaveABmp()
        {
            string root = Fresh.Start();
            new GameObject("Host").AddComponent<SyleNiaBehaviour>();
            // Five F10 presses step through KeyboardMouse, Xbox, PlayStation and Switch and wrap
            // back to Auto.
            foreach (PromptModeSetting expected in new[] { PromptModeSetting.KeyboardMouse, PromptModeSetting.Xbox,
                PromptModeSetting.PlayStation, PromptModeSetting.Switch, PromptModeSetting.Auto })
            {
                Fresh.Press(KeyCode.F10);
                Assert.Equal(expected, RecompConfig.PromptMode);
            }

            // F11 and Alt+Return each toggle fullscreen: the first turns it on and the second
            // turns it off.
            Fresh.Press(KeyCode.F11);
            Assert.True(Screen.fullScreen);
            StandInHost.SetKey(KeyCode.LeftAlt, true);
            Fresh.Press(KeyCode.Return);
            StandInHost.SetKey(KeyCode.LeftAlt, false);
            Assert.False(Screen.fullScreen);

            // 643 pixels of 3 bytes make 1929, padded to a 1932-byte row.
            Screen.SetResolution(643, 360, false);
            Fresh.Press(KeyCode.F12);
            byte[] bmp = File.ReadAllBytes(Assert.Single(Directory.GetFiles(Path.Combine(root, "logs", "screenshots"), "*.bmp")));
            Assert.Equal("BM", System.Text.Encoding.ASCII.GetString(bmp, 0, 2));
            // The file size is the 54-byte header (14 file bytes plus 40 info bytes) plus 360 rows
            // of 1932 bytes, which is 695,574. Offsets 18 and 22 hold the width and height.
            Assert.Equal(54 + 1932 * 360, BitConverter.ToInt32(bmp, 2));
            Assert.Equal(bmp.Length, BitConverter.ToInt32(bmp, 2));
            Assert.Equal((643, 360), (BitConverter.ToInt32(bmp, 18), BitConverter.ToInt32(bmp, 22)));
        }

        [Fact]
        public void FocusLossStopsRumble()
        {
            Fresh.Start();
            new GameObject("Host").AddComponent<SyleNiaBehaviour>();
            Fresh.Frames(1);
            Fresh.Pad(0, 0);
            // Vibration values 0 to 255 are scaled by 257 to 16-bit motor speeds, so 200 gives
            // 51,400 and 100 gives 25,700. Losing focus sets both motors to 0.
            PS4Input.PadSetVibration(0, 200, 100);
            Assert.Equal((200 * 257, 100 * 257), Fresh.Rumble(0));
            StandInHost.SetFocus(false);
            Assert.Equal((0, 0), Fresh.Rumble(0));
            StandInHost.SetFocus(true);
            Fresh.Unplug(0);
        }

        /// <summary>
        /// Initialize guards itself to one run a process, so this is the only test that calls it,
        /// and it checks everything that hangs on that one run.
        /// </summary>
        [Fact]
        public void InitializeAppliesDisplaySettingsStartsTheHostAndFixesLoadedScenes()
        {
            Fresh.Start("[Display]\nResolution=1600x900\nTargetFPS=144\nVSync=0\n");
            // These preset values differ from the ini, so the asserts prove that Initialize
            // applied 144 and 0.
            Application.targetFrameRate = 0;
            QualitySettings.vSyncCount = 3;
            RuntimeBootstrap.Initialize();
            Assert.Equal((1600, 900, false), (Screen.width, Screen.height, Screen.fullScreen));
            Assert.Equal((144, 0), (Application.targetFrameRate, QualitySettings.vSyncCount));
            // F10 works here only if Initialize created the host behaviour. One press from Auto
            // gives KeyboardMouse.
            Fresh.Press(KeyCode.F10);
            Assert.Equal(PromptModeSetting.KeyboardMouse, RecompConfig.PromptMode);

            // The kept camera survives the load through DontDestroyOnLoad. Both it and the glow
            // created during the load end up disabled, so the fix covers surviving objects as well
            // as new ones.
            var camera = new GameObject("Camera");
            MKGlow kept = camera.AddComponent<MKGlow>();
            UnityEngine.Object.DontDestroyOnLoad(camera);
            MKGlow loaded = null;
            // Red's base (1, 0, 0, 1) with the 0.5 grey tint gives (0.5, 0, 0, 0.5), which is half
            // of each base channel.
            Material red = Tinted(new Color(1f, 0f, 0f, 1f));
            // Only the untouched 0.5 grey tint is derived; a tint already set is left alone.
            Material tinted = Tinted(new Color(1f, 0f, 0f, 1f));
            tinted.SetColor("_TintColor", new Color(0.2f, 0.4f, 0.6f, 1f));
            // Objects created in this callback are what the scene-load fixes see as Level_01's
            // content.
            StandInHost.LoadScene("Level_01", () =>
            {
                loaded = new GameObject("Camera2").AddComponent<MKGlow>();
                new GameObject("Mesh").AddComponent<Renderer>().sharedMaterials = new[] { red, tinted };
            });
            Assert.True(kept != null && !kept.enabled);
            Assert.False(loaded.enabled);
            Color tint = red.GetColor("_TintColor");
            Assert.Equal((0.5f, 0f, 0f, 0.5f), (tint.r, tint.g, tint.b, tint.a));
            tint = tinted.GetColor("_TintColor");
            Assert.Equal((0.2f, 0.4f, 0.6f, 1f), (tint.r, tint.g, tint.b, tint.a));
        }

        /// <summary>
        /// Builds a material with a base _Color and the untouched 0.5 grey _TintColor that the
        /// scene fix derives from.
        /// </summary>
        private static Material Tinted(Color baseColor)
        {
            var material = new Material();
            material.SetColor("_Color", baseColor);
            material.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            return material;
        }
    }
}
