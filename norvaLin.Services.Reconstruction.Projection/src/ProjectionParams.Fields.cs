/*
 * Backing fields for ProjectionParams: output size, bit depth and the FBP library parameters.
 */
using norvaLin.Services.Reconstruction.FBP;

namespace norvaLin.Services.Reconstruction.Projection
{
    public partial class ProjectionParams
    {
        private uint m_ImageOutSizeX;
        private uint m_ImageOutSizeY;
        private uint m_ImageOutBitDepth;
        private FBPLibParams m_FBPParams;
    }
}
