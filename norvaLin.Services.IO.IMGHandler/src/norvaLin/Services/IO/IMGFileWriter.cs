/*
 * Collects a header, correction info and a pixel array through its setters and writes them to one
 * binary file in a fixed order: dimensions, a header flag and fields, a correction line count and
 * lines, then pixels.
 */
using System.IO;
using System.Reflection;

namespace norvaLin.Services.IO.IMGHandler
{
    public class IMGFileWriter
    {
        private CIMGCBInfoData m_cbTag;

        private CIMGCBCorrectionInfo m_cbCorretedTag;

        ushort[] imagedata = null;

        public IMGFileWriter()
        {
        }

        public void SetImageInfo(CIMGCBInfoData cbinfo)
        {
            m_cbTag = cbinfo;
        }

        public void SetCBCorrectionInfo(CIMGCBCorrectionInfo tag)
        {
            m_cbCorretedTag = tag;
        }

        public void SetImageData(ushort[] data)
        {
            imagedata = data;
        }

        /// <summary>
        /// Writes the header, the correction info and width x height pixels in the layout of
        /// IMGLayout.
        /// </summary>
        public void Write(string filename, int width, int height)
        {
            // File.Create replaces any existing file, and the using block closes it when writing
            // ends.
            using (BinaryWriter writer = new BinaryWriter(File.Create(filename)))
            {
                writer.Write(width);
                writer.Write(height);
                // A flag byte of 1 or 0 tells a reader whether header fields follow; they are
                // written in the order IMGLayout.CBFields returns them.
                writer.Write((byte)(m_cbTag == null ? 0 : 1));
                if (m_cbTag != null)
                {
                    foreach (FieldInfo field in IMGLayout.CBFields)
                        IMGLayout.Write(writer, field.GetValue(m_cbTag));
                }
                // A null tag is written as count -1, so a reader can tell it apart from an empty
                // collection, which is written as 0.
                writer.Write(m_cbCorretedTag == null ? -1 : m_cbCorretedTag.Data.Count);
                if (m_cbCorretedTag != null)
                {
                    foreach (string line in m_cbCorretedTag.Data)
                        writer.Write(line);
                }
                // imagedata must hold at least width x height values, each written as two bytes.
                for (int i = 0; i < width * height; i++)
                    writer.Write(imagedata[i]);
            }
        }
    }
}
