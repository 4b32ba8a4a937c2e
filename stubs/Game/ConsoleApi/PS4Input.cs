// Stand-in for the console API that the game is built against (UnityEngine.PS4): only the members
// the game stand-in calls, with the runtime's signatures, answering as a console that isn't here.
// It lives in its own assembly so that the patcher's retarget to SyleNia.Runtime has work to do.
namespace UnityEngine.PS4
{
    public sealed class PS4Input
    {
        private PS4Input()
        {
        }

        // No console, so no pad is ever connected.
        public static bool PadIsConnected(int id)
        {
            return false;
        }

        // No pad to drive, so the motor speeds go nowhere.
        public static void PadSetVibration(int id, int largeMotor, int smallMotor)
        {
        }
    }

    public sealed class Utility
    {
        // No system UI exists to lie over the game.
        public static bool isSystemUiOverlaid
        {
            get { return false; }
        }
    }
}
