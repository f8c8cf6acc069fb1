// Stand-in for the maker's native quality-check library (HiLib.Services) and its wrappers, which
// cannot be had: the checks measure in the image's regions and pass when the value lies within the
// limits given. Grey value = ROI mean; SNR = ROI mean / standard deviation; low contrast = the
// difference of two ROIs' means over the noise of the second; MTF10 = the spatial frequency
// (line pairs / mm) where the modulation of the edge in the ROI (averaged rows, differentiated,
// Fourier transformed) falls to 10 %. The optimal ROIs are placed on the brightest object of the
// slice: low contrast 1 and SNR at its centre, low contrast 2 beside it, MTF across its right edge.
using System;
using System.Drawing;

namespace HiLib.Services
{
    public class TestResult
    {
        public float fTestParameter;
        public bool bTestPassed;
    }

    public class QualityROIs
    {
        public Rectangle ROI_LC1, ROI_LC2, ROI_MTF, ROI_SNR;
    }

    internal static class Roi
    {
        public static void Statistics(ushort[] data, int width, Rectangle roi, out double mean, out double std)
        {
            double sum = 0, squares = 0;
            int n = 0;
            for (int y = roi.Top; y < roi.Bottom; y++)
                for (int x = roi.Left; x < roi.Right; x++)
                {
                    double v = data[y * width + x];
                    sum += v;
                    squares += v * v;
                    n++;
                }
            mean = sum / n;
            std = Math.Sqrt(Math.Max(0, squares / n - mean * mean));
        }

        public static TestResult Result(double value, float lower, float upper)
        {
            TestResult result = new TestResult();
            result.fTestParameter = (float)value;
            result.bTestPassed = value >= lower && value <= upper;
            return result;
        }
    }

    public class QualityCheck2DWrapper : IDisposable
    {
        private int m_Width;
        private Rectangle m_Roi;

        public void Init(int width, int height, Rectangle roi)
        {
            m_Width = width;
            m_Roi = Rectangle.Intersect(roi, new Rectangle(0, 0, width, height));
        }

        public TestResult CheckGW(ushort[] data, float reference, float lower, float upper)
        {
            double mean, std;
            Roi.Statistics(data, m_Width, m_Roi, out mean, out std);
            return Roi.Result(mean, lower, upper);
        }

        public TestResult CheckSNR(ushort[] data, float reference, float lower, float upper)
        {
            double mean, std;
            Roi.Statistics(data, m_Width, m_Roi, out mean, out std);
            return Roi.Result(mean / Math.Max(std, 1e-6), lower, upper);
        }

        public void Dispose()
        {
        }
    }

    public class QualityCheck3DWrapper
    {
        private ushort[] m_Slice;
        private int m_Width, m_Height;

        public void Init(ushort[] slice, int width, int height)
        {
            m_Slice = slice;
            m_Width = width;
            m_Height = height;
        }

        /// <summary>
        /// The ROIs (of the given sizes) placed on the slice's brightest object; null without one.
        /// </summary>
        public QualityROIs SearchOptimalROIs(Rectangle lc1, Rectangle lc2, Rectangle mtf, Rectangle snr)
        {
            ushort min = ushort.MaxValue, max = 0;
            foreach (ushort v in m_Slice) { min = Math.Min(min, v); max = Math.Max(max, v); }
            double threshold = (min + max) / 2.0, sx = 0, sy = 0, n = 0;
            for (int y = 0; y < m_Height; y++)
                for (int x = 0; x < m_Width; x++)
                    if (m_Slice[y * m_Width + x] > threshold) { sx += x; sy += y; n++; }
            if (n == 0 || max - min < 50)
                return null;
            int cx = (int)(sx / n), cy = (int)(sy / n), right = cx;
            while (right + 1 < m_Width && m_Slice[cy * m_Width + right + 1] > threshold)
                right++;
            QualityROIs rois = new QualityROIs();
            rois.ROI_LC1 = Place(cx, cy, lc1.Size);
            rois.ROI_SNR = Place(cx, cy, snr.Size);
            rois.ROI_MTF = Place(right, cy, mtf.Size);
            rois.ROI_LC2 = Place(Math.Min(m_Width - 1 - lc2.Width / 2, right + 2 + lc2.Width), cy, lc2.Size);
            return rois;
        }

        private Rectangle Place(int cx, int cy, Size size)
        {
            int x = Math.Max(0, Math.Min(m_Width - size.Width, cx - size.Width / 2));
            int y = Math.Max(0, Math.Min(m_Height - size.Height, cy - size.Height / 2));
            return new Rectangle(x, y, Math.Min(size.Width, m_Width), Math.Min(size.Height, m_Height));
        }

        /// <summary>Contrast of ROI 1 against ROI 2 in units of ROI 2's noise; passes at least the lower limit.</summary>
        public TestResult CheckLowContrast(Rectangle roi1, Rectangle roi2, float reference, float lower, float stdReference, float stdLower, float stdUpper)
        {
            double mean1, std1, mean2, std2;
            Roi.Statistics(m_Slice, m_Width, roi1, out mean1, out std1);
            Roi.Statistics(m_Slice, m_Width, roi2, out mean2, out std2);
            return Roi.Result(Math.Abs(mean1 - mean2) / Math.Max(std2, 1.0), lower, float.PositiveInfinity);
        }

        /// <summary>MTF10 (lp/mm) of the edge across the ROI; passes at least the lower limit.</summary>
        public TestResult CheckMTF10(Rectangle roi, float reference, float lower, float voxelSize)
        {
            int n = roi.Width;
            double[] edge = new double[n];
            for (int y = roi.Top; y < roi.Bottom; y++)
                for (int x = 0; x < n; x++)
                    edge[x] += m_Slice[y * m_Width + roi.Left + x];
            double[] line = new double[n - 1];
            for (int x = 0; x < n - 1; x++)
                line[x] = edge[x + 1] - edge[x];
            int m = line.Length;
            double zero = 0, mtf10 = 0.5;
            double[] modulation = new double[m / 2 + 1];
            for (int k = 0; k <= m / 2; k++)
            {
                double re = 0, im = 0;
                for (int x = 0; x < m; x++)
                {
                    re += line[x] * Math.Cos(2 * Math.PI * k * x / m);
                    im -= line[x] * Math.Sin(2 * Math.PI * k * x / m);
                }
                modulation[k] = Math.Sqrt(re * re + im * im);
                if (k == 0) zero = Math.Max(modulation[0], 1e-9);
            }
            for (int k = 1; k <= m / 2; k++)
            {
                if (modulation[k] / zero <= 0.1)
                {
                    double a = (modulation[k - 1] / zero - 0.1) / Math.Max(modulation[k - 1] / zero - modulation[k] / zero, 1e-9);
                    mtf10 = (k - 1 + a) / m;
                    break;
                }
            }
            return Roi.Result(mtf10 / voxelSize, lower, float.PositiveInfinity);
        }

        public TestResult CheckSNR(Rectangle roi, float reference, float lower, float upper)
        {
            double mean, std;
            Roi.Statistics(m_Slice, m_Width, roi, out mean, out std);
            return Roi.Result(mean / Math.Max(std, 1e-6), lower, upper);
        }
    }
}
