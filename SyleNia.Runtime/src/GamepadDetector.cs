/*
 * Works out which controller family is plugged in, and reads buttons from PlayStation or Switch
 * pads through Unity's joystick buttons. RefreshIfNeeded scans at most once every two seconds. It
 * reads Windows Raw Input HID device info for vendor IDs, then checks Unity's joystick names, and
 * ORs both results into Sony, Switch and Xbox flags. Both properties and
 * TryPollDirectInputFallback call it first, so callers never trigger a scan themselves. The cached
 * flags and style are shared static state, and each scan overwrites them as a whole.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace SyleNia.Runtime
{
    public static class GamepadDetector
    {
        /// <summary>
        /// Defaults to Xbox, so reads made before any scan, or with no pad found, still get a
        /// controller style.
        /// </summary>
        private static PromptDeviceStyle _detectedControllerStyle = PromptDeviceStyle.Xbox;
        /// <summary>
        /// These two flags are set by either scan phase, not only by Raw Input. Each scan replaces
        /// them, so an unplugged pad drops out at the next scan.
        /// </summary>
        private static bool _hasDirectInputSony = false;
        private static bool _hasDirectInputSwitch = false;
        /// <summary>
        /// Starts negative so the first RefreshIfNeeded call always scans: any non-negative time is
        /// already past -10.
        /// </summary>
        private static float _nextScanTime = -10f;

        /// <summary>
        /// Raw Input device type for HID devices that are neither mouse nor keyboard; only these
        /// are queried for device info.
        /// </summary>
        private const uint RIM_TYPEHID = 2;
        /// <summary>
        /// Command for GetRawInputDeviceInfo that asks for a RID_DEVICE_INFO structure, whose first
        /// four bytes must hold its own size.
        /// </summary>
        private const uint RIDI_DEVICEINFO = 0x2000000B;

        /// <summary>
        /// Compared with the vendor ID read from the HID device info; a match sets the flag for
        /// that family.
        /// </summary>
        private const uint VID_SONY = 0x054C;
        private const uint VID_NINTENDO = 0x057E;
        private const uint VID_MICROSOFT = 0x045E;

        /// <summary>
        /// Mirrors the Win32 RAWINPUTDEVICELIST; sequential layout keeps the field order the native
        /// call writes, and its marshaled size is passed as cbSize.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTDEVICELIST
        {
            public IntPtr hDevice;
            public uint dwType;
        }

        /// <summary>
        /// Called twice: once with a null array to learn the device count, then with an array of
        /// that size. Returns uint.MaxValue on failure.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetRawInputDeviceList(
            [Out] RAWINPUTDEVICELIST[] pRawInputDeviceList,
            ref uint puiNumDevices,
            uint cbSize);

        /// <summary>
        /// Fills pData with the requested info and returns the number of bytes written, or
        /// uint.MaxValue on error.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetRawInputDeviceInfoW", SetLastError = true)]
        private static extern uint GetRawInputDeviceInfo(
            IntPtr hDevice,
            uint uiCommand,
            byte[] pData,
            ref uint pcbSize);

        /// <summary>
        /// Returns the auto-detected controller style (Xbox, PlayStation, or Switch).
        /// </summary>
        public static PromptDeviceStyle DetectedControllerStyle
        {
            // Each read may trigger a scan, so two reads more than two seconds apart can return
            // different styles.
            get
            {
                RefreshIfNeeded();
                return _detectedControllerStyle;
            }
        }

        /// <summary>
        /// True when a DirectInput-only controller (PS4/Switch Pro) is detected.
        /// </summary>
        public static bool HasDirectInputController
        {
            get
            {
                RefreshIfNeeded();
                // True when either a Sony or a Switch pad was seen, whether by vendor ID or by
                // joystick name.
                return _hasDirectInputSony || _hasDirectInputSwitch;
            }
        }

        /// <summary>
        /// Scans for connected HID gamepads via Raw Input and updates cached detection state.
        /// Rate-limited to one scan every 2 seconds.
        /// </summary>
        public static void RefreshIfNeeded()
        {
            float now = Time.unscaledTime;

            // Between scans the cached state is kept as is. The now >= 0 guard means a negative
            // time never counts as rate-limited.
            if (now >= 0f && now < _nextScanTime)
                return;

            // The deadline is set before scanning, so a scan that throws still waits two seconds
            // before the next try.
            _nextScanTime = now + 2.0f;

            // Local flags start false on every scan and reach the fields only at the end, so old
            // and new results never mix.
            bool foundXbox = false;
            bool foundSony = false;
            bool foundSwitch = false;

            try
            {
                // Phase 1: Raw Input API scan (fastest layer, no Unity Input queries needed)
                uint deviceCount = 0;
                uint size = (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICELIST));

                // With a null array the call only fills deviceCount and returns 0 on success; with
                // no devices, phase 1 is skipped.
                if (GetRawInputDeviceList(null, ref deviceCount, size) == 0 && deviceCount > 0)
                {
                    RAWINPUTDEVICELIST[] deviceList = new RAWINPUTDEVICELIST[deviceCount];
                    // Returns the number of entries written, which can be lower than the count if
                    // a device vanished between the two calls; the loop bound checks both.
                    uint result = GetRawInputDeviceList(deviceList, ref deviceCount, size);

                    if (result != uint.MaxValue)
                    {
                        // One 32-byte buffer, the size of RID_DEVICE_INFO, is reused for every
                        // device.
                        byte[] infoBuffer = new byte[32];

                        for (int i = 0; i < result && i < deviceList.Length; i++)
                        {
                            if (deviceList[i].dwType == RIM_TYPEHID)
                            {
                                uint bufSize = 32u;
                                // cbSize is rewritten before every call because the API reads it
                                // from the buffer and the previous call may have overwritten it.
                                infoBuffer[0] = 32; infoBuffer[1] = 0; infoBuffer[2] = 0; infoBuffer[3] = 0; // cbSize

                                uint retSize = GetRawInputDeviceInfo(deviceList[i].hDevice, RIDI_DEVICEINFO, infoBuffer, ref bufSize);
                                // At least 24 bytes are needed, because the usage fields read
                                // below end at byte 24 of the HID part of the structure.
                                if (retSize != uint.MaxValue && retSize >= 24)
                                {
                                    // dwType: 0 (Mouse), 1 (Keyboard), 2 (HID)
                                    ushort usagePage = (ushort)(infoBuffer[20] | (infoBuffer[21] << 8));
                                    ushort usage = (ushort)(infoBuffer[22] | (infoBuffer[23] << 8));

                                    // HID Generic Desktop page 1 with usage 4 (joystick) or 5
                                    // (game pad); other HID devices are skipped before the vendor
                                    // check.
                                    if (usagePage == 0x0001 && (usage == 0x0004 || usage == 0x0005))
                                    {
                                        // Fetch VendorId (Offset 8, 4 bytes)
                                        uint vid = (uint)(infoBuffer[8] | (infoBuffer[9] << 8) | (infoBuffer[10] << 16) | (infoBuffer[11] << 24));
                                        if (vid == VID_SONY)
                                        {
                                            foundSony = true;
                                        }
                                        else if (vid == VID_NINTENDO)
                                        {
                                            foundSwitch = true;
                                        }
                                        else if (vid == VID_MICROSOFT)
                                        {
                                            foundXbox = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // Silent fallback on structural scanning issues
            }

            // Phase 2: Unity HID joystick names layer (backup scan layer)
            try
            {
                // Runs even if phase 1 found pads or threw; matches here only add to the flags,
                // never clear them.
                string[] names = Input.GetJoystickNames();
                if (names != null)
                {
                    for (int i = 0; i < names.Length; i++)
                    {
                        string name = names[i];
                        if (string.IsNullOrEmpty(name))
                            continue;

                        // Matching is case-insensitive by substring, e.g. "Wireless Controller"
                        // becomes "wireless controller" and counts as Sony. Sony terms are tested
                        // first, so a name holding both "ps4" and "switch" counts as Sony only.
                        string lowerName = name.ToLowerInvariant();
                        if (lowerName.Contains("dualsense") || lowerName.Contains("dualshock") ||
                            lowerName.Contains("wireless controller") || lowerName.Contains("playstation") ||
                            lowerName.Contains("ps4") || lowerName.Contains("ps5"))
                        {
                            foundSony = true;
                        }
                        else if (lowerName.Contains("pro controller") || lowerName.Contains("joy-con") ||
                                 lowerName.Contains("nintendo") || lowerName.Contains("switch"))
                        {
                            foundSwitch = true;
                        }
                        else if (lowerName.Contains("xbox") || lowerName.Contains("xinput"))
                        {
                            foundXbox = true;
                        }
                    }
                }
            }
            catch
            {
                // Silent fallback
            }

            _hasDirectInputSony = foundSony;
            _hasDirectInputSwitch = foundSwitch;

            // Priority is Sony, then Switch, then Xbox: with a DualShock and an Xbox pad both
            // connected, the style is PlayStation. Nothing found also gives Xbox.
            if (foundSony)
            {
                _detectedControllerStyle = PromptDeviceStyle.PlayStation;
            }
            else if (foundSwitch)
            {
                _detectedControllerStyle = PromptDeviceStyle.Switch;
            }
            else if (foundXbox)
            {
                _detectedControllerStyle = PromptDeviceStyle.Xbox;
            }
            else
            {
                _detectedControllerStyle = PromptDeviceStyle.Xbox;
            }
        }

        /// <summary>
        /// Polls the buttons and directions of a detected DirectInput-only controller.
        /// </summary>
        public static bool TryPollDirectInputFallback(out DirectPadSample sample, out PromptDeviceStyle style)
        {
            // The sample is zeroed first, so a false return leaves every field false.
            sample = new DirectPadSample();
            // Captured before the refresh below, so an early false return reports the style cached
            // before this call's scan.
            style = _detectedControllerStyle;

            RefreshIfNeeded();
            // Without a Sony or Switch pad nothing is polled, and the method returns false.
            if (!_hasDirectInputSony && !_hasDirectInputSwitch)
                return false;

            // PlayStation HID controller button mapping (Unity joystick buttons):
            // JoystickButton0 (KeyCode.JoystickButton0) = Square
            // JoystickButton1 (KeyCode.JoystickButton1) = Cross
            // JoystickButton2 (KeyCode.JoystickButton2) = Circle
            // JoystickButton3 (KeyCode.JoystickButton3) = Triangle
            // JoystickButton4 (KeyCode.JoystickButton4) = L1
            // JoystickButton5 (KeyCode.JoystickButton5) = R1
            // JoystickButton6 (KeyCode.JoystickButton6) = L2
            // JoystickButton7 (KeyCode.JoystickButton7) = R2
            // JoystickButton9 (KeyCode.JoystickButton9) = Options

            if (_hasDirectInputSony)
            {
                // When both flags are set, only the PlayStation mapping is used. The
                // JoystickButtonN key codes read that button on any connected joystick.
                style = PromptDeviceStyle.PlayStation;
                // Face mapping: Square=Left (0), Cross=Bottom (1), Circle=Right (2), Triangle=Top (3)
                sample.LeftFace = Input.GetKey(KeyCode.JoystickButton0);
                sample.BottomFace = Input.GetKey(KeyCode.JoystickButton1);
                sample.RightFace = Input.GetKey(KeyCode.JoystickButton2);
                sample.TopFace = Input.GetKey(KeyCode.JoystickButton3);
                sample.LeftBumper = Input.GetKey(KeyCode.JoystickButton4);
                sample.RightBumper = Input.GetKey(KeyCode.JoystickButton5);
                sample.LeftTrigger = Input.GetKey(KeyCode.JoystickButton6);
                sample.RightTrigger = Input.GetKey(KeyCode.JoystickButton7);
                sample.StartOptions = Input.GetKey(KeyCode.JoystickButton9);
            }
            else
            {
                // Switch Pro Controller button mapping (Unity joystick buttons):
                // JoystickButton0 (KeyCode.JoystickButton0) = B (Bottom)
                // JoystickButton1 (KeyCode.JoystickButton1) = A (Right)
                // JoystickButton2 (KeyCode.JoystickButton2) = Y (Left)
                // JoystickButton3 (KeyCode.JoystickButton3) = X (Top)
                // JoystickButton4 (KeyCode.JoystickButton4) = L
                // JoystickButton5 (KeyCode.JoystickButton5) = R
                // JoystickButton6 (KeyCode.JoystickButton6) = ZL
                // JoystickButton7 (KeyCode.JoystickButton7) = ZR
                // JoystickButton9 (KeyCode.JoystickButton9) = Plus/Start
                style = PromptDeviceStyle.Switch;
                // The buttons for the four face positions differ from the PlayStation mapping:
                // here button 0 is Bottom and button 2 is Left.
                sample.BottomFace = Input.GetKey(KeyCode.JoystickButton0);
                sample.RightFace = Input.GetKey(KeyCode.JoystickButton1);
                sample.LeftFace = Input.GetKey(KeyCode.JoystickButton2);
                sample.TopFace = Input.GetKey(KeyCode.JoystickButton3);
                sample.LeftBumper = Input.GetKey(KeyCode.JoystickButton4);
                sample.RightBumper = Input.GetKey(KeyCode.JoystickButton5);
                sample.LeftTrigger = Input.GetKey(KeyCode.JoystickButton6);
                sample.RightTrigger = Input.GetKey(KeyCode.JoystickButton7);
                sample.StartOptions = Input.GetKey(KeyCode.JoystickButton9);
            }

            // Analog stick vs D-Pad mapping polling
            try
            {
                // GetAxisRaw throws if the axis is not defined in the Input Manager; the catch
                // then leaves all four direction flags false.
                float horizontal = Input.GetAxisRaw("Horizontal");
                float vertical = Input.GetAxisRaw("Vertical");

                // With the 0.4 threshold, a raw value of -0.5 sets Left and -0.3 sets nothing;
                // opposite directions can never both be set.
                if (horizontal < -0.4f) sample.Left = true;
                if (horizontal > 0.4f) sample.Right = true;
                if (vertical > 0.4f) sample.Up = true;
                if (vertical < -0.4f) sample.Down = true;
            }
            catch { }

            sample.AnyActive = sample.BottomFace || sample.RightFace || sample.LeftFace || sample.TopFace ||
                               sample.LeftBumper || sample.RightBumper || sample.LeftTrigger ||
                               sample.RightTrigger || sample.StartOptions ||
                               sample.Left || sample.Right || sample.Up || sample.Down;

            // True only when something is pressed, so a connected but idle pad also returns false.
            return sample.AnyActive;
        }

        /// <summary>
        /// Snapshot of one poll in position terms (bottom, right, left and top face) rather than
        /// brand labels, so both mappings fill the same fields.
        /// </summary>
        public struct DirectPadSample
        {
            public bool AnyActive;
            public bool BottomFace;
            public bool RightFace;
            public bool LeftFace;
            public bool TopFace;
            public bool LeftBumper;
            public bool RightBumper;
            public bool LeftTrigger;
            public bool RightTrigger;
            public bool StartOptions;
            public bool Left;
            public bool Right;
            public bool Up;
            public bool Down;
        }
    }
}
