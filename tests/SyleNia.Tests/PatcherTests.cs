/*
 * Runs the patcher's Program.Main against test builds and reads the results back with
 * AssetsTools.NET and Mono.Cecil. Builds.Patched supplies a patched build with its exit code, and
 * Builds.Lay gives a separately named build that a case may alter first. Builds.ReadAssets returns
 * a file's target platform together with the fields of every object of one class id. The cases
 * check what a successful run writes and that a failing run leaves the game assembly as it was.
 * They also check that a leftover temp file does not stop a run, and the first-match order of
 * ClassifyShader's name rules.
 */
using AssetsTools.NET;
using Mono.Cecil;
using Xunit;
using static SyleNia.D3D11ShaderCompiler;

// The classifier is marked Windows-only for the compiler beside it, but naming rules run anywhere.
#pragma warning disable CA1416

namespace SyleNia.Tests
{
    public class PatcherTests
    {
        /// <summary>
        /// These are Unity's class ids, which ReadAssets uses to pick out objects of one kind.
        /// </summary>
        private const int ClassShader = 48, ClassPlayerSettings = 129, ClassConnectSettings = 310;

        /// <summary>
        /// Single throws when no shader or several shaders carry the name, so a missing or
        /// duplicated name fails the test.
        /// </summary>
        private static AssetTypeValueField Shader(List<AssetTypeValueField> shaders, string name) =>
            shaders.Single(s => s["m_ParsedForm"]["m_Name"].AsString == name);

        [Fact]
        public void PatchingAFreshBuild_ConvertsItsAssetsAndRetargetsTheGame()
        {
            (string build, int exit) = Builds.Patched;
            Assert.Equal(0, exit);

            (uint platform, List<AssetTypeValueField> settings) = Builds.ReadAssets(build, "globalgamemanagers", ClassPlayerSettings);
            // 19 is Unity's build target number for 64-bit Windows.
            Assert.Equal(19u, platform);
            AssetTypeValueField player = Assert.Single(settings);
            // The resolution dialog is off and the default window is 1920x1080, the same size
            // RecompConfig falls back to.
            Assert.Equal(new[] { 0, 1, 1920, 1080 }, new[] { "displayResolutionDialog", "d3d11FullscreenMode", "defaultScreenWidth",
                "defaultScreenHeight" }.Select(f => player[f].AsInt));
            Assert.All(new[] { "resizableWindow", "runInBackground", "visibleInBackground", "allowFullscreenSwitch" },
                f => Assert.True(player[f].AsBool, f));
            Assert.False(player["defaultIsNativeResolution"].AsBool);
            // The single UnityConnectSettings object is switched off.
            Assert.False(Assert.Single(Builds.ReadAssets(build, "globalgamemanagers", ClassConnectSettings).Fields)["m_Enabled"].AsBool);

            (platform, List<AssetTypeValueField> shaders) = Builds.ReadAssets(build, "sharedassets0.assets", ClassShader);
            Assert.Equal(19u, platform);
            // FastBlur's sub-shaders are emptied and its fallback is cleared, while Diffuse keeps
            // VertexLit as its fallback.
            AssetTypeValueField blur = Shader(shaders, "Hidden/FastBlur");
            Assert.Empty(blur["m_ParsedForm"]["m_SubShaders"]["Array"].Children);
            Assert.Equal("", blur["m_ParsedForm"]["m_FallbackName"].AsString);
            Assert.Equal("VertexLit", Shader(shaders, "Legacy Shaders/Diffuse")["m_ParsedForm"]["m_FallbackName"].AsString);
            // Neither shader may keep the console's compiled programs, which D3D11 cannot run.
            Assert.All(shaders, s => Assert.Empty(s["platforms"]["Array"].Children));
            Assert.All(shaders, s => Assert.Empty(s["compressedBlob"]["Array"].AsByteArray));

            // The original game assembly is kept as a .orig backup, and the runtime assembly is
            // copied beside it.
            string managed = Builds.Data(build, "Managed");
            Assert.True(File.Exists(Path.Combine(managed, "Assembly-CSharp.dll.orig")));
            Assert.True(File.Exists(Path.Combine(managed, "SyleNia.Runtime.dll")));
            using ModuleDefinition game = ModuleDefinition.ReadModule(Path.Combine(managed, "Assembly-CSharp.dll"));
            TypeReference[] console = game.GetTypeReferences().Where(t => t.Namespace == "UnityEngine.PS4").ToArray();
            // NotEmpty ensures the All check below is not vacuously true. Every UnityEngine.PS4
            // type reference must now resolve to the SyleNia.Runtime assembly.
            Assert.NotEmpty(console);
            Assert.All(console, t => Assert.Equal("SyleNia.Runtime", t.Scope.Name));
        }

        [Fact]
        public void Patcher_FailsOnAShortCommandLineAndOnAGameWithoutBootstrapper()
        {
            // A single argument is too few, so Main returns 1.
            Assert.Equal(1, Program.Main(new[] { "build-only" }));

            string build = Builds.Lay("no-bootstrapper");
            string managed = Builds.Data(build, "Managed");
            string game = Path.Combine(managed, "Assembly-CSharp.dll");
            // The module is read from a copy in memory so that Write can replace the same file
            // afterwards.
            using (ModuleDefinition module = ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(game))))
            {
                // Removing Elen.Bootstrapper gives a game that lacks the type the patch requires.
                module.Types.Remove(module.GetType("Elen.Bootstrapper"));
                module.Write(game);
            }
            byte[] stripped = File.ReadAllBytes(game);

            // The arguments are the build folder and the classdata.tpk class database.
            Assert.Equal(1, Program.Main(new[] { build, Path.Combine(build, "classdata.tpk") }));
            // The game is checked in memory before anything is written, so only the backup is new,
            // and without a patched game there is no runtime to copy and no bloom patch.
            Assert.Equal(stripped, File.ReadAllBytes(game));
            Assert.Equal(stripped, File.ReadAllBytes(game + ".orig"));
            Assert.False(File.Exists(Path.Combine(managed, "SyleNia.Runtime.dll")));
            Assert.False(File.Exists(Path.Combine(managed, "MKGlowSystem.dll.orig")));
            // The serialized assets are patched first and are not rolled back.
            Assert.Equal(19u, Builds.ReadAssets(build, "globalgamemanagers", ClassPlayerSettings).Platform);
        }

        [Fact]
        public void Patcher_PassesOverALevelTempFileThatAFailedRunLeftBehind()
        {
            string build = Builds.Lay("leftover-temp");
            string leftover = Builds.Data(build, "level0.win64tmp");
            // A run whose write of level0 failed part way leaves this half-written file.
            File.WriteAllBytes(leftover, new byte[] { 1, 2, 3 });

            // Exit code 0 with the three bytes unchanged shows that the run neither fails on the
            // leftover file nor rewrites it.
            Assert.Equal(0, Program.Main(new[] { build, Path.Combine(build, "classdata.tpk") }));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(leftover));
        }

        [Fact]
        public void ClassifyShader_FirstMatchingRuleWinsForOverlappingNames()
        {
            // The unpatched blur still has its sub-shader; the diffuse shader never had one.
            List<AssetTypeValueField> shaders = Builds.ReadAssets(Builds.Unpatched, "sharedassets0.assets", ClassShader).Fields;
            AssetTypeValueField withSub = Shader(shaders, "Hidden/FastBlur"), noSub = Shader(shaders, "Legacy Shaders/Diffuse");
            Assert.Single(withSub["m_ParsedForm"]["m_SubShaders"]["Array"].Children);

            // The name alone does not decide. FastBlur with no sub-shader gives KeepFallbackOnly,
            // and with one it gives DisableUnsupported.
            Assert.Equal(ShaderArchetype.KeepFallbackOnly, ClassifyShader("Hidden/FastBlur", noSub));
            Assert.Equal(ShaderArchetype.DisableUnsupported, ClassifyShader("Hidden/FastBlur", withSub));
            // Names that match several rules, such as 'transparent' with Skybox or 'AlphaBlended'
            // with GodRays, take the first rule in order. A name matching none falls to
            // LitDiffuse.
            Assert.Equal(ShaderArchetype.UnlitTransparent, ClassifyShader("MADFINGER/Environment/Skybox - transparent", withSub));
            Assert.Equal(ShaderArchetype.ParticleAlphaBlended,
                ClassifyShader("MADFINGER/Transparent/Blinking GodRays Billboarded AlphaBlended", withSub));
            Assert.Equal(ShaderArchetype.LitCutout, ClassifyShader("Foo Cutout Transparent", withSub));
            Assert.Equal(ShaderArchetype.LitDiffuse, ClassifyShader("Foo", withSub));
        }
    }
}
