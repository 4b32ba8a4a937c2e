/*
 * Replaces the compiled programs of a Unity shader asset, read through AssetsTools.NET, with
 * Direct3D 11 shader model 4.0 programs built from HLSL held in this class. ClassifyShader picks
 * an archetype from the shader name, and PatchShaderAsset then either strips the asset or takes a
 * payload from GetOrCompileArchetype. That method compiles each keyword variant with
 * d3dcompiler_47, reads the DXBC input signature and resource definitions in ParseDxbc, serializes
 * every program into a sub-program entry, packs the entries into one blob and LZ4HC-compresses it.
 * ApplyPayloadToShaderField reduces the parsed form to one sub-shader and one pass, rewrites that
 * pass's name table and sub-program metadata to match the blob, and stores the blob with its
 * lengths under a single D3D11 platform entry. The payload cache is shared static state, so each
 * archetype is compiled once per process and then reused.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using AssetsTools.NET;
using AssetsTools.NET.Extra;

namespace SyleNia;

/// <summary>
/// D3D11/SM4 shader finalizer. Shaders are classified by name and patched with archetype programs
/// compiled from HLSL.
/// </summary>
[SupportedOSPlatform("windows")]
public static class D3D11ShaderCompiler
{
    /// <summary>
    /// Compiles HLSL text held in memory. CompileHlsl passes null for defines and include, so the
    /// sources must not rely on injected macros or #include. Both out pointers are COM blobs that
    /// the caller has to release.
    /// </summary>
    [DllImport("d3dcompiler_47.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
    private static extern int D3DCompile(
        [MarshalAs(UnmanagedType.LPStr)] string srcData,
        nuint srcDataSize,
        [MarshalAs(UnmanagedType.LPStr)] string? sourceName,
        nint defines,
        nint include,
        [MarshalAs(UnmanagedType.LPStr)] string entryPoint,
        [MarshalAs(UnmanagedType.LPStr)] string target,
        uint flags1,
        uint flags2,
        out nint codeBlob,
        out nint errorMsgs);

    /// <summary>
    /// Minimal declaration of the compiler's blob interface. Only the two methods used here are
    /// declared, in vtable order after IUnknown, so adding or reordering members would make calls
    /// land in the wrong slots.
    /// </summary>
    [ComImport]
    [Guid("8BA5FB08-5195-40e2-AC58-0D989C3A0102")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ID3DBlob
    {
        [PreserveSig]
        nint GetBufferPointer();

        [PreserveSig]
        nuint GetBufferSize();
    }

    /// <summary>
    /// Signature matches the reflected Encode64HC overload (input array, offset, length) and
    /// returns the compressed bytes.
    /// </summary>
    private delegate byte[] Lz4EncodeHcDelegate(byte[] input, int inputOffset, int inputLength);

    /// <summary>
    /// Resolved once during type initialization. If the lookup throws, the first use of this class
    /// fails with a TypeInitializationException that wraps the error.
    /// </summary>
    private static readonly Lz4EncodeHcDelegate Lz4Encode64Hc = ResolveLz4Encoder();

    /// <summary>
    /// Binds by reflection to the LZ4 codec bundled inside the AssetsTools.NET assembly. It
    /// searches both public and non-public static methods for the exact (byte[], int, int) overload
    /// and throws if either the type or the method is absent.
    /// </summary>
    private static Lz4EncodeHcDelegate ResolveLz4Encoder()
    {
        var assemblyType = typeof(AssetsFile).Assembly.GetType("LZ4ps.LZ4Codec")
            ?? throw new InvalidOperationException("LZ4ps.LZ4Codec not found in AssetsTools.NET.");
        var encodeHc = assemblyType.GetMethod(
            "Encode64HC",
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static,
            new[] { typeof(byte[]), typeof(int), typeof(int) })
            ?? throw new InvalidOperationException("LZ4Codec.Encode64HC method not found.");
        // CreateDelegate binds the static method directly and throws if its signature does not fit
        // the delegate type.
        return (Lz4EncodeHcDelegate)Delegate.CreateDelegate(typeof(Lz4EncodeHcDelegate), encodeHc);
    }

    /// <summary>
    /// Archetype chosen for each shader. The first two values only strip data; every value from
    /// ZeroDistortion upward selects a source set in GetArchetypeSources.
    /// </summary>
    public enum ShaderArchetype
    {
        /// <summary>
        /// Returned when the shader has no sub-shaders. PatchShaderAsset keeps the parsed form as
        /// it is and clears only the compiled platform data.
        /// </summary>
        KeepFallbackOnly = 0,
        /// <summary>
        /// PatchShaderAsset clears the sub-shaders, the fallback name and the compiled platform
        /// data, so the shader is left with nothing to draw.
        /// </summary>
        DisableUnsupported = 1,

        ZeroDistortion = 2,
        UiDefault = 3,
        SpriteDefault = 4,
        SpriteAdditive = 5,
        SpriteMask = 6,
        GuiTextureClip = 7,
        GuiTexture = 8,
        BlitCopy = 9,
        CharacterToon = 10,
        LitDiffuse = 11,
        LitCutout = 12,
        LitTransparent = 13,
        ParticleAdditive = 14,
        ParticleAlphaBlended = 15,
        ParticleMultiply = 16,
        Skybox6Sided = 17,
        SkyboxProcedural = 18,
        UnlitTexture = 19,
        UnlitTransparent = 20,
        UnlitColor = 21,
    }

    /// <summary>
    /// Filled by GetOrCompileArchetype. A payload, including its program objects and compressed
    /// blob, is shared by every shader patched with the same archetype.
    /// </summary>
    private static readonly Dictionary<ShaderArchetype, CompiledShaderPayload> ArchetypeCache = new();

    /// <summary>
    /// Per-program data collected by ParseDxbc and consumed twice: BuildSubProgramBlobEntry writes
    /// the binary entry from it and BuildSerializedSubProgram writes the asset metadata, so both
    /// describe the same bindings.
    /// </summary>
    private sealed class DxbcProgram
    {
        /// <summary>
        /// Written as an sbyte into the metadata and widened to int in the blob entry.
        /// </summary>
        public sbyte GpuProgramType;
        /// <summary>
        /// Bit mask of vertex channel sources: bit n is set for every channel whose source is n. It
        /// stays 0 for fragment programs.
        /// </summary>
        public int SourceMap;
        /// <summary>
        /// Six-byte prefix built at the end of ParseDxbc, followed by the unchanged compiler
        /// output.
        /// </summary>
        public byte[] ProgramCodeWithHeader = Array.Empty<byte>();
        /// <summary>
        /// Pairs of (source, target) from MapVertexInputSemantic, in input-signature order.
        /// </summary>
        public List<(int Source, int Target)> Channels = new();
        /// <summary>
        /// Only buffers that also appear in CbBindings are added here.
        /// </summary>
        public List<RdefConstantBuffer> ConstantBuffers = new();
        /// <summary>
        /// Constant-buffer name and register slot, taken from the RDEF binding table.
        /// </summary>
        public List<(string Name, int Slot)> CbBindings = new();
        /// <summary>
        /// Texture name, texture register, the sampler register resolved after parsing, and a
        /// dimension value that is either 2 or 4.
        /// </summary>
        public List<(string Name, int Slot, int SamplerSlot, int Dim)> TexBindings = new();
    }

    /// <summary>
    /// One bound RDEF constant buffer. ByteSize is the size the compiler reports, and Params holds
    /// only the variables flagged as used.
    /// </summary>
    private sealed class RdefConstantBuffer
    {
        public string Name = "";
        public int ByteSize;
        public List<RdefParam> Params = new();
    }

    /// <summary>
    /// Offset is the byte offset inside the buffer. Rows, Cols and ArraySize come from the RDEF
    /// type entry, and ParamType is 1 for int-typed variables and 0 otherwise.
    /// </summary>
    private sealed record RdefParam(
        string Name,
        int Offset,
        int Rows,
        int Cols,
        bool IsMatrix,
        int ArraySize,
        int ParamType);

    /// <summary>
    /// First int of every blob entry written by BuildSubProgramBlobEntry.
    /// </summary>
    private const int ShaderSubProgramVersion2017 = 201708220;
    /// <summary>
    /// Program-type tags stored in both the metadata and the blob entry. ParseDxbc also compares
    /// against the vertex value to decide whether to read the input signature.
    /// </summary>
    private const sbyte GpuProgramDx11VertexSm40 = 15;
    private const sbyte GpuProgramDx11PixelSm40 = 17;
    /// <summary>
    /// Sole platform value written into the platforms array. Offsets and lengths are written as
    /// one-element arrays to line up with it.
    /// </summary>
    private const uint ShaderPlatformD3D11 = 4;

    /// <summary>
    /// Shared HLSL prefix for most archetype sources. It fixes the per-draw and per-frame buffers
    /// at registers b1 and b2 and provides ObjectToClipPos, which applies object-to-world and then
    /// view-projection. The raw string has no trailing newline, so appended text begins on the
    /// closing brace's line.
    /// </summary>
    private const string CommonUnityCbHlsl = """
        cbuffer UnityPerDraw : register(b1)
        {
            float4x4 unity_ObjectToWorld;
            float4x4 unity_WorldToObject;
            float4 unity_LODFade;
            float4 unity_WorldTransformParams;
        };

        cbuffer UnityPerFrame : register(b2)
        {
            float4x4 glstate_matrix_projection;
            float4x4 unity_MatrixV;
            float4x4 unity_MatrixInvV;
            float4x4 unity_MatrixVP;
        };

        float4 ObjectToClipPos(float3 pos)
        {
            return mul(unity_MatrixVP, mul(unity_ObjectToWorld, float4(pos, 1.0)));
        }
        """;

    /// <summary>
    /// The checks run in a fixed order, the first match wins, and any unmatched name becomes
    /// LitDiffuse. For example, a name containing both "Cutout" and "Transparent" becomes LitCutout
    /// because the Cutout test comes first. All name comparisons ignore case.
    /// </summary>
    public static ShaderArchetype ClassifyShader(string shaderName, AssetTypeValueField shaderBaseField)
    {
        // An empty sub-shader list is handled before any name is examined. This also guarantees
        // that ApplyPayloadToShaderField later finds a first sub-shader.
        if (shaderBaseField["m_ParsedForm"]["m_SubShaders"]["Array"].Children.Count == 0)
            return ShaderArchetype.KeepFallbackOnly;

        // Local helpers close over shaderName. NameIs needs an exact match, while the prefix and
        // substring forms match more broadly.
        bool NameIs(params string[] names) =>
            names.Any(n => shaderName.Equals(n, StringComparison.OrdinalIgnoreCase));
        bool NameStartsWith(params string[] prefixes) =>
            prefixes.Any(p => shaderName.StartsWith(p, StringComparison.OrdinalIgnoreCase));
        bool NameContains(params string[] parts) =>
            parts.Any(p => shaderName.Contains(p, StringComparison.OrdinalIgnoreCase));

        // Post effects, deferred/shadow passes and depth blits have no archetype
        if (NameStartsWith("Hidden/Amplify Color/", "Hidden/MKGlow", "MADFINGER/FX/Glow", "Hidden/Internal-Deferred",
                "Hidden/Cube", "Hidden/BlitToDepth") ||
            NameIs("Hidden/SSAO Pro V2", "Hidden/FastBlur", "Hidden/BrightPassFilter2", "Hidden/ChromaticAberration",
                "Hidden/LensFlareCreate", "Hidden/Vignetting", "Hidden/BlendForBloom", "Hidden/BlurAndFlares",
                "Hidden/SeparableBlur", "Hidden/Glow Downsample", "Hidden/RenderMask", "Hidden/Internal-PrePassLighting",
                "Hidden/Internal-ScreenSpaceShadows", "Hidden/Internal-DepthNormalsTexture",
                "Hidden/Internal-CombineDepthNormals", "Hidden/Internal-MotionVectors", "Hidden/BlitCopyDepth"))
            return ShaderArchetype.DisableUnsupported;

        // Distortion shaders are redrawn fully transparent. Their blend, depth-write and culling
        // state is set in ConfigurePassStateOverrides.
        if (NameStartsWith("Custom/GrabPass Distortion") ||
            NameIs("FORGE3D/Warp Tunnel Distortion", "Effects/Distortion/CullOff"))
            return ShaderArchetype.ZeroDistortion;

        if (NameIs("UI/Default")) return ShaderArchetype.UiDefault;
        if (NameIs("Sprites/Default")) return ShaderArchetype.SpriteDefault;
        if (NameIs("Sprites/Additive")) return ShaderArchetype.SpriteAdditive;
        if (NameIs("Sprites/Mask")) return ShaderArchetype.SpriteMask;

        // These GUI names get the variant that multiplies alpha by a second clip texture.
        if (NameIs("Hidden/Internal-GUITextureClip", "Hidden/Internal-GUITextureClipText", "Hidden/Internal-GUIRoundedRect"))
            return ShaderArchetype.GuiTextureClip;
        if (NameIs("Hidden/Internal-GUITexture"))
            return ShaderArchetype.GuiTexture;

        // Blit and conversion shaders become a plain textured pass-through.
        if (NameIs("Hidden/Internal-GUITextureBlit", "Hidden/BlitCopy", "Hidden/BlitCopyWithDepth",
                "Hidden/ConvertTexture", "Hidden/VideoDecode", "Hidden/Compositing"))
            return ShaderArchetype.BlitCopy;

        // Stencil-write is drawn as a flat colour.
        if (NameIs("Hidden/Internal-StencilWrite")) return ShaderArchetype.UnlitColor;
        if (NameIs("Hidden/Internal-Flare", "Hidden/Internal-Halo")) return ShaderArchetype.ParticleAdditive;

        // Character toon is matched by an exact name or by a prefix.
        if (NameIs("Custom/KK_CH_Shader") || NameStartsWith("UnityChan/Modify"))
            return ShaderArchetype.CharacterToon;

        // Six-sided skyboxes reuse the unlit texture source. The procedural skybox gets its own
        // gradient shader.
        if (NameIs("Skybox/6 Sided", "Mobile/Skybox")) return ShaderArchetype.Skybox6Sided;
        if (NameIs("Skybox/Procedural")) return ShaderArchetype.SkyboxProcedural;
        if (NameStartsWith("MADFINGER/Environment/Skybox - opaque")) return ShaderArchetype.UnlitTexture;
        if (NameStartsWith("MADFINGER/Environment/Skybox - transparent")) return ShaderArchetype.UnlitTransparent;

        if (NameIs("Unlit/Color")) return ShaderArchetype.UnlitColor;
        if (NameIs("Unlit/Transparent")) return ShaderArchetype.UnlitTransparent;

        if (NameIs("Particles/Multiply")) return ShaderArchetype.ParticleMultiply;

        // Substring rule: any name containing this phrase matches regardless of prefix, ahead of
        // the additive and transparent rules below.
        if (NameContains("Particles/Alpha Blended") ||
            NameIs("MADFINGER/FX/Blood FX - alpha blended", "MADFINGER/FX/Blood FX blended",
                "MADFINGER/Environment/Scroll 2 Layers Sine AlphaBlended",
                "MADFINGER/Transparent/Blinking GodRays Billboarded AlphaBlended") ||
            NameStartsWith("MADFINGER/FX/Water"))
            return ShaderArchetype.ParticleAlphaBlended;

        // Because "GodRays" is matched as a substring, every god-ray name lands here unless the
        // alpha-blended rule above already claimed it.
        if (NameContains("Particles/Additive", "GodRays") ||
            NameIs("MADFINGER/FX/Bullet trail", "MADFINGER/FX/Anim texture", "MADFINGER/Environment/Emissive",
                "MADFINGER/Environment/Blinking emissive",
                "MADFINGER/Environment/Scroll 2 Layers Multiplicative No Lightmap Sine)",
                "MADFINGER/Environment/Scroll 2 Layers Aditive - additive blend",
                "MADFINGER/Environment/Scroll 2 Layers Multiplicative - additive blend",
                "MADFINGER/Environment/Scroll 2 Layers Multiplicative - Skybox",
                "FORGE3D/Warp Tunnel", "Effects/Distortion/Free/CullBack"))
            return ShaderArchetype.ParticleAdditive;

        if (NameIs("MADFINGER/FX/Blood FX nonblended")) return ShaderArchetype.UnlitColor;

        // Checked before the Transparent rule, so a cutout name wins even when it also contains
        // "Transparent".
        if (NameContains("Cutout")) return ShaderArchetype.LitCutout;

        if (NameContains("Transparent") ||
            NameIs("MADFINGER/Environment/Lightmap + Wind",
                "MADFINGER/Environment/Virtual Gloss Per-Vertex Additive AlphaKeyed (Supports Lightmap)",
                "MADFINGER/Environment/weapon FX"))
            return ShaderArchetype.LitTransparent;

        // Fallback for every name not matched above.
        return ShaderArchetype.LitDiffuse;
    }

    /// <summary>
    /// Entry point for one shader asset. It changes the given field tree in place and does not
    /// serialize it; the name it classifies by is read from m_ParsedForm.m_Name.
    /// </summary>
    public static void PatchShaderAsset(AssetTypeValueField shaderField)
    {
        var archetype = ClassifyShader(shaderField["m_ParsedForm"]["m_Name"].AsString, shaderField);
        if (archetype == ShaderArchetype.KeepFallbackOnly)
        {
            // Sub-shaders and the fallback name are kept, and only the compiled platform data is
            // dropped.
            ClearCompiledPlatforms(shaderField);
            return;
        }
        if (archetype == ShaderArchetype.DisableUnsupported)
        {
            // With the sub-shaders and the fallback name also removed, the shader has no pass left
            // to run.
            shaderField["m_ParsedForm"]["m_SubShaders"]["Array"].Children.Clear();
            shaderField["m_ParsedForm"]["m_FallbackName"].AsString = string.Empty;
            ClearCompiledPlatforms(shaderField);
            return;
        }
        // The payload comes from the cache when present, otherwise it is compiled first. The
        // asset's passes and platform data are then overwritten from it.
        var payload = GetOrCompileArchetype(archetype);
        ApplyPayloadToShaderField(shaderField, payload);
    }

    /// <summary>
    /// Empties the four parallel per-platform arrays and the blob together, so their counts agree
    /// at zero.
    /// </summary>
    private static void ClearCompiledPlatforms(AssetTypeValueField shaderField)
    {
        shaderField["platforms"]["Array"].Children.Clear();
        shaderField["offsets"]["Array"].Children.Clear();
        shaderField["compressedLengths"]["Array"].Children.Clear();
        shaderField["decompressedLengths"]["Array"].Children.Clear();
        shaderField["compressedBlob"]["Array"].AsByteArray = Array.Empty<byte>();
    }

    /// <summary>
    /// Keywords is the set under which this vertex/fragment pair is selected; an empty array is the
    /// default variant.
    /// </summary>
    private sealed record CompiledVariant(string[] Keywords, DxbcProgram Vertex, DxbcProgram Fragment);
    /// <summary>
    /// DecompressedLength is the size of the packed blob before LZ4HC, written later into
    /// decompressedLengths.
    /// </summary>
    private sealed record CompiledShaderPayload(
        ShaderArchetype Archetype,
        List<CompiledVariant> Variants,
        byte[] CompressedBlob,     // pre-compressed LZ4HC
        uint DecompressedLength);

    /// <summary>
    /// Compiles every variant of the archetype, parses both programs and builds the compressed
    /// blob. A compile or parse failure throws before the cache is written, so a failed archetype
    /// is tried again on the next call.
    /// </summary>
    private static CompiledShaderPayload GetOrCompileArchetype(ShaderArchetype arch)
    {
        if (ArchetypeCache.TryGetValue(arch, out var cached))
            return cached;

        // Unlisted archetypes fall through to the unlit texture source in GetArchetypeSources.
        var variantSources = GetArchetypeSources(arch);
        var variants = new List<CompiledVariant>(variantSources.Count);

        foreach (var (keywords, hlsl) in variantSources)
        {
            // Vertex and fragment programs come from the same HLSL text, so each source must
            // define both vert and frag.
            var vsBytes = CompileHlsl(hlsl, "vert", "vs_4_0", $"{arch}_VS");
            var psBytes = CompileHlsl(hlsl, "frag", "ps_4_0", $"{arch}_PS");

            var vertexProgram = ParseDxbc(vsBytes, GpuProgramDx11VertexSm40);
            var fragProgram = ParseDxbc(psBytes, GpuProgramDx11PixelSm40);
            variants.Add(new CompiledVariant(keywords, vertexProgram, fragProgram));
        }

        // SubPrograms = verts in order, then frags in order (BlobIndex matches)
        var allEntries = new List<byte[]>(variants.Count * 2);
        // This order fixes the blob indices. With n variants, variant i's vertex entry is index i
        // and its fragment entry is n + i: UiDefault's four variants give vertex 0..3 and fragment
        // 4..7, matching the blobIndex values passed in ApplyPayloadToShaderField.
        foreach (var v in variants) allEntries.Add(BuildSubProgramBlobEntry(v.Vertex, v.Keywords));
        foreach (var v in variants) allEntries.Add(BuildSubProgramBlobEntry(v.Fragment, v.Keywords));

        var decompressedBlob = PackShaderBlob(allEntries);
        // The whole packed blob is compressed in one call, starting at offset 0.
        var compressedBlob = Lz4Encode64Hc(decompressedBlob, 0, decompressedBlob.Length);

        var payload = new CompiledShaderPayload(arch, variants, compressedBlob, (uint)decompressedBlob.Length);
        ArchetypeCache[arch] = payload; // cache survives across material assets
        return payload;
    }

    /// <summary>
    /// Rebuilds the shader around the payload. It keeps the first sub-shader and one chosen pass,
    /// rewrites that pass's names and sub-programs, then replaces the platform arrays and the blob.
    /// The first sub-shader must exist; PatchShaderAsset only gets here after ClassifyShader has
    /// seen a non-empty sub-shader array.
    /// </summary>
    private static void ApplyPayloadToShaderField(AssetTypeValueField shaderField, CompiledShaderPayload payload)
    {
        // Collapse SubShaders to item 0 only, and item 0.m_Passes to single pass at index 0
        var subShadersArr = shaderField["m_ParsedForm"]["m_SubShaders"]["Array"];
        var firstSubShader = subShadersArr.Children[0];
        subShadersArr.Children = new List<AssetTypeValueField> { firstSubShader };

        var passesArr = firstSubShader["m_Passes"]["Array"];
        // The pass is chosen before any edits, because the choice reads its original tags and
        // culling state.
        var precompiledPass = SelectPrimaryPass(passesArr.Children, payload.Archetype);
        passesArr.Children = new List<AssetTypeValueField> { precompiledPass };

        // Overrides apply to the chosen pass only, after the other passes have been dropped.
        ConfigurePassStateOverrides(precompiledPass, payload.Archetype);

        // One name table shared by keywords, buffer names, parameter names and texture names.
        // Indices are handed out in first-seen order, starting at 0.
        var nameToIdx = new Dictionary<string, int>(StringComparer.Ordinal);

        // Returns the stored index or appends the name. Example: if "UNITY_UI_CLIP_RECT" is
        // registered first it gets 0, and the next new name gets 1.
        int GetNameIdx(string name)
        {
            if (!nameToIdx.TryGetValue(name, out int idx))
            {
                idx = nameToIdx.Count;
                nameToIdx[name] = idx;
            }
            return idx;
        }

        // Every name is registered before m_NameIndices is written. BuildSerializedSubProgram
        // later calls GetNameIdx for the same names, and a name first seen there would get an
        // index with no entry in m_NameIndices.
        foreach (var variant in payload.Variants)
        {
            foreach (var kw in variant.Keywords) GetNameIdx(kw);
            RegisterProgramNames(variant.Vertex, GetNameIdx);
            RegisterProgramNames(variant.Fragment, GetNameIdx);
        }

        // Rebuild m_NameIndices in sorted order for determinism
        var nameIndicesArr = precompiledPass["m_NameIndices"]["Array"];
        nameIndicesArr.Children.Clear();
        // Entries are written in ordinal name order but keep their first-seen index values, so an
        // entry's position in the array need not equal its index.
        foreach (var kv in nameToIdx.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            // Each entry is built from the array's template, with child 0 holding the name and
            // child 1 the index.
            var f = ValueBuilder.DefaultValueFieldFromArrayTemplate(nameIndicesArr);
            f.Children[0].AsString = kv.Key;
            f.Children[1].AsInt = kv.Value;
            nameIndicesArr.Children.Add(f);
        }

        // m_HasInstancingVariant is false because no instancing variants are built.
        precompiledPass["m_ProgramMask"].AsUInt = 6;
        precompiledPass["m_HasInstancingVariant"].AsBool = false;

        // Clear legacy sections
        precompiledPass["progGeometry"]["m_SubPrograms"]["Array"].Children.Clear();
        precompiledPass["progHull"]["m_SubPrograms"]["Array"].Children.Clear();
        precompiledPass["progDomain"]["m_SubPrograms"]["Array"].Children.Clear();

        // progVertex and progFragment sub-programs
        var vertexSubProgsArr = precompiledPass["progVertex"]["m_SubPrograms"]["Array"];
        var fragSubProgsArr = precompiledPass["progFragment"]["m_SubPrograms"]["Array"];

        // Cleared before adding, so stale sub-programs from the source asset cannot keep pointing
        // at blob indices that no longer exist.
        vertexSubProgsArr.Children.Clear();
        fragSubProgsArr.Children.Clear();

        {
            // v is the variant count. Fragment sub-programs take blob indices v to 2v-1, mirroring
            // the entry order in GetOrCompileArchetype.
            int v = payload.Variants.Count;
            for (var i = 0; i < v; i++)
            {
                var variant = payload.Variants[i];
                vertexSubProgsArr.Children.Add(BuildSerializedSubProgram(vertexSubProgsArr, variant.Vertex, variant.Keywords, (uint)i, GetNameIdx));
                fragSubProgsArr.Children.Add(BuildSerializedSubProgram(fragSubProgsArr, variant.Fragment, variant.Keywords, (uint)(v + i), GetNameIdx));
            }
        }

        // The four per-platform arrays are rebuilt as one-element arrays describing a single D3D11
        // entry at offset 0 that covers the whole compressed blob.
        var platformsArr = shaderField["platforms"]["Array"];
        platformsArr.Children.Clear();
        var platEntry = ValueBuilder.DefaultValueFieldFromArrayTemplate(platformsArr);
        platEntry.AsUInt = ShaderPlatformD3D11;
        platformsArr.Children.Add(platEntry);

        var offsetsArr = shaderField["offsets"]["Array"];
        offsetsArr.Children.Clear();
        var offEntry = ValueBuilder.DefaultValueFieldFromArrayTemplate(offsetsArr);
        SetScalarOrNestedUInt(offEntry, 0u);
        offsetsArr.Children.Add(offEntry);

        var compLensArr = shaderField["compressedLengths"]["Array"];
        compLensArr.Children.Clear();
        var cLenEntry = ValueBuilder.DefaultValueFieldFromArrayTemplate(compLensArr);
        SetScalarOrNestedUInt(cLenEntry, (uint)payload.CompressedBlob.Length);
        compLensArr.Children.Add(cLenEntry);

        var decompLensArr = shaderField["decompressedLengths"]["Array"];
        decompLensArr.Children.Clear();
        var dLenEntry = ValueBuilder.DefaultValueFieldFromArrayTemplate(decompLensArr);
        SetScalarOrNestedUInt(dLenEntry, payload.DecompressedLength);
        decompLensArr.Children.Add(dLenEntry);

        // Blob and lengths come from the same payload, so compressedLengths always matches the
        // stored bytes.
        shaderField["compressedBlob"]["Array"].AsByteArray = payload.CompressedBlob;
        shaderField["m_ShaderIsBaked"].AsBool = true;
    }

    /// <summary>
    /// Supports array element templates that are either a plain uint or a wrapper holding its own
    /// "Array" child; in the nested case the inner array is reset to exactly one uint. The choice
    /// rests only on whether the first child is named "Array".
    /// </summary>
    private static void SetScalarOrNestedUInt(AssetTypeValueField elem, uint val)
    {
        if (elem.Children.Count > 0 && elem.Children[0].FieldName == "Array")
        {
            var innerArr = elem.Children[0];
            innerArr.Children.Clear();
            var u = ValueBuilder.DefaultValueFieldFromArrayTemplate(innerArr);
            u.AsUInt = val;
            innerArr.Children.Add(u);
            return;
        }
        elem.AsUInt = val;
    }

    /// <summary>
    /// Choice order: a single pass is returned directly. Otherwise it takes the first pass tagged
    /// LIGHTMODE=FORWARDBASE whose culling value is not 1, then the first pass with m_Type 0, then
    /// the last pass. An empty list fails at the final index.
    /// </summary>
    private static AssetTypeValueField SelectPrimaryPass(List<AssetTypeValueField> passes, ShaderArchetype arch)
    {
        if (passes.Count == 1) return passes[0];

        foreach (var pass in passes)
        {
            bool isForwardBase = false;
            // Tag entries are key/value pairs, with child 0 the key and child 1 the value, both
            // compared case-insensitively.
            var tags = pass["m_Tags"]["tags"]["Array"].Children;
            foreach (var t in tags)
            {
                string k = t.Children[0].AsString;
                string v = t.Children[1].AsString;
                if (k.Equals("LIGHTMODE", StringComparison.OrdinalIgnoreCase) && v.Equals("FORWARDBASE", StringComparison.OrdinalIgnoreCase))
                {
                    isForwardBase = true;
                    break;
                }
            }
            // Culling is stored as a float and truncated to int before the comparison.
            int cull = (int)pass["m_State"]["culling"]["val"].AsFloat;
            if (isForwardBase && cull != 1) return pass;
        }

        foreach (var pass in passes)
        {
            // Used only when no ForwardBase pass qualified.
            if (pass["m_Type"].AsInt == 0) return pass;
        }
        return passes[passes.Count - 1];
    }

    /// <summary>
    /// Every kept pass gets m_Type 0. ZeroDistortion gets alpha blending, no depth writes and no
    /// culling; CharacterToon, LitDiffuse and LitCutout get a ForwardBase tag, depth writes and the
    /// blend factors 1 and 0. Other archetypes keep the chosen pass's state.
    /// </summary>
    private static void ConfigurePassStateOverrides(AssetTypeValueField pass, ShaderArchetype arch)
    {
        pass["m_Type"].AsInt = 0;
        var state = pass["m_State"];
        if (arch == ShaderArchetype.ZeroDistortion)
        {
            state["rtBlend0"]["srcBlend"]["val"].AsFloat = 5; // SrcAlpha
            state["rtBlend0"]["destBlend"]["val"].AsFloat = 10; // OneMinusSrcAlpha
            state["zWrite"]["val"].AsFloat = 0;
            state["culling"]["val"].AsFloat = 0; // Off
        }
        else if (arch == ShaderArchetype.CharacterToon ||
                 arch == ShaderArchetype.LitDiffuse ||
                 arch == ShaderArchetype.LitCutout)
        {
            EnsurePassTag(pass, "LIGHTMODE", "FORWARDBASE");
            state["rtBlend0"]["srcBlend"]["val"].AsFloat = 1;
            state["rtBlend0"]["destBlend"]["val"].AsFloat = 0;
            state["zWrite"]["val"].AsFloat = 1;
        }
    }

    /// <summary>
    /// Updates the first tag whose key matches case-insensitively and returns. Otherwise it appends
    /// a new pair built from the array template. A matched key keeps its original spelling; only
    /// its value changes.
    /// </summary>
    private static void EnsurePassTag(AssetTypeValueField pass, string key, string value)
    {
        var tagsArr = pass["m_Tags"]["tags"]["Array"];
        foreach (var child in tagsArr.Children)
        {
            if (child.Children[0].AsString.Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                child.Children[1].AsString = value;
                return;
            }
        }

        var newTag = ValueBuilder.DefaultValueFieldFromArrayTemplate(tagsArr);
        newTag.Children[0].AsString = key;
        newTag.Children[1].AsString = value;
        tagsArr.Children.Add(newTag);
    }

    /// <summary>
    /// Touches every name the program will reference so GetNameIdx assigns them indices before
    /// m_NameIndices is written; the returned indices are discarded.
    /// </summary>
    private static void RegisterProgramNames(DxbcProgram prog, Func<string, int> getNameIdx)
    {
        foreach (var cb in prog.ConstantBuffers)
        {
            getNameIdx(cb.Name);
            foreach (var p in cb.Params) getNameIdx(p.Name);
        }
        foreach (var cb in prog.CbBindings) getNameIdx(cb.Name);
        foreach (var tex in prog.TexBindings) getNameIdx(tex.Name);
    }

    /// <summary>
    /// Builds one serialized sub-program from the template of the target array. Matrix and vector
    /// parameters are written only inside their constant-buffer entries, and the top-level vector,
    /// matrix, buffer, UAV and sampler arrays are left empty.
    /// </summary>
    private static AssetTypeValueField BuildSerializedSubProgram(
        AssetTypeValueField subProgsArr,
        DxbcProgram prog,
        string[] keywords,
        uint blobIndex,
        Func<string, int> getNameIdx)
    {
        var child = ValueBuilder.DefaultValueFieldFromArrayTemplate(subProgsArr);
        // blobIndex must equal the entry's position in the packed blob.
        child["m_BlobIndex"].AsUInt = blobIndex;
        child["m_ShaderHardwareTier"].AsSByte = 3; // HighEnd
        child["m_GpuProgramType"].AsSByte = prog.GpuProgramType;
        child["m_ShaderRequirements"].AsInt = 33; // Standard + NativeShaderLOD
        // m_DisabledKeywordIndices + m_GlobalKeywordIndices default empty (no globals on these materials)

        var chanArr = child["m_Channels"]["m_Channels"]["Array"];
        chanArr.Children.Clear();
        // Channel values are cast to sbyte. TEXCOORD indices stay small, so they fit.
        foreach (var (source, target) in prog.Channels)
        {
            var c = ValueBuilder.DefaultValueFieldFromArrayTemplate(chanArr);
            c["source"].AsSByte = (sbyte)source;
            c["target"].AsSByte = (sbyte)target;
            chanArr.Children.Add(c);
        }
        child["m_Channels"]["m_SourceMap"].AsInt = prog.SourceMap;

        var kwArr = child["m_KeywordIndices"]["Array"];
        kwArr.Children.Clear();
        foreach (var kw in keywords)
        {
            var ushortField = ValueBuilder.DefaultValueFieldFromArrayTemplate(kwArr);
            // Indices are truncated to ushort. The names were registered earlier, so this only
            // looks them up.
            ushortField.AsUShort = (ushort)getNameIdx(kw);
            kwArr.Children.Add(ushortField);
        }

        child["m_VectorParams"]["Array"].Children.Clear();
        child["m_MatrixParams"]["Array"].Children.Clear();
        child["m_BufferParams"]["Array"].Children.Clear();
        child["m_UAVParams"]["Array"].Children.Clear();
        child["m_Samplers"]["Array"].Children.Clear();

        var texArr = child["m_TextureParams"]["Array"];
        texArr.Children.Clear();
        // m_Index is the texture register and m_SamplerIndex the sampler register resolved in
        // ParseDxbc.
        foreach (var (name, slot, sampIdx, dim) in prog.TexBindings)
        {
            var t = ValueBuilder.DefaultValueFieldFromArrayTemplate(texArr);
            t["m_NameIndex"].AsInt = getNameIdx(name);
            t["m_Index"].AsInt = slot;
            t["m_SamplerIndex"].AsInt = sampIdx;
            t["m_MultiSampled"].AsBool = false;
            t["m_Dim"].AsSByte = (sbyte)dim;
            texArr.Children.Add(t);
        }

        var cbInfoArr = child["m_ConstantBuffers"]["Array"];
        cbInfoArr.Children.Clear();
        foreach (var cb in prog.ConstantBuffers)
        {
            var subCbInfo = ValueBuilder.DefaultValueFieldFromArrayTemplate(cbInfoArr);
            subCbInfo["m_NameIndex"].AsInt = getNameIdx(cb.Name);
            subCbInfo["m_Size"].AsInt = cb.ByteSize;

            var matParamsArr = subCbInfo["m_MatrixParams"]["Array"];
            var vecParamsArr = subCbInfo["m_VectorParams"]["Array"];
            subCbInfo["m_StructParams"]["Array"].Children.Clear();
            matParamsArr.Children.Clear();
            vecParamsArr.Children.Clear();

            foreach (var param in cb.Params)
            {
                // IsMatrix marks matrix variables; a matrix records its row count, while a vector
                // records its column count as m_Dim.
                if (param.IsMatrix)
                {
                    var m = ValueBuilder.DefaultValueFieldFromArrayTemplate(matParamsArr);
                    m["m_NameIndex"].AsInt = getNameIdx(param.Name);
                    m["m_Index"].AsInt = param.Offset;
                    m["m_ArraySize"].AsInt = param.ArraySize;
                    m["m_Type"].AsSByte = (sbyte)param.ParamType;
                    m["m_RowCount"].AsSByte = (sbyte)param.Rows;
                    matParamsArr.Children.Add(m);
                }
                else
                {
                    var v = ValueBuilder.DefaultValueFieldFromArrayTemplate(vecParamsArr);
                    v["m_NameIndex"].AsInt = getNameIdx(param.Name);
                    v["m_Index"].AsInt = param.Offset;
                    v["m_ArraySize"].AsInt = param.ArraySize;
                    v["m_Type"].AsSByte = (sbyte)param.ParamType;
                    v["m_Dim"].AsSByte = (sbyte)param.Cols;
                    vecParamsArr.Children.Add(v);
                }
            }
            cbInfoArr.Children.Add(subCbInfo);
        }

        // Each binding maps a buffer name to its register slot, for example UnityPerDraw to 1.
        var cbBindArr = child["m_ConstantBufferBindings"]["Array"];
        cbBindArr.Children.Clear();
        foreach (var (name, slot) in prog.CbBindings)
        {
            var c = ValueBuilder.DefaultValueFieldFromArrayTemplate(cbBindArr);
            c["m_NameIndex"].AsInt = getNameIdx(name);
            c["m_Index"].AsInt = slot;
            cbBindArr.Children.Add(c);
        }

        return child;
    }

    /// <summary>
    /// Writes in order: version, program type, a constant 12, texture-binding count, 0, 4, and the
    /// keyword count; then the keyword strings, the length-prefixed bytecode, the channel table,
    /// the constant-buffer table and the binding table. Each string and the bytecode are followed
    /// by padding to a 4-byte boundary.
    /// </summary>
    private static byte[] BuildSubProgramBlobEntry(DxbcProgram prog, string[] keywords)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms, Encoding.ASCII, leaveOpen: true);
        w.Write(ShaderSubProgramVersion2017);
        w.Write((int)prog.GpuProgramType);
        w.Write(12); // SerializedSubProgram fixed prefix

        w.Write(prog.TexBindings.Count); // TextureParametersCount for BindVariant loop
        w.Write(0);                      // BufferParametersCount
        w.Write(4);                      // VectorParametersCount (dummy)
        w.Write(keywords.Length);

        foreach (var kw in keywords) WriteAlignedString(w, kw);

        w.Write(prog.ProgramCodeWithHeader.Length);
        w.Write(prog.ProgramCodeWithHeader);
        Align4(w);

        // Channels are written as full ints here, unlike the sbyte values in the metadata.
        w.Write(prog.SourceMap);
        w.Write(prog.Channels.Count);
        foreach (var (source, target) in prog.Channels)
        {
            w.Write(source);
            w.Write(target);
        }

        // The count is one more than the parsed buffers because an unnamed, empty buffer record
        // (empty name, then three zero ints) is written first.
        w.Write(1 + prog.ConstantBuffers.Count);
        WriteAlignedString(w, "");
        w.Write(0); w.Write(0); w.Write(0);

        // Each buffer record holds name, byte size and parameter count, then per parameter the
        // type, rows, cols, matrix flag, array size and byte offset, and finally a zero
        // struct-parameter count.
        foreach (var cb in prog.ConstantBuffers)
        {
            WriteAlignedString(w, cb.Name);
            w.Write(cb.ByteSize);
            w.Write(cb.Params.Count); // Params count
            foreach (var p in cb.Params)
            {
                WriteAlignedString(w, p.Name);
                w.Write(p.ParamType);
                w.Write(p.Rows);
                w.Write(p.Cols);
                w.Write(p.IsMatrix ? 1 : 0);
                w.Write(p.ArraySize);
                w.Write(p.Offset);
            }
            w.Write(0); // m_StructParams count
        }

        // The binding count covers textures and buffers together. Each record is name, kind (0 for
        // a texture, 1 for a buffer) and slot, followed for textures by the packed
        // sampler/dimension word and a zero, and for buffers by a single zero.
        w.Write(prog.TexBindings.Count + prog.CbBindings.Count);
        foreach (var (name, slot, sampIdx, dim) in prog.TexBindings)
        {
            WriteAlignedString(w, name);
            w.Write(0);
            w.Write(slot);
            // The sampler slot goes in the high 16 bits and the dimension in the low 8. Example:
            // sampler 1 with dimension 2 packs to 0x00010002.
            uint combined = ((uint)(sampIdx & 0xFFFF) << 16) | ((uint)(dim & 0xFF));
            w.Write(combined);
            w.Write(0);
        }
        foreach (var (name, slot) in prog.CbBindings)
        {
            WriteAlignedString(w, name);
            w.Write(1);
            w.Write(slot);
            w.Write(0);
        }

        w.Flush();
        return ms.ToArray();
    }

    /// <summary>
    /// Header is the entry count followed by one (offset, length) pair per entry. Offsets are
    /// absolute and advance by each length rounded up to 4. Example: entries of 10 and 8 bytes give
    /// a 20-byte header, offsets 20 and 32, and a 40-byte blob.
    /// </summary>
    private static byte[] PackShaderBlob(List<byte[]> entries)
    {
        var headerSize = 4 + (entries.Count * 8);
        // Used only as the stream's initial capacity.
        var totalSize = headerSize + entries.Sum(e => ((e.Length + 3) & ~3));

        using var ms = new MemoryStream(totalSize);
        using var w = new BinaryWriter(ms);
        w.Write((uint)entries.Count);

        var currentOffset = headerSize;
        foreach (var blob in entries)
        {
            w.Write((uint)currentOffset);
            w.Write((uint)blob.Length);
            currentOffset += (blob.Length + 3) & ~3;
        }
        foreach (var blob in entries)
        {
            w.Write(blob);
            // Padding after each entry keeps the written positions equal to the offsets computed
            // above.
            Align4(w);
        }
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>
    /// The length prefix counts ASCII bytes with no terminator, then padding follows. Example:
    /// "_Color" writes length 6, six bytes and two zero bytes; an empty string writes only the zero
    /// length.
    /// </summary>
    private static void WriteAlignedString(BinaryWriter bw, string s)
    {
        var bytes = Encoding.ASCII.GetBytes(s);
        bw.Write(bytes.Length);
        if (bytes.Length > 0) bw.Write(bytes);
        Align4(bw);
    }

    /// <summary>
    /// Pads by absolute stream position, so alignment is relative to the start of the stream.
    /// </summary>
    private static void Align4(BinaryWriter bw)
    {
        while ((bw.BaseStream.Position & 3) != 0) bw.Write((byte)0);
    }

    /// <summary>
    /// The size passed is the ASCII byte count, which equals the marshalled ANSI string's length
    /// for ASCII-only source. A negative HRESULT or a missing code blob throws with the compiler's
    /// message, and both blobs are released in finally on every path.
    /// </summary>
    private static byte[] CompileHlsl(string hlsl, string entryPoint, string profile, string debugName)
    {
        var srcArr = Encoding.ASCII.GetBytes(hlsl);
        var flags1 = 0x00008000u;
        var hr = D3DCompile(hlsl, (nuint)srcArr.Length, debugName, nint.Zero, nint.Zero, entryPoint, profile, flags1, 0, out var codeBlobPtr, out var errorBlobPtr);
        try
        {
            if (hr < 0 || codeBlobPtr == nint.Zero)
            {
                var errorMsg = ReadBlobString(errorBlobPtr);
                throw new InvalidOperationException($"D3DCompile failed for {debugName} ({entryPoint}/{profile}, hr=0x{hr:X8}): {errorMsg}");
            }
            // The runtime wrapper is used only to read the size and pointer. The bytes are copied
            // into a managed array before finally releases the native reference.
            var blob = (ID3DBlob)Marshal.GetObjectForIUnknown(codeBlobPtr);
            // The checked conversion throws if the blob size exceeds the int range.
            var size = checked((int)blob!.GetBufferSize());
            var data = new byte[size];
            Marshal.Copy(blob.GetBufferPointer(), data, 0, size);
            return data;
        }
        finally
        {
            if (codeBlobPtr != nint.Zero) Marshal.Release(codeBlobPtr);
            if (errorBlobPtr != nint.Zero) Marshal.Release(errorBlobPtr);
        }
    }

    /// <summary>
    /// Returns a placeholder when there is no error blob, otherwise the message with trailing NULs
    /// and line breaks trimmed.
    /// </summary>
    private static string ReadBlobString(nint blobPtr)
    {
        if (blobPtr == nint.Zero) return "(no error message)";
        var blob = (ID3DBlob)Marshal.GetObjectForIUnknown(blobPtr);
        int size = checked((int)blob!.GetBufferSize());
        if (size <= 0) return "";
        var data = new byte[size];
        Marshal.Copy(blob.GetBufferPointer(), data, 0, size);
        return Encoding.ASCII.GetString(data).TrimEnd('\0', '\r', '\n');
    }

    /// <summary>
    /// Parses the compiler output in place. It checks the DXBC magic and reads the chunk table,
    /// then handles only the ISGN chunk (for vertex programs) and the RDEF chunk, skipping all
    /// others. Afterwards it pairs each texture with a sampler and prefixes the bytecode with a
    /// six-byte header of register counts.
    /// </summary>
    private static DxbcProgram ParseDxbc(byte[] dxbc, sbyte gpuProgramType)
    {
        var prog = new DxbcProgram { GpuProgramType = gpuProgramType };

        using var ms = new MemoryStream(dxbc);
        using var br = new BinaryReader(ms);
        if (br.ReadUInt32() != 0x43425844) throw new InvalidDataException("Invalid DXBC header.");
        // Bytes 4 to 27 of the container header are skipped. The chunk count sits at 28, with the
        // table of absolute chunk offsets right after it.
        ms.Position = 28;
        uint chunkCount = br.ReadUInt32();
        var chunkOffsets = new uint[chunkCount];
        for (int i = 0; i < chunkCount; i++) chunkOffsets[i] = br.ReadUInt32();

        var samplerSlots = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var textureBinds = new List<(string Name, int Slot, int Dim)>();
        var cbNames = new HashSet<string>(StringComparer.Ordinal);

        foreach (var offset in chunkOffsets)
        {
            ms.Position = offset;
            // Every chunk starts with a four-character tag and a size; offsets inside the chunk
            // are taken relative to chunkDataStart, just past those 8 bytes.
            string fourCC = Encoding.ASCII.GetString(br.ReadBytes(4));
            br.ReadUInt32(); // chunk size
            long chunkDataStart = ms.Position;

            if (fourCC == "ISGN" && gpuProgramType == GpuProgramDx11VertexSm40)
            {
                uint paramCount = br.ReadUInt32();
                br.ReadUInt32(); // padding

                for (int i = 0; i < paramCount; i++)
                {
                    // Signature elements are 24 bytes each, after the 8-byte count/padding header.
                    // Seeking by index makes the read independent of where ReadNullTermAscii left
                    // the stream.
                    ms.Position = chunkDataStart + 8 + (i * 24);
                    uint nameOff = br.ReadUInt32();
                    uint semIdx = br.ReadUInt32();
                    br.ReadUInt32(); // systemValue
                    br.ReadUInt32(); // componentType
                    uint reg = br.ReadUInt32();

                    string semName = ReadNullTermAscii(br, chunkDataStart + nameOff);
                    // Example: inputs POSITION, COLOR and TEXCOORD0 give channels (0,0), (2,1) and
                    // (3,4) and SourceMap 1 + 4 + 8 = 13. Semantics mapped to -1 are skipped.
                    var (chanSource, chanTarget) = MapVertexInputSemantic(semName, (int)semIdx, (int)reg);
                    if (chanSource >= 0)
                    {
                        prog.SourceMap |= (1 << chanSource);
                        prog.Channels.Add((chanSource, chanTarget));
                    }
                }
            }
            else if (fourCC == "RDEF")
            {
                // RDEF header: constant-buffer count and offset, then binding count and offset,
                // all relative to the chunk data.
                uint cbCount = br.ReadUInt32();
                uint cbOff = br.ReadUInt32();
                uint bindCount = br.ReadUInt32();
                uint bindOff = br.ReadUInt32();

                // Bindings are read before buffer descriptions because cbNames, filled here,
                // decides which buffers are kept below.
                for (int i = 0; i < bindCount; i++)
                {
                    ms.Position = chunkDataStart + bindOff + (i * 32);
                    uint nameOff = br.ReadUInt32();
                    uint inputType = br.ReadUInt32();
                    br.ReadUInt32(); // returnType
                    uint dim = br.ReadUInt32();
                    br.ReadUInt32(); // numSamples
                    uint slot = br.ReadUInt32();
                    string name = ReadNullTermAscii(br, chunkDataStart + nameOff);

                    // Input type 0 becomes a constant-buffer binding, 2 a texture whose bind
                    // dimension 9 maps to 4 and any other to 2, and 3 a sampler keyed by name.
                    // Other types are ignored, and a repeated sampler name keeps the last slot.
                    if (inputType == 0) { prog.CbBindings.Add((name, (int)slot)); cbNames.Add(name); }
                    else if (inputType == 2)
                    {
                        int texDim = (dim == 9) ? 4 : 2;
                        textureBinds.Add((name, (int)slot, texDim));
                    }
                    else if (inputType == 3) samplerSlots[name] = (int)slot;
                }

                for (int i = 0; i < cbCount; i++)
                {
                    // Buffer descriptions are 24 bytes each; only the name offset, variable count,
                    // variable-table offset and size are read.
                    ms.Position = chunkDataStart + cbOff + (i * 24);
                    uint nameOff = br.ReadUInt32();
                    uint varCount = br.ReadUInt32();
                    uint varStartOff = br.ReadUInt32(); // varOffset
                    uint bufSize = br.ReadUInt32();
                    string cbName = ReadNullTermAscii(br, chunkDataStart + nameOff);

                    // Buffers without a matching binding are dropped, so only bound buffers reach
                    // the metadata and the blob.
                    if (!cbNames.Contains(cbName)) continue;

                    var cbInfo = new RdefConstantBuffer { Name = cbName, ByteSize = (int)bufSize };
                    for (int v = 0; v < varCount; v++)
                    {
                        // RDEF variable entry (24 bytes): nameOff, startOffset, size, flags, typeOffset, defaultValueOffset
                        ms.Position = chunkDataStart + varStartOff + (v * 24);
                        uint vNameOff = br.ReadUInt32();
                        uint startOffset = br.ReadUInt32();
                        br.ReadUInt32(); // size
                        uint flags = br.ReadUInt32();
                        uint typeOff = br.ReadUInt32();

                        if ((flags & 2) != 0) // CB_VAR_USED
                        {
                            string vName = ReadNullTermAscii(br, chunkDataStart + vNameOff);
                            // The type entry at typeOff starts with class, base type, rows,
                            // columns and element count, read here as consecutive ushorts.
                            ms.Position = chunkDataStart + typeOff;
                            ushort cls = br.ReadUInt16();
                            ushort typ = br.ReadUInt16();
                            ushort rows = br.ReadUInt16();
                            ushort cols = br.ReadUInt16();
                            ushort elems = br.ReadUInt16();
                            bool isMat = (cls == 2 || cls == 3);
                            int param = (typ == 2) ? 1 : 0; // RDEF type 2 = int, param type 1 = int, otherwise float
                            // The element count is stored unchanged as ArraySize, and variables
                            // are kept in RDEF order.
                            cbInfo.Params.Add(new RdefParam(vName, (int)startOffset, rows, cols, isMat, elems, param));
                        }
                    }
                    prog.ConstantBuffers.Add(cbInfo);
                }
            }
        }

        // Sampler lookup tries "sampler" + name, then "sampler_" + name, so sampler_MainTex pairs
        // with _MainTex and samplerunity_Lightmap with unity_Lightmap. If neither exists, the
        // first slot the dictionary enumerates is used, or 0 when the program has no samplers.
        foreach (var (name, slot, dim) in textureBinds)
        {
            int mappedSamp = 0;
            if (!samplerSlots.TryGetValue("sampler" + name, out mappedSamp) &&
                !samplerSlots.TryGetValue("sampler_" + name, out mappedSamp))
            {
                mappedSamp = samplerSlots.Values.FirstOrDefault(0);
            }
            prog.TexBindings.Add((name, slot, mappedSamp, dim));
        }

        // Each count is the highest slot plus one, not the number of bindings: textures at t0 and
        // t1 give 2, and a single buffer at b2 gives 3.
        int texCount = prog.TexBindings.Count > 0 ? prog.TexBindings.Max(t => t.Slot) + 1 : 0;
        int bufferCount = prog.CbBindings.Count > 0 ? prog.CbBindings.Max(c => c.Slot) + 1 : 0;
        int samplerCount = samplerSlots.Count > 0 ? samplerSlots.Values.Max() + 1 : 0;

        // Prefix layout: byte 0 is 1, bytes 1 to 3 hold the texture, buffer and sampler counts
        // cast to byte, bytes 4 and 5 are zero, and the DXBC bytes follow.
        var paddedBytecode = new byte[6 + dxbc.Length];
        paddedBytecode[0] = 1;
        paddedBytecode[1] = (byte)texCount;
        paddedBytecode[2] = (byte)bufferCount;
        paddedBytecode[3] = (byte)samplerCount;
        paddedBytecode[4] = 0; paddedBytecode[5] = 0;
        Buffer.BlockCopy(dxbc, 0, paddedBytecode, 6, dxbc.Length);

        prog.ProgramCodeWithHeader = paddedBytecode;
        return prog;
    }

    /// <summary>
    /// POSITION, NORMAL and COLOR map to fixed pairs, and TEXCOORDn maps to (3 + n, 4 + n), so
    /// TEXCOORD1 gives (4, 5). Any other semantic returns source -1, which ParseDxbc skips. Names
    /// compare case-insensitively.
    /// </summary>
    private static (int chanSource, int chanTarget) MapVertexInputSemantic(string semName, int semIndex, int reg)
    {
        if (semName.Equals("POSITION", StringComparison.OrdinalIgnoreCase)) return (0, 0); // vertex/BITPOS_VERTEX
        if (semName.Equals("NORMAL", StringComparison.OrdinalIgnoreCase)) return (1, 2);   // normal/BITPOS_NORMAL
        if (semName.Equals("COLOR", StringComparison.OrdinalIgnoreCase)) return (2, 1);     // color/BITPOS_COLOR
        if (semName.Equals("TEXCOORD", StringComparison.OrdinalIgnoreCase)) return (3 + semIndex, 4 + semIndex);
        return (-1, reg);
    }

    /// <summary>
    /// Reads bytes from pos up to the first zero, then restores the previous position so a caller
    /// can fetch a name mid-record. A missing terminator ends in an EndOfStreamException from
    /// ReadByte.
    /// </summary>
    private static string ReadNullTermAscii(BinaryReader br, long pos)
    {
        long curr = br.BaseStream.Position;
        br.BaseStream.Position = pos;
        var list = new List<byte>(32);
        byte b;
        while ((b = br.ReadByte()) != 0) list.Add(b);
        br.BaseStream.Position = curr;
        return Encoding.ASCII.GetString(list.ToArray());
    }

    // ------------------------------------------------------------------------
    // ARCHETYPE HLSL SOURCE TABLE
    // ------------------------------------------------------------------------

    private static List<(string[] Keywords, string Hlsl)> GetArchetypeSources(ShaderArchetype arch) => arch switch
    {
        ShaderArchetype.UiDefault => new List<(string[], string)>
        {
            (Array.Empty<string>(), BuildUiHlsl(false, false)),
            (new[] { "UNITY_UI_CLIP_RECT" }, BuildUiHlsl(true, false)),
            (new[] { "UNITY_UI_ALPHACLIP" }, BuildUiHlsl(false, true)),
            (new[] { "UNITY_UI_CLIP_RECT", "UNITY_UI_ALPHACLIP" }, BuildUiHlsl(true, true)),
        },

        ShaderArchetype.SpriteDefault => new List<(string[], string)>
        {
            (Array.Empty<string>(), BuildSpriteHlsl(true, false)),
        },
        ShaderArchetype.SpriteAdditive => new List<(string[], string)>
        {
            (Array.Empty<string>(), BuildSpriteHlsl(true, false)),
        },
        ShaderArchetype.SpriteMask => new List<(string[], string)>
        {
            (Array.Empty<string>(), BuildSpriteHlsl(false, true)),
        },

        ShaderArchetype.GuiTextureClip => new List<(string[], string)>
        {
            (Array.Empty<string>(), BuildGuiTextureHlsl(true)),
        },
        ShaderArchetype.GuiTexture => new List<(string[], string)>
        {
            (Array.Empty<string>(), BuildGuiTextureHlsl(false)),
        },

        ShaderArchetype.BlitCopy => new List<(string[], string)>
        {
            (Array.Empty<string>(), BuildBlitCopyHlsl()),
        },

        ShaderArchetype.ZeroDistortion => new List<(string[], string)>
        {
            (Array.Empty<string>(), BuildZeroDistortionHlsl()),
        },

        ShaderArchetype.CharacterToon => new List<(string[], string)>
        {
            (Array.Empty<string>(), BuildCharacterToonHlsl()),
        },

        ShaderArchetype.LitDiffuse => new List<(string[], string)>
        {
            (Array.Empty<string>(), BuildLitSurfaceHlsl(false, false, false)),
            (new[] { "LIGHTMAP_ON" }, BuildLitSurfaceHlsl(true, false, false)),
        },
        ShaderArchetype.LitCutout => new List<(string[], string)>
        {
            (Array.Empty<string>(), BuildLitSurfaceHlsl(false, true, false)),
            (new[] { "LIGHTMAP_ON" }, BuildLitSurfaceHlsl(true, true, false)),
        },
        ShaderArchetype.LitTransparent => new List<(string[], string)>
        {
            (Array.Empty<string>(), BuildLitSurfaceHlsl(false, false, true)),
            (new[] { "LIGHTMAP_ON" }, BuildLitSurfaceHlsl(true, false, true)),
        },

        ShaderArchetype.ParticleAdditive => new List<(string[], string)>
        {
            (Array.Empty<string>(), BuildParticleHlsl(0)),
        },
        ShaderArchetype.ParticleAlphaBlended => new List<(string[], string)>
        {
            (Array.Empty<string>(), BuildParticleHlsl(1)),
        },
        ShaderArchetype.ParticleMultiply => new List<(string[], string)>
        {
            (Array.Empty<string>(), BuildParticleHlsl(2)),
        },

        ShaderArchetype.Skybox6Sided => new List<(string[], string)>
        {
            (Array.Empty<string>(), BuildUnlitTexHlsl()),
        },
        ShaderArchetype.SkyboxProcedural => new List<(string[], string)>
        {
            (Array.Empty<string>(), BuildProceduralSkyHlsl()),
        },

        ShaderArchetype.UnlitTexture => new List<(string[], string)>
        {
            (Array.Empty<string>(), BuildUnlitTexHlsl()),
        },
        ShaderArchetype.UnlitTransparent => new List<(string[], string)>
        {
            (Array.Empty<string>(), BuildUnlitTexHlsl()),
        },
        ShaderArchetype.UnlitColor => new List<(string[], string)>
        {
            (Array.Empty<string>(), BuildUnlitColorHlsl()),
        },

        _ => new List<(string[], string)> { (Array.Empty<string>(), BuildUnlitTexHlsl()) },
    };

    // UI/Default: optional clip-rect and alpha-clip variants.
    private static string BuildUiHlsl(bool clipRect, bool alphaClip) => CommonUnityCbHlsl + $@"float4 _Color;
float4 _TextureSampleAdd;
float4 _ClipRect;
float4 _MainTex_ST;

Texture2D _MainTex : register(t0);
SamplerState sampler_MainTex : register(s0);

struct appdata
{{
    float4 vertex : POSITION;
    float4 color  : COLOR;
    float2 uv     : TEXCOORD0;
}};

struct v2f
{{
    float4 pos      : SV_POSITION;
    float4 color    : COLOR;
    float2 uv       : TEXCOORD0;
    float4 worldPos : TEXCOORD1;
}};

v2f vert(appdata v)
{{
    v2f o;
    o.worldPos = v.vertex;
    o.pos = ObjectToClipPos(v.vertex.xyz);
    float2 st = (abs(_MainTex_ST.x) + abs(_MainTex_ST.y) < 0.0001) ? float2(1.0, 1.0) : _MainTex_ST.xy;
    o.uv = v.uv * st + _MainTex_ST.zw;
    o.color = v.color * _Color;
    return o;
}}

float4 frag(v2f i) : SV_Target
{{
    float4 c = (_MainTex.Sample(sampler_MainTex, i.uv) + _TextureSampleAdd) * i.color;
    {(clipRect ? "float2 inside = step(_ClipRect.xy, i.worldPos.xy) * step(i.worldPos.xy, _ClipRect.zw); c.a *= inside.x * inside.y;"
        : "c.a += (_ClipRect.x * 0.0);")}
    {(alphaClip ? "clip(c.a - 0.001);" : "")}
    return c;
}}";

    // Sprites: optional alpha-cutoff mask and premultiplied output.
    private static string BuildSpriteHlsl(bool premultiply, bool mask) => CommonUnityCbHlsl + $@"float4 _Color;
float4 _RendererColor;
float4 _Flip;
float _AlphaCutoff;

Texture2D _MainTex : register(t0);
SamplerState sampler_MainTex : register(s0);

struct appdata
{{
    float4 vertex : POSITION;
    float4 color  : COLOR;
    float2 uv     : TEXCOORD0;
}};

struct v2f
{{
    float4 pos   : SV_POSITION;
    float4 color : COLOR;
    float2 uv    : TEXCOORD0;
}};

v2f vert(appdata v)
{{
    v2f o;
    float2 flip = (abs(_Flip.x) + abs(_Flip.y) < 0.0001) ? float2(1.0, 1.0) : _Flip.xy;
    float4 rCol = (_RendererColor.a == 0.0 && _RendererColor.r == 0.0 && _RendererColor.g == 0.0 && _RendererColor.b == 0.0)
        ? float4(1.0, 1.0, 1.0, 1.0) : _RendererColor;
    o.pos = ObjectToClipPos(float3(v.vertex.xy * flip, v.vertex.z));
    o.uv = v.uv;
    o.color = v.color * _Color * rCol;
    return o;
}}

float4 frag(v2f i) : SV_Target
{{
    float4 c = _MainTex.Sample(sampler_MainTex, i.uv) * i.color;
    {(mask ? "clip(c.a - _AlphaCutoff);" : "")}
    {(premultiply ? "c.rgb *= c.a;" : "")}
    return c;
}}";

    // Hidden GUI texture shaders, optionally masked by the GUI clip texture.
    private static string BuildGuiTextureHlsl(bool useClipTex) => CommonUnityCbHlsl + $@"float4 _MainTex_ST;
float4 _Color;
float4x4 unity_GUIClipTextureMatrix;

Texture2D _MainTex : register(t0);
SamplerState sampler_MainTex : register(s0);
{(useClipTex ? "Texture2D _GUIClipTexture : register(t1); SamplerState sampler_GUIClipTexture : register(s1);" : "")}

struct appdata
{{
    float4 vertex : POSITION;
    float4 color  : COLOR;
    float2 uv     : TEXCOORD0;
}};

struct v2f
{{
    float4 pos    : SV_POSITION;
    float4 color  : COLOR;
    float2 uv     : TEXCOORD0;
    float2 clipUv : TEXCOORD1;
}};

v2f vert(appdata v)
{{
    v2f o;
    o.pos = ObjectToClipPos(v.vertex.xyz);
    float3 eyePos = mul(unity_MatrixV, mul(unity_ObjectToWorld, float4(v.vertex.xyz, 1.0))).xyz;
    o.clipUv = mul(unity_GUIClipTextureMatrix, float4(eyePos.xy, 0.0, 1.0)).xy;
    o.color = v.color;
    float2 st = (abs(_MainTex_ST.x) + abs(_MainTex_ST.y) < 0.0001) ? float2(1.0, 1.0) : _MainTex_ST.xy;
    o.uv = v.uv * st + _MainTex_ST.zw;
    return o;
}}

float4 frag(v2f i) : SV_Target
{{
    {(useClipTex ? "float4 c = _MainTex.Sample(sampler_MainTex, i.uv) * i.color; c.a *= _GUIClipTexture.Sample(sampler_GUIClipTexture, i.clipUv).a; return c;"
        : "return 2.0 * _MainTex.Sample(sampler_MainTex, i.uv) * i.color + (_Color * 0.0) + float4(i.clipUv * 0.0, 0.0, 0.0);")}
}}";

    // Blit copy: textured pass-through.
    private static string BuildBlitCopyHlsl() =>
        @"cbuffer UnityPerDraw : register(b1)
{
    float4x4 unity_ObjectToWorld;
    float4x4 unity_WorldToObject;
    float4 unity_LODFade;
    float4 unity_WorldTransformParams;
};

cbuffer UnityPerFrame : register(b2)
{
    float4x4 glstate_matrix_projection;
    float4x4 unity_MatrixV;
    float4x4 unity_MatrixInvV;
    float4x4 unity_MatrixVP;
};

float4 ObjectToClipPos(float3 pos)
{
    return mul(unity_MatrixVP, mul(unity_ObjectToWorld, float4(pos, 1.0)));
}float4 _MainTex_ST;
float4 _Color;

Texture2D _MainTex : register(t0);
SamplerState sampler_MainTex : register(s0);

struct appdata
{
    float4 vertex : POSITION;
    float2 uv     : TEXCOORD0;
};

struct v2f
{
    float4 pos : SV_POSITION;
    float2 uv  : TEXCOORD0;
};

v2f vert(appdata v)
{
    v2f o;
    o.pos = ObjectToClipPos(v.vertex.xyz);
    float2 st = (abs(_MainTex_ST.x) + abs(_MainTex_ST.y) < 0.0001) ? float2(1.0, 1.0) : _MainTex_ST.xy;
    o.uv = v.uv * st + _MainTex_ST.zw;
    return o;
}

float4 frag(v2f i) : SV_Target
{
    return _MainTex.Sample(sampler_MainTex, i.uv) + (_Color * 0.0);
}";

    // Distortion shaders: draw fully transparent.
    private static string BuildZeroDistortionHlsl()
    {
        // The vertex program takes only POSITION, and the fragment program outputs zero colour and
        // zero alpha. With the SrcAlpha and OneMinusSrcAlpha blend set in
        // ConfigurePassStateOverrides, drawing it leaves the render target unchanged.
        return CommonUnityCbHlsl + @"struct appdata { float4 vertex : POSITION; };
struct v2f { float4 pos : SV_POSITION; };
v2f vert(appdata v) { v2f o; o.pos = ObjectToClipPos(v.vertex.xyz); return o; }
float4 frag(v2f i) : SV_Target { return float4(0.0, 0.0, 0.0, 0.0); }";
    }

    // Character toon (KK_CH_Shader / UnityChan/Modify).
    private static string BuildCharacterToonHlsl() => CommonUnityCbHlsl + @"float4 _MainTex_ST;
float4 _Color;
float4 _SColor;
float4 _RimColor;
float _RimMin;
float _RimMax;
float4 _OverlayColor;
float _OverlayDensity;
float4 _LightColor0;

cbuffer UnityPerCamera : register(b3)
{
    float4 _Time;
    float4 _SinTime;
    float4 _CosTime;
    float4 unity_DeltaTime;
    float3 _WorldSpaceCameraPos;
};

cbuffer UnityLighting : register(b4)
{
    float4 _WorldSpaceLightPos0;
};

Texture2D _MainTex : register(t0);
SamplerState sampler_MainTex : register(s0);

struct appdata
{
    float4 vertex : POSITION;
    float3 normal : NORMAL;
    float2 uv     : TEXCOORD0;
};

struct v2f
{
    float4 pos      : SV_POSITION;
    float2 uv       : TEXCOORD0;
    float3 worldNrm : TEXCOORD1;
    float3 worldPos : TEXCOORD2;
};

v2f vert(appdata v)
{
    v2f o;
    float4 wp = mul(unity_ObjectToWorld, float4(v.vertex.xyz, 1.0));
    o.pos = mul(unity_MatrixVP, wp);
    float2 st = (abs(_MainTex_ST.x) + abs(_MainTex_ST.y) < 0.0001) ? float2(1.0, 1.0) : _MainTex_ST.xy;
    o.uv = v.uv * st + _MainTex_ST.zw;
    o.worldNrm = normalize(mul(v.normal, (float3x3)unity_WorldToObject));
    o.worldPos = wp.xyz;
    return o;
}

float4 frag(v2f i) : SV_Target
{
    float4 tex = _MainTex.Sample(sampler_MainTex, i.uv);
    float3 N = normalize(i.worldNrm);
    float3 L = (_WorldSpaceLightPos0.w == 0.0)
        ? normalize(_WorldSpaceLightPos0.xyz + float3(0.0, 0.0001, 0.0))
        : normalize(_WorldSpaceLightPos0.xyz - i.worldPos);
    float halfLambert = dot(N, L) * 0.5 + 0.5;
    float toonStep = smoothstep(0.35, 0.65, halfLambert);

    float3 hiCol = (_Color.r == 0.0 && _Color.g == 0.0 && _Color.b == 0.0) ? float3(0.95, 0.95, 0.95) : _Color.rgb;
    float3 shCol = lerp(hiCol * 0.58, _SColor.rgb, 0.35);
    float3 lit = tex.rgb * lerp(shCol, hiCol * 1.15, toonStep);

    float3 V = normalize(_WorldSpaceCameraPos - i.worldPos);
    float rim = 1.0 - saturate(dot(V, N));
    float rMin = (_RimMax > _RimMin) ? _RimMin : 0.45;
    float rMax = (_RimMax > _RimMin) ? _RimMax : 0.85;
    float rimFactor = smoothstep(rMin, rMax, rim) * _RimColor.a * 0.45;
    lit += _RimColor.rgb * rimFactor;

    // Combat hit-flash (_OverlayDensity animated 0..1 when Lannovik or enemies take damage)
    lit = lerp(lit, _OverlayColor.rgb, saturate(_OverlayDensity)) + (_LightColor0.rgb * 0.0);
    return float4(lit, tex.a);
}";

    // Lit surface: forward pass with optional lightmap, cutout and transparency.
    private static string BuildLitSurfaceHlsl(bool lightmapped, bool cutout, bool transparent) => CommonUnityCbHlsl + $@"float4 _MainTex_ST;
float4 _Color;
float _Cutoff;
float4 _LightColor0;

cbuffer UnityLighting : register(b3)
{{
    float4 _WorldSpaceLightPos0;
    float4 glstate_lightmodel_ambient;
}};

{(lightmapped ? @"cbuffer UnityLightmaps : register(b4)
{
    float4 unity_LightmapST;
    float4 unity_DynamicLightmapST;
    float4 unity_Lightmap_HDR;
};
Texture2D unity_Lightmap : register(t1);
SamplerState samplerunity_Lightmap : register(s1);" : "")}

Texture2D _MainTex : register(t0);
SamplerState sampler_MainTex : register(s0);

struct appdata
{{
    float4 vertex : POSITION;
    float3 normal : NORMAL;
    float2 uv0    : TEXCOORD0;
    {(lightmapped ? "float2 uv1 : TEXCOORD1;" : "")}
}};

struct v2f
{{
    float4 pos      : SV_POSITION;
    float2 uv0      : TEXCOORD0;
    float3 worldNrm : TEXCOORD1;
    {(lightmapped ? "float2 lmUv : TEXCOORD2;" : "")}
}};

v2f vert(appdata v)
{{
    v2f o;
    o.pos = ObjectToClipPos(v.vertex.xyz);
    float2 st = (abs(_MainTex_ST.x) + abs(_MainTex_ST.y) < 0.0001) ? float2(1.0, 1.0) : _MainTex_ST.xy;
    o.uv0 = v.uv0 * st + _MainTex_ST.zw;
    o.worldNrm = normalize(mul(v.normal, (float3x3)unity_WorldToObject));
    {(lightmapped ? "o.lmUv = v.uv1 * unity_LightmapST.xy + unity_LightmapST.zw;" : "")}
    return o;
}}

float4 frag(v2f i) : SV_Target
{{
    float4 baseCol = _MainTex.Sample(sampler_MainTex, i.uv0);
    float4 tint = (_Color.a == 0.0 && _Color.r == 0.0 && _Color.g == 0.0 && _Color.b == 0.0)
        ? float4(1.0, 1.0, 1.0, 1.0) : _Color;
    baseCol *= tint;
    {(cutout ? "clip(baseCol.a - max(_Cutoff, 0.1));" : "")}

    {(lightmapped ? @"float4 lmSample = unity_Lightmap.Sample(samplerunity_Lightmap, i.lmUv);
float mult = (unity_Lightmap_HDR.x > 0.0) ? unity_Lightmap_HDR.x : 2.0;
float3 lmRgb = (mult * pow(max(lmSample.a, 0.0001), unity_Lightmap_HDR.y)) * lmSample.rgb;
float3 finalRgb = baseCol.rgb * max(lmRgb, float3(0.12, 0.12, 0.14)) + (_WorldSpaceLightPos0.xyz * 0.0) + (_LightColor0.rgb * 0.0) + (glstate_lightmodel_ambient.rgb * 0.0);"
        : @"float3 N = normalize(i.worldNrm);
float3 L = normalize(_WorldSpaceLightPos0.xyz + float3(0.25, 0.85, -0.35));
float ndl = saturate(dot(N, L)) * 0.65 + 0.35;
float3 lCol = (_LightColor0.r + _LightColor0.g + _LightColor0.b > 0.01) ? _LightColor0.rgb : float3(0.95, 0.95, 0.95);
float3 amb = max(glstate_lightmodel_ambient.rgb, float3(0.32, 0.32, 0.36));
float3 finalRgb = baseCol.rgb * saturate(amb + lCol * ndl);")}

    return float4(finalRgb, {(transparent ? "baseCol.a" : "1.0")});
}}";

    // Particle family. mode: 0 additive, 1 alpha-blended, 2 multiply.
    private static string BuildParticleHlsl(int mode) => CommonUnityCbHlsl + $@"float4 _MainTex_ST;
float4 _TintColor;
float4 _Color;

Texture2D _MainTex : register(t0);
SamplerState sampler_MainTex : register(s0);

struct appdata
{{
    float4 vertex : POSITION;
    float4 color  : COLOR;
    float2 uv     : TEXCOORD0;
}};

struct v2f
{{
    float4 pos   : SV_POSITION;
    float4 color : COLOR;
    float2 uv    : TEXCOORD0;
}};

v2f vert(appdata v)
{{
    v2f o;
    o.pos = ObjectToClipPos(v.vertex.xyz);
    float2 st = (abs(_MainTex_ST.x) + abs(_MainTex_ST.y) < 0.0001) ? float2(1.0, 1.0) : _MainTex_ST.xy;
    o.uv = v.uv * st + _MainTex_ST.zw;
    bool hasTint = (_TintColor.r + _TintColor.g + _TintColor.b + _TintColor.a) > 0.001;
    bool hasCol = (_Color.r + _Color.g + _Color.b + _Color.a) > 0.001;
    float4 matTint = hasTint ? (_TintColor * 2.0) : (hasCol ? _Color : float4(1.0, 1.0, 1.0, 1.0));
    o.color = v.color * matTint;
    return o;
}}

float4 frag(v2f i) : SV_Target
{{
    float4 c = _MainTex.Sample(sampler_MainTex, i.uv) * i.color;
    {(mode == 2 ? "return lerp(float4(1.0, 1.0, 1.0, 1.0), c, c.a);" : "return c;")}
}}";

    // Unlit texture / transparent.
    private static string BuildUnlitTexHlsl() => CommonUnityCbHlsl + @"float4 _MainTex_ST;
float4 _Color;

Texture2D _MainTex : register(t0);
SamplerState sampler_MainTex : register(s0);

struct appdata
{
    float4 vertex : POSITION;
    float2 uv     : TEXCOORD0;
};

struct v2f
{
    float4 pos : SV_POSITION;
    float2 uv  : TEXCOORD0;
};

v2f vert(appdata v)
{
    v2f o;
    o.pos = ObjectToClipPos(v.vertex.xyz);
    float2 st = (abs(_MainTex_ST.x) + abs(_MainTex_ST.y) < 0.0001) ? float2(1.0, 1.0) : _MainTex_ST.xy;
    o.uv = v.uv * st + _MainTex_ST.zw;
    return o;
}

float4 frag(v2f i) : SV_Target
{
    float4 c = _MainTex.Sample(sampler_MainTex, i.uv);
    bool hasCol = (_Color.r + _Color.g + _Color.b + _Color.a) > 0.001;
    return hasCol ? (c * _Color) : c;
}";

    // Unlit/Color: flat _Color.
    private static string BuildUnlitColorHlsl() => CommonUnityCbHlsl + @"float4 _Color;

struct appdata { float4 vertex : POSITION; };
struct v2f { float4 pos : SV_POSITION; };

v2f vert(appdata v)
{
    v2f o;
    o.pos = ObjectToClipPos(v.vertex.xyz);
    return o;
}

float4 frag(v2f i) : SV_Target
{
    return _Color;
}";

    // Skybox/Procedural: ground-to-sky gradient.
    private static string BuildProceduralSkyHlsl() => CommonUnityCbHlsl + @"float4 _SkyTint;
float4 _GroundColor;
float _Exposure;

struct appdata { float4 vertex : POSITION; };
struct v2f { float4 pos : SV_POSITION; float3 dir : TEXCOORD0; };

v2f vert(appdata v)
{
    v2f o;
    o.pos = ObjectToClipPos(v.vertex.xyz);
    o.dir = v.vertex.xyz;
    return o;
}

float4 frag(v2f i) : SV_Target
{
    float t = saturate(normalize(i.dir).y * 0.5 + 0.5);
    float3 sky = (_SkyTint.r + _SkyTint.g + _SkyTint.b > 0.01) ? _SkyTint.rgb : float3(0.12, 0.16, 0.28);
    float3 gnd = (_GroundColor.r + _GroundColor.g + _GroundColor.b > 0.01) ? _GroundColor.rgb : float3(0.04, 0.05, 0.08);
    float expo = (_Exposure > 0.01) ? _Exposure : 1.0;
    return float4(lerp(gnd, sky, t) * expo, 1.0);
}";
}
