/*
 * Thin managed wrappers around three native projection controllers, each holding a raw pointer and
 * forwarding calls to native functions. The ceph wrapper also exposes flip and rotation setters
 * and a flip getter. All three override GetResultImage by casting their own controller pointer to
 * ProjectionController* and calling the shared native accessor. Each Dispose override destroys its
 * native controller only when disposing is true, and both paths end in the base class Dispose.
 */
using System.Runtime.InteropServices;

namespace norvaLin.DataController
{
     public partial class CephControllerWrapper : ProjectionControllerWrapper 
    {
        /// <summary>
        /// Native controller pointer passed unchanged to every call in this class; nothing here
        /// checks it for null, so it has to point at a live controller until disposal.
        /// </summary>
        unsafe private CephController* m_pCephCtrl;

        /// <summary>
        /// The U1 marshaling sends the flag to the native setter as a single byte, and IsFlipped
        /// reads its result back the same way.
        /// </summary>
        public void SetFlipped([MarshalAs(UnmanagedType.U1)] bool flipped)
        {
            unsafe
            {
                CephController_SetFlipped(m_pCephCtrl, flipped);
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsFlipped()
        {
            unsafe
            {
                return CephController_IsFlipped(m_pCephCtrl);
            }
        }

        /// <summary>
        /// Both angles go straight to the native controller; no range check or unit conversion
        /// happens here.
        /// </summary>
        public void SetRotation(double rz, double ry)
        {
            unsafe
            {
                CephController_SetRotation(m_pCephCtrl, rz, ry);
            }
        }

        /// <summary>
        /// Casting to ProjectionController* lets the one shared native accessor serve the ceph
        /// controller; the two panorama wrappers below use the same pattern.
        /// </summary>
        unsafe override protected HiLib.NImage.ResultImage* GetResultImage()
        {
            return ProjectionController_GetResultImage((ProjectionController*)m_pCephCtrl);
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                unsafe
                {
                    // The try/finally makes base.Dispose(true) run even if destroying the native
                    // controller throws.
                    try
                    {
                        DestroyCephController();
                    }
                    finally
                    {
                        base.Dispose(true);
                    }
                }
                return;
            }
            // On the finalizer path, with disposing false, the native controller is not destroyed
            // here; only the base class cleanup runs.
            base.Dispose(false);
        }
    }

    public partial class PanoramaControllerWrapper : ProjectionControllerWrapper
    {
        unsafe private PanoramaController* m_pPanoramaCtrl;

        unsafe override protected HiLib.NImage.ResultImage* GetResultImage()
        {
            return ProjectionController_GetResultImage((ProjectionController*)m_pPanoramaCtrl);
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                unsafe
                {
                    try
                    {
                        DestroyPanoramaController();
                    }
                    finally
                    {
                        base.Dispose(true);
                    }
                }
                return;
            }
            base.Dispose(false);
        }
    }

    public partial class TDIPanoramaControllerWrapper : ProjectionControllerWrapper
    {
        /// <summary>
        /// Same field name as in PanoramaControllerWrapper but typed as TDIPanoramaController*.
        /// </summary>
        unsafe private TDIPanoramaController* m_pPanoramaCtrl;

        unsafe override protected HiLib.NImage.ResultImage* GetResultImage()
        {
            return ProjectionController_GetResultImage((ProjectionController*)m_pPanoramaCtrl);
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                unsafe
                {
                    try
                    {
                        DestroyTDIPanoramaController();
                    }
                    finally
                    {
                        base.Dispose(true);
                    }
                }
                return;
            }
            base.Dispose(false);
        }
    }
}
