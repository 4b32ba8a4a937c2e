/*
 * Holds input state shared across the runtime: the active pad, whether the player is on a
 * controller, and which prompt style to show. The static constructor seeds this state from the
 * loaded config. CheckTitleStartPressed updates it when a pad or key starts the title screen,
 * trying XInput pads first, then DirectInput pads through GamepadDetector, then keyboard and
 * mouse. EffectivePromptStyle combines the forced override, the configured prompt mode and the
 * last detected style.
 */
using UnityEngine;

namespace SyleNia.Runtime
{
    public static partial class HybridInput
    {
        // Game input indices
        internal const int IDX_SUBMIT = 0;
        private const int IDX_CANCEL = 1;
        private const int IDX_CROSS = 2;
        private const int IDX_CIRCLE = 3;
        private const int IDX_SQUARE = 4;
        private const int IDX_TRIANGLE = 5;
        private const int IDX_L1 = 6;
        private const int IDX_R1 = 7;
        private const int IDX_L2 = 8;
        private const int IDX_R2 = 9;
        internal const int IDX_OPTION = 10;
        private const int IDX_LEFT = 11;
        private const int IDX_RIGHT = 12;
        private const int IDX_UP = 13;
        private const int IDX_DOWN = 14;
        private const int IDX_LEFT_D = 15;
        private const int IDX_RIGHT_D = 16;
        private const int IDX_UP_D = 17;
        private const int IDX_DOWN_D = 18;
        private const int IDX_FUNCTION = 21;
        private const int IDX_CHEAT = 22;

        // Input context
        public const int CTX_MENU_OR_OPENING = 0;
        public const int CTX_GAMEPLAY = 1;
        public const int CTX_PAUSED = 2;
        public const int CTX_CUTSCENE = 3;
        public const int CTX_TUTORIAL = 4;

        private const short STICK_DEADZONE = 11500;
        private const byte TRIGGER_DEADZONE = 76; // ~30%

        public static int ActivePadIndex { get; private set; }
        public static bool UsingController { get; private set; }
        public static bool IsGameplayContextActive { get; private set; }
        /// <summary>
        /// Stays Xbox until a launcher hint, Big Picture mode or a detected pad sets it.
        /// </summary>
        public static PromptDeviceStyle LastDetectedControllerStyle { get; private set; } = PromptDeviceStyle.Xbox;

        /// <summary>
        /// Test override that forces the prompt style regardless of the detected device.
        /// </summary>
        public static PromptDeviceStyle? ForcedStyleOverride { get; set; } = null;

        static HybridInput()
        {
            // Config is loaded here so the reads below see its values; this runs once, on first
            // use of the class.
            RecompConfig.Load();
            ActivePadIndex = RecompConfig.PreferredPadIndex;
            
            // A launcher hint wins over Big Picture detection. With neither, UsingController stays
            // false and automatic mode starts with keyboard prompts.
            if (RecompConfig.LauncherPadHint.HasValue)
            {
                LastDetectedControllerStyle = RecompConfig.LauncherPadHint.Value;
                UsingController = true;
            }
            else if (RecompConfig.IsBigPictureMode)
            {
                LastDetectedControllerStyle = GamepadDetector.DetectedControllerStyle;
                UsingController = true;
            }
        }

        public static PromptDeviceStyle EffectivePromptStyle
        {
            get
            {
                if (ForcedStyleOverride.HasValue)
                    return ForcedStyleOverride.Value;

                // Explicit modes ignore detection: PromptMode PlayStation shows PlayStation
                // prompts even while typing. Any other value follows the last device used.
                switch (RecompConfig.PromptMode)
                {
                    case PromptModeSetting.KeyboardMouse:
                        return PromptDeviceStyle.KeyboardMouse;
                    case PromptModeSetting.Xbox:
                        return PromptDeviceStyle.Xbox;
                    case PromptModeSetting.PlayStation:
                        return PromptDeviceStyle.PlayStation;
                    case PromptModeSetting.Switch:
                        return PromptDeviceStyle.Switch;
                    default:
                        return UsingController ? LastDetectedControllerStyle : PromptDeviceStyle.KeyboardMouse;
                }
            }
        }

        /// <summary>
        /// Active pulse frame counters allowing automation inputs to bypass hardware polling.
        /// </summary>
        private readonly static int[] _simulatedPulseFrames = new int[23];

        /// <summary>
        /// Pulses a virtual input state active for N frames.
        /// Usage: PulseVirtualInput(IDX_CIRCLE, 5) simulates a Circle button hold for 5 frames.
        /// </summary>
        public static void PulseVirtualInput(int eventIndex, int frames = 3)
        {
            // Out-of-range indices are silently ignored. A new pulse replaces any remaining count
            // rather than adding to it.
            if (eventIndex >= 0 && eventIndex < _simulatedPulseFrames.Length)
                _simulatedPulseFrames[eventIndex] = frames;
        }

        // Mouse and context logging state
        private static Vector3 _lastMousePos;
        private static bool _mousePosInitialized = false;
        private static int _lastLoggedContextState = -1;

        public static int CheckTitleStartPressed()
        {
            // Scan all 4 XInput pads for any start / face press
            for (int padIdx = 0; padIdx < 4; padIdx++)
            {
                XInputNative.XINPUT_STATE state;
                if (XInputNative.TryGetState(padIdx, out state))
                {
                    // buttons mask: 0xF010 covers A/Cross, B/Circle, X/Square, Y/Triangle, Start
                    // (0x1000=A, 0x2000=B, 0x4000=X, 0x8000=Y, 0x0010=Start)
                    if ((state.Gamepad.wButtons & 0xF010) != 0)
                    {
                        // The first pad holding any of these buttons wins and becomes the active
                        // pad; the prompt style comes from GamepadDetector, not from this pad.
                        ActivePadIndex = padIdx;
                        UsingController = true;
                        LastDetectedControllerStyle = GamepadDetector.DetectedControllerStyle;
                        return padIdx;
                    }
                }
            }

            // DirectInput HID Gamepad polling (PS4/Switch Pro)
            GamepadDetector.DirectPadSample dSample;
            PromptDeviceStyle dStyle;
            // A true result means some input is active. This path leaves ActivePadIndex unchanged
            // and returns 0.
            if (GamepadDetector.TryPollDirectInputFallback(out dSample, out dStyle))
            {
                // Only face buttons and Start/Options count; shoulders, triggers and directions do
                // not start the title.
                if (dSample.BottomFace || dSample.RightFace || dSample.StartOptions ||
                    dSample.LeftFace || dSample.TopFace)
                {
                    UsingController = true;
                    LastDetectedControllerStyle = dStyle;
                    return 0;
                }
            }

            // Keys count while held, but the mouse counts only on the frame its button goes down,
            // and only while the application has focus.
            if (Input.GetKey(KeyCode.Return) || Input.GetKey(KeyCode.KeypadEnter) ||
                Input.GetKey(KeyCode.Space) || Input.GetKey(KeyCode.J) ||
                (Application.isFocused && Input.GetMouseButtonDown(0)))
            {
                UsingController = false;
                return 0;
            }
            // -1 means nothing was pressed on any device.
            return -1;
        }

        public static void UpdateInput(bool[] currPressed, bool[] prevPressed, bool isGameplayActive)
            => UpdateInputEx(currPressed, prevPressed, isGameplayActive ? CTX_GAMEPLAY : CTX_MENU_OR_OPENING);

        private static bool AnyKeyHeld(KeyCode[] keys, bool allowMouseButtons)
        {
            if (keys == null) return false;
            for (int i = 0; i < keys.Length; i++)
            {
                KeyCode k = keys[i];
                // Mouse0 to Mouse4 are contiguous in KeyCode, so this range check covers all five
                // mouse buttons.
                bool isMouseButton = k >= KeyCode.Mouse0 && k <= KeyCode.Mouse4;
                if (isMouseButton && !(allowMouseButtons && Application.isFocused)) continue;
                if (Input.GetKey(k)) return true;
            }
            return false;
        }
    }
}
