// Stand-in for the maker's phantom detection library (PDS), which cannot be had: it finds the
// shadows of the phantom's spheres that GeometryCalibrationWrapper looks for, and holds the
// calibration state the wrapper reads. The angular offset is not measured here and stays 0.
using System;

namespace SECalibParamsGeometric.Lib
{
    public class CalibResult
    {
        /// <summary>Angular offset of the phantom (detector pixels).</summary>
        public float fAngOffset;
    }

    public class CPDSLib
    {
        public CalibResult Calib = new CalibResult();

        /// <summary>
        /// The shadow near (u, v): the centre of the pixels in the window of the given half size
        /// about it, each weighted by how much darker than the background (the image's median) it
        /// is where that is over 5 % of the background; the window follows the centre until it
        /// stays. False where no pixel in the window is that dark.
        /// </summary>
        public bool FindShadow(ushort[] image, int width, int height, double u, double v, int halfSize, out double cu, out double cv)
        {
            ushort[] sorted = (ushort[])image.Clone();
            Array.Sort(sorted);
            double background = sorted[sorted.Length / 2];
            cu = u;
            cv = v;
            for (int iteration = 0; iteration < 20; iteration++)
            {
                double sum = 0, su = 0, sv = 0;
                int x0 = (int)Math.Round(cu) - halfSize, y0 = (int)Math.Round(cv) - halfSize;
                for (int y = Math.Max(0, y0); y <= Math.Min(height - 1, y0 + 2 * halfSize); y++)
                    for (int x = Math.Max(0, x0); x <= Math.Min(width - 1, x0 + 2 * halfSize); x++)
                    {
                        double darkness = background - image[y * width + x];
                        if (darkness > 0.05 * background)
                        {
                            sum += darkness;
                            su += darkness * x;
                            sv += darkness * y;
                        }
                    }
                if (sum == 0)
                    return false;
                bool stays = Math.Abs(su / sum - cu) < 0.01 && Math.Abs(sv / sum - cv) < 0.01;
                cu = su / sum;
                cv = sv / sum;
                if (stays)
                    break;
            }
            return true;
        }
    }
}
