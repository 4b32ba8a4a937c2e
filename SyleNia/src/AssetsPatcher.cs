/*
 * Rewrites a player build's serialized asset files in place so they target standalone Windows x64
 * with D3D11. PatchAllSerializedAssets collects the container files from the data folder in a
 * fixed order and passes each to PatchSingleSerializedFile, reporting progress from 0.66 up to
 * 0.93. Each file gets its own AssetsManager and a class database matched to its Unity version.
 * Its platform field is set, player and connect settings are overwritten, and each shader asset
 * goes through D3D11ShaderCompiler. The result is written to a side file that then replaces the
 * original, and the shader counts are summed for the final report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using AssetsTools.NET;
using AssetsTools.NET.Extra;

namespace SyleNia
{
    [SupportedOSPlatform("windows")]
    public static class AssetsPatcher
    {
        /// <summary>
        /// The platform value is written into each file's metadata, and the class IDs pick which
        /// assets GetAssetsOfType returns.
        /// </summary>
        private const uint TargetPlatformStandaloneWin64 = 19;
        private const int ClassIdShader = 48;
        private const int ClassIdPlayerSettings = 129;
        private const int ClassIdUnityConnectSettings = 310;

        public static void PatchAllSerializedAssets(string buildDir, string classDataTpkPath, Action<double, string> reportProgress)
        {
            string dataDir = Path.Combine(buildDir, "LannovikPlayer_Data");
            // Throws before any file is read, so a missing package leaves the build untouched.
            if (!File.Exists(classDataTpkPath)) throw new FileNotFoundException("classdata.tpk not found at " + classDataTpkPath);

            var files = new List<string>();
            string gg = Path.Combine(dataDir, "globalgamemanagers");
            string gga = Path.Combine(dataDir, "globalgamemanagers.assets");
            string resources = Path.Combine(dataDir, "resources.assets");
            string builtinExtra = Path.Combine(dataDir, "Resources", "unity_builtin_extra");

            // Optional containers are added only when present, and missing ones are skipped
            // without error.
            if (File.Exists(gg)) files.Add(gg);
            if (File.Exists(gga)) files.Add(gga);
            if (File.Exists(builtinExtra)) files.Add(builtinExtra);
            if (File.Exists(resources)) files.Add(resources);
            foreach (string level in Directory.GetFiles(dataDir, "level*"))
            {
                string levelName = Path.GetFileName(level);
                // Skips the .resS and .resource side files, and a .win64tmp that a failed run left
                // behind, which share the level prefix but are not serialized asset files.
                if (!levelName.EndsWith(".resS", StringComparison.OrdinalIgnoreCase) && !levelName.EndsWith(".resource", StringComparison.OrdinalIgnoreCase)
                    && !levelName.EndsWith(".win64tmp", StringComparison.OrdinalIgnoreCase))
                    files.Add(level);
            }
            foreach (string shared in Directory.GetFiles(dataDir, "sharedassets*.assets")) files.Add(shared);

            int compiledShaders = 0;
            for (int i = 0; i < files.Count; i++)
            {
                string file = files[i];
                string name = Path.GetFileName(file);
                // With 4 files, index 2 reports 0.66 + 0.5 * 0.26 = 0.79, so the last file stays
                // below 0.92 and the summary at 0.93 always comes later.
                double fraction = 0.66 + ((double)i / files.Count) * 0.26;
                reportProgress(fraction, "Patching " + name + " for Windows x64 D3D11");
                compiledShaders += PatchSingleSerializedFile(file, classDataTpkPath);
            }
            reportProgress(0.93, $"Patched {files.Count} asset containers and compiled {compiledShaders} D3D11 shaders");
        }

        private static int PatchSingleSerializedFile(string filePath, string classDataTpkPath)
        {
            // A fresh manager per file keeps loaded files and class data from carrying over
            // between containers.
            var manager = new AssetsManager();
            manager.LoadClassPackage(classDataTpkPath);
            int shaders = 0;
            // The output goes to a side file because the source is still open for reading while it
            // is written.
            string outputPath = filePath + ".win64tmp";
            try
            {
                var inst = manager.LoadAssetsFile(filePath, false);
                var file = inst.file;
                // This must run before GetBaseField, which needs the class database to deserialize
                // asset values.
                manager.LoadClassDatabaseFromPackage(file.Metadata.UnityVersion);
                file.Metadata.TargetPlatform = TargetPlatformStandaloneWin64;

                foreach (var info in file.GetAssetsOfType(ClassIdPlayerSettings))
                {
                    var value = manager.GetBaseField(inst, info);
                    SetIfPresent(value, "displayResolutionDialog", 0);
                    SetIfPresent(value, "resizableWindow", true);
                    SetIfPresent(value, "runInBackground", true);
                    SetIfPresent(value, "visibleInBackground", true);
                    SetIfPresent(value, "allowFullscreenSwitch", true);
                    SetIfPresent(value, "d3d11FullscreenMode", 1);
                    SetIfPresent(value, "defaultIsNativeResolution", false);
                    SetIfPresent(value, "defaultScreenWidth", 1920);
                    SetIfPresent(value, "defaultScreenHeight", 1080);
                    SetIfPresent(value, "usePlayerLog", true);
                    info.SetNewData(value);
                }

                foreach (var info in file.GetAssetsOfType(ClassIdUnityConnectSettings))
                {
                    // Unlike player settings, this value is rebuilt from the type template with
                    // defaults, so every existing field is discarded and only m_Enabled is set.
                    var value = ValueBuilder.DefaultValueFieldFromTemplate(manager.CreateTemplateBaseField(inst, ClassIdUnityConnectSettings));
                    SetIfPresent(value, "m_Enabled", false);
                    info.SetNewData(value);
                }

                foreach (var info in file.GetAssetsOfType(ClassIdShader))
                {
                    var value = manager.GetBaseField(inst, info);
                    // The field tree is changed in place, and SetNewData then queues it for the
                    // write below.
                    D3D11ShaderCompiler.PatchShaderAsset(value);
                    info.SetNewData(value);
                    shaders++;
                }

                using (FileStream stream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 128))
                using (AssetsFileWriter writer = new AssetsFileWriter(stream))
                {
                    file.Write(writer, 0);
                }
            }
            finally
            {
                // This runs even when loading or patching throws, releasing the source before the
                // move. On failure the move is skipped and a .win64tmp may remain, which the level
                // filter ignores on later runs.
                manager.UnloadAll(true);
            }
            // Overwrite is true, so the patched copy replaces the original file.
            File.Move(outputPath, filePath, true);
            return shaders;
        }

        private static void SetIfPresent(AssetTypeValueField parent, string fieldName, int value)
        {
            // A name the type doesn't have yields a dummy field, so settings absent in this Unity
            // version are silently left alone.
            var field = parent[fieldName];
            if (!field.IsDummy) field.AsInt = value;
        }

        private static void SetIfPresent(AssetTypeValueField parent, string fieldName, bool value)
        {
            var field = parent[fieldName];
            if (!field.IsDummy) field.AsBool = value;
        }
    }

}
