/*
 * Starts the runtime once: loads settings, applies display settings, hooks scene loads and creates
 * a hidden persistent host object carrying SyleNiaBehaviour. On each scene load it records the
 * scene name, reapplies frame rate and vsync, switches off a fixed list of post effects, adjusts
 * tint colours on scene materials and notifies PromptManager. FlushAndCleanExit ends the process
 * directly through the Windows ExitProcess call.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SyleNia.Runtime
{
    public static class RuntimeBootstrap
    {
        private static bool _initialized;
        /// <summary>
        /// Written by OnSceneLoaded; empty until the first scene load.
        /// </summary>
        internal static string CurrentSceneName = string.Empty;
        private static bool _exiting;
        internal static bool BootstrapperAlive;

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern void ExitProcess(uint uExitCode);

        public static void Initialize()
        {
            if (_initialized) return;
            // Both flags are set before the try block, so a failed start is logged once and never
            // retried.
            _initialized = true;
            BootstrapperAlive = true;

            try
            {
                // Load must run first: the log line and ApplyDisplaySettings read the RecompConfig
                // values it fills.
                RecompConfig.Load();
                TrainerState.ApplyStartupConfig();
                RecompLog.Info(string.Format(
                    "Initializing SyleNia Runtime (Resolution={0}x{1}, Fullscreen={2}, TargetFPS={3}, VSync={4}, Vibration={5})",
                    RecompConfig.Width, RecompConfig.Height, RecompConfig.Fullscreen,
                    RecompConfig.TargetFps, RecompConfig.VSyncCount, RecompConfig.VibrationEnabled));

                ApplyDisplaySettings(applyResolution: true);

                SceneManager.sceneLoaded += OnSceneLoaded;

                // HideAndDontSave keeps the host out of the hierarchy and scene saving, and
                // DontDestroyOnLoad keeps it alive across scene changes.
                var host = new GameObject("SyleNiaHost");
                host.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(host);
                host.AddComponent<SyleNiaBehaviour>();
            }
            catch (Exception e)
            {
                RecompLog.Error("RuntimeBootstrap.Initialize exception: " + e);
            }
        }

        /// <summary>
        /// Stops controller rumble, logs the shutdown and force-exits via ExitProcess
        /// so there's no native teardown path to crash on.
        /// </summary>
        public static void FlushAndCleanExit()
        {
            // Repeated calls return at once, so only the first caller logs and exits.
            if (_exiting) return;
            _exiting = true;
            try
            {
                XInputNative.StopAllVibration();
                RecompLog.Info("Application quitting cleanly after save flush.");
            }
            catch { }
            // Outside the try so the process ends even if stopping rumble or logging throws.
            ExitProcess(0);
        }

        /// <summary>
        /// Frame rate and vsync are always written; the resolution change is skipped when the
        /// screen already matches, and OnSceneLoaded passes false so a scene change never resets
        /// the window size.
        /// </summary>
        internal static void ApplyDisplaySettings(bool applyResolution)
        {
            Application.runInBackground = true;
            QualitySettings.vSyncCount = RecompConfig.VSyncCount;
            Application.targetFrameRate = RecompConfig.TargetFps;

            if (applyResolution)
            {
                if (Screen.width != RecompConfig.Width
                    || Screen.height != RecompConfig.Height
                    || Screen.fullScreen != RecompConfig.Fullscreen)
                {
                    Screen.SetResolution(RecompConfig.Width, RecompConfig.Height, RecompConfig.Fullscreen);
                }
            }
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            try
            {
                // Stored before the other steps so code they run sees the new scene name.
                CurrentSceneName = scene.name ?? string.Empty;
                RecompLog.Info("Scene loaded: '" + CurrentSceneName
                    + "' (buildIndex=" + scene.buildIndex + ")");
                ApplyDisplaySettings(applyResolution: false);
                DisableUnsupportedPostEffects();
                SyncSceneMaterialProperties();
                PromptManager.NotifySceneChanged();
            }
            catch (Exception e)
            {
                // Any failure skips the remaining steps for this scene and is logged only as a
                // warning.
                RecompLog.Warn("OnSceneLoaded warning: " + e.Message);
            }
        }

        internal static void DisableUnsupportedPostEffects()
        {
            MonoBehaviour[] behaviours = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>();
            if (behaviours == null) return;

            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
                if (behaviour == null || !behaviour.enabled) continue;

                // Matched by full type name strings, so these effect types need no compile-time
                // reference; only enabled instances are touched.
                string fullName = behaviour.GetType().FullName;
                if (fullName == "MKGlowSystem.MKGlow" || fullName == "SSAOPro"
                    || fullName == "AmplifyColorEffect" || fullName == "AmplifyColorBase")
                {
                    behaviour.enabled = false;
                }
            }
        }

        /// <summary>
        /// Sets _TintColor to half of _Color on materials that have both properties, when the tint
        /// is exactly (0.5, 0.5, 0.5, 0.5) and the base colour is not pure white. For example
        /// _Color (1, 0, 0, 1) gives _TintColor (0.5, 0, 0, 0.5).
        /// </summary>
        internal static void SyncSceneMaterialProperties()
        {
            Renderer[] renderers = UnityEngine.Object.FindObjectsOfType<Renderer>();
            if (renderers == null) return;

            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null) continue;

                // sharedMaterials are the material assets themselves, so the change reaches every
                // renderer that uses them.
                Material[] materials = renderer.sharedMaterials;
                if (materials == null) continue;

                for (int j = 0; j < materials.Length; j++)
                {
                    Material material = materials[j];
                    if (material == null) continue;
                    if (!material.HasProperty("_Color") || !material.HasProperty("_TintColor")) continue;

                    Color baseColor = material.GetColor("_Color");
                    Color tintColor = material.GetColor("_TintColor");
                    // After one change the tint equals (0.5, 0.5, 0.5, 0.5) only if the base was
                    // pure white, which is excluded, so a material shared by several renderers is
                    // changed once.
                    if (tintColor.r == 0.5f && tintColor.g == 0.5f && tintColor.b == 0.5f && tintColor.a == 0.5f)
                    {
                        if (baseColor.r != 1f || baseColor.g != 1f || baseColor.b != 1f || baseColor.a != 1f)
                        {
                            material.SetColor("_TintColor", new Color(baseColor.r * 0.5f, baseColor.g * 0.5f, baseColor.b * 0.5f, baseColor.a * 0.5f));
                        }
                    }
                }
            }
        }
    }
}
