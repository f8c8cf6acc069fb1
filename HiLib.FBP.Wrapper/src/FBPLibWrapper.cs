/*
 * Wraps a native CFBPLib object that lives in a raw native-heap block, so managed callers can read
 * volume slices from it. The constructor allocates the block, builds the object in place and
 * reports memory pressure to the GC. It also clears the stored voxel mask and progress receiver.
 * Dispose(true) goes through ReleaseManaged, and Dispose(false) goes through ReleaseUnmanaged.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using norvaLin.Services.Reconstruction.FBP;
using norvaLin.Services.Threading;

namespace HiLib.FBP
{
    public partial class FBPLibWrapper : IDisposable
    {
        private byte[] m_MARVoxelMaskData;

        private ProgressReceiverDelegate m_pRecoManagerProgressReceiver;

        private GCHandle m_hWrappedReceiverDelegate;

        /// <summary>
        /// Members are listed out of numeric order, so the explicit values, not their positions,
        /// define each mode.
        /// </summary>
        public enum ClippingMode
        {
            Lower = 3,
            Upper = 2,
            NoClipping = 1,
            Unknown = 0,
            Full = 4,
            Partial = 5,
        }

        /// <summary>
        /// The description arrives as a raw signed-byte pointer rather than a managed string.
        /// </summary>
        private unsafe delegate void WrappedProgressReceiverDelegate(int progress, sbyte* progressDescription);

        private unsafe CFBPLib* m_pFBPLib;

        public unsafe FBPLibWrapper()
        {
            // Allocates a fixed 1632-byte block, and Construct then initializes the native object
            // inside it.
            CFBPLib* pCFBPLib = (CFBPLib*)NativeHeap.Allocate(1632UL);
            bool constructed = false;
            CFBPLib* value;
            try
            {
                if (pCFBPLib != null)
                {
                    value = CFBPLib.Construct(pCFBPLib);
                    constructed = true;
                }
                else
                {
                    value = null;
                    constructed = true;
                }
            }
            finally
            {
                // If Construct throws, constructed stays false and this frees the raw block, so a
                // failed construction leaks no native memory. A null allocation leaves m_pFBPLib
                // null instead of throwing.
                if (!constructed)
                {
                    NativeHeap.Free(pCFBPLib);
                }
            }
            this.m_pFBPLib = value;
            this.m_MARVoxelMaskData = null;
            this.m_pRecoManagerProgressReceiver = null;
            // Informs the GC of the large native footprint, so collection scheduling accounts for
            // memory it cannot see.
            GC.AddMemoryPressure(270532608L);
        }

        public void SetMARVoxelMaskData(byte[] data)
        {
            this.m_MARVoxelMaskData = data;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool getVolumeSlice(int index, ushort* slice)
        {
            CFBPLib* pFBPLib = this.m_pFBPLib;
            return CFBPLib.getVolumeSlice(pFBPLib, index, slice);
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
        {
            // The branches are exclusive: a true argument runs only ReleaseManaged, and false runs
            // only ReleaseUnmanaged.
            if (disposing)
            {
                this.ReleaseManaged();
            }
            else
            {
                this.ReleaseUnmanaged();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            // Called after Dispose(true), so the finalization path does not run again for this
            // instance.
            GC.SuppressFinalize(this);
        }
    }
}
