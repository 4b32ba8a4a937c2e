/*
 * Drives HybridInput.UpdateInputEx frame by frame, reusing two 23-entry arrays so that the last
 * frame's state carries into the next call. Each case starts with Fresh.Start. It then sets pads
 * with Fresh.Pad and Fresh.Unplug, or keys, focus and mouse through StandInHost, and reads the
 * arrays after a Frame call. The cases also read HybridInput's shared style state
 * (EffectivePromptStyle, UsingController, ActivePadIndex), which follows whichever device acted
 * last. The order of frames within a case therefore matters.
 */
using UnityEngine;
using Xunit;

namespace SyleNia.Runtime.Tests
{
    /// <summary>
    /// HybridInput.UpdateInputEx as the patched InputManager.Update calls it: the game's two
    /// bool[23] arrays and a context, one call a frame. The indices are the game's.
    /// </summary>
    public class GameInputTests
    {
        /// <summary>
        /// Submit and Cancel are the logical confirm and back slots; Cross and Circle are face
        /// buttons. The swap test checks both kinds because only the first pair trades places.
        /// </summary>
        private const int Submit = 0, Cancel = 1, Cross = 2, Circle = 3, Triangle = 5, L2 = 8, Right = 12, Down = 14, Cheat = 22;
        /// <summary>
        /// These are context numbers as the game passes them; only these three are exercised.
        /// </summary>
        private const int Menu = 0, Gameplay = 1, Tutorial = 4;
        /// <summary>
        /// These are the XInput button bits for A and B.
        /// </summary>
        private const ushort A = 0x1000, B = 0x2000;

        /// <summary>
        /// UpdateInputEx writes into these arrays in place. After a Frame, _prev holds what _curr
        /// held on the frame before, as the pulse test shows.
        /// </summary>
        private readonly bool[] _curr = new bool[23];
        private readonly bool[] _prev = new bool[23];

        /// <summary>
        /// Returns _curr itself, not a copy, so later asserts on _curr read this same frame.
        /// </summary>
        private bool[] Frame(int context)
        {
            HybridInput.UpdateInputEx(_curr, _prev, context);
            return _curr;
        }

        [Fact]
        public void PadButtonsSticksAndTriggersFillTheirIndicesPastTheDeadZones()
        {
            Fresh.Start();
            Fresh.Pad(0, A);
            bool[] c = Frame(Gameplay);
            Assert.True(c[Cross] && c[Submit]);
            Assert.Equal(PromptDeviceStyle.Xbox, HybridInput.EffectivePromptStyle);

            // The dead zones are exclusive: 11500 and 76 themselves stay released.
            Fresh.Pad(0, 0, leftTrigger: 76, thumbLX: 11500, thumbLY: -11500);
            c = Frame(Gameplay);
            Assert.False(c[Right] || c[Down] || c[L2]);
            // Each value is one step past its threshold, and the stick is well down at -20000.
            // With no A bit set, Cross and Submit clear, so the array is rebuilt each frame rather
            // than latched.
            Fresh.Pad(0, 0, leftTrigger: 77, thumbLX: 11501, thumbLY: -20000);
            c = Frame(Gameplay);
            Assert.True(c[Right] && c[Down] && c[L2]);
            Assert.False(c[Cross] || c[Submit]);
            Fresh.Unplug(0);
        }

        [Fact]
        public void KeysFireOnlyWhereTheirPromptIsShown()
        {
            Fresh.Start();
            // J is a gameplay prompt key. It sets Cross and Submit there, but the same held key
            // leaves the whole menu array false.
            StandInHost.SetKey(KeyCode.J, true);
            Assert.True(Frame(Gameplay)[Cross] && _curr[Submit]);
            Assert.DoesNotContain(true, Frame(Menu));
            StandInHost.SetKey(KeyCode.J, false);

            // Return is the reverse of J: it confirms in menus but not in gameplay.
            StandInHost.SetKey(KeyCode.Return, true);
            Assert.True(Frame(Menu)[Cross] && _curr[Submit]);
            Assert.False(Frame(Gameplay)[Cross]);
            // The tutorial's close prompt shows Return, so there it fires Cross too.
            Assert.True(Frame(Tutorial)[Cross]);
            StandInHost.SetKey(KeyCode.Return, false);

            // F reaches Triangle only in menus.
            StandInHost.SetKey(KeyCode.F, true);
            Assert.True(Frame(Menu)[Triangle]);
            Assert.False(Frame(Gameplay)[Triangle]);
            StandInHost.SetKey(KeyCode.F, false);

            // Mouse0 is an attack binding: it counts in gameplay while focused, never in menus.
            StandInHost.SetKey(KeyCode.Mouse0, true);
            Assert.True(Frame(Gameplay)[Cross]);
            Assert.False(Frame(Menu)[Cross]);
            StandInHost.SetFocus(false);
            Assert.False(Frame(Gameplay)[Cross]);
            StandInHost.SetFocus(true);
            StandInHost.SetKey(KeyCode.Mouse0, false);
        }

        [Fact]
        public void SwapTradesThePadsConfirmAndCancelInMenusOnly()
        {
            Fresh.Start();
            Fresh.Pad(0, A);
            // With the swap off, A in a menu is Submit.
            Assert.True(Frame(Menu)[Submit] && !_curr[Cancel]);
            RecompConfig.SwapConfirmCancel = true;
            // With the swap on, A in a menu reports Cancel while its face index Cross stays set.
            // In gameplay A is Submit again. B in a menu then becomes Submit, with Circle still
            // set.
            Assert.True(Frame(Menu)[Cancel] && !_curr[Submit] && _curr[Cross]);
            Assert.True(Frame(Gameplay)[Submit] && !_curr[Cancel]);
            Fresh.Pad(0, B);
            Assert.True(Frame(Menu)[Submit] && !_curr[Cancel] && _curr[Circle]);
            Fresh.Unplug(0);

            // Keyboard prompts ignore the swap, so Return still confirms.
            StandInHost.SetKey(KeyCode.Return, true);
            Assert.True(Frame(Menu)[Submit] && !_curr[Cancel]);
            StandInHost.SetKey(KeyCode.Return, false);
        }

        [Fact]
        public void PulseHoldsItsIndexForExactlyItsFramesAndPreviousKeepsTheLastFrame()
        {
            Fresh.Start();
            // A pulse of 3 frames is set here. Frames 1 to 3 report Cheat. Frame 4 reports false
            // while _prev still holds frame 3's true, and frame 5 clears both.
            HybridInput.PulseVirtualInput(Cheat, 3);
            for (int i = 0; i < 3; i++) Assert.True(Frame(Menu)[Cheat]);
            Assert.False(Frame(Menu)[Cheat]);
            Assert.True(_prev[Cheat]);
            Assert.False(Frame(Menu)[Cheat] || _prev[Cheat]);
        }

        [Fact]
        public void PadThenMouseMovementSwitchesThePromptStyle()
        {
            Fresh.Start();
            // The first frame only records where the mouse rests.
            Frame(Menu);
            Assert.Equal(PromptDeviceStyle.KeyboardMouse, HybridInput.EffectivePromptStyle);
            // A pad press switches the style to Xbox. Unplugging alone does not switch it back.
            // Only moving the mouse away from its recorded rest point, here to (40, 30), returns
            // the style to keyboard and mouse and clears UsingController.
            Fresh.Pad(0, A);
            Frame(Menu);
            Assert.Equal(PromptDeviceStyle.Xbox, HybridInput.EffectivePromptStyle);
            Fresh.Unplug(0);
            Frame(Menu);
            Assert.Equal(PromptDeviceStyle.Xbox, HybridInput.EffectivePromptStyle);
            StandInHost.SetMousePosition(new Vector3(40f, 30f, 0f));
            Frame(Menu);
            Assert.Equal(PromptDeviceStyle.KeyboardMouse, HybridInput.EffectivePromptStyle);
            Assert.False(HybridInput.UsingController);
        }

        [Fact]
        public void TitleStartPrefersXInputThenDirectInputThenKeys()
        {
            // The joystick names come first: the detector rescans them only every two seconds.
            Fresh.Start();
            StandInHost.SetJoystickNames("Wireless Controller");
            // A named joystick with nothing held gives -1.
            Assert.Equal(-1, HybridInput.CheckTitleStartPressed());
            StandInHost.SetKey(KeyCode.Return, true);
            // Return alone gives 0.
            Assert.Equal(0, HybridInput.CheckTitleStartPressed());

            // JoystickButton1 on the named joystick also gives 0, but it switches the prompt style
            // to PlayStation.
            StandInHost.SetKey(KeyCode.JoystickButton1, true);
            Assert.Equal(0, HybridInput.CheckTitleStartPressed());
            Assert.Equal(PromptDeviceStyle.PlayStation, HybridInput.EffectivePromptStyle);

            // An XInput pad in slot 1 outranks both the joystick and the key. Its index is
            // returned and kept as ActivePadIndex.
            Fresh.Pad(1, A);
            Assert.Equal(1, HybridInput.CheckTitleStartPressed());
            Assert.Equal(1, HybridInput.ActivePadIndex);

            // Back to the key alone: the prompts return to keyboard and mouse.
            Fresh.Unplug(1);
            StandInHost.SetKey(KeyCode.JoystickButton1, false);
            Assert.Equal(0, HybridInput.CheckTitleStartPressed());
            Assert.False(HybridInput.UsingController);
            StandInHost.SetKey(KeyCode.Return, false);
        }
    }
}
