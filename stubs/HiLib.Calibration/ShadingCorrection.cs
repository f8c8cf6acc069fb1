// Stand-in for the maker's native calibration library (HiLib.Calibration, C++), which cannot be
// had: the shading correction. The shading matrix file holds int32 width and height, then
// width x height float offsets, float gains and bytes (1 = blemish pixel), row by row.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace HiLib.Calibration
{
    /// <summary>
    /// The native shading correction object, held by ShadingCorrectionHandle.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct ShadingCorrection
    {
        private IntPtr m_Matrix;

        public static ShadingCorrection* Create()
        {
            ShadingCorrection* self = (ShadingCorrection*)Marshal.AllocHGlobal(sizeof(ShadingCorrection));
            self->m_Matrix = GCHandle.ToIntPtr(GCHandle.Alloc(new ShadingMatrix()));
            return self;
        }

        public static ShadingMatrix Matrix(ShadingCorrection* self)
        {
            return (ShadingMatrix)GCHandle.FromIntPtr(self->m_Matrix).Target;
        }

        public static void Destroy(ShadingCorrection* self)
        {
            GCHandle.FromIntPtr(self->m_Matrix).Free();
            Marshal.FreeHGlobal((IntPtr)self);
        }
    }

    public class ShadingMatrix
    {
        public int Width, Height;
        public float[] Offset, Gain;
        public byte[] Blemish;

        public static void WriteMatrix(string file, int width, int height, float[] offset, float[] gain, byte[] blemish)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Create(file)))
            {
                writer.Write(width);
                writer.Write(height);
                foreach (float value in offset) writer.Write(value);
                foreach (float value in gain) writer.Write(value);
                writer.Write(blemish);
            }
        }

        /// <summary>
        /// Loads the matrix; false if the file is missing or made for another image size.
        /// </summary>
        public bool Load(string file, int width, int height)
        {
            if (!File.Exists(file))
                return false;
            using (BinaryReader reader = new BinaryReader(File.OpenRead(file)))
            {
                Width = reader.ReadInt32();
                Height = reader.ReadInt32();
                if (Width != width || Height != height)
                    return false;
                int n = Width * Height;
                Offset = new float[n];
                Gain = new float[n];
                for (int i = 0; i < n; i++) Offset[i] = reader.ReadSingle();
                for (int i = 0; i < n; i++) Gain[i] = reader.ReadSingle();
                Blemish = reader.ReadBytes(n);
            }
            return true;
        }

        /// <summary>
        /// In place: (I - offset) x gain, plus the DC value when given, clipped to [0, cutoff];
        /// blemish pixels, when corrected, take the mean of their nearest good pixels. Returns the
        /// mean and variance of the result.
        /// </summary>
        public void Correct(ushort[] data, double dcValue, bool correctBlemishes, int cutoff, out float mean, out float variance)
        {
            double[] result = new double[data.Length];
            for (int i = 0; i < data.Length; i++)
                result[i] = Math.Max(0, Math.Min(cutoff, (data[i] - Offset[i]) * Gain[i] + dcValue));
            if (correctBlemishes)
            {
                for (int y = 0; y < Height; y++)
                    for (int x = 0; x < Width; x++)
                    {
                        if (Blemish[y * Width + x] == 0)
                            continue;
                        double sum = 0;
                        int count = 0, nearest = int.MaxValue;
                        // ring r (|dx| or |dy| = r) holds pixels at distances r to r * sqrt(2)
                        for (int r = 1; r < Math.Max(Width, Height) && nearest >= r * r; r++)
                            for (int dy = -r; dy <= r; dy++)
                                for (int dx = -r; dx <= r; dx += Math.Abs(dy) == r ? 1 : 2 * r)
                                {
                                    int nx = x + dx, ny = y + dy, distance = dx * dx + dy * dy;
                                    if (nx < 0 || ny < 0 || nx >= Width || ny >= Height || Blemish[ny * Width + nx] != 0 || distance > nearest)
                                        continue;
                                    if (distance < nearest)
                                    {
                                        nearest = distance;
                                        sum = count = 0;
                                    }
                                    sum += result[ny * Width + nx];
                                    count++;
                                }
                        if (count > 0)
                            result[y * Width + x] = sum / count;
                    }
            }
            double total = 0, squares = 0;
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = (ushort)Math.Round(result[i]);
                total += data[i];
                squares += (double)data[i] * data[i];
            }
            mean = (float)(total / data.Length);
            variance = (float)(squares / data.Length - mean * (double)mean);
        }
    }
}
