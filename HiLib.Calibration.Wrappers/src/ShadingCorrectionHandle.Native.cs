/*
 * Wraps one native shading correction: Create allocates it, and Dispose or the finalizer frees it
 * exactly once through the cleared pointer.
 */
using System;

internal unsafe partial class ShadingCorrectionHandle
{
    /// <summary>
    /// A handle owning a new native shading correction.
    /// </summary>
    public static ShadingCorrectionHandle Create()
    {
        ShadingCorrectionHandle handle = new ShadingCorrectionHandle();
        handle._ptr = HiLib.Calibration.ShadingCorrection.Create();
        return handle;
    }

    private void Dispose(bool disposing)
    {
        if (_ptr != null)
            HiLib.Calibration.ShadingCorrection.Destroy(_ptr);
        // The null check at the top plus this reset let Dispose run more than once.
        _ptr = null;
    }

    ~ShadingCorrectionHandle()
    {
        Dispose(false);
    }
}
