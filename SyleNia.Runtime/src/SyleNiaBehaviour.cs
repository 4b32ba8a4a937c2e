/*
 * Runs per-frame runtime chores: for the first ten frames it applies the frame pacing from
 * RecompConfig, and every frame it handles the fullscreen, prompt-mode and screenshot hotkeys and
 * refreshes prompts in LateUpdate. When SYLENIA_AUTOTEST is "1", a coroutine plays a scripted walk
 * through title, menu and stage scenes. It drives the game with virtual input pulses, forces each
 * prompt style in turn and saves screenshots, then sets _pendingCleanQuit, which the next Update
 * turns into Application.Quit. Screenshots are read back at end of frame and written by hand as
 * uncompressed 24-bit BMP files.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SyleNia.Runtime
{
    public sealed class SyleNiaBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Counts Update calls; only its first ten values are acted on.
        /// </summary>
        private int _frameCounter;
        /// <summary>
        /// Set once when the autotest starts and never cleared, so F12 manual capture stays
        /// disabled for the rest of that run.
        /// </summary>
        private bool _autoTestStarted;
        /// <summary>
        /// Hands the quit from the autotest coroutine to Update, so Application.Quit is called from
        /// Update on a later frame.
        /// </summary>
        private bool _pendingCleanQuit;

        private void Start()
        {
            // An unset variable returns null and fails the test; only the exact text "1" enables
            // the autotest.
            if (string.Equals(Environment.GetEnvironmentVariable("SYLENIA_AUTOTEST"), "1", StringComparison.OrdinalIgnoreCase))
            {
                _autoTestStarted = true;
                StartCoroutine(RunAutoTestSequence());
            }
        }

        private void Update()
        {
            if (_pendingCleanQuit)
            {
                // Cleared before quitting so that any further Update calls before shutdown do not
                // call Application.Quit again.
                _pendingCleanQuit = false;
                Application.Quit();
                return;
            }

            _frameCounter++;
            // vSync and target frame rate are written on frames 1 through 10 only; later changes
            // to these RecompConfig values are not applied from here.
            if (_frameCounter <= 10)
            {
                QualitySettings.vSyncCount = RecompConfig.VSyncCount;
                Application.targetFrameRate = RecompConfig.TargetFps;
            }

            // Return must be newly pressed while either Alt is held; pressing Alt on its own does
            // nothing.
            bool altEnter = (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) && Input.GetKeyDown(KeyCode.Return);
            if (Input.GetKeyDown(KeyCode.F11) || altEnter)
            {
                // The new state is derived from the live Screen.fullScreen rather than the stored
                // setting, then saved to RecompConfig before being applied.
                RecompConfig.Fullscreen = !Screen.fullScreen;
                Screen.SetResolution(RecompConfig.Width, RecompConfig.Height, RecompConfig.Fullscreen);
                RecompLog.Info("Toggled Fullscreen -> " + RecompConfig.Fullscreen);
            }

            // F10 cycles through the button prompt modes
            if (Input.GetKeyDown(KeyCode.F10))
            {
                // Steps through integer values 0 to 4 and wraps, e.g. from 4: (4 + 1) % 5 = 0.
                RecompConfig.PromptMode = (PromptModeSetting)(((int)RecompConfig.PromptMode + 1) % 5);
                PromptManager.RequestImmediateRefresh();
                RecompLog.Info("Switched Button Prompt Mode -> " + RecompConfig.PromptMode);
            }

            // F12 triggers manual BMP screenshot capture
            if (Input.GetKeyDown(KeyCode.F12) && !_autoTestStarted)
            {
                // The name resolves only to the second, so two presses within one second give the
                // same name and the second file overwrites the first.
                string tsStr = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                StartCoroutine(CaptureBmpCoroutine("screenshot_" + tsStr + ".bmp"));
            }
        }

        private void LateUpdate()
        {
            // LateUpdate runs after every Update this frame, so prompts reflect hotkey changes and
            // forced styles set earlier in the frame.
            PromptManager.UpdatePrompts();
        }

        // ===== Automated Verification (enabled with SYLENIA_AUTOTEST=1) =====
        private IEnumerator RunAutoTestSequence()
        {
            RecompLog.Info("AutoTest sequence started.");

            // 1. Capture the title screen
            yield return WaitForScene("TitlePS4", 20f);
            // WaitForScene only logs on timeout, so the sequence continues even if the title scene
            // never appeared.
            yield return WaitUnscaled(2.2f);
            yield return CaptureBmpCoroutine("autotest_1_title.bmp");

            // 2. Confirm the title screen
            HybridInput.PulseVirtualInput(HybridInput.IDX_SUBMIT, 4);
            yield return WaitUnscaled(2.2f);

            // 3. Capture the menu with Keyboard & Mouse prompts
            HybridInput.ForcedStyleOverride = PromptDeviceStyle.KeyboardMouse;
            PromptManager.RequestImmediateRefresh();
            // Lets one frame pass so LateUpdate's UpdatePrompts applies the forced style before
            // the capture waits for end of frame.
            yield return null;
            yield return CaptureBmpCoroutine("prompt_menu_kbm.bmp");

            // 3b. Capture the menu with Xbox prompts
            HybridInput.ForcedStyleOverride = PromptDeviceStyle.Xbox;
            PromptManager.RequestImmediateRefresh();
            yield return null;
            yield return CaptureBmpCoroutine("prompt_menu_xbox.bmp");

            // 3c. Capture the menu with Switch prompts
            HybridInput.ForcedStyleOverride = PromptDeviceStyle.Switch;
            PromptManager.RequestImmediateRefresh();
            yield return null;
            yield return CaptureBmpCoroutine("prompt_menu_switch.bmp");

            // Null removes the forced style.
            HybridInput.ForcedStyleOverride = null;
            PromptManager.RequestImmediateRefresh();

            HybridInput.PulseVirtualInput(HybridInput.IDX_SUBMIT, 4);
            yield return WaitUnscaled(2.5f);

            // The scene 2.5 seconds after the second submit picks the path: a main menu goes
            // through two more submits, anything else is treated as the opening cutscene.
            if (string.Equals(RuntimeBootstrap.CurrentSceneName, "MainMenuPS4", StringComparison.OrdinalIgnoreCase))
            {
                // Existing save: the game is at the main menu.
                yield return WaitUnscaled(2.2f);
                HybridInput.PulseVirtualInput(HybridInput.IDX_SUBMIT, 4);
                yield return WaitUnscaled(1.5f);
                HybridInput.PulseVirtualInput(HybridInput.IDX_SUBMIT, 4);

                yield return WaitForGameplayStage(25f);
            }
            else
            {
                // Otherwise the opening cutscene plays.
                yield return WaitForScene("OpenningPs4", 15f);
                // Both waiting branches give up after 25 seconds and carry on even if no "Level_"
                // scene is active.
                yield return WaitUnscaled(11.2f);

                HybridInput.ForcedStyleOverride = PromptDeviceStyle.KeyboardMouse;
                PromptManager.RequestImmediateRefresh();
                yield return null;
                yield return CaptureBmpCoroutine("autotest_3_opening.bmp");

                HybridInput.PulseVirtualInput(HybridInput.IDX_OPTION, 6);

                yield return WaitForGameplayStage(25f);
            }

            // 4. Give the stage time to settle
            yield return WaitUnscaled(5.5f);

            // 5. Capture Stage 1 with Keyboard & Mouse prompts
            HybridInput.ForcedStyleOverride = PromptDeviceStyle.KeyboardMouse;
            PromptManager.RequestImmediateRefresh();
            yield return null;
            yield return CaptureBmpCoroutine("stage1_cutscene_kbm.bmp");

            // 6. Pulse input to move on into gameplay
            HybridInput.PulseVirtualInput(HybridInput.IDX_OPTION, 6);
            yield return WaitUnscaled(3.8f);

            // 7. Variant with Keyboard & Mouse, Xbox, Switch, PlayStation styles
            HybridInput.ForcedStyleOverride = PromptDeviceStyle.KeyboardMouse;
            PromptManager.RequestImmediateRefresh();
            yield return null;
            yield return CaptureBmpCoroutine("prompt_hud_kbm.bmp");

            HybridInput.ForcedStyleOverride = PromptDeviceStyle.Xbox;
            PromptManager.RequestImmediateRefresh();
            yield return null;
            yield return CaptureBmpCoroutine("prompt_hud_xbox.bmp");

            HybridInput.ForcedStyleOverride = PromptDeviceStyle.Switch;
            PromptManager.RequestImmediateRefresh();
            yield return null;
            yield return CaptureBmpCoroutine("prompt_hud_switch.bmp");

            HybridInput.ForcedStyleOverride = PromptDeviceStyle.PlayStation;
            PromptManager.RequestImmediateRefresh();
            yield return null;
            yield return CaptureBmpCoroutine("prompt_hud_ps4.bmp");

            // 8. Open the pause menu (Keyboard & Mouse expected)
            HybridInput.ForcedStyleOverride = PromptDeviceStyle.KeyboardMouse;
            // The style is forced before the pause pulse, but the refresh is requested only after
            // the 1.2-second wait for the menu.
            HybridInput.PulseVirtualInput(HybridInput.IDX_OPTION, 4);
            yield return WaitUnscaled(1.2f);
            PromptManager.RequestImmediateRefresh();

            yield return null;
            yield return CaptureBmpCoroutine("prompt_pause_kbm.bmp");

            HybridInput.ForcedStyleOverride = PromptDeviceStyle.Xbox;
            PromptManager.RequestImmediateRefresh();
            yield return null;
            yield return CaptureBmpCoroutine("prompt_pause_xbox.bmp");

            // 9. Leave the pause menu and force show the "Tutorial1" panel inside "Panel_Tutorial"
            HybridInput.ForcedStyleOverride = PromptDeviceStyle.KeyboardMouse;
            HybridInput.PulseVirtualInput(HybridInput.IDX_OPTION, 4);
            yield return WaitUnscaled(0.8f);

            Transform tut1Tr = null;
            // FindObjectsOfType returns only active objects, so Panel_Tutorial must be active,
            // while its Tutorial1 child is reached by GetChild even when inactive.
            Transform[] alltr = UnityEngine.Object.FindObjectsOfType<Transform>();
            if (alltr != null)
            {
                for (int i = 0; i < alltr.Length; i++)
                {
                    Transform t = alltr[i];
                    // The first "Panel_Tutorial" that contains a "Tutorial1" child wins; both name
                    // matches ignore case.
                    if (t != null && string.Equals(t.name, "Panel_Tutorial", StringComparison.OrdinalIgnoreCase))
                    {
                        for (int j = 0; j < t.childCount; j++)
                        {
                            Transform child = t.GetChild(j);
                            if (child != null && string.Equals(child.name, "Tutorial1", StringComparison.OrdinalIgnoreCase))
                            {
                                tut1Tr = child;
                                break;
                            }
                        }
                        // Leaves the outer loop as soon as the inner loop has found the child.
                        if (tut1Tr != null) break;
                    }
                }
            }

            // If no match was found, the tutorial captures are skipped and the sequence goes
            // straight to cleanup.
            if (tut1Tr != null && tut1Tr.gameObject != null)
            {
                tut1Tr.gameObject.SetActive(true);
                yield return WaitUnscaled(1.2f); // let prompt update and show

                // Capture Tutorial prompt with KBM
                HybridInput.ForcedStyleOverride = PromptDeviceStyle.KeyboardMouse;
                PromptManager.RequestImmediateRefresh();
                yield return null;
                yield return CaptureBmpCoroutine("prompt_tutorial1_kbm.bmp");

                // Capture Tutorial prompt with Xbox
                HybridInput.ForcedStyleOverride = PromptDeviceStyle.Xbox;
                PromptManager.RequestImmediateRefresh();
                yield return null;
                yield return CaptureBmpCoroutine("prompt_tutorial1_xbox.bmp");

                // Put it back to inactive so gameplay continues safely
                tut1Tr.gameObject.SetActive(false);
                // Gives the deactivation a frame to take effect before the override is cleared.
                yield return null;
            }

            // Clean up test state
            HybridInput.ForcedStyleOverride = null;

            yield return null;
            yield return null;
            RecompLog.Info("AutoTest sequence completed successfully; scheduling clean quit.");

            // Update consumes this flag on its next call and quits.
            _pendingCleanQuit = true;
        }

        private static IEnumerator WaitForScene(string sceneName, float timeoutSeconds)
        {
            // Unscaled time keeps the deadline running while Time.timeScale is 0, e.g. in a paused
            // menu.
            float deadline = Time.unscaledTime + timeoutSeconds;
            while (Time.unscaledTime < deadline)
            {
                if (string.Equals(RuntimeBootstrap.CurrentSceneName, sceneName, StringComparison.OrdinalIgnoreCase))
                {
                    yield break;
                }
                yield return null;
            }
            // Returns normally after the warning, so callers cannot tell a timeout from success.
            RecompLog.Warn("WaitForScene timed out waiting for: " + sceneName);
        }


        private static IEnumerator WaitForGameplayStage(float timeoutSeconds)
        {
            float deadline = Time.unscaledTime + timeoutSeconds;
            while (Time.unscaledTime < deadline)
            {
                string s = RuntimeBootstrap.CurrentSceneName;
                // Any scene whose name begins with "Level_", in any case, counts as gameplay.
                if (!string.IsNullOrEmpty(s) && s.StartsWith("Level_", StringComparison.OrdinalIgnoreCase))
                {
                    yield break;
                }
                yield return null;
            }
            RecompLog.Warn("WaitForGameplayStage timed out; active scene=" + RuntimeBootstrap.CurrentSceneName);
        }

        private static IEnumerator WaitUnscaled(float seconds)
        {
            // Checks once per frame, so the real wait rounds up to a frame boundary; zero or a
            // negative value returns without yielding.
            float end = Time.unscaledTime + seconds;
            while (Time.unscaledTime < end)
            {
                yield return null;
            }
        }

        // ===== Screenshot Capture (BMP) =====
        private static IEnumerator CaptureBmpCoroutine(string fileName)
        {
            // C# forbids yield return inside a try that has a catch, so the end-of-frame wait sits
            // before the try; ReadPixels needs rendering to be finished.
            yield return new WaitForEndOfFrame();
            try
            {
                int w = Screen.width;
                int h = Screen.height;
                Texture2D tex = new Texture2D(w, h, TextureFormat.RGB24, false);
                // Copies the current render target, which at end of frame is the screen, into the
                // texture.
                tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                tex.Apply();
                // GetPixels32 orders rows bottom to top, the same order BMP uses, so no flip is
                // needed.
                Color32[] pixels = tex.GetPixels32();
                // The texture is destroyed once its pixels are copied, so each capture leaves no
                // texture behind.
                UnityEngine.Object.Destroy(tex);

                // Files go to <data root>/logs/screenshots; any error, including I/O, is only
                // logged as a warning.
                string dir = Path.Combine(Path.Combine(RecompConfig.GetDataRoot(), "logs"), "screenshots");
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                string full = Path.Combine(dir, fileName);
                WriteBmp24(full, w, h, pixels);
                RecompLog.Info("Saved screenshot: " + full);
            }
            catch (Exception ex)
            {
                RecompLog.Warn("CaptureBmpCoroutine failed: " + ex.Message);
            }
        }

        private static void WriteBmp24(string path, int w, int h, Color32[] pixels)
        {
            // Each BMP row is padded to a multiple of 4 bytes, e.g. w = 1921 gives 5763 bytes,
            // rounded up to 5764.
            int rowSize = ((w * 3) + 3) & ~3;
            int imageSize = rowSize * h;
            // 14-byte file header plus 40-byte info header, so pixel data starts at byte 54.
            byte[] bmp = new byte[14 + 40 + imageSize];

            // BMP Header (14 bytes)
            bmp[0] = (byte)'B'; bmp[1] = (byte)'M';
            // Offset 2 holds the total file size and offset 10 the pixel data offset.
            WriteInt32LE(bmp, 2, 54 + imageSize);
            WriteInt32LE(bmp, 10, 54);

            // DIB Header (BITMAPINFOHEADER, 40 bytes)
            WriteInt32LE(bmp, 14, 40);
            WriteInt32LE(bmp, 18, w);
            // A positive height marks bottom-up row order.
            WriteInt32LE(bmp, 22, h);
            // Unset header bytes keep their zero from allocation, so the compression field at 34's
            // predecessor offset 30 reads 0, meaning uncompressed.
            bmp[26] = 1; bmp[28] = 24; // 1 plane, 24 bits per pixel
            WriteInt32LE(bmp, 34, imageSize);

            // Pixel Data (bottom-up!)
            for (int y = 0; y < h; y++)
            {
                // rOff indexes the source row and bOff the start of the padded destination row;
                // padding bytes stay zero.
                int rOff = y * w;
                int bOff = 54 + (y * rowSize);
                for (int x = 0; x < w; x++)
                {
                    Color32 c = pixels[rOff + x];
                    int pOff = bOff + (x * 3);
                    // BMP stores each pixel as blue, green, red.
                    bmp[pOff] = c.b;     // Blue
                    bmp[pOff + 1] = c.g; // Green
                    bmp[pOff + 2] = c.r; // Red
                }
            }
            File.WriteAllBytes(path, bmp);
        }

        private static void WriteInt32LE(byte[] buf, int offset, int value)
        {
            // Writes least significant byte first, e.g. 54 (0x36) becomes 36 00 00 00.
            buf[offset] = (byte)(value & 0xFF);
            buf[offset + 1] = (byte)((value >> 8) & 0xFF);
            buf[offset + 2] = (byte)((value >> 16) & 0xFF);
            buf[offset + 3] = (byte)((value >> 24) & 0xFF);
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            // Rumble is stopped whenever the window loses focus.
            if (!hasFocus)
            {
                XInputNative.StopAllVibration();
            }
        }

        private void OnApplicationQuit()
        {
            XInputNative.StopAllVibration();

            // The flush runs here only when RuntimeBootstrap reports its bootstrapper is no longer
            // alive.
            if (!RuntimeBootstrap.BootstrapperAlive)
            {
                RuntimeBootstrap.FlushAndCleanExit();
            }
        }
    }
}
