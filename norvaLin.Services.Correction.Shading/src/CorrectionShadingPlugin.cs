using System;
using System.IO;
using HiLib.Calibration;
using norvaLin.Services.Threading;

namespace norvaLin.Services.Correction.Shading
{
    /// <summary>
    /// Shading correction plug-in "Shading": offset and gain of each pixel from the shading matrix
    /// file (CorrectionShadingParams.ShadingMatrixFilename, else &lt;CalibrationPath&gt;/Shading.bin).
    /// </summary>
    public class CorrectionShadingPlugin : ICorrectionPlugin, IGenericPlugin
    {
        private const string SHADING_MATRIX_NAME = "Shading.bin";

        private ShadingCorrectionWrapper m_CorrectionWrapper;
        private string m_Name = "Shading";
        private CorrectionParams m_CorrectionParams = new CorrectionParams();
        private CorrectionShadingParams m_PluginParams = new CorrectionShadingParams();

        public string Name
        {
            get { return m_Name; }
        }

        public CorrectionParams CorrectionParams
        {
            get { return m_CorrectionParams; }
            set { m_CorrectionParams = value; }
        }

        /// <summary>
        /// Reads the plug-in parameters and loads the shading matrix; without a matrix for the
        /// image size every image fails.
        /// </summary>
        public void Initialize(string parameters)
        {
            m_PluginParams = GenericSerializer<CorrectionShadingParams>.FromXmlStringParamsOnly(parameters);
            if (string.IsNullOrEmpty(m_PluginParams.ShadingMatrixFilename))
                m_PluginParams.ShadingMatrixFilename = Path.Combine(m_CorrectionParams.CalibrationPath ?? "", SHADING_MATRIX_NAME);
            m_CorrectionParams.ImageOutSizeX = m_CorrectionParams.ImageInSizeX;
            m_CorrectionParams.ImageOutSizeY = m_CorrectionParams.ImageInSizeY;
            m_CorrectionParams.ImageOutCount = m_CorrectionParams.ImageInCount;
            m_CorrectionParams.ImageOutBitDepth = m_CorrectionParams.ImageInBitDepth;

            Release();
            m_CorrectionWrapper = new ShadingCorrectionWrapper();
            if (!m_CorrectionWrapper.Init(m_CorrectionParams, m_PluginParams, 0))
                Release();
        }

        /// <summary>
        /// The corrected copy of the image; null if it cannot be corrected (another size).
        /// </summary>
        public void ProcessImage(TaskImage imageIn, out TaskImage imageOut)
        {
            if (m_CorrectionWrapper == null)
            {
                throw new TaskException(new TaskError("CorrectionShadingProcessImageWrapperError",
                    "Shading correction plugin has no shading matrix " + m_PluginParams.ShadingMatrixFilename + ".", GetType().FullName));
            }
            imageOut = imageIn.Clone();
            if (!m_CorrectionWrapper.ProcessImage(imageOut.Data, imageOut.Index, imageIn.CBInfoData.GreyFilterState))
                imageOut = null;
        }

        public void Release()
        {
            if (m_CorrectionWrapper != null)
            {
                m_CorrectionWrapper.Dispose();
                m_CorrectionWrapper = null;
            }
        }
    }
}
