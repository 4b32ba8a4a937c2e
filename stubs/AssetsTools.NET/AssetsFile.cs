// Stand-in for the AssetsTools.NET library, which no package registry here serves: a small working
// replacement with only the members that SyleNia's AssetsPatcher and D3D11ShaderCompiler call. It
// reads and writes Unity serialized files of format 17 and parses each object by its type tree.
// Its class package is not the real package format: it is a plain serialized file whose type
// trees are the class database, looked up by class id.
using System.Buffers.Binary;
using System.Text;

namespace AssetsTools.NET
{
    /// <summary>
    /// The output stream as a BinaryWriter; AssetsFile.Write hands it the finished file whole.
    /// </summary>
    public class AssetsFileWriter : BinaryWriter
    {
        public AssetsFileWriter(Stream stream) : base(stream)
        {
        }
    }

    public class AssetsFileMetadata
    {
        public string UnityVersion { get; set; } = string.Empty;
        public uint TargetPlatform { get; set; }
        internal bool TypeTreeEnabled;
        internal readonly List<TypeTreeType> Types = new List<TypeTreeType>();
        internal readonly List<AssetFileInfo> Assets = new List<AssetFileInfo>();
        internal readonly List<(int FileIndex, long PathId)> ScriptTypes = new List<(int, long)>();
        internal readonly List<(string Empty, byte[] Guid, int Type, string Path)> Externals = new List<(string, byte[], int, string)>();
        internal string UserInformation = string.Empty;
    }

    /// <summary>
    /// One entry of the types table. Its bytes are kept as read, so that writing reproduces the
    /// hashes and the type tree (or its absence) exactly.
    /// </summary>
    internal sealed class TypeTreeType
    {
        public int ClassId;
        public byte[] Raw = Array.Empty<byte>();
        public AssetTypeTemplateField? Template;
    }

    public class AssetFileInfo
    {
        internal long PathId;
        internal int TypeId;
        internal int TypeIndex;
        internal byte[] Data = Array.Empty<byte>();

        public void SetNewData(AssetTypeValueField value)
        {
            Data = value.ToBytes();
        }
    }

    public class AssetsFile
    {
        private const int HeaderSize = 20;
        private const uint FormatVersion = 17;

        public AssetsFileMetadata Metadata { get; } = new AssetsFileMetadata();

        internal AssetsFile(byte[] bytes)
        {
            uint version = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(8));
            uint dataOffset = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(12));
            if (version != FormatVersion) throw new NotSupportedException($"Serialized file format {version} is not supported; only format {FormatVersion} is.");
            if (bytes[16] != 0) throw new NotSupportedException("Big-endian serialized files are not supported.");

            // The reader spans the whole file because the objects and script types tables align
            // from the start of the file.
            using BinaryReader r = new BinaryReader(new MemoryStream(bytes, false));
            r.BaseStream.Position = HeaderSize;
            Metadata.UnityVersion = ReadCString(r);
            Metadata.TargetPlatform = r.ReadUInt32();
            Metadata.TypeTreeEnabled = r.ReadBoolean();

            int typeCount = r.ReadInt32();
            for (int i = 0; i < typeCount; i++)
            {
                int start = (int)r.BaseStream.Position;
                TypeTreeType type = new TypeTreeType { ClassId = r.ReadInt32() };
                // Stripped flag and script type index, then the script hash (MonoBehaviour
                // only) and the type hash.
                r.BaseStream.Position += 3 + (type.ClassId == 114 ? 32 : 16);
                if (Metadata.TypeTreeEnabled) type.Template = ReadTypeTree(r);
                type.Raw = bytes[start..(int)r.BaseStream.Position];
                Metadata.Types.Add(type);
            }

            int assetCount = r.ReadInt32();
            for (int i = 0; i < assetCount; i++)
            {
                Align(r.BaseStream);
                AssetFileInfo info = new AssetFileInfo { PathId = r.ReadInt64() };
                uint start = r.ReadUInt32();
                uint size = r.ReadUInt32();
                info.TypeIndex = r.ReadInt32();
                info.TypeId = Metadata.Types[info.TypeIndex].ClassId;
                info.Data = bytes.AsSpan((int)(dataOffset + start), (int)size).ToArray();
                Metadata.Assets.Add(info);
            }

            int scriptCount = r.ReadInt32();
            for (int i = 0; i < scriptCount; i++)
            {
                int fileIndex = r.ReadInt32();
                Align(r.BaseStream);
                Metadata.ScriptTypes.Add((fileIndex, r.ReadInt64()));
            }

            int externalCount = r.ReadInt32();
            for (int i = 0; i < externalCount; i++)
            {
                Metadata.Externals.Add((ReadCString(r), r.ReadBytes(16), r.ReadInt32(), ReadCString(r)));
            }
            Metadata.UserInformation = ReadCString(r);
        }

        public List<AssetFileInfo> GetAssetsOfType(int typeId)
        {
            return Metadata.Assets.FindAll(a => a.TypeId == typeId);
        }

        /// <summary>
        /// Writes the whole file at filePos: metadata as read (with the current target platform),
        /// object sizes and offsets and the header sizes recomputed from the current object data.
        /// </summary>
        public void Write(AssetsFileWriter writer, long filePos)
        {
            // Objects are placed first because the objects table needs their starts; each starts
            // on an 8-byte boundary from the data offset.
            List<uint> starts = new List<uint>();
            uint dataSize = 0;
            foreach (AssetFileInfo info in Metadata.Assets)
            {
                dataSize = (dataSize + 7) & ~7u;
                starts.Add(dataSize);
                dataSize += (uint)info.Data.Length;
            }

            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // The header is filled in at the end, once the sizes are known.
            w.Write(new byte[HeaderSize]);
            WriteCString(w, Metadata.UnityVersion);
            w.Write(Metadata.TargetPlatform);
            w.Write(Metadata.TypeTreeEnabled);
            w.Write(Metadata.Types.Count);
            foreach (TypeTreeType type in Metadata.Types) w.Write(type.Raw);
            w.Write(Metadata.Assets.Count);
            for (int i = 0; i < Metadata.Assets.Count; i++)
            {
                AssetFileInfo info = Metadata.Assets[i];
                Align(ms);
                w.Write(info.PathId);
                w.Write(starts[i]);
                w.Write((uint)info.Data.Length);
                w.Write(info.TypeIndex);
            }
            w.Write(Metadata.ScriptTypes.Count);
            foreach ((int fileIndex, long pathId) in Metadata.ScriptTypes)
            {
                w.Write(fileIndex);
                Align(ms);
                w.Write(pathId);
            }
            w.Write(Metadata.Externals.Count);
            foreach ((string empty, byte[] guid, int type, string path) in Metadata.Externals)
            {
                WriteCString(w, empty);
                w.Write(guid);
                w.Write(type);
                WriteCString(w, path);
            }
            WriteCString(w, Metadata.UserInformation);

            uint metadataSize = (uint)ms.Length - HeaderSize;
            Align(ms, 16);
            uint dataOffset = (uint)ms.Length;
            for (int i = 0; i < Metadata.Assets.Count; i++)
            {
                ms.SetLength(dataOffset + starts[i]);
                ms.Position = ms.Length;
                w.Write(Metadata.Assets[i].Data);
            }

            byte[] file = ms.ToArray();
            BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(0), metadataSize);
            BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(4), (uint)file.Length);
            BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(8), FormatVersion);
            BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(12), dataOffset);
            writer.BaseStream.Position = filePos;
            writer.Write(file);
            writer.Flush();
        }

        private static AssetTypeTemplateField ReadTypeTree(BinaryReader r)
        {
            int nodeCount = r.ReadInt32();
            int stringSize = r.ReadInt32();
            byte[] nodes = r.ReadBytes(nodeCount * 24);
            byte[] strings = r.ReadBytes(stringSize);
            // Nodes come depth first, so the last node seen at each level is the parent of the
            // next node one level deeper.
            List<AssetTypeTemplateField> path = new List<AssetTypeTemplateField>();
            for (int i = 0; i < nodeCount; i++)
            {
                ReadOnlySpan<byte> node = nodes.AsSpan(i * 24, 24);
                int level = node[2];
                AssetTypeTemplateField field = new AssetTypeTemplateField
                {
                    IsArray = (node[3] & 1) != 0,
                    Type = NodeString(strings, BinaryPrimitives.ReadUInt32LittleEndian(node.Slice(4))),
                    Name = NodeString(strings, BinaryPrimitives.ReadUInt32LittleEndian(node.Slice(8))),
                    IsAligned = (BinaryPrimitives.ReadInt32LittleEndian(node.Slice(20)) & 0x4000) != 0,
                };
                if (level > path.Count) throw new InvalidDataException($"Type tree node {i} skips a level.");
                path.RemoveRange(level, path.Count - level);
                if (level > 0) path[level - 1].Children.Add(field);
                path.Add(field);
            }
            return path.Count > 0 ? path[0] : throw new InvalidDataException("Empty type tree.");
        }

        private static string NodeString(byte[] strings, uint offset)
        {
            if ((offset & 0x80000000) != 0)
            {
                throw new NotSupportedException($"Type tree string offset 0x{offset:X8} points into Unity's built-in common-string table, which this stand-in does not carry; only strings in the tree's own buffer are supported.");
            }
            int end = Array.IndexOf(strings, (byte)0, (int)offset);
            return Encoding.UTF8.GetString(strings, (int)offset, (end < 0 ? strings.Length : end) - (int)offset);
        }

        private static string ReadCString(BinaryReader r)
        {
            List<byte> bytes = new List<byte>();
            for (byte b = r.ReadByte(); b != 0; b = r.ReadByte()) bytes.Add(b);
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        private static void WriteCString(BinaryWriter w, string s)
        {
            w.Write(Encoding.UTF8.GetBytes(s));
            w.Write((byte)0);
        }

        /// <summary>
        /// Pads (when writing at the end) or skips (when reading) up to the next boundary.
        /// </summary>
        private static void Align(Stream stream, int boundary = 4)
        {
            long aligned = (stream.Position + boundary - 1) / boundary * boundary;
            if (aligned > stream.Length && stream.CanWrite) stream.SetLength(aligned);
            stream.Position = aligned;
        }
    }
}

namespace AssetsTools.NET.Extra
{
    public class AssetsFileInstance
    {
        public AssetsFile file;

        internal AssetsFileInstance(AssetsFile file)
        {
            this.file = file;
        }
    }

    public class AssetsManager
    {
        private readonly List<AssetsFileInstance> files = new List<AssetsFileInstance>();
        private AssetsFile? classPackage;
        private AssetsFile? classDatabase;

        public void LoadClassPackage(string path)
        {
            AssetsFile package = new AssetsFile(File.ReadAllBytes(path));
            if (!package.Metadata.TypeTreeEnabled) throw new InvalidDataException(path + " has no type trees, so it cannot serve as a class package.");
            classPackage = package;
        }

        /// <summary>
        /// The whole file is read into memory, so no handle stays open and the caller may replace
        /// the file while it is loaded. Dependencies are never loaded: each file is patched alone.
        /// </summary>
        public AssetsFileInstance LoadAssetsFile(string path, bool loadDeps)
        {
            AssetsFileInstance instance = new AssetsFileInstance(new AssetsFile(File.ReadAllBytes(path)));
            files.Add(instance);
            return instance;
        }

        /// <summary>
        /// The stand-in package holds the trees of a single Unity version (the one in its own
        /// metadata), so it is selected whatever version is asked for.
        /// </summary>
        public void LoadClassDatabaseFromPackage(string unityVersion)
        {
            classDatabase = classPackage ?? throw new InvalidOperationException("Load a class package before selecting a class database for " + unityVersion + ".");
        }

        public AssetTypeValueField GetBaseField(AssetsFileInstance inst, AssetFileInfo info)
        {
            return AssetTypeValueField.Read(FindTemplate(inst, info.TypeId, info.TypeIndex), info.Data);
        }

        public AssetTypeTemplateField CreateTemplateBaseField(AssetsFileInstance inst, int classId)
        {
            return FindTemplate(inst, classId, -1);
        }

        public void UnloadAll(bool unloadClassData)
        {
            files.Clear();
            if (unloadClassData)
            {
                classPackage = null;
                classDatabase = null;
            }
        }

        private AssetTypeTemplateField FindTemplate(AssetsFileInstance inst, int classId, int typeIndex)
        {
            AssetsFileMetadata metadata = inst.file.Metadata;
            // The object's own type entry is preferred, since MonoBehaviours of different scripts
            // share a class id but not a tree.
            TypeTreeType? own = typeIndex >= 0 ? metadata.Types[typeIndex] : metadata.Types.Find(t => t.ClassId == classId);
            if (own?.Template != null) return own.Template;
            // Player builds carry no type trees, so there the class database supplies the layout.
            if (classDatabase == null) throw new InvalidOperationException("No class database is selected; call LoadClassDatabaseFromPackage first.");
            TypeTreeType? known = classDatabase.Metadata.Types.Find(t => t.ClassId == classId);
            return known?.Template ?? throw new KeyNotFoundException($"The class database has no type tree for class id {classId}.");
        }
    }
}
