// Part of the stand-in for the X-ray device (see CBScanServer.cs): the nominal circular cone-beam
// scan of the stand-in's detector, and the phantom it "scans".
using System;

namespace NGScanServer
{
    /// <summary>
    /// Source and detector turn around the vertical axis through the isocentre (the origin, mm):
    /// projection n of N is taken at angle 2 pi n / N. The detector is Width x Height pixels of
    /// PixelPitch mm, its centre on the line from the source through the isocentre.
    /// </summary>
    public static class ScanGeometry
    {
        public const int Width = 96, Height = 96;
        public const double SourceDistance = 300.0, DetectorDistance = 500.0, PixelPitch = 0.8;

        /// <summary>
        /// The phantom: a sphere of the given centre and radius (mm) and attenuation (1/mm).
        /// </summary>
        public static readonly double[] SphereCentre = { 8.0, 0.0, 0.0 };
        public const double SphereRadius = 10.0, SphereAttenuation = 0.03, UnattenuatedIntensity = 4000.0;

        public static double Angle(int index, int count)
        {
            return 2.0 * Math.PI * index / count;
        }

        /// <summary>
        /// The source position and the detector pixel (u, v) at the given angle.
        /// </summary>
        public static void Ray(double angle, int u, int v, double[] source, double[] pixel)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            source[0] = SourceDistance * c;
            source[1] = SourceDistance * s;
            source[2] = 0.0;
            double du = (u - Width / 2.0 + 0.5) * PixelPitch, dv = (v - Height / 2.0 + 0.5) * PixelPitch;
            double toDetector = DetectorDistance - SourceDistance;
            pixel[0] = -toDetector * c - du * s;
            pixel[1] = -toDetector * s + du * c;
            pixel[2] = dv;
        }

        /// <summary>
        /// The row-major 3x4 projection matrix of the given angle: world point (mm) to detector
        /// pixel (u, v) in homogeneous coordinates, the third one the depth from the source.
        /// </summary>
        public static double[] Matrix(double angle)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle), f = DetectorDistance / PixelPitch;
            double cu = Width / 2.0 - 0.5, cv = Height / 2.0 - 0.5;
            return new double[]
            {
                -f * s - cu * c, f * c - cu * s, 0, cu * SourceDistance,
                -cv * c, -cv * s, f, cv * SourceDistance,
                -c, -s, 0, SourceDistance
            };
        }

        /// <summary>
        /// One raw projection of the phantom: the unattenuated intensity weakened along each ray
        /// by the length it runs through the sphere.
        /// </summary>
        public static ushort[] Project(double angle)
        {
            ushort[] image = new ushort[Width * Height];
            double[] source = new double[3], pixel = new double[3], d = new double[3], m = new double[3];
            for (int v = 0; v < Height; v++)
            {
                for (int u = 0; u < Width; u++)
                {
                    Ray(angle, u, v, source, pixel);
                    double length = 0, b = 0, c = 0;
                    for (int i = 0; i < 3; i++)
                    {
                        d[i] = pixel[i] - source[i];
                        length += d[i] * d[i];
                    }
                    length = Math.Sqrt(length);
                    for (int i = 0; i < 3; i++)
                    {
                        d[i] /= length;
                        m[i] = source[i] - SphereCentre[i];
                        b += m[i] * d[i];
                        c += m[i] * m[i];
                    }
                    double discriminant = b * b - (c - SphereRadius * SphereRadius);
                    double chord = discriminant > 0 ? 2.0 * Math.Sqrt(discriminant) : 0.0;
                    image[v * Width + u] = (ushort)(UnattenuatedIntensity * Math.Exp(-SphereAttenuation * chord));
                }
            }
            return image;
        }
    }
}
