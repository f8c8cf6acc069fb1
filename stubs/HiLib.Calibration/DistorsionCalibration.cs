// Stand-in for the maker's native calibration library (HiLib.Calibration, C++), which cannot be
// had: the distortion calibration. In each image of the grid phantom the bright dots (local
// maxima above the threshold) are located by their centroids and matched to the nearest node of a
// regular grid of the given spacing about the image centre; the displacement polynomial
// (DistorsionCorrection's form) is fitted to all matches by least squares. Per image: matched
// points, dubious ones (further than a quarter spacing from their node) and the mean and largest
// deviation left after the fit. Without matches the polynomial stays the identity.
using System;
using System.Collections.Generic;

namespace HiLib.Calibration
{
    public class DistorsionCalibration
    {
        public int Width, Height, Threshold, Degree;
        public double Spacing;
        private readonly List<double[]> m_Matches = new List<double[]>(); // image, node u, v, point u, v
        public double[] CoefficientsX, CoefficientsY;

        public void Init(int width, int height, int threshold, double spacing, int degree)
        {
            Width = width;
            Height = height;
            Threshold = threshold;
            Spacing = spacing;
            Degree = degree;
            m_Matches.Clear();
        }

        public void AddImage(int index, ushort[] data)
        {
            double cu = (Width - 1) / 2.0, cv = (Height - 1) / 2.0;
            for (int y = 1; y < Height - 1; y++)
                for (int x = 1; x < Width - 1; x++)
                {
                    ushort value = data[y * Width + x];
                    if (value <= Threshold)
                        continue;
                    bool maximum = true;
                    double sum = 0, su = 0, sv = 0;
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            ushort neighbour = data[(y + dy) * Width + x + dx];
                            if (neighbour > value || (neighbour == value && (dy < 0 || (dy == 0 && dx < 0))))
                                maximum = false;
                            double weight = Math.Max(0, neighbour - Threshold);
                            sum += weight;
                            su += weight * (x + dx);
                            sv += weight * (y + dy);
                        }
                    if (!maximum)
                        continue;
                    double u = su / sum, v = sv / sum;
                    double nu = Math.Round((u - cu) / Spacing) * Spacing + cu, nv = Math.Round((v - cv) / Spacing) * Spacing + cv;
                    m_Matches.Add(new double[] { index, nu, nv, u, v });
                }
        }

        private double[] Terms(double u, double v)
        {
            double half = Width / 2.0, s = (u - (Width - 1) / 2.0) / half, t = (v - (Height - 1) / 2.0) / half;
            double[] terms = new double[DistorsionCorrection.CoefficientCount(Degree)];
            int k = 0;
            for (int i = 0; i <= Degree; i++)
                for (int j = 0; i + j <= Degree; j++, k++)
                    terms[k] = Math.Pow(s, i) * Math.Pow(t, j);
            return terms;
        }

        /// <summary>
        /// Fits the polynomial and returns per image: matched, dubious, mean and largest deviation.
        /// </summary>
        public double[][] Finish(int images)
        {
            int m = DistorsionCorrection.CoefficientCount(Degree);
            CoefficientsX = new double[m];
            CoefficientsY = new double[m];
            if (m_Matches.Count >= m)
            {
                double[,] normal = new double[m, m];
                double[] bx = new double[m], by = new double[m];
                foreach (double[] match in m_Matches)
                {
                    double[] terms = Terms(match[1], match[2]);
                    for (int a = 0; a < m; a++)
                    {
                        bx[a] += terms[a] * (match[3] - match[1]);
                        by[a] += terms[a] * (match[4] - match[2]);
                        for (int b = 0; b < m; b++)
                            normal[a, b] += terms[a] * terms[b];
                    }
                }
                CoefficientsX = Solve((double[,])normal.Clone(), bx);
                CoefficientsY = Solve(normal, by);
            }
            double[][] quality = new double[images][];
            for (int i = 0; i < images; i++)
                quality[i] = new double[4];
            foreach (double[] match in m_Matches)
            {
                double[] q = quality[(int)match[0]];
                double[] terms = Terms(match[1], match[2]);
                double dx = 0, dy = 0;
                for (int a = 0; a < m; a++)
                {
                    dx += CoefficientsX[a] * terms[a];
                    dy += CoefficientsY[a] * terms[a];
                }
                double deviation = Math.Sqrt(Math.Pow(match[3] - match[1] - dx, 2) + Math.Pow(match[4] - match[2] - dy, 2));
                q[0]++;
                if (Math.Sqrt(Math.Pow(match[3] - match[1], 2) + Math.Pow(match[4] - match[2], 2)) > Spacing / 4)
                    q[1]++;
                q[2] += deviation;
                q[3] = Math.Max(q[3], deviation);
            }
            foreach (double[] q in quality)
                q[2] = q[0] > 0 ? q[2] / q[0] : 0;
            return quality;
        }

        /// <summary>Gaussian elimination with partial pivoting.</summary>
        private static double[] Solve(double[,] a, double[] b)
        {
            int n = b.Length;
            for (int c = 0; c < n; c++)
            {
                int pivot = c;
                for (int r = c + 1; r < n; r++)
                    if (Math.Abs(a[r, c]) > Math.Abs(a[pivot, c])) pivot = r;
                for (int k = 0; k < n; k++) { double t = a[c, k]; a[c, k] = a[pivot, k]; a[pivot, k] = t; }
                double tb = b[c]; b[c] = b[pivot]; b[pivot] = tb;
                for (int r = c + 1; r < n; r++)
                {
                    double f = a[r, c] / a[c, c];
                    for (int k = c; k < n; k++) a[r, k] -= f * a[c, k];
                    b[r] -= f * b[c];
                }
            }
            double[] x = new double[n];
            for (int r = n - 1; r >= 0; r--)
            {
                double s = b[r];
                for (int k = r + 1; k < n; k++) s -= a[r, k] * x[k];
                x[r] = s / a[r, r];
            }
            return x;
        }
    }
}
