/*
 * Holds a pointer to a shading calibration, which the constructor leaves null. GetPointer returns
 * it as is, and Dispose forwards to Dispose(true).
 */
using System;


internal unsafe partial class ShadingCalibrationHandle : IDisposable
{
    private HiLib.Calibration.ShadingCalibration* _ptr;

    public ShadingCalibrationHandle()
    {
        _ptr = null;
    }

    public static HiLib.Calibration.ShadingCalibration* GetPointer(ShadingCalibrationHandle handle)
    {
        return handle._ptr;
    }

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }
}
