/*
 * Wraps one native shading calibration: Create allocates it, and Dispose or the finalizer destroys
 * it once and then clears the pointer.
 */
using System;

internal unsafe partial class ShadingCalibrationHandle
{
    /// <summary>
    /// A handle owning a new native shading calibration.
    /// </summary>
    public static ShadingCalibrationHandle Create()
    {
        ShadingCalibrationHandle handle = new ShadingCalibrationHandle();
        handle._ptr = HiLib.Calibration.ShadingCalibration.Create();
        return handle;
    }

    private void Dispose(bool disposing)
    {
        if (_ptr != null)
            HiLib.Calibration.ShadingCalibration.Destroy(_ptr);
        // Clearing the pointer makes any later Dispose call skip Destroy.
        _ptr = null;
    }

    ~ShadingCalibrationHandle()
    {
        Dispose(false);
    }
}
