using System.Diagnostics;
using System.Reflection;
using AssetsTools.NET;
using AssetsTools.NET.Extra;
using Xunit;

namespace SyleNia.Tests
{
    /// <summary>
    /// The stand-in game's build folders, laid out once per run by the game's own build writer, and
    /// the player run as a child process on them.
    /// </summary>
    internal static class Builds
    {
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "sylenia-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly Lazy<string> UnpatchedDir = new Lazy<string>(() => Lay("unpatched"));
        private static readonly Lazy<(string Dir, int Exit)> PatchedBuild = new Lazy<(string, int)>(() =>
        {
            string dir = Lay("patched");
            return (dir, SyleNia.Program.Main(new[] { dir, Path.Combine(dir, "classdata.tpk") }));
        });

        static Builds()
        {
            // The autotest's captures alone are megabytes, so nothing is left behind in the temp folder.
            AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
            {
                if (Directory.Exists(Root))
                {
                    Directory.Delete(Root, true);
                }
            };
        }

        /// <summary>Shared and read-only: a test that changes a build lays out its own with Lay.</summary>
        public static string Unpatched => UnpatchedDir.Value;

        /// <summary>Patched once through the patcher's start, with its exit code; shared and read-only.</summary>
        public static (string Dir, int Exit) Patched => PatchedBuild.Value;

        public static string Lay(string name)
        {
            string dir = Path.Combine(Root, name);
            // The writer is a top-level program, so its entry point is the only way in.
            object exit = Assembly.Load("GameBuild").EntryPoint!.Invoke(null, new object[] { new[] { dir } })!;
            Assert.Equal(0, (int)exit);
            return dir;
        }

        public static string Data(string build, string file) => Path.Combine(build, "LannovikPlayer_Data", file);

        /// <summary>
        /// The file's target platform and the base fields of its objects of one class, read with
        /// the build's own class package as the patcher reads them.
        /// </summary>
        public static (uint Platform, List<AssetTypeValueField> Fields) ReadAssets(string build, string file, int classId)
        {
            AssetsManager manager = new AssetsManager();
            manager.LoadClassPackage(Path.Combine(build, "classdata.tpk"));
            AssetsFileInstance inst = manager.LoadAssetsFile(Data(build, file), false);
            manager.LoadClassDatabaseFromPackage(inst.file.Metadata.UnityVersion);
            return (inst.file.Metadata.TargetPlatform, inst.file.GetAssetsOfType(classId).Select(info => manager.GetBaseField(inst, info)).ToList());
        }

        /// <summary>
        /// Runs the player on a build with the given stdin lines. Each run gets a fresh data root,
        /// with settings.ini when given, so no run sees another's settings or log.
        /// </summary>
        public static (int Exit, string Out, string DataRoot) Play(string build, string[] lines, string settings = null,
            bool autoTest = false, int timeoutSeconds = 60)
        {
            string dataRoot = Path.Combine(Root, "data-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dataRoot);
            if (settings != null)
            {
                File.WriteAllText(Path.Combine(dataRoot, "settings.ini"), settings);
            }
            ProcessStartInfo info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "UnityPlayer.dll"));
            info.ArgumentList.Add(build);
            // The launcher's variables from the test's own environment would change what the
            // runtime loads.
            foreach (string name in new[] { "SYLENIA_AUTOTEST", "RECOMPLAUNCHER_DATA", "RECOMPLAUNCHER_PAD", "RECOMPLAUNCHER_MODE" })
            {
                info.Environment.Remove(name);
            }
            info.Environment["SYLENIA_DATA"] = dataRoot;
            if (autoTest)
            {
                info.Environment["SYLENIA_AUTOTEST"] = "1";
            }
            using Process process = Process.Start(info)!;
            // Output is drained while input is written, so a full pipe cannot stall either side.
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            Task<string> errors = process.StandardError.ReadToEndAsync();
            foreach (string line in lines)
            {
                process.StandardInput.WriteLine(line);
            }
            process.StandardInput.Close();
            if (!process.WaitForExit(timeoutSeconds * 1000))
            {
                process.Kill(true);
                Assert.Fail("The player did not end within " + timeoutSeconds + " s:\n" + output.Result);
            }
            Assert.True(errors.Result.Length == 0, errors.Result);
            return (process.ExitCode, output.Result, dataRoot);
        }
    }
}
