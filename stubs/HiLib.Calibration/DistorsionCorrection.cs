// Stand-in for the maker's native calibration library (HiLib.Calibration, C++), which cannot be
// had: the distortion correction. The distortion file holds int32 width and height of the images,
// int32 polynomial degree d, then for x and for y the coefficients a_ij (i + j <= d, i outer) of
// the displacement sum a_ij s^i t^j, where s, t are the pixel's offsets from the image centre
// divided by half the width. A corrected pixel takes the input at its position plus the
// displacement, resampled bilinearly.
using System;
using System.IO;

namespace HiLib.Calibration
{
    public class DistorsionCorrection
    {
        public int Width, Height, Degree;
        public double[] CoefficientsX, CoefficientsY;

        public static int CoefficientCount(int degree)
        {
            return (degree + 1) * (degree + 2) / 2;
        }

        public static void WriteFile(string file, int width, int height, int degree, double[] coefficientsX, double[] coefficientsY)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Create(file)))
            {
                writer.Write(width);
                writer.Write(height);
                writer.Write(degree);
                foreach (double value in coefficientsX) writer.Write(value);
                foreach (double value in coefficientsY) writer.Write(value);
            }
        }

        public void Load(string file)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(file)))
            {
                Width = reader.ReadInt32();
                Height = reader.ReadInt32();
                Degree = reader.ReadInt32();
                CoefficientsX = new double[CoefficientCount(Degree)];
                CoefficientsY = new double[CoefficientCount(Degree)];
                for (int i = 0; i < CoefficientsX.Length; i++) CoefficientsX[i] = reader.ReadDouble();
                for (int i = 0; i < CoefficientsY.Length; i++) CoefficientsY[i] = reader.ReadDouble();
            }
        }

        /// <summary>The displacement (pixels) at input position (u, v).</summary>
        public void Displacement(double u, double v, out double dx, out double dy)
        {
            double half = Width / 2.0, s = (u - (Width - 1) / 2.0) / half, t = (v - (Height - 1) / 2.0) / half;
            dx = dy = 0;
            int k = 0;
            for (int i = 0; i <= Degree; i++)
                for (int j = 0; i + j <= Degree; j++, k++)
                {
                    double term = Math.Pow(s, i) * Math.Pow(t, j);
                    dx += CoefficientsX[k] * term;
                    dy += CoefficientsY[k] * term;
                }
        }

        /// <summary>
        /// Fills the output (input size plus the border on every side): input values above the
        /// threshold count as 0, positions outside the input take the border value.
        /// </summary>
        public void Correct(ushort[] input, ushort[] output, int border, ushort threshold, ushort borderValue)
        {
            int outWidth = Width + 2 * border, outHeight = Height + 2 * border;
            for (int y = 0; y < outHeight; y++)
                for (int x = 0; x < outWidth; x++)
                {
                    double u = x - border, v = y - border, dx, dy;
                    Displacement(u, v, out dx, out dy);
                    u += dx;
                    v += dy;
                    int u0 = (int)Math.Floor(u), v0 = (int)Math.Floor(v);
                    if (u0 < 0 || v0 < 0 || u0 + 1 >= Width || v0 + 1 >= Height)
                    {
                        output[y * outWidth + x] = borderValue;
                        continue;
                    }
                    double a = u - u0, b = v - v0;
                    double value = (1 - b) * ((1 - a) * Value(input, u0, v0, threshold) + a * Value(input, u0 + 1, v0, threshold))
                        + b * ((1 - a) * Value(input, u0, v0 + 1, threshold) + a * Value(input, u0 + 1, v0 + 1, threshold));
                    output[y * outWidth + x] = (ushort)Math.Round(value);
                }
        }

        private double Value(ushort[] input, int u, int v, ushort threshold)
        {
            ushort value = input[v * Width + u];
            return value > threshold ? 0 : value;
        }
    }
}
