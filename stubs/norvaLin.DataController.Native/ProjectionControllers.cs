// Stand-in for the maker's native projection controllers under norvaLin.DataController's
// wrappers, which cannot be had. Ceph: parallel ray sums (or maxima, MIP) through the volume along
// the viewing direction, on a plane through the inspection point. Panorama: the volume sampled
// along the dental arch (a half circle about the arch centre, turned by the angle) and averaged
// across the arch over the slab thickness; TDI panorama the same with a three times thicker,
// triangle-weighted slab; the plain panorama is drawn mirrored, as its caller flips it and the TDI
// caller does not. Results are 12-bit images.
using System;
using System.Runtime.InteropServices;
using HiLib.NImage;

namespace norvaLin.DataController
{
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct ProjectionController
    {
        private IntPtr m_Engine;

        public static ProjectionController* New(ProjectionEngine engine)
        {
            ProjectionController* self = (ProjectionController*)Marshal.AllocHGlobal(sizeof(ProjectionController));
            self->m_Engine = GCHandle.ToIntPtr(GCHandle.Alloc(engine));
            return self;
        }

        public static ProjectionEngine Of(void* controller)
        {
            return (ProjectionEngine)GCHandle.FromIntPtr(((ProjectionController*)controller)->m_Engine).Target;
        }

        public static void Delete(void* controller)
        {
            ProjectionController* self = (ProjectionController*)controller;
            Of(self).FreeResult();
            GCHandle.FromIntPtr(self->m_Engine).Free();
            Marshal.FreeHGlobal((IntPtr)self);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CephController { private IntPtr m_Engine; }

    [StructLayout(LayoutKind.Sequential)]
    public struct PanoramaController { private IntPtr m_Engine; }

    [StructLayout(LayoutKind.Sequential)]
    public struct TDIPanoramaController { private IntPtr m_Engine; }

    public abstract unsafe class ProjectionEngine
    {
        public hiImage* Volume;
        public double VoxelX, VoxelY, VoxelZ;
        /// <summary>The result's pixel size (mm): as given, then as the last Compute used it.</summary>
        public double PixelX, PixelZ;
        private ResultImage* m_Result;

        /// <summary>Trilinear sample at a world point (mm, origin at the volume centre); 0 outside.</summary>
        protected double Sample(double x, double y, double z)
        {
            double i = x / VoxelX + (Volume->SizeX - 1) / 2.0, j = y / VoxelY + (Volume->SizeY - 1) / 2.0, k = z / VoxelZ + (Volume->SizeZ - 1) / 2.0;
            int i0 = (int)Math.Floor(i), j0 = (int)Math.Floor(j), k0 = (int)Math.Floor(k);
            if (i0 < 0 || j0 < 0 || k0 < 0 || i0 + 1 >= Volume->SizeX || j0 + 1 >= Volume->SizeY || k0 + 1 >= Volume->SizeZ)
                return 0;
            double a = i - i0, b = j - j0, c = k - k0, value = 0;
            for (int dk = 0; dk < 2; dk++)
                for (int dj = 0; dj < 2; dj++)
                    for (int di = 0; di < 2; di++)
                        value += (di == 0 ? 1 - a : a) * (dj == 0 ? 1 - b : b) * (dk == 0 ? 1 - c : c)
                            * Volume->Slices[k0 + dk][(j0 + dj) * Volume->SizeX + i0 + di];
            return value;
        }

        protected void SetResult(double[] values, int width, int height)
        {
            FreeResult();
            m_Result = (ResultImage*)Marshal.AllocHGlobal(sizeof(ResultImage));
            m_Result->Width = width;
            m_Result->Height = height;
            m_Result->Data = (ushort*)Marshal.AllocHGlobal(values.Length * 2);
            for (int n = 0; n < values.Length; n++)
                m_Result->Data[n] = (ushort)Math.Max(0, Math.Min(4095, Math.Round(values[n])));
        }

        public ResultImage* Result
        {
            get { return m_Result; }
        }

        public void FreeResult()
        {
            if (m_Result == null)
                return;
            Marshal.FreeHGlobal((IntPtr)m_Result->Data);
            Marshal.FreeHGlobal((IntPtr)m_Result);
            m_Result = null;
        }

        protected double Extent
        {
            get { return Math.Max(Volume->SizeX * VoxelX, Math.Max(Volume->SizeY * VoxelY, Volume->SizeZ * VoxelZ)); }
        }
    }

    public unsafe class CephEngine : ProjectionEngine
    {
        public double[] Inspection = new double[3], Normal = { 1, 0, 0 }, Up = { 0, 0, 1 };
        public int ProjSizeX, ProjSizeY;
        public bool Flipped;

        /// <summary>Turns the viewing direction and the up vector about z, then about y.</summary>
        public void Rotate(double rz, double ry)
        {
            Normal = Turn(Turn(Normal, rz, 2), ry, 1);
            Up = Turn(Turn(Up, rz, 2), ry, 1);
        }

        private static double[] Turn(double[] v, double angle, int axis)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            int p = axis == 2 ? 0 : 2, q = axis == 2 ? 1 : 0;
            double[] r = (double[])v.Clone();
            r[p] = c * v[p] - s * v[q];
            r[q] = s * v[p] + c * v[q];
            return r;
        }

        /// <summary>
        /// Parallel projection of ProjSizeX x ProjSizeY pixels (PixelX, PixelZ mm; 0: the volume
        /// at voxel spacing) through the inspection point: mean or, with mip, maximum along Normal.
        /// </summary>
        public void Compute(bool mip)
        {
            double[] n = Unit(Normal), up = Unit(Up), right = Unit(Cross(up, n));
            up = Cross(n, right);
            double step = Math.Min(VoxelX, Math.Min(VoxelY, VoxelZ)), extent = Extent;
            double px = PixelX > 0 ? PixelX : step, pz = PixelZ > 0 ? PixelZ : step;
            int w = ProjSizeX > 0 ? ProjSizeX : (int)(extent / px), h = ProjSizeY > 0 ? ProjSizeY : (int)(extent / pz);
            ProjSizeX = w;
            ProjSizeY = h;
            PixelX = px;
            PixelZ = pz;
            double[] result = new double[w * h];
            int steps = (int)(extent / step);
            for (int r = 0; r < h; r++)
                for (int c = 0; c < w; c++)
                {
                    double du = (c - (w - 1) / 2.0) * px * (Flipped ? -1 : 1), dv = ((h - 1) / 2.0 - r) * pz, value = 0;
                    for (int t = 0; t < steps; t++)
                    {
                        double dt = (t - (steps - 1) / 2.0) * step;
                        double sample = Sample(Inspection[0] + du * right[0] + dv * up[0] + dt * n[0],
                            Inspection[1] + du * right[1] + dv * up[1] + dt * n[1],
                            Inspection[2] + du * right[2] + dv * up[2] + dt * n[2]);
                        value = mip ? Math.Max(value, sample) : value + sample / steps;
                    }
                    result[r * w + c] = value;
                }
            SetResult(result, w, h);
        }

        private static double[] Unit(double[] v)
        {
            double l = Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
            return new[] { v[0] / l, v[1] / l, v[2] / l };
        }

        private static double[] Cross(double[] a, double[] b)
        {
            return new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        }
    }

    public unsafe class PanoramaEngine : ProjectionEngine
    {
        public double PositionX, PositionY, Angle, ThicknessScale = 1, PixelPerMeterX, PixelPerMeterY;
        public int ProjSizeX, ProjSizeY;
        public bool Tdi;

        /// <summary>
        /// The arch: half a circle of radius 0.35 x the volume's extent about (PositionX,
        /// PositionY), turned by Angle (degrees); columns follow the arch, rows the height; each
        /// pixel averages the slab of 10 mm x ThicknessScale across the arch. The plain panorama's
        /// columns run the other way, so that both end alike after its caller's flip.
        /// </summary>
        public void Compute()
        {
            double extent = Extent, radius = 0.35 * extent, step = Math.Min(VoxelX, VoxelZ);
            double perX = PixelPerMeterX > 0 ? 1000 / PixelPerMeterX : step, perZ = PixelPerMeterY > 0 ? 1000 / PixelPerMeterY : VoxelZ;
            int w = (int)(Math.PI * radius / perX), h = (int)(Volume->SizeZ * VoxelZ / perZ);
            ProjSizeX = w;
            ProjSizeY = h;
            PixelX = perX;
            PixelZ = perZ;
            double thickness = 10 * ThicknessScale * (Tdi ? 3 : 1), turn = Angle * Math.PI / 180;
            int layers = Math.Max(1, (int)(thickness / step));
            double[] result = new double[w * h];
            for (int c = 0; c < w; c++)
            {
                double phi = Math.PI + Math.PI * ((Tdi ? c : w - 1 - c) + 0.5) / w + turn;
                double nx = Math.Cos(phi), ny = Math.Sin(phi);
                for (int r = 0; r < h; r++)
                {
                    double z = ((h - 1) / 2.0 - r) * perZ, sum = 0, weights = 0;
                    for (int l = 0; l < layers; l++)
                    {
                        double offset = (l - (layers - 1) / 2.0) * step, weight = Tdi ? 1 - Math.Abs(offset) / (thickness / 2 + step) : 1;
                        sum += weight * Sample(PositionX + (radius + offset) * nx, PositionY + (radius + offset) * ny, z);
                        weights += weight;
                    }
                    result[r * w + c] = sum / weights;
                }
            }
            SetResult(result, w, h);
        }
    }
}
