/*
 * Holds a pointer to a shading correction, which the constructor leaves null. GetPointer returns
 * it as is, and Dispose forwards to Dispose(true).
 */
using System;


internal unsafe partial class ShadingCorrectionHandle : IDisposable
{
    private HiLib.Calibration.ShadingCorrection* _ptr;

    public ShadingCorrectionHandle()
    {
        _ptr = null;
    }

    public static HiLib.Calibration.ShadingCorrection* GetPointer(ShadingCorrectionHandle handle)
    {
        return handle._ptr;
    }

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }
}
