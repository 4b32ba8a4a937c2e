// Stand-in for the game's Windows build: lays out OUT/LannovikPlayer_Data (Managed/ and two
// serialized files made without type trees, as a PS4 player build has them) and OUT/classdata.tpk,
// a serialized file whose type trees serve the patcher as its class database. Format 17,
// little-endian metadata, Unity 2017.4.10f1.
using System.Buffers.Binary;
using System.Text;
using Node = (int Level, string Type, string Name, int Size, bool IsArray, bool Align);

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: GameBuild OUT");
    return 1;
}

const int PlatformPS4 = 31;
string outDir = args[0];
string dataDir = Path.Combine(outDir, "LannovikPlayer_Data");
string managedDir = Path.Combine(dataDir, "Managed");

// A new build replaces Managed/ whole, so no backup the patcher left (*.orig) outlives the image it
// was taken from; the patcher would otherwise patch that old backup.
if (Directory.Exists(managedDir))
{
    Directory.Delete(managedDir, true);
}
Directory.CreateDirectory(managedDir);
foreach (string name in new[] { "Assembly-CSharp", "MKGlowSystem", "ConsoleApi", "UnityEngine", "UnityEngine.UI" })
{
    File.Copy(Path.Combine(AppContext.BaseDirectory, name + ".dll"), Path.Combine(managedDir, name + ".dll"));
}

// The trees hold only the fields the patcher reads or sets. PlayerSettings leaves out usePlayerLog
// on purpose, so that the patcher's path for a field this Unity version lacks is taken.
Node[] playerSettingsTree =
[
    (0, "PlayerSettings", "Base", -1, false, false),
    (1, "int", "displayResolutionDialog", 4, false, false),
    (1, "bool", "resizableWindow", 1, false, true),
    (1, "bool", "runInBackground", 1, false, true),
    (1, "bool", "visibleInBackground", 1, false, true),
    (1, "bool", "allowFullscreenSwitch", 1, false, true),
    (1, "int", "d3d11FullscreenMode", 4, false, false),
    (1, "bool", "defaultIsNativeResolution", 1, false, true),
    (1, "int", "defaultScreenWidth", 4, false, false),
    (1, "int", "defaultScreenHeight", 4, false, false),
];
Node[] connectSettingsTree =
[
    (0, "UnityConnectSettings", "Base", -1, false, false),
    (1, "bool", "m_Enabled", 1, false, true),
    (1, "bool", "m_TestMode", 1, false, true),
];
Node[] shaderTree =
[
    (0, "Shader", "Base", -1, false, false),
    (1, "SerializedShader", "m_ParsedForm", -1, false, false),
    .. StringNodes(2, "m_Name"),
    (2, "vector", "m_SubShaders", -1, false, true),
    (3, "Array", "Array", -1, true, false),
    (4, "int", "size", 4, false, false),
    (4, "SerializedSubShader", "data", 4, false, false),
    (5, "int", "m_LOD", 4, false, false),
    .. StringNodes(2, "m_FallbackName"),
    .. VectorNodes("platforms", "unsigned int", 4),
    .. VectorNodes("offsets", "unsigned int", 4),
    .. VectorNodes("compressedLengths", "unsigned int", 4),
    .. VectorNodes("decompressedLengths", "unsigned int", 4),
    .. VectorNodes("compressedBlob", "UInt8", 1),
];

// Values in their trees' order. They are a PS4 build's, so the patcher's changes show.
byte[] playerSettings = Bytes(w =>
{
    w.Write(1);
    WriteBool(w, false);
    WriteBool(w, false);
    WriteBool(w, false);
    WriteBool(w, false);
    w.Write(0);
    WriteBool(w, true);
    w.Write(1024);
    w.Write(768);
});
byte[] connectSettings = Bytes(w =>
{
    WriteBool(w, true);
    WriteBool(w, false);
});

File.WriteAllBytes(Path.Combine(dataDir, "globalgamemanagers"), SerializedFile(false,
    [(129, playerSettingsTree), (310, connectSettingsTree)], [(0, playerSettings), (1, connectSettings)]));
// The classifier disables the blur and keeps the other, which has no sub-shaders, on its fallback;
// neither needs the shader compiler, which runs only on Windows.
File.WriteAllBytes(Path.Combine(dataDir, "sharedassets0.assets"), SerializedFile(false,
    [(48, shaderTree)], [(0, Shader("Hidden/FastBlur", 1, "Diffuse")), (0, Shader("Legacy Shaders/Diffuse", 0, "VertexLit"))]));
File.WriteAllBytes(Path.Combine(outDir, "classdata.tpk"), SerializedFile(true,
    [(48, shaderTree), (129, playerSettingsTree), (310, connectSettingsTree)], []));
Console.WriteLine("Game build written to " + Path.GetFullPath(outDir));
return 0;

static Node[] StringNodes(int level, string name)
{
    return
    [
        (level, "string", name, -1, false, true),
        (level + 1, "Array", "Array", -1, true, false),
        (level + 2, "int", "size", 4, false, false),
        (level + 2, "char", "data", 1, false, false),
    ];
}

// A vector of primitives, directly under the root.
static Node[] VectorNodes(string name, string elementType, int elementSize)
{
    return
    [
        (1, "vector", name, -1, false, true),
        (2, "Array", "Array", -1, true, false),
        (3, "int", "size", 4, false, false),
        (3, elementType, "data", elementSize, false, false),
    ];
}

// One platform's compiled programs stand behind every shader: a PS4 entry (12) and a few blob
// bytes, so that clearing them shows.
static byte[] Shader(string name, int subShaders, string fallback)
{
    byte[] blob = { 1, 2, 3, 4, 5 };
    return Bytes(w =>
    {
        WriteString(w, name);
        w.Write(subShaders);
        for (int i = 0; i < subShaders; i++)
        {
            w.Write(100);
        }
        WriteString(w, fallback);
        foreach (uint value in new uint[] { 12, 0, (uint)blob.Length, (uint)blob.Length })
        {
            w.Write(1);
            w.Write(value);
        }
        w.Write(blob.Length);
        w.Write(blob);
        Align(w);
    });
}

static byte[] Bytes(Action<BinaryWriter> write)
{
    using MemoryStream stream = new MemoryStream();
    using BinaryWriter writer = new BinaryWriter(stream);
    write(writer);
    writer.Flush();
    return stream.ToArray();
}

// Alignment counts from the object's start, which is where each object's stream starts.
static void Align(BinaryWriter w)
{
    while (w.BaseStream.Position % 4 != 0)
    {
        w.Write((byte)0);
    }
}

static void WriteBool(BinaryWriter w, bool value)
{
    w.Write(value);
    Align(w);
}

static void WriteString(BinaryWriter w, string value)
{
    byte[] bytes = Encoding.UTF8.GetBytes(value);
    w.Write(bytes.Length);
    w.Write(bytes);
    Align(w);
}

static byte[] SerializedFile(bool withTrees, (int ClassId, Node[] Tree)[] types, (int TypeIndex, byte[] Data)[] objects)
{
    const int HeaderSize = 20;

    // The data comes first because the metadata records where each object starts.
    MemoryStream data = new MemoryStream();
    List<uint> starts = new List<uint>();
    foreach ((int _, byte[] bytes) in objects)
    {
        while (data.Length % 8 != 0)
        {
            data.WriteByte(0);
        }
        starts.Add((uint)data.Length);
        data.Write(bytes);
    }

    MemoryStream metaStream = new MemoryStream();
    BinaryWriter meta = new BinaryWriter(metaStream);
    meta.Write(Encoding.ASCII.GetBytes("2017.4.10f1\0"));
    meta.Write(PlatformPS4);
    meta.Write(withTrees);
    meta.Write(types.Length);
    foreach ((int classId, Node[] tree) in types)
    {
        meta.Write(classId);
        meta.Write((byte)0);
        // No script: only MonoBehaviour types point at one.
        meta.Write((short)-1);
        meta.Write(new byte[16]);
        if (!withTrees)
        {
            continue;
        }
        // Each name goes once into the tree's own string buffer; none is taken from Unity's table
        // of common strings, so every offset has its top bit clear.
        MemoryStream strings = new MemoryStream();
        Dictionary<string, uint> offsets = new Dictionary<string, uint>();
        uint Offset(string s)
        {
            if (!offsets.TryGetValue(s, out uint offset))
            {
                offset = (uint)strings.Length;
                offsets[s] = offset;
                strings.Write(Encoding.ASCII.GetBytes(s + "\0"));
            }
            return offset;
        }
        byte[] nodes = Bytes(w =>
        {
            for (int i = 0; i < tree.Length; i++)
            {
                w.Write((ushort)1);
                w.Write((byte)tree[i].Level);
                w.Write((byte)(tree[i].IsArray ? 1 : 0));
                w.Write(Offset(tree[i].Type));
                w.Write(Offset(tree[i].Name));
                w.Write(tree[i].Size);
                w.Write(i);
                w.Write(tree[i].Align ? 0x4000 : 0);
            }
        });
        meta.Write(tree.Length);
        meta.Write((int)strings.Length);
        meta.Write(nodes);
        meta.Write(strings.ToArray());
    }
    meta.Write(objects.Length);
    for (int i = 0; i < objects.Length; i++)
    {
        // Entries align to 4 from the file's start; the header before the metadata is 20 bytes.
        while ((HeaderSize + metaStream.Length) % 4 != 0)
        {
            meta.Write((byte)0);
        }
        meta.Write((long)(i + 1));
        meta.Write(starts[i]);
        meta.Write((uint)objects[i].Data.Length);
        meta.Write(objects[i].TypeIndex);
    }
    meta.Write(0); // script types
    meta.Write(0); // externals
    meta.Write((byte)0); // user information: an empty string

    int metadataSize = (int)metaStream.Length;
    int dataOffset = (HeaderSize + metadataSize + 15) / 16 * 16;
    byte[] file = new byte[dataOffset + data.Length];
    BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(0), (uint)metadataSize);
    BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(4), (uint)file.Length);
    BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(8), 17);
    BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(12), (uint)dataOffset);
    // Byte 16 stays 0: the metadata is little-endian.
    metaStream.ToArray().CopyTo(file, HeaderSize);
    data.ToArray().CopyTo(file, dataOffset);
    return file;
}
