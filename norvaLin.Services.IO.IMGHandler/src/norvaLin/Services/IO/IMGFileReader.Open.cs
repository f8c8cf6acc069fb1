using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace norvaLin.Services.IO.IMGHandler
{
    /// <summary>
    /// The .img layout that IMGFileWriter writes and IMGFileReader reads, little-endian:
    /// int32 width, int32 height; byte 1 and the CIMGCBInfoData fields in their declared order
    /// (ushort, uint, int as such; strings length-prefixed; ushort[] as int32 count and values),
    /// or byte 0 without a CB header; int32 count of correction-info strings (-1 for none) and
    /// the strings; width x height 16-bit pixels, row by row.
    /// </summary>
    internal static class IMGLayout
    {
        internal static readonly FieldInfo[] CBFields = typeof(CIMGCBInfoData)
            .GetFields(BindingFlags.Public | BindingFlags.Instance).OrderBy(f => f.MetadataToken).ToArray();

        internal static void Write(BinaryWriter writer, object value)
        {
            if (value is ushort[])
            {
                ushort[] values = (ushort[])value;
                writer.Write(values.Length);
                foreach (ushort v in values)
                    writer.Write(v);
            }
            else if (value is ushort) writer.Write((ushort)value);
            else if (value is uint) writer.Write((uint)value);
            else if (value is int) writer.Write((int)value);
            else writer.Write((string)value ?? "");
        }

        internal static object Read(BinaryReader reader, Type type)
        {
            if (type == typeof(ushort[]))
            {
                ushort[] values = new ushort[reader.ReadInt32()];
                for (int i = 0; i < values.Length; i++)
                    values[i] = reader.ReadUInt16();
                return values;
            }
            if (type == typeof(ushort)) return reader.ReadUInt16();
            if (type == typeof(uint)) return reader.ReadUInt32();
            if (type == typeof(int)) return reader.ReadInt32();
            return reader.ReadString();
        }
    }

    public partial class IMGFileReader
    {
        /// <summary>
        /// Parses an image in the layout of IMGLayout; the CB header's column and row counts are
        /// the image's size.
        /// </summary>
        public void Open(byte[] data)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(data));
            int width = reader.ReadInt32();
            int height = reader.ReadInt32();
            m_CBInfo = null;
            if (reader.ReadByte() == 1)
            {
                m_CBInfo = new CIMGCBInfoData();
                foreach (FieldInfo field in IMGLayout.CBFields)
                    field.SetValue(m_CBInfo, IMGLayout.Read(reader, field.FieldType));
                m_CBInfo.NoOfColumns = (ushort)width;
                m_CBInfo.NoOfRows = (ushort)height;
            }
            int count = reader.ReadInt32();
            m_cbCorretedTag = count < 0 ? null : new CIMGCBCorrectionInfo();
            for (int i = 0; i < count; i++)
                m_cbCorretedTag.Data.Add(reader.ReadString());
            imagedata = new ushort[width * height];
            for (int i = 0; i < imagedata.Length; i++)
                imagedata[i] = reader.ReadUInt16();
        }
    }
}
