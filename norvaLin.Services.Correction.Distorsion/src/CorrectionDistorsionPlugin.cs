/*
 * Plugs a distortion correction into the correction pipeline by configuring and driving a
 * DistorsionCorrectionWrapper. The caller sets CorrectionParams, then calls Initialize with an XML
 * string of CorrectionDistorsionParams. Initialize derives a border, the output size and a
 * threshold, then creates and initializes the wrapper. ProcessImage then hands each input image to
 * the wrapper, which writes into a new, larger output image. Release disposes the wrapper and
 * leaves the plugin uninitialized.
 */
using System;
using System.IO;
using System.Xml.Serialization;

using HiLib.Calibration;
using norvaLin.Services.Correction;
using norvaLin.Services.Threading;

namespace norvaLin.Services.Correction.Distorsion
{
public class CorrectionDistorsionPlugin : norvaLin.Services.Correction.ICorrectionPlugin, norvaLin.Services.IGenericPlugin
{
    /// <summary>
    /// Default padding in pixels added to each side, used for inputs wider than 500 pixels.
    /// </summary>
    private const int BORDER = 12;
    /// <summary>
    /// Subtracted from the full-scale value of the output bit depth to get the default threshold.
    /// </summary>
    private const ushort THRESHOLD_DIFF = 80;
    private const string DISTORSION_PARAMETERS_NAME = "Distorsion.bin";

    private DistorsionCorrectionWrapper m_CorrectionWrapper;
    private string m_Name = "Distorsion";
    /// <summary>
    /// Must hold the input size, count, bit depth, calibration path and cutoff before Initialize
    /// runs, since all derived values come from here.
    /// </summary>
    private CorrectionParams m_CorrectionParams = new CorrectionParams();
    private CorrectionDistorsionParams m_PluginParams = new CorrectionDistorsionParams();

    public CorrectionDistorsionPlugin()
    {
    }

    public CorrectionParams CorrectionParams
    {
        get
        {
            return m_CorrectionParams;
        }

        set
        {
            m_CorrectionParams = value;
        }
    }

    /**
 * Name of the plugin
 */
    public string Name
    {
        get
        {
            return this.m_Name;
        }
    }

    /**
 * Reads the plugin parameters from the given xml string and initializes the distorsion correction.
 */
    public void Initialize(string parameters)
    {
        m_PluginParams = GenericSerializer<CorrectionDistorsionParams>.FromXmlStringParamsOnly(parameters);

        // Padding grows with input width: for example 200 gives 3, 400 gives 6 and 1000 gives 12.
        int Border = CorrectionDistorsionPlugin.BORDER;

        if (this.m_CorrectionParams.ImageInSizeX <= 250)
        {
            Border = 3;
        }
        else if (this.m_CorrectionParams.ImageInSizeX <= 500)
        {
            Border = 6;
        }

        // Padding goes on both sides, so an input 1000 wide with Border 12 becomes 1024.
        this.m_CorrectionParams.ImageOutSizeX = (uint)(this.m_CorrectionParams.ImageInSizeX + 2 * Border);
        this.m_CorrectionParams.ImageOutSizeY = (uint)(this.m_CorrectionParams.ImageInSizeY + 2 * Border);
        this.m_CorrectionParams.ImageOutCount = this.m_CorrectionParams.ImageInCount;
        this.m_CorrectionParams.ImageOutBitDepth = this.m_CorrectionParams.ImageInBitDepth;

        // The fallback path uses the calibration path from CorrectionParams.
        if (string.IsNullOrEmpty(this.m_PluginParams.DistorsionParamsFilename))
        {
            this.m_PluginParams.DistorsionParamsFilename = Path.Combine(this.m_CorrectionParams.CalibrationPath,
                                                                        DISTORSION_PARAMETERS_NAME);
        }

        UInt16 Threshold;

        // A zero cutoff picks the default, for example a 12-bit output gives 4096 - 80 = 4016.
        if (m_CorrectionParams.Cutoff == 0)
        {
            Threshold = (UInt16)((1 << (int)this.m_CorrectionParams.ImageOutBitDepth) - CorrectionDistorsionPlugin.THRESHOLD_DIFF);
        }
        else
        {
            Threshold = this.m_CorrectionParams.Cutoff;
        }

        // A cutoff of 1 is replaced here by 4095.
        if (Threshold <= 1)
        {
            Threshold = (1 << 12) - 1;
        }

        m_CorrectionWrapper = new DistorsionCorrectionWrapper();

        // The wrapper receives the input size and the chosen border, and derives its own output
        // layout from them.
        m_CorrectionWrapper.Init(this.m_PluginParams.DistorsionParamsFilename, (int)this.m_CorrectionParams.ImageInCount,
                                 (int)this.m_CorrectionParams.ImageInSizeX, (int)this.m_CorrectionParams.ImageInSizeY, Border,
                                 Threshold, this.m_PluginParams.BorderValue);
    }

    /**
 * This function does a single image processing step from the input image to the output image.
 * @param imageOut The resulting image into which the result will be copied
 * @param imageIn The input image which is copied to the output
 */
    public void ProcessImage(TaskImage imageIn, out TaskImage imageOut)
    {
        if (this.m_CorrectionWrapper == null)
        {
            throw new TaskException(new TaskError("CorrectionDistorsionProcessImageWrapperError",
                                            "Distorsion correction plugin was not initialized.", this.GetType().FullName));
        }

        // Checked against the count stored by Initialize or by the previous call, because the
        // count is refreshed only further down.
        if (imageIn.Index < 0 || imageIn.Index >= this.m_CorrectionParams.ImageInCount)
        {
            throw new TaskException(new TaskError("CorrectionDistorsionProcessImageIndexError",
                                            "Index " + imageIn.Index + " of input image in process image is out of range.", this.GetType().FullName));
        }

        // Create image
        imageOut = new TaskImage(this.m_CorrectionParams.ImageOutSizeX, this.m_CorrectionParams.ImageOutSizeY,
                            imageIn.Index);
        // The output shares the input's CBInfoData reference, not a copy.
        imageOut.CBInfoData = imageIn.CBInfoData;
        imageOut.BitDepth = this.m_CorrectionParams.ImageOutBitDepth;

        // ImageInCount corresponds to the number of individually corrected project images
        // = m_CBInfoData.NoOfPartImages
        this.m_CorrectionParams.ImageInCount = imageIn.CBInfoData.NoOfPartImages;
        // The refreshed count bounds the index check of the next call.
        this.m_CorrectionParams.ImageOutCount = this.m_CorrectionParams.ImageInCount;

        m_CorrectionWrapper.ProcessImage(imageIn.Index, imageOut.CBInfoData.GetProjectionTimeStamp(),
            imageOut.CBInfoData.NoOfPartImages,
            imageIn.Data, imageOut.Data);
    }

    // clean
    public void Release()
    {
        // Nulling the wrapper makes repeated Release calls harmless, and makes later ProcessImage
        // calls throw the not-initialized error.
        if (m_CorrectionWrapper != null)
        {
            m_CorrectionWrapper.Dispose();
            m_CorrectionWrapper = null;
        }
    }
}
}
