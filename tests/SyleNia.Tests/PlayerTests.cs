using Xunit;

namespace SyleNia.Tests
{
    /// <summary>
    /// The patched game in the stand-in player, each run a child process, since the runtime ends
    /// its process on quit and keeps process-wide state.
    /// </summary>
    public class PlayerTests
    {
        private const string Quit = "[Log] [SyleNia] Application quitting cleanly after save flush.";

        private static string[] Lines(string output) =>
            output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray();

        private static int[] Contexts(string output) => Lines(output)
            .Where(l => l.StartsWith("[Log] [SyleNia] Input context -> ")).Select(l => int.Parse(l.Substring(l.Length - 1))).ToArray();

        [Fact]
        public void Session_FeedsKeysAndPadIntoTheGameSwitchesPromptArtAndQuitsCleanly()
        {
            (int exit, string output, string data) = Builds.Play(Builds.Patched.Dir, new[]
            {
                "frame", "game menu", "image Btn Btn_Cross Panel_Menu",
                // A full prompt scan runs at most every 0.25 s, so the new image is tracked within 20 frames.
                "frame 20",
                "key Return", "frame", "release Return", "frame",
                "pad 0 B", "frame", "pad 0", "frame",
                "quit",
            });

            Assert.Equal(0, exit);
            string[] lines = Lines(output);
            // Return is Submit and Cross; the pad's right face is Cancel and Circle.
            Assert.Equal(new[] { "0 2", "", "1 3", "" },
                lines.Where(l => l.StartsWith("frame ")).Select(l => l.Substring(l.IndexOf(':') + 1).Trim()));
            Assert.Collection(lines.Where(l => l.StartsWith("image Btn -> ")),
                l => Assert.StartsWith("image Btn -> LannovikPrompt_kbm_ENT", l),
                l => Assert.StartsWith("image Btn -> LannovikPrompt_xbox_face_A", l));
            Assert.Equal(Quit, lines[^1]);
            // The log file is written before the process ends, the quit line included.
            string log = File.ReadAllText(Path.Combine(data, "logs", "lannovik_runtime.log"));
            Assert.Contains("[INFO] Initializing SyleNia Runtime (", log);
            Assert.Contains("[INFO] Application quitting cleanly after save flush.", log);
        }

        [Fact]
        public void PatchedInputManager_PassesEachGameStateAsItsContext()
        {
            string output = Builds.Play(Builds.Patched.Dir, new[]
            {
                "frame", "game menu", "frame", "game play", "frame", "game pause", "frame", "game dialog", "frame", "game event", "frame",
            }).Out;

            Assert.Equal(new[] { 1, 0, 1, 2, 3, 4 }, Contexts(output));
        }

        [Fact]
        public void PatchedGame_PassesTheTrophyWaitAndKeepsTheBloomOff()
        {
            // Without the patch the trophy wait never ends, Ready stays off and the context is 0.
            string patched = Builds.Play(Builds.Patched.Dir, new[] { "frame" }).Out;
            Assert.Equal(new[] { 1 }, Contexts(patched));
            Assert.DoesNotContain("MKGlow: bloom on", patched);

            Assert.Contains("[Log] MKGlow: bloom on", Builds.Play(Builds.Unpatched, new[] { "frame" }).Out);
        }

        [Fact]
        public void TitleStart_HandsThePressingPadToTheGame()
        {
            string output = Builds.Play(Builds.Patched.Dir, new[] { "frame", "pad 2 A", "frame" }).Out;

            Assert.Contains("[Log] InputWrapper.Init: player pad 2", Lines(output));
        }

        [Fact]
        public void TrainerStartupFlags_FollowTheSettingsOnlyWhileEnabled()
        {
            string on = Builds.Play(Builds.Patched.Dir, Array.Empty<string>(),
                "[Trainer]\nEnabled=true\nGodMode=true\nUnlockAllWeapons=1\n").Out;
            Assert.Contains("[Log] [SyleNia] Trainer startup (Enabled=True): GodMode=True, InfiniteSkills=False, AllWeaponsUnlocked=True", on);

            string off = Builds.Play(Builds.Patched.Dir, Array.Empty<string>(),
                "[Trainer]\nEnabled=false\nGodMode=true\nUnlockAllWeapons=1\n").Out;
            Assert.Contains("[Log] [SyleNia] Trainer startup (Enabled=False): GodMode=False, InfiniteSkills=False, AllWeaponsUnlocked=False", off);
        }

        [Fact]
        public void AutoTest_CapturesItsScreensAndQuitsOnItsOwn()
        {
            // The small resolution keeps each capture under a megabyte.
            (int exit, string output, string data) = Builds.Play(Builds.Patched.Dir, new[] { "frame 6000", "game menu", "frame" },
                "[Display]\nResolution=640x360\n", autoTest: true);

            Assert.Equal(0, exit);
            Assert.Contains("[Log] [SyleNia] AutoTest sequence completed successfully", output);
            Assert.Equal(Quit, Lines(output)[^1]);
            // The lines after the 6000 frames would log context 0, so the run ended inside them.
            Assert.DoesNotContain(0, Contexts(output));
            string shots = Path.Combine(data, "logs", "screenshots");
            Assert.Equal(54 + 640 * 3 * 360, new FileInfo(Path.Combine(shots, "autotest_1_title.bmp")).Length);
            Assert.True(File.Exists(Path.Combine(shots, "prompt_hud_ps4.bmp")));
        }
    }
}
