/*
 * Reads XInput controller state and sets rumble through P/Invoke, trying xinput1_4, then
 * xinput1_3, then xinput9_1_0. The shared field _dllVariant records which library works;
 * TryGetState is the only method that advances it when a library or entry point is missing, and
 * SetVibration and StopAllVibration send through whichever variant it currently names. Once it
 * reaches 3, every call here does nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace SyleNia.Runtime
{
    /// <summary>
    /// P/Invoke wrapper for XInput (xinput1_4 / xinput1_3 / xinput9_1_0).
    /// </summary>
    public static class XInputNative
    {
        /// <summary>
        /// Field order and types follow the native XINPUT_GAMEPAD layout, which sequential layout
        /// preserves for marshalling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct XINPUT_GAMEPAD
        {
            /// <summary>
            /// A bit mask; test a button with the constants below, e.g. (wButtons &amp; BUTTON_A)
            /// != 0.
            /// </summary>
            public ushort wButtons;
            public byte bLeftTrigger;
            public byte bRightTrigger;
            public short sThumbLX;
            public short sThumbLY;
            public short sThumbRX;
            public short sThumbRY;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct XINPUT_STATE
        {
            /// <summary>
            /// Changes when the pad state changes, so a caller can skip work if it matches the last
            /// poll.
            /// </summary>
            public uint dwPacketNumber;
            public XINPUT_GAMEPAD Gamepad;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct XINPUT_VIBRATION
        {
            public ushort wLeftMotorSpeed;
            public ushort wRightMotorSpeed;
        }

        /// <summary>
        /// Single-bit masks for XINPUT_GAMEPAD.wButtons; several can be set at once.
        /// </summary>
        public const ushort DPAD_UP = 0x0001;
        public const ushort DPAD_DOWN = 0x0002;
        public const ushort DPAD_LEFT = 0x0004;
        public const ushort DPAD_RIGHT = 0x0008;
        public const ushort START = 0x0010;
        public const ushort BACK = 0x0020;
        public const ushort LEFT_THUMB = 0x0040;
        public const ushort RIGHT_THUMB = 0x0080;
        public const ushort LEFT_SHOULDER = 0x0100;
        public const ushort RIGHT_SHOULDER = 0x0200;
        public const ushort BUTTON_A = 0x1000;
        public const ushort BUTTON_B = 0x2000;
        public const ushort BUTTON_X = 0x4000;
        public const ushort BUTTON_Y = 0x8000;

        // Each DLL is imported as its own static extern so the CLR can
        // resolve them independently. TryGetState moves on to the next DLL
        // when one is missing or lacks the entry point.
        [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
        private static extern uint XInputGetState_14(uint dwUserIndex, out XINPUT_STATE pState);
        [DllImport("xinput1_4.dll", EntryPoint = "XInputSetState")]
        private static extern uint XInputSetState_14(uint dwUserIndex, ref XINPUT_VIBRATION pVibration);

        [DllImport("xinput1_3.dll", EntryPoint = "XInputGetState")]
        private static extern uint XInputGetState_13(uint dwUserIndex, out XINPUT_STATE pState);
        [DllImport("xinput1_3.dll", EntryPoint = "XInputSetState")]
        private static extern uint XInputSetState_13(uint dwUserIndex, ref XINPUT_VIBRATION pVibration);

        [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState")]
        private static extern uint XInputGetState_910(uint dwUserIndex, out XINPUT_STATE pState);
        [DllImport("xinput9_1_0.dll", EntryPoint = "XInputSetState")]
        private static extern uint XInputSetState_910(uint dwUserIndex, ref XINPUT_VIBRATION pVibration);

        /// <summary>
        /// Starts at 0 and only increases; 3 is terminal.
        /// </summary>
        private static int _dllVariant; // 0 = 1.4, 1 = 1.3, 2 = 9.1.0, 3 = none

        /// <summary>
        /// Poll a specific XInput controller slot (0..3). Returns false if that
        /// slot isn't a connected XInput device (ERROR_DEVICE_NOT_CONNECTED).
        /// </summary>
        public static bool TryGetState(int userIndex, out XINPUT_STATE state)
        {
            state = default(XINPUT_STATE);
            // Slots outside 0..3 and an exhausted library search both return false with state left
            // at its default.
            if (userIndex < 0 || userIndex > 3) return false;
            if (_dllVariant >= 3) return false;

            // Loops until one library answers: with xinput1_4 absent the first call throws
            // DllNotFoundException, the variant moves to 1 and the same slot is polled through
            // xinput1_3. Any other exception gives up on all libraries for the rest of the run.
            for (;;)
            {
                try
                {
                    uint r;
                    if (_dllVariant == 0) r = XInputGetState_14((uint)userIndex, out state);
                    else if (_dllVariant == 1) r = XInputGetState_13((uint)userIndex, out state);
                    else r = XInputGetState_910((uint)userIndex, out state);
                    return r == 0; // ERROR_SUCCESS
                }
                catch (DllNotFoundException)
                {
                    _dllVariant++;
                    if (_dllVariant >= 3) return false;
                }
                catch (EntryPointNotFoundException)
                {
                    _dllVariant++;
                    if (_dllVariant >= 3) return false;
                }
                catch
                {
                    _dllVariant = 3;
                    return false;
                }
            }
        }

        /// <summary>
        /// Set controller rumble. Values in 0..255 (scaled to 0..65535 internally). largeMotor255 = large (low
        /// freq) motor, smallMotor255 = small (high freq) motor.
        /// </summary>
        public static void SetVibration(int userIndex, int largeMotor255, int smallMotor255)
        {
            if (userIndex < 0 || userIndex > 3) return;
            if (_dllVariant >= 3) return;
            // With vibration disabled the call still sends zero speeds instead of returning, so a
            // motor already running is stopped.
            if (!RecompConfig.VibrationEnabled)
            {
                largeMotor255 = 0;
                smallMotor255 = 0;
            }
            if (largeMotor255 < 0) largeMotor255 = 0;
            if (largeMotor255 > 255) largeMotor255 = 255;
            if (smallMotor255 < 0) smallMotor255 = 0;
            if (smallMotor255 > 255) smallMotor255 = 255;

            // Multiplying by 257 maps 0..255 onto the full ushort range: 255 × 257 = 65535 and 128
            // × 257 = 32896.
            XINPUT_VIBRATION v = new XINPUT_VIBRATION
            {
                wLeftMotorSpeed = (ushort)(largeMotor255 * 257),
                wRightMotorSpeed = (ushort)(smallMotor255 * 257)
            };

            // Failures are swallowed and do not advance _dllVariant, so until TryGetState has
            // found a library these calls go to xinput1_4.
            try
            {
                if (_dllVariant == 0) XInputSetState_14((uint)userIndex, ref v);
                else if (_dllVariant == 1) XInputSetState_13((uint)userIndex, ref v);
                else if (_dllVariant == 2) XInputSetState_910((uint)userIndex, ref v);
            }
            catch { }
        }

        /// <summary>
        /// Sends zero speed to all four slots without checking VibrationEnabled, so it stops rumble
        /// regardless of that setting.
        /// </summary>
        public static void StopAllVibration()
        {
            XINPUT_VIBRATION zero = default(XINPUT_VIBRATION);
            for (uint u = 0; u < 4; u++)
            {
                try
                {
                    if (_dllVariant == 0) XInputSetState_14(u, ref zero);
                    else if (_dllVariant == 1) XInputSetState_13(u, ref zero);
                    else if (_dllVariant == 2) XInputSetState_910(u, ref zero);
                }
                catch { }
            }
        }
    }
}
