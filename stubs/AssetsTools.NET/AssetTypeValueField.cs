// Stand-in for AssetsTools.NET's type templates and value fields: an object's values laid out by
// its type tree, read from and written back to the object's bytes.
using System.Text;

namespace AssetsTools.NET
{
    /// <summary>
    /// One node of a type tree; values are read and written by it.
    /// </summary>
    public class AssetTypeTemplateField
    {
        internal string Name = string.Empty;
        internal string Type = string.Empty;
        internal bool IsArray;
        internal bool IsAligned;
        internal readonly List<AssetTypeTemplateField> Children = new List<AssetTypeTemplateField>();

        /// <summary>
        /// Strings, blobs and arrays of bytes are held as one value, not as a child per byte.
        /// </summary>
        internal bool IsWholeValue => Type == "string" || Type == "TypelessData"
            || (IsArray && Children.Count == 2 && Children[1].Type == "UInt8" && Children[1].Children.Count == 0);

        /// <summary>
        /// A field held whole never visits its children, so their alignment applies after it.
        /// </summary>
        internal bool AlignsAfter => IsAligned || (IsWholeValue && Children.Exists(c => c.IsAligned));
    }

    /// <summary>
    /// A value laid out by a template. An array's children are its elements; a string, a
    /// TypelessData or an array of UInt8 has no children and holds its value whole.
    /// </summary>
    public class AssetTypeValueField
    {
        private static readonly AssetTypeTemplateField DummyTemplate = new AssetTypeTemplateField { Name = "DUMMY", Type = "DUMMY" };
        // A primitive left at null reads and writes as zero, so defaults need no value.
        private object? stored;

        internal AssetTypeValueField(AssetTypeTemplateField template, bool isDummy = false)
        {
            TemplateField = template;
            IsDummy = isDummy;
        }

        internal AssetTypeTemplateField TemplateField { get; }
        public List<AssetTypeValueField> Children { get; set; } = new List<AssetTypeValueField>();
        public bool IsDummy { get; }
        public string FieldName => TemplateField.Name;

        /// <summary>
        /// A missing name gives a fresh dummy rather than an exception, so callers can test for
        /// fields that only some Unity versions have.
        /// </summary>
        public AssetTypeValueField this[string name] =>
            Children.Find(c => c.FieldName == name) ?? new AssetTypeValueField(DummyTemplate, true);

        public int AsInt { get => unchecked((int)AsLong); set => stored = value; }
        public uint AsUInt { get => unchecked((uint)AsLong); set => stored = value; }
        public bool AsBool { get => AsLong != 0; set => stored = value; }
        public sbyte AsSByte { get => unchecked((sbyte)AsLong); set => stored = value; }
        public ushort AsUShort { get => unchecked((ushort)AsLong); set => stored = value; }
        public float AsFloat { get => Convert.ToSingle(stored ?? 0); set => stored = value; }
        public string AsString { get => stored as string ?? string.Empty; set => stored = value; }
        public byte[] AsByteArray { get => stored as byte[] ?? Array.Empty<byte>(); set => stored = value; }

        // Values are kept as whatever type was read or set, so every getter converts; casts wrap
        // as the field's own width would.
        private long AsLong => stored switch
        {
            null => 0,
            bool b => b ? 1 : 0,
            ulong u => unchecked((long)u),
            float f => (long)f,
            double d => (long)d,
            _ => Convert.ToInt64(stored),
        };

        internal static AssetTypeValueField Read(AssetTypeTemplateField template, byte[] data)
        {
            using BinaryReader r = new BinaryReader(new MemoryStream(data, false));
            AssetTypeValueField root = Read(template, r);
            // Bytes the tree does not cover would be lost on writing, so a tree that does not fit
            // the object is an error here rather than silent damage later.
            if (r.BaseStream.Position != data.Length)
            {
                throw new InvalidDataException($"The type tree of {template.Type} covers {r.BaseStream.Position} bytes but the object has {data.Length}.");
            }
            return root;
        }

        internal byte[] ToBytes()
        {
            MemoryStream ms = new MemoryStream();
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                Write(this, w);
            }
            return ms.ToArray();
        }

        private static AssetTypeValueField Read(AssetTypeTemplateField t, BinaryReader r)
        {
            AssetTypeValueField field = new AssetTypeValueField(t);
            if (t.IsWholeValue)
            {
                int length = r.ReadInt32();
                byte[] bytes = r.ReadBytes(length);
                if (bytes.Length != length) throw new EndOfStreamException($"{t.Name} runs past the end of the object.");
                field.stored = t.Type == "string" ? Encoding.UTF8.GetString(bytes) : bytes;
            }
            else if (t.IsArray)
            {
                int count = r.ReadInt32();
                for (int i = 0; i < count; i++) field.Children.Add(Read(t.Children[1], r));
            }
            else if (t.Children.Count == 0)
            {
                field.stored = t.Type switch
                {
                    "bool" => r.ReadBoolean(),
                    "SInt8" => r.ReadSByte(),
                    "UInt8" or "char" => r.ReadByte(),
                    "SInt16" or "short" => r.ReadInt16(),
                    "UInt16" or "unsigned short" => r.ReadUInt16(),
                    "SInt32" or "int" => r.ReadInt32(),
                    "UInt32" or "unsigned int" => r.ReadUInt32(),
                    "float" => r.ReadSingle(),
                    "SInt64" or "long long" => r.ReadInt64(),
                    "UInt64" or "unsigned long long" or "FileSize" => r.ReadUInt64(),
                    "double" => r.ReadDouble(),
                    _ => throw new NotSupportedException($"Unknown primitive type '{t.Type}' for field {t.Name}."),
                };
            }
            else
            {
                foreach (AssetTypeTemplateField child in t.Children) field.Children.Add(Read(child, r));
            }
            if (t.AlignsAfter) r.BaseStream.Position = (r.BaseStream.Position + 3) & ~3L;
            return field;
        }

        private static void Write(AssetTypeValueField field, BinaryWriter w)
        {
            AssetTypeTemplateField t = field.TemplateField;
            if (t.IsWholeValue)
            {
                byte[] bytes = t.Type == "string" ? Encoding.UTF8.GetBytes(field.AsString) : field.AsByteArray;
                w.Write(bytes.Length);
                w.Write(bytes);
            }
            else if (t.IsArray)
            {
                w.Write(field.Children.Count);
                foreach (AssetTypeValueField child in field.Children) Write(child, w);
            }
            else if (t.Type == "float")
            {
                w.Write(field.AsFloat);
            }
            else if (t.Type == "double")
            {
                w.Write(Convert.ToDouble(field.stored ?? 0));
            }
            else if (t.Children.Count == 0)
            {
                long v = field.AsLong;
                switch (t.Type)
                {
                    case "bool": case "SInt8": case "UInt8": case "char": w.Write((byte)v); break;
                    case "SInt16": case "short": case "UInt16": case "unsigned short": w.Write((ushort)v); break;
                    case "SInt32": case "int": case "UInt32": case "unsigned int": w.Write((uint)v); break;
                    case "SInt64": case "long long": case "UInt64": case "unsigned long long": case "FileSize": w.Write(v); break;
                    default: throw new NotSupportedException($"Unknown primitive type '{t.Type}' for field {t.Name}.");
                }
            }
            else
            {
                foreach (AssetTypeValueField child in field.Children) Write(child, w);
            }
            while (t.AlignsAfter && w.BaseStream.Position % 4 != 0) w.Write((byte)0);
        }
    }
}

namespace AssetsTools.NET.Extra
{
    public static class ValueBuilder
    {
        /// <summary>
        /// Zero for primitives, empty for strings, blobs and arrays; structures get a default
        /// child for each template child.
        /// </summary>
        public static AssetTypeValueField DefaultValueFieldFromTemplate(AssetTypeTemplateField template)
        {
            AssetTypeValueField field = new AssetTypeValueField(template);
            if (!template.IsWholeValue && !template.IsArray)
            {
                foreach (AssetTypeTemplateField child in template.Children) field.Children.Add(DefaultValueFieldFromTemplate(child));
            }
            return field;
        }

        /// <summary>
        /// The array's template has the size and then the element, so the element is its second
        /// child.
        /// </summary>
        public static AssetTypeValueField DefaultValueFieldFromArrayTemplate(AssetTypeValueField arrayField)
        {
            return DefaultValueFieldFromTemplate(arrayField.TemplateField.Children[1]);
        }
    }
}
