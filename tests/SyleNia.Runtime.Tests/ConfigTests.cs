/*
 * Checks RecompConfig.Load. Each case gives Fresh.Start the ini text and optional pad and mode
 * values, calls Load, then reads RecompConfig's static properties. Because those properties are
 * shared statics, every case starts through Fresh.Start. A second Load in the same test must reset
 * what the first one set.
 */
using UnityEngine;
using Xunit;

namespace SyleNia.Runtime.Tests
{
    /// <summary>
    /// RecompConfig.Load over a settings.ini in SYLENIA_DATA and the launcher's variables; a value
    /// it cannot use must leave the default in place.
    /// </summary>
    public class ConfigTests
    {
        [Fact]
        public void DisplayValuesKeepTheirFloorsAndCollapse()
        {
            // The resolution 600x400 is rejected, so 1920x1080 stays. TargetFPS=0 comes out as -1,
            // and VSync=2 collapses to 1.
            Fresh.Start("[Display]\nResolution=600x400\nTargetFPS=0\nVSync=2\n");
            RecompConfig.Load();
            Assert.Equal((1920, 1080), (RecompConfig.Width, RecompConfig.Height));
            Assert.Equal(-1, RecompConfig.TargetFps);
            Assert.Equal(1, RecompConfig.VSyncCount);

            // Comment lines and spaces around '=' are accepted. TargetFPS is absent here, so it is
            // back at 60: Load does not keep the -1 from the previous load.
            Fresh.Start("; a comment\n[Display]\nResolution = 1280x720\n");
            RecompConfig.Load();
            Assert.Equal((1280, 720), (RecompConfig.Width, RecompConfig.Height));
            Assert.Equal(60, RecompConfig.TargetFps);
        }

        [Fact]
        public void PromptWordsAndKeyListsParseAliasesDigitsAndDropUnknownTokens()
        {
            // DualSense is read as PlayStation. In Attack, '|' and ',' split the tokens and the
            // space after the comma is trimmed, giving 'mouse left' as Mouse0, 'enter' as Return
            // and the digit 1 as Alpha1. In Skill1 the raw number 300 gives Numlock and 'bogus' is
            // dropped. In Skill2 no token parses, so its list stays Alpha2, I.
            Fresh.Start("[Input]\nPrompts=DualSense\n[Key]\nAttack=mouse left|enter, 1\nSkill1=300,bogus\nSkill2=nope|zzz\n");
            RecompConfig.Load();
            Assert.Equal(PromptModeSetting.PlayStation, RecompConfig.PromptMode);
            Assert.Equal(new[] { KeyCode.Mouse0, KeyCode.Return, KeyCode.Alpha1 }, RecompConfig.AttackKeys);
            Assert.Equal(new[] { KeyCode.Numlock }, RecompConfig.Skill1Keys);
            Assert.Equal(new[] { KeyCode.Alpha2, KeyCode.I }, RecompConfig.Skill2Keys);

            // The short word nx is accepted for Switch.
            Fresh.Start("[Input]\nPrompts=nx\n");
            RecompConfig.Load();
            Assert.Equal(PromptModeSetting.Switch, RecompConfig.PromptMode);

            // An unknown word resets a mode set before the load.
            Fresh.Start("[Input]\nPrompts=gamepad\n");
            RecompConfig.PromptMode = PromptModeSetting.Xbox;
            RecompConfig.Load();
            Assert.Equal(PromptModeSetting.Auto, RecompConfig.PromptMode);
        }

        [Fact]
        public void LauncherPadAndModeVariables()
        {
            Fresh.Start(pad: "ps5");
            RecompConfig.Load();
            Assert.Equal(PromptDeviceStyle.PlayStation, RecompConfig.LauncherPadHint);
            Assert.Equal(0, RecompConfig.PreferredPadIndex);

            Fresh.Start(pad: " 2 ");
            RecompConfig.Load();
            Assert.Null(RecompConfig.LauncherPadHint);
            Assert.Equal(2, RecompConfig.PreferredPadIndex);

            Fresh.Start(pad: "7");
            RecompConfig.Load();
            Assert.Equal(0, RecompConfig.PreferredPadIndex);

            Fresh.Start(mode: "BigPicture");
            RecompConfig.Load();
            Assert.True(RecompConfig.IsBigPictureMode && RecompConfig.Fullscreen);

            Fresh.Start("[Display]\nFullscreen=false\n", mode: "bigpicture");
            RecompConfig.Load();
            Assert.True(RecompConfig.IsBigPictureMode);
            Assert.False(RecompConfig.Fullscreen);
        }
    }
}
