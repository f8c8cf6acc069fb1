// Stand-in for the maker's native reconstruction library under FBPLibWrapper (CFBPLib, NativeHeap),
// which cannot be had: a small cone-beam filtered backprojection. Each projection is converted to
// line integrals (log of 2^bits over the pixel), cosine weighted, ramp filtered along its rows and
// backprojected voxel by voxel through its 3x4 projection matrix with the distance weight; the
// volume is normalised to 12-bit ushort voxels through the given value window and rescale. In
// slice mode the projections are only filtered and backprojected into the caller's float slices.
using System;
using System.Runtime.InteropServices;

namespace HiLib.FBP
{
    public static unsafe class NativeHeap
    {
        public static void* Allocate(ulong size)
        {
            byte* block = (byte*)Marshal.AllocHGlobal((IntPtr)(long)size);
            for (ulong i = 0; i < size; i++)
                block[i] = 0;
            return block;
        }

        public static void Free(void* block)
        {
            Marshal.FreeHGlobal((IntPtr)block);
        }
    }

    public delegate void FBPProgress(int progress, string description);

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct CFBPLib
    {
        private IntPtr m_Core;

        private class Core
        {
            public int VolX, VolY, VolZ, Width, Height, Bits, Projections;
            public double VoxelX, VoxelY, VoxelZ, CenterX, CenterY, CenterZ;
            public double NormMin, NormMax, RescaleSlope, RescaleIntercept;
            public double[][] Matrices;
            public bool SliceMode;
            public float[] Volume;
            public ushort[] Normed;
            public float[] Converted, Filtered;
            public FBPProgress Progress;
        }

        /// <summary>Attenuation of water (1/mm), the reference of the value window.</summary>
        public const double WaterAttenuation = 0.02;

        public static CFBPLib* Construct(CFBPLib* self)
        {
            self->m_Core = GCHandle.ToIntPtr(GCHandle.Alloc(new Core()));
            return self;
        }

        public static void Destruct(CFBPLib* self)
        {
            if (self->m_Core != IntPtr.Zero)
                GCHandle.FromIntPtr(self->m_Core).Free();
            self->m_Core = IntPtr.Zero;
        }

        private static Core Of(CFBPLib* self)
        {
            return (Core)GCHandle.FromIntPtr(self->m_Core).Target;
        }

        /// <summary>
        /// Sets the geometry (row-major 3x4 matrices, one per projection; voxel sizes of 0 cover
        /// the detector's field at the isocentre) and allocates the volume unless in slice mode.
        /// </summary>
        public static bool Initialize(CFBPLib* self, int volX, int volY, int volZ, double voxelX, double voxelY, double voxelZ,
            double centerX, double centerY, double centerZ, double[][] matrices, int width, int height, int bits,
            double normMin, double normMax, double rescaleSlope, double rescaleIntercept, bool sliceMode)
        {
            Core core = Of(self);
            if (matrices == null || matrices.Length == 0 || width <= 0 || height <= 0)
                return false;
            core.VolX = volX; core.VolY = volY; core.VolZ = volZ;
            core.Width = width; core.Height = height; core.Bits = bits;
            core.Matrices = new double[matrices.Length][];
            for (int i = 0; i < matrices.Length; i++)
                core.Matrices[i] = Normalise(matrices[i]);
            core.Projections = matrices.Length;
            double isoPixel = IsocentreDistance(core.Matrices[0]) / FocalLength(core.Matrices[0]);
            core.VoxelX = voxelX > 0 ? voxelX : isoPixel * width / volX;
            core.VoxelY = voxelY > 0 ? voxelY : isoPixel * width / volY;
            core.VoxelZ = voxelZ > 0 ? voxelZ : isoPixel * height / volZ;
            core.CenterX = centerX; core.CenterY = centerY; core.CenterZ = centerZ;
            core.NormMin = normMin; core.NormMax = normMax;
            core.RescaleSlope = rescaleSlope == 0 ? 1 : rescaleSlope; core.RescaleIntercept = rescaleIntercept;
            core.SliceMode = sliceMode;
            core.Volume = sliceMode ? null : new float[(long)volX * volY * volZ];
            core.Normed = null;
            return true;
        }

        public static void SetProgress(CFBPLib* self, FBPProgress progress)
        {
            Of(self).Progress = progress;
        }

        public static void GetVoxelSizes(CFBPLib* self, double[] sizes)
        {
            Core core = Of(self);
            sizes[0] = core.VoxelX; sizes[1] = core.VoxelY; sizes[2] = core.VoxelZ;
        }

        /// <summary>The matrix scaled so that its third row's 3x3 part has length 1 (w = depth).</summary>
        private static double[] Normalise(double[] m)
        {
            double n = Math.Sqrt(m[8] * m[8] + m[9] * m[9] + m[10] * m[10]);
            double[] p = new double[12];
            for (int i = 0; i < 12; i++)
                p[i] = m[i] / n;
            return p;
        }

        private static double IsocentreDistance(double[] p)
        {
            return Math.Abs(p[11]);
        }

        /// <summary>Focal length in pixels: |m1 x m3| for a normalised matrix.</summary>
        private static double FocalLength(double[] p)
        {
            double x = p[1] * p[10] - p[2] * p[9], y = p[2] * p[8] - p[0] * p[10], z = p[0] * p[9] - p[1] * p[8];
            return Math.Sqrt(x * x + y * y + z * z);
        }

        /// <summary>
        /// Converts, weights and filters the projection of the given index; outside slice mode it
        /// is backprojected into the volume at once.
        /// </summary>
        public static void ProcessImage(CFBPLib* self, ushort[] data, int index)
        {
            Core core = Of(self);
            double[] p = core.Matrices[Math.Max(0, Math.Min(index, core.Projections - 1))];
            int w = core.Width, h = core.Height;
            double i0 = Math.Pow(2, core.Bits), f = FocalLength(p), d = IsocentreDistance(p);
            // principal point: where the principal ray (m3) meets the detector
            double cu = p[0] * p[8] + p[1] * p[9] + p[2] * p[10], cv = p[4] * p[8] + p[5] * p[9] + p[6] * p[10];
            double[] weighted = new double[w * h];
            float[] converted = new float[w * h];
            for (int v = 0; v < h; v++)
                for (int u = 0; u < w; u++)
                {
                    double line = Math.Log(i0 / Math.Max((int)data[v * w + u], 1));
                    converted[v * w + u] = (float)line;
                    double du = u - cu, dv = v - cv;
                    weighted[v * w + u] = line * f / Math.Sqrt(f * f + du * du + dv * dv);
                }
            // ramp filter (spatial Ram-Lak kernel) along each row, in units of the pixel at the isocentre
            double pixel = d / f;
            float[] filtered = new float[w * h];
            for (int v = 0; v < h; v++)
                for (int u = 0; u < w; u++)
                {
                    double sum = 0.25 * weighted[v * w + u];
                    for (int k = 1; k < w; k += 2)
                    {
                        double kernel = -1.0 / (k * k * Math.PI * Math.PI);
                        if (u - k >= 0) sum += kernel * weighted[v * w + u - k];
                        if (u + k < w) sum += kernel * weighted[v * w + u + k];
                    }
                    filtered[v * w + u] = (float)(sum / pixel);
                }
            core.Converted = converted;
            core.Filtered = filtered;
            if (!core.SliceMode)
            {
                for (int z = 0; z < core.VolZ; z++)
                    Backproject(core, p, z, 0, core.Volume, (long)z * core.VolX * core.VolY);
            }
            if (core.Progress != null)
                core.Progress((index + 1) * 100 / core.Projections, "Backprojection");
        }

        private static double World(int i, int size, double voxel, double centre)
        {
            return (i - (size - 1) / 2.0) * voxel + centre;
        }

        /// <summary>
        /// Backprojects the last filtered projection into one slice: axis 0 axial (x, y at z = pos),
        /// 1 sagittal (z rows of y at x = pos), 2 coronal (z rows of x at y = pos).
        /// </summary>
        private static void Backproject(Core core, double[] p, int pos, int axis, float[] target, long offset)
        {
            int rows = axis == 0 ? core.VolY : core.VolZ, cols = axis == 1 ? core.VolY : core.VolX;
            double d = IsocentreDistance(p), weight = Math.PI / core.Projections;
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    double x, y, z;
                    if (axis == 0) { x = World(c, core.VolX, core.VoxelX, core.CenterX); y = World(r, core.VolY, core.VoxelY, core.CenterY); z = World(pos, core.VolZ, core.VoxelZ, core.CenterZ); }
                    else if (axis == 1) { x = World(pos, core.VolX, core.VoxelX, core.CenterX); y = World(c, core.VolY, core.VoxelY, core.CenterY); z = World(r, core.VolZ, core.VoxelZ, core.CenterZ); }
                    else { x = World(c, core.VolX, core.VoxelX, core.CenterX); y = World(pos, core.VolY, core.VoxelY, core.CenterY); z = World(r, core.VolZ, core.VoxelZ, core.CenterZ); }
                    double W = p[8] * x + p[9] * y + p[10] * z + p[11];
                    double u = (p[0] * x + p[1] * y + p[2] * z + p[3]) / W, v = (p[4] * x + p[5] * y + p[6] * z + p[7]) / W;
                    target[offset + r * cols + c] += (float)(Sample(core.Filtered, core.Width, core.Height, u, v) * weight * d * d / (W * W));
                }
        }

        private static double Sample(float[] image, int w, int h, double u, double v)
        {
            int u0 = (int)Math.Floor(u), v0 = (int)Math.Floor(v);
            if (u0 < 0 || v0 < 0 || u0 + 1 >= w || v0 + 1 >= h)
                return 0;
            double a = u - u0, b = v - v0;
            return (1 - b) * ((1 - a) * image[v0 * w + u0] + a * image[v0 * w + u0 + 1])
                + b * ((1 - a) * image[(v0 + 1) * w + u0] + a * image[(v0 + 1) * w + u0 + 1]);
        }

        /// <summary>The line integrals and the filtered values of the last projection.</summary>
        public static float[] LastProjection(CFBPLib* self, bool filtered)
        {
            Core core = Of(self);
            return filtered ? core.Filtered : core.Converted;
        }

        public static void BackprojectionSlice(CFBPLib* self, float[] slice, int axis, int pos, int index)
        {
            Core core = Of(self);
            Backproject(core, core.Matrices[Math.Max(0, Math.Min(index, core.Projections - 1))], pos, axis, slice, 0);
        }

        /// <summary>
        /// Attenuation (1/mm) to a stored voxel: Hounsfield units against water, clamped to the
        /// window [normMin, normMax], then (HU - intercept) / slope.
        /// </summary>
        public static void Normalise(CFBPLib* self, float[] values, ushort[] target)
        {
            Core core = Of(self);
            for (int i = 0; i < values.Length; i++)
            {
                double hu = 1000.0 * (values[i] / WaterAttenuation - 1.0);
                hu = Math.Max(core.NormMin, Math.Min(core.NormMax, hu));
                target[i] = (ushort)Math.Round((hu - core.RescaleIntercept) / core.RescaleSlope);
            }
        }

        public static void PostProcess(CFBPLib* self)
        {
            Core core = Of(self);
            core.Normed = new ushort[core.Volume.Length];
            Normalise(self, core.Volume, core.Normed);
            if (core.Progress != null)
                core.Progress(100, "Normalisation");
        }

        public static bool getVolumeSlice(CFBPLib* self, int index, ushort* slice)
        {
            Core core = Of(self);
            if (core.Normed == null || index < 0 || index >= core.VolZ)
                return false;
            int size = core.VolX * core.VolY;
            for (int i = 0; i < size; i++)
                slice[i] = core.Normed[(long)index * size + i];
            return true;
        }
    }
}
