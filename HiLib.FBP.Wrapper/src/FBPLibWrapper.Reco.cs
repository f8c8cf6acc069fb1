/*
 * Hands reconstruction to the native CFBPLib object held in m_pFBPLib. InitializeReco must come
 * first: it passes the geometry and value window, reads back the voxel sizes the library chose,
 * and fixes the clipping mode. After that, ProcessImage feeds one projection at a time and can
 * dump the converted and filtered projections to disk. DoPostProcessing finishes the volume, which
 * is then read slice by slice or copied into a TaskVolume. A CRC-32 over the slice bytes serves as
 * a check value. ReleaseUnmanaged destructs and frees the native object once.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using HiLib.NImage;
using norvaLin.Services.Reconstruction.FBP;
using norvaLin.Services.Threading;

namespace HiLib.FBP
{
    /// <summary>
    /// The reconstruction calls of the wrapper, handed on to the native library CFBPLib.
    /// </summary>
    public partial class FBPLibWrapper
    {
        /// <summary>
        /// Passed to CFBPLib.Initialize, so it only takes effect when set before InitializeReco.
        /// </summary>
        private bool m_IsSliceMode;
        private ClippingMode m_ClippingMode = ClippingMode.Unknown;
        private string m_ConvertedProjectionsPath;
        private string m_FilteredProjectionsPath;

        /// <summary>
        /// Finalizer path: runs with disposing false, so only unmanaged cleanup should happen here.
        /// </summary>
        ~FBPLibWrapper()
        {
            Dispose(false);
        }

        public bool IsSliceMode
        {
            get { return m_IsSliceMode; }
            set { m_IsSliceMode = value; }
        }

        /// <summary>
        /// Sets up the reconstruction from the parameters: matrices, volume and voxel sizes (the
        /// voxel sizes chosen are written back), rotation centre plus centre offset, value window.
        /// </summary>
        public unsafe bool InitializeReco(FBPLibParams param)
        {
            // Each centre passed is the rotation centre plus its offset, per axis; for example
            // RotationCenterX 10.0 and CenterX -2.5 give 7.5.
            bool result = CFBPLib.Initialize(m_pFBPLib, param.VolSizeX, param.VolSizeY, param.VolSizeZ,
                param.VoxelSizeX, param.VoxelSizeY, param.VoxelSizeZ,
                param.RotationCenterX + param.CenterX, param.RotationCenterY + param.CenterY, param.RotationCenterZ + param.CenterZ,
                param.ProjectionMatrices, (int)param.ImageInSizeX, (int)param.ImageInSizeY, (int)param.ImageInBitDepth,
                param.VolNormMin, param.VolNormMax, param.RescaleSlope, param.RescaleIntercept, m_IsSliceMode);
            // The voxel sizes are read back only when initialisation succeeded, so on failure
            // param keeps the sizes the caller asked for.
            if (result)
                ReadBackParams(param);
            // The clipping mode is set whether or not initialisation succeeded. Without
            // autoclipping it is NoClipping. With it, jaw region 1 or 2 gives Partial and any
            // other value gives Full.
            if (!param.CollimatorAutoclipping)
                m_ClippingMode = ClippingMode.NoClipping;
            else
                m_ClippingMode = (param.JawRegion == 1 || param.JawRegion == 2) ? ClippingMode.Partial : ClippingMode.Full;
            return result;
        }

        public unsafe void ReadBackParams(FBPLibParams param)
        {
            double[] sizes = new double[3];
            // The library fills the three-element array with x, y, z sizes, which overwrite the
            // values requested in param.
            CFBPLib.GetVoxelSizes(m_pFBPLib, sizes);
            param.VoxelSizeX = sizes[0];
            param.VoxelSizeY = sizes[1];
            param.VoxelSizeZ = sizes[2];
        }

        public void SetConvertedProjectionsPath(string path)
        {
            m_ConvertedProjectionsPath = path;
        }

        public void SetFilteredProjectionsPath(string path)
        {
            m_FilteredProjectionsPath = path;
        }

        public unsafe bool SetProgressReceiver(ProgressReceiverDelegate progressReceiver)
        {
            m_pRecoManagerProgressReceiver = progressReceiver;
            // The lambda reads the field on every call, so the native side always reaches
            // whichever receiver was set last.
            CFBPLib.SetProgress(m_pFBPLib, (progress, description) => m_pRecoManagerProgressReceiver(progress, description));
            return true;
        }

        /// <summary>
        /// Reconstructs one projection; the converted and filtered projections go to the dump
        /// paths, when set, as &lt;path&gt;NNN.raw (32-bit floats).
        /// </summary>
        public unsafe void ProcessImage(ushort[] data, int index)
        {
            CFBPLib.ProcessImage(m_pFBPLib, data, index);
            // The converted projection is dumped before the filtered one, both for the projection
            // just processed; a path left null or empty skips that dump.
            DumpProjection(m_ConvertedProjectionsPath, false, index);
            DumpProjection(m_FilteredProjectionsPath, true, index);
        }

        private unsafe void DumpProjection(string path, bool filtered, int index)
        {
            if (string.IsNullOrEmpty(path))
                return;
            // The flag picks which of the two last projections the library returns.
            float[] values = CFBPLib.LastProjection(m_pFBPLib, filtered);
            // Each float takes four bytes, copied raw in machine byte order.
            byte[] bytes = new byte[values.Length * 4];
            Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            // D3 pads the index to at least three digits: path "conv_" with index 7 gives
            // "conv_007.raw", and index 1234 gives "conv_1234.raw".
            File.WriteAllBytes(path + index.ToString("D3") + ".raw", bytes);
        }

        public unsafe void DoPostProcessing()
        {
            CFBPLib.PostProcess(m_pFBPLib);
        }

        public byte[] GetMARVoxelMaskData()
        {
            return m_MARVoxelMaskData;
        }

        public ClippingMode GetClippingMode()
        {
            return m_ClippingMode;
        }

        public unsafe bool getVolumeSlice(int index, ushort[] slice)
        {
            // Pins the managed array so the pointer overload can write the slice into it in place.
            fixed (ushort* pSlice = slice)
                return getVolumeSlice(index, pSlice);
        }

        public unsafe void BackprojectionSlice(float[] slice, int axis, int pos, int imageIndex)
        {
            CFBPLib.BackprojectionSlice(m_pFBPLib, slice, axis, pos, imageIndex);
        }

        public unsafe void FloatToNormedSlice(float[] slice, ushort[] normed)
        {
            CFBPLib.Normalise(m_pFBPLib, slice, normed);
        }

        /// <summary>
        /// The reconstructed volume as a TaskVolume owning its slices.
        /// </summary>
        public unsafe TaskVolume CreateTaskVolume(FBPLibParams param)
        {
            // The voxel count of one slice; at two bytes per ushort, a 512 x 512 slice takes
            // 524288 bytes.
            int size = param.VolSizeX * param.VolSizeY;
            // Holds one unmanaged pointer per z slice; every slice is a separate HGlobal block
            // filled from the reconstruction.
            ushort** slices = (ushort**)Marshal.AllocHGlobal(IntPtr.Size * param.VolSizeZ);
            for (int z = 0; z < param.VolSizeZ; z++)
            {
                slices[z] = (ushort*)Marshal.AllocHGlobal(size * 2);
                getVolumeSlice(z, slices[z]);
            }
            TaskVolume volume = new TaskVolume();
            // The last argument hands ownership of the slice blocks to the TaskVolume, which the
            // summary describes as owning its slices.
            volume.SetData(slices, param.VolSizeX, param.VolSizeY, param.VolSizeZ, true);
            return volume;
        }

        /// <summary>
        /// CRC-32 of the first n voxels of a slice, as the slice check value "CRC-CB".
        /// </summary>
        public unsafe ulong ComputeSliceCRC(ushort[] slice, int n)
        {
            fixed (ushort* pSlice = slice)
                return Crc32(pSlice, n);
        }

        public unsafe ulong ComputeSliceCRC(TaskVolume volume, int index)
        {
            SliceImage3D* image = (SliceImage3D*)volume.GetVolumeAsSliceImage3D();
            // The count is the volume's SliceSize, in voxels, so the whole slice is checked.
            return Crc32(image->Slices[index], (int)volume.SliceSize);
        }

        /// <summary>
        /// Standard reflected CRC-32: the register starts at all ones, 0xEDB88320 is the
        /// polynomial, and the result is inverted at the end. It reads n * 2 bytes because each
        /// voxel is a ushort; for example, 4 voxels make 8 bytes. The 32-bit value is returned
        /// widened to ulong.
        /// </summary>
        private static unsafe ulong Crc32(ushort* data, int n)
        {
            uint crc = 0xFFFFFFFF;
            byte* bytes = (byte*)data;
            for (int i = 0; i < n * 2; i++)
            {
                crc ^= bytes[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }

        private void ReleaseManaged()
        {
            // Native cleanup runs first, then the managed references are dropped.
            ReleaseUnmanaged();
            m_MARVoxelMaskData = null;
            m_pRecoManagerProgressReceiver = null;
        }

        private unsafe void ReleaseUnmanaged()
        {
            // The null check makes repeated release calls do nothing after the first.
            if (m_pFBPLib == null)
                return;
            CFBPLib.Destruct(m_pFBPLib);
            NativeHeap.Free(m_pFBPLib);
            m_pFBPLib = null;
            // Tells the garbage collector that this amount of unmanaged memory is no longer held,
            // now that the native object is freed.
            GC.RemoveMemoryPressure(270532608L);
        }
    }
}
