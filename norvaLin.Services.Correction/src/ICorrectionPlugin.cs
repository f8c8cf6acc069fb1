/*
 * Contract for correction plugins: set up from a parameter string, expose CorrectionParams, map
 * each input TaskImage to an output one, then release.
 */
using norvaLin.Services.Threading;

namespace norvaLin.Services.Correction
{
    public interface ICorrectionPlugin: IGenericPlugin
    {
        void Initialize(string parameters);

        CorrectionParams CorrectionParams
        {
            get;
            set;
        }

        void ProcessImage(TaskImage imageIn, out TaskImage imageOut);

        void Release();
    }
}
