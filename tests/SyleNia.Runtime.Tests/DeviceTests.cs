using UnityEngine;
using UnityEngine.PS4;
using Xunit;

namespace SyleNia.Runtime.Tests
{
    /// <summary>
    /// The controller family from Unity's joystick names, and the console pad API that the game's
    /// retargeted calls reach.
    /// </summary>
    public class DeviceTests
    {
        [Fact]
        public void DetectorRanksPlayStationOverSwitchOverXboxAndRescansEveryTwoSeconds()
        {
            Fresh.Start();
            Assert.Equal(PromptDeviceStyle.Xbox, GamepadDetector.DetectedControllerStyle);
            Assert.False(GamepadDetector.HasDirectInputController);

            // Frames step the clock 1/60 s; just past two seconds the next query scans again.
            StandInHost.SetJoystickNames("Controller (Xbox One For Windows)", "Pro Controller");
            Fresh.Frames(121);
            Assert.Equal(PromptDeviceStyle.Switch, GamepadDetector.DetectedControllerStyle);
            Assert.True(GamepadDetector.HasDirectInputController);

            StandInHost.SetJoystickNames("Pro Controller", "DualSense Wireless Controller", "Xbox 360 Controller");
            Fresh.Frames(60);
            Assert.Equal(PromptDeviceStyle.Switch, GamepadDetector.DetectedControllerStyle);
            Fresh.Frames(61);
            Assert.Equal(PromptDeviceStyle.PlayStation, GamepadDetector.DetectedControllerStyle);

            StandInHost.SetJoystickNames();
            Fresh.Frames(121);
            Assert.Equal(PromptDeviceStyle.Xbox, GamepadDetector.DetectedControllerStyle);
            Assert.False(GamepadDetector.HasDirectInputController);
        }

        [Fact]
        public void ConsolePadApiAnswersFromXInput()
        {
            Fresh.Start();
            Assert.True(PS4Input.PadIsConnected(0));
            Assert.False(PS4Input.PadIsConnected(2));
            Fresh.Pad(2, 0);
            Assert.True(PS4Input.PadIsConnected(2));

            // The title start hands slot 2 to the game; a console pad id it cannot map rumbles
            // that pad, scaled from 0..255 to 0..65535.
            Fresh.Pad(2, 0x1000);
            Assert.Equal(2, HybridInput.CheckTitleStartPressed());
            Fresh.Pad(0, 0);
            PS4Input.PadSetVibration(7, 128, 255);
            Assert.Equal((32896, 65535), Fresh.Rumble(2));
            Assert.Equal((0, 0), Fresh.Rumble(0));

            RecompConfig.VibrationEnabled = false;
            PS4Input.PadSetVibration(2, 128, 255);
            Assert.Equal((0, 0), Fresh.Rumble(2));

            PS4Input.LoggedInUser first = PS4Input.GetUsersDetails(1);
            Assert.True(first.primaryUser);
            Assert.Equal(PS4Input.OnlineStatus.SignedIn, first.onlineStatus);
            Assert.Equal(-1, first.aimHandle);
            Assert.False(PS4Input.GetUsersDetails(2).primaryUser);
            Fresh.Unplug(0);
            Fresh.Unplug(2);
        }
    }
}
