/*
 * Provides the UnityEngine.PS4 input and system-service API on top of XInput and HybridInput, so
 * code written against it runs on Windows. Pad connection and vibration go to XInput, and
 * vibration for an out-of-range pad id goes to HybridInput's active pad. Light bar, motion and
 * orientation calls have no effect and return neutral values. User queries always describe one
 * signed-in local user.
 */
using System;
using SyleNia.Runtime;
using UnityEngine;

namespace UnityEngine.PS4
{
    /// <summary>
    /// PS4-shaped input surface backed by XInput (Windows) and/or the legacy Input Manager axes.
    /// </summary>
    public sealed class PS4Input
    {
        public delegate void UserServiceEventDelegate(uint eventtype, uint userid);

        public static UserServiceEventDelegate OnUserServiceEvent;

        public enum ConnectionType
        {
            Local = 0,
            RemoteVita = 1,
            RemoteDualshock4 = 2
        }

        public enum DeviceClass
        {
            Standard = 0,
            Guitar = 1,
            Drum = 2,
            DjTurntable = 3,
            Dancemat = 4,
            Navigation = 5,
            SteeringWheel = 6,
            Stick = 7,
            FlightStick = 8,
            Gun = 9
        }

        public struct LoggedInUser
        {
            public int status;
            public bool primaryUser;
            public int userId;
            public int color;
            public string userName;
            public int padHandle;
            public int aimHandle;
            public int move0Handle;
            public int move1Handle;
            public long accountId;
            public OnlineStatus onlineStatus;
        }

        public enum OnlineStatus
        {
            Unknown = 0,
            NotSignedUp = 1,
            UserSignedOut = 2,
            SignedIn = 3
        }

        /// <summary>
        /// The private constructor prevents instances; every member is static.
        /// </summary>
        private PS4Input()
        {
        }

        public static bool PadIsConnected(int id)
        {
            // Pad 0 always reports connected, whether or not an XInput pad sits in slot 0; other
            // ids ask XInput.
            if (id == 0)
                return true;

            XInputNative.XINPUT_STATE state;
            return XInputNative.TryGetState(id, out state);
        }

        public static void PadSetVibration(int id, int largeMotor, int smallMotor)
        {
            // Ids 0 to 3 are XInput slots and are used directly; e.g. id 7 or -1 vibrates the
            // active pad instead.
            int slot = id >= 0 && id <= 3 ? id : HybridInput.ActivePadIndex;
            XInputNative.SetVibration(slot, largeMotor, smallMotor);
        }

        /// <summary>
        /// Has no effect; the light bar and motion calls below do nothing either.
        /// </summary>
        public static void PadSetLightBar(int id, int red, int green, int blue)
        {
        }

        public static void PadResetLightBar(int id)
        {
        }

        public static void PadResetOrientation(int id)
        {
        }

        public static void PadSetMotionSensorState(int id, bool bEnable)
        {
        }

        public static void PadSetTiltCorrectionState(int id, bool bEnable)
        {
        }

        public static void PadSetAngularVelocityDeadbandState(int id, bool bEnable)
        {
        }

        public static Vector3 PadGetLastAcceleration(int id)
        {
            return default(Vector3);
        }

        public static Vector3 PadGetLastGyro(int id)
        {
            return default(Vector3);
        }

        public static Vector4 PadGetLastOrientation(int id)
        {
            // (0, 0, 0, 1) is the identity quaternion written as a Vector4, meaning no rotation.
            return new Vector4(0f, 0f, 0f, 1f);
        }

        public static LoggedInUser GetUsersDetails(int slot)
        {
            // Both queries build a fresh, identical user each call; nothing is cached or
            // refreshed.
            return BuildLocalUser(slot);
        }

        public static LoggedInUser RefreshUsersDetails(int slot)
        {
            return BuildLocalUser(slot);
        }

        private static LoggedInUser BuildLocalUser(int slot)
        {
            // primaryUser is true for slot 0 or 1 and any negative slot. userName is the Windows
            // account name, or "Player" if that is null.
            return new LoggedInUser
            {
                status = 1,
                primaryUser = slot <= 1,
                userId = 1,
                color = 0,
                userName = Environment.UserName ?? "Player",
                padHandle = 1,
                aimHandle = -1,
                move0Handle = -1,
                move1Handle = -1,
                accountId = 1L,
                onlineStatus = OnlineStatus.SignedIn
            };
        }
    }

    public sealed class Utility
    {
        public delegate void SystemServiceEventDelegate(sceSystemServiceEventType type);

        public enum SystemServiceFlag
        {
            SystemUiOverlaid = 0,
            InBackgroundExecution = 1,
            CpuMode7CpuNormal = 2,
            GameLiveStreamingOnAir = 3,
            OutOfVrPlayArea = 4
        }

        public delegate void SystemServiceFlagEventDelegate(SystemServiceFlag flagindex, bool newValue);

        public enum sceSystemServiceEventType
        {
            ON_RESUME = 268435456,
            OPEN_SHARE_MENU = 805306368
        }

        /// <summary>
        /// Always false, so callers never see a system overlay or background execution.
        /// </summary>
        public static bool isSystemUiOverlaid
        {
            get { return false; }
        }

        public static bool isInBackgroundExecution
        {
            get { return false; }
        }
    }
}
