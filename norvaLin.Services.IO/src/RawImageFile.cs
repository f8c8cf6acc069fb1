/*
 * Reads and writes headerless 16-bit images whose size is set at construction, moving whole pixel
 * arrays to and from bytes with Buffer.BlockCopy rather than parsing pixel by pixel.
 */
using System;
using System.IO;

namespace norvaLin.Services.IO
{
    /// <summary>
    /// A headerless image file: Width x Height 16-bit pixels, row by row, little-endian.
    /// </summary>
    public class RawImageFile : IImageFile<UInt16>
    {
        private UInt32 iWidth;
        private UInt32 iHeight;

        public RawImageFile(UInt32 width, UInt32 height)
        {
            iWidth = width;
            iHeight = height;
        }

        public UInt16[] Read(string filename)
        {
            // Only the first Width x Height x 2 bytes are used: extra bytes are ignored, and a
            // shorter file makes BlockCopy throw.
            byte[] bytes = File.ReadAllBytes(filename);
            UInt16[] data = new UInt16[iWidth * iHeight];
            Buffer.BlockCopy(bytes, 0, data, 0, data.Length * 2);
            return data;
        }

        public void Write(string filename, UInt16[] data)
        {
            // Exactly Width x Height pixels are written, and a shorter data array makes BlockCopy
            // throw.
            byte[] bytes = new byte[iWidth * iHeight * 2];
            Buffer.BlockCopy(data, 0, bytes, 0, bytes.Length);
            File.WriteAllBytes(filename, bytes);
        }

        public UInt32 Width
        {
            get { return iWidth; }
            set { iWidth = value; }
        }

        public UInt32 Height
        {
            get { return iHeight; }
            set { iHeight = value; }
        }
    }
}
