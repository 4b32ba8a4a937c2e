using System;
using UnityEngine;

namespace SyleNia.Runtime
{
    public static partial class HybridInput
    {
        /// <summary>
        /// One frame of the game's input, called by the patched InputManager.Update with its two
        /// pressed arrays and a CTX_* context. Pads, then keyboard and mouse, then virtual pulses
        /// fill the current array after the last frame's values move into the previous one.
        /// </summary>
        public static void UpdateInputEx(bool[] currPressed, bool[] prevPressed, int context)
        {
            Array.Copy(currPressed, prevPressed, Math.Min(currPressed.Length, prevPressed.Length));
            Array.Clear(currPressed, 0, currPressed.Length);

            if (context != _lastLoggedContextState)
            {
                _lastLoggedContextState = context;
                RecompLog.Info("Input context -> " + context);
            }

            // Gameplay and tutorials show the gameplay prompts; every other context shows the menu
            // prompts, and only menus swap confirm and cancel.
            bool gameplayPrompts = context == CTX_GAMEPLAY || context == CTX_TUTORIAL;
            IsGameplayContextActive = context == CTX_GAMEPLAY;

            bool padUsed = ReadPad(currPressed);
            // Taken before the keys add to them, since only the pad's buttons swap.
            bool padCross = currPressed[IDX_CROSS];
            bool padCircle = currPressed[IDX_CIRCLE];

            bool keyCross, keyCircle;
            bool keysUsed = ReadKeyboardMouse(currPressed, gameplayPrompts, context == CTX_TUTORIAL,
                out keyCross, out keyCircle);

            // Keyboard prompts ignore the swap, so only the pad's buttons trade places.
            bool swap = RecompConfig.SwapConfirmCancel && !gameplayPrompts;
            currPressed[IDX_SUBMIT] = (swap ? padCircle : padCross) || keyCross;
            currPressed[IDX_CANCEL] = (swap ? padCross : padCircle) || keyCircle;

            // A pad in use this frame wins over a mouse that moved in the same frame.
            if (padUsed)
                UsingController = true;
            else if (keysUsed)
                UsingController = false;

            for (int i = 0; i < _simulatedPulseFrames.Length && i < currPressed.Length; i++)
            {
                if (_simulatedPulseFrames[i] > 0)
                {
                    _simulatedPulseFrames[i]--;
                    currPressed[i] = true;
                }
            }
        }

        /// <summary>
        /// Buttons go by position: bottom face is Cross, right is Circle, left is Square and top is
        /// Triangle, whatever is printed on them. The active XInput slot comes first, and the
        /// DirectInput fallback is read only when that slot gives nothing.
        /// </summary>
        private static bool ReadPad(bool[] curr)
        {
            XInputNative.XINPUT_STATE state;
            if (XInputNative.TryGetState(ActivePadIndex, out state))
            {
                XInputNative.XINPUT_GAMEPAD g = state.Gamepad;
                curr[IDX_CROSS] = (g.wButtons & XInputNative.BUTTON_A) != 0;
                curr[IDX_CIRCLE] = (g.wButtons & XInputNative.BUTTON_B) != 0;
                curr[IDX_SQUARE] = (g.wButtons & XInputNative.BUTTON_X) != 0;
                curr[IDX_TRIANGLE] = (g.wButtons & XInputNative.BUTTON_Y) != 0;
                curr[IDX_L1] = (g.wButtons & XInputNative.LEFT_SHOULDER) != 0;
                curr[IDX_R1] = (g.wButtons & XInputNative.RIGHT_SHOULDER) != 0;
                curr[IDX_L2] = g.bLeftTrigger > TRIGGER_DEADZONE;
                curr[IDX_R2] = g.bRightTrigger > TRIGGER_DEADZONE;
                curr[IDX_OPTION] = (g.wButtons & XInputNative.START) != 0;
                curr[IDX_FUNCTION] = (g.wButtons & XInputNative.BACK) != 0;
                curr[IDX_LEFT_D] = (g.wButtons & XInputNative.DPAD_LEFT) != 0;
                curr[IDX_RIGHT_D] = (g.wButtons & XInputNative.DPAD_RIGHT) != 0;
                curr[IDX_UP_D] = (g.wButtons & XInputNative.DPAD_UP) != 0;
                curr[IDX_DOWN_D] = (g.wButtons & XInputNative.DPAD_DOWN) != 0;
                // XInput's vertical axis is positive upwards.
                curr[IDX_LEFT] = g.sThumbLX < -STICK_DEADZONE;
                curr[IDX_RIGHT] = g.sThumbLX > STICK_DEADZONE;
                curr[IDX_UP] = g.sThumbLY > STICK_DEADZONE;
                curr[IDX_DOWN] = g.sThumbLY < -STICK_DEADZONE;

                if (Array.IndexOf(curr, true) >= 0)
                {
                    LastDetectedControllerStyle = GamepadDetector.DetectedControllerStyle;
                    return true;
                }
            }

            GamepadDetector.DirectPadSample d;
            PromptDeviceStyle dStyle;
            if (GamepadDetector.TryPollDirectInputFallback(out d, out dStyle))
            {
                curr[IDX_CROSS] = d.BottomFace;
                curr[IDX_CIRCLE] = d.RightFace;
                curr[IDX_SQUARE] = d.LeftFace;
                curr[IDX_TRIANGLE] = d.TopFace;
                curr[IDX_L1] = d.LeftBumper;
                curr[IDX_R1] = d.RightBumper;
                curr[IDX_L2] = d.LeftTrigger;
                curr[IDX_R2] = d.RightTrigger;
                curr[IDX_OPTION] = d.StartOptions;
                // The fallback's directions come from one pair of axes, so they fill the stick
                // indices.
                curr[IDX_LEFT] = d.Left;
                curr[IDX_RIGHT] = d.Right;
                curr[IDX_UP] = d.Up;
                curr[IDX_DOWN] = d.Down;
                LastDetectedControllerStyle = dStyle;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Each key fires the slot whose prompt shows it in this context, as
        /// PromptManager.ResolveKeyboardMouseSprite draws them, and tutorials add Return for the
        /// close prompt. Bound lists fire on any of their keys, with mouse buttons only in
        /// gameplay. Returns whether a key, a click or mouse movement was seen.
        /// </summary>
        private static bool ReadKeyboardMouse(bool[] curr, bool gameplayPrompts, bool tutorial,
            out bool cross, out bool circle)
        {
            bool square, triangle, l1, r1;
            if (gameplayPrompts)
            {
                cross = AnyKeyHeld(RecompConfig.AttackKeys, true)
                    || (tutorial && Input.GetKey(KeyCode.Return));
                circle = AnyKeyHeld(RecompConfig.Skill3Keys, true);
                square = AnyKeyHeld(RecompConfig.Skill1Keys, true);
                triangle = AnyKeyHeld(RecompConfig.Skill2Keys, true);
                l1 = AnyKeyHeld(RecompConfig.Skill4Keys, true);
                r1 = AnyKeyHeld(RecompConfig.DashKeys, true);
            }
            else
            {
                cross = Input.GetKey(KeyCode.Return);
                circle = Input.GetKey(KeyCode.Escape);
                square = AnyKeyHeld(RecompConfig.Skill1Keys, false);
                triangle = Input.GetKey(KeyCode.F);
                l1 = Input.GetKey(KeyCode.Q);
                r1 = Input.GetKey(KeyCode.E);
            }
            bool l2 = AnyKeyHeld(RecompConfig.Weapon1Keys, gameplayPrompts);
            bool r2 = AnyKeyHeld(RecompConfig.Weapon2Keys, gameplayPrompts);
            bool option = Input.GetKey(KeyCode.Escape);
            bool left = Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.A);
            bool right = Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.D);
            bool up = Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.W);
            bool down = Input.GetKey(KeyCode.DownArrow) || Input.GetKey(KeyCode.S);

            // Keys add to what the pad pressed rather than replacing it. Directions fill both the
            // stick and the D-pad indices, since menus and movement may read either.
            curr[IDX_CROSS] |= cross;
            curr[IDX_CIRCLE] |= circle;
            curr[IDX_SQUARE] |= square;
            curr[IDX_TRIANGLE] |= triangle;
            curr[IDX_L1] |= l1;
            curr[IDX_R1] |= r1;
            curr[IDX_L2] |= l2;
            curr[IDX_R2] |= r2;
            curr[IDX_OPTION] |= option;
            curr[IDX_LEFT] |= left;
            curr[IDX_LEFT_D] |= left;
            curr[IDX_RIGHT] |= right;
            curr[IDX_RIGHT_D] |= right;
            curr[IDX_UP] |= up;
            curr[IDX_UP_D] |= up;
            curr[IDX_DOWN] |= down;
            curr[IDX_DOWN_D] |= down;

            // The first frame only records where the mouse is, so a pointer resting anywhere does
            // not count as movement.
            Vector3 mouse = Input.mousePosition;
            bool mouseMoved = _mousePosInitialized && mouse != _lastMousePos;
            _lastMousePos = mouse;
            _mousePosInitialized = true;

            bool clicked = Application.isFocused
                && (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2));
            return cross || circle || square || triangle || l1 || r1 || l2 || r2 || option
                || left || right || up || down || clicked || mouseMoved;
        }
    }
}
