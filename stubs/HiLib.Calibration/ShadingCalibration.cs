// Stand-in for the maker's native calibration library (HiLib.Calibration, C++), which cannot be
// had: the shading calibration. Dark images (negative index) and bright images are averaged per
// pixel; offset = mean dark; a pixel whose bright signal differs from the median of its 5 x 5
// surrounding by more than the contrast threshold (ratio) is a blemish, unless nearer to the
// border than the minimum distance; gain = (mean of the good pixels' bright - dark) / (bright -
// dark) of the pixel, 1 for a blemish (the correction fills it). The matrix is written in the
// layout ShadingMatrix reads.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace HiLib.Calibration
{
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct ShadingCalibration
    {
        private IntPtr m_Accumulator;

        public static ShadingCalibration* Create()
        {
            ShadingCalibration* self = (ShadingCalibration*)Marshal.AllocHGlobal(sizeof(ShadingCalibration));
            self->m_Accumulator = GCHandle.ToIntPtr(GCHandle.Alloc(new ShadingAccumulator()));
            return self;
        }

        public static ShadingAccumulator Accumulator(ShadingCalibration* self)
        {
            return (ShadingAccumulator)GCHandle.FromIntPtr(self->m_Accumulator).Target;
        }

        public static void Destroy(ShadingCalibration* self)
        {
            GCHandle.FromIntPtr(self->m_Accumulator).Free();
            Marshal.FreeHGlobal((IntPtr)self);
        }
    }

    public class ShadingAccumulator
    {
        public int Width, Height, Darks, Brights;
        private double[] m_Dark, m_Bright, m_BrightSquares;

        public void Init(int width, int height)
        {
            Width = width;
            Height = height;
            Darks = Brights = 0;
            m_Dark = new double[width * height];
            m_Bright = new double[width * height];
            m_BrightSquares = new double[width * height];
        }

        public void Add(ushort[] data, bool dark)
        {
            for (int i = 0; i < data.Length; i++)
            {
                if (dark)
                    m_Dark[i] += data[i];
                else
                {
                    m_Bright[i] += data[i];
                    m_BrightSquares[i] += (double)data[i] * data[i];
                }
            }
            if (dark) Darks++; else Brights++;
        }

        /// <summary>
        /// Offset, gain and blemishes; the blemish count, clusters (4-connected), largest cluster
        /// and the mean temporal variance of the bright images.
        /// </summary>
        public void Finish(double contrastThreshold, int borderDistance, out float[] offset, out float[] gain, out byte[] blemish,
            out uint blemishes, out uint clusters, out uint largest, out float averageVariance)
        {
            int n = Width * Height;
            offset = new float[n];
            gain = new float[n];
            blemish = new byte[n];
            double[] signal = new double[n];
            double mean = 0, variance = 0;
            for (int i = 0; i < n; i++)
            {
                offset[i] = Darks > 0 ? (float)(m_Dark[i] / Darks) : 0;
                double bright = Brights > 0 ? m_Bright[i] / Brights : 0;
                signal[i] = bright - offset[i];
                if (Brights > 1)
                    variance += (m_BrightSquares[i] / Brights - bright * bright) / n;
            }
            averageVariance = (float)variance;
            blemishes = 0;
            for (int y = borderDistance; y < Height - borderDistance; y++)
                for (int x = borderDistance; x < Width - borderDistance; x++)
                {
                    List<double> around = new List<double>();
                    for (int dy = -2; dy <= 2; dy++)
                        for (int dx = -2; dx <= 2; dx++)
                        {
                            int nx = x + dx, ny = y + dy;
                            if ((dx != 0 || dy != 0) && nx >= 0 && ny >= 0 && nx < Width && ny < Height)
                                around.Add(signal[ny * Width + nx]);
                        }
                    around.Sort();
                    double ratio = signal[y * Width + x] / Math.Max(around[around.Count / 2], 1e-6);
                    if (ratio > contrastThreshold || ratio < 1 / contrastThreshold)
                    {
                        blemish[y * Width + x] = 1;
                        blemishes++;
                    }
                }
            for (int i = 0; i < n; i++)
                if (blemish[i] == 0)
                    mean += signal[i] / (n - blemishes);
            for (int i = 0; i < n; i++)
                gain[i] = signal[i] > 0 && blemish[i] == 0 ? (float)(mean / signal[i]) : 1f;
            clusters = largest = 0;
            bool[] seen = new bool[n];
            for (int start = 0; start < n; start++)
            {
                if (blemish[start] == 0 || seen[start])
                    continue;
                clusters++;
                uint size = 0;
                Stack<int> open = new Stack<int>();
                open.Push(start);
                seen[start] = true;
                while (open.Count > 0)
                {
                    int p = open.Pop();
                    size++;
                    int px = p % Width, py = p / Width;
                    foreach (int q in new[] { px > 0 ? p - 1 : -1, px < Width - 1 ? p + 1 : -1, py > 0 ? p - Width : -1, py < Height - 1 ? p + Width : -1 })
                    {
                        if (q >= 0 && blemish[q] != 0 && !seen[q])
                        {
                            seen[q] = true;
                            open.Push(q);
                        }
                    }
                }
                largest = Math.Max(largest, size);
            }
        }
    }
}
