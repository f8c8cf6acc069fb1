using System;
using System.IO;
using System.Xml;
using norvaLin.Services.Reconstruction.FBP;
using norvaLin.Services.Threading;
using HiLib.Calibration;

namespace norvaLin.Services.Calibration.Shading
{
    public class CalibrationShadingPlugin : IProcessingPlugin
    {
        private const string SHADINGMATRIXNAME = @"Shading.bin";
        private const string BLEMISHMAPNAME = @"BlemishMap.bin";
        private const string SHADINGRESULTNAME = @"ShadingResult.xml";

        public ITaskParams Params
        {
            get
            {
                if (m_Params == null)
                {
                    m_Params = new CalibrationParams();
                }
                return m_Params;
            }
        }

        private string m_Name = "ShadingCalib";
        public string Name { get { return m_Name; } }

        private CalibrationParams m_Params;
        private CalibrationShadingParams m_ShadingCalibParams;
        private string m_xmlParameters;

        private string m_CorrPath;

        private int m_ProcessedImages;

        private int m_PreDCImageCount;  // number of pre dark current image, is 0 if not in dc sensor mode and to few pre dark current images are available
        private int m_XrayImageCount;  // number of X-Ray images received from the deteector (without pre DC and post DC); value is equal to m_ProcessedImages if m_PreDCImageCount is 0

        /// <summary>
        /// Wraps the unmanaged C++ code that does the actual calculations.
        /// </summary>
        /// <remarks>
        /// When the managed plugin is destructed, this object gets disposed.
        /// </remarks>
        private ShadingCalibrationWrapper m_CalibrationWrapper;

        // buffer to keep the first image until we can write it as control image with finish processing pass
        TaskImage[] m_InputImages;

        #region Public Methods

        #region IGenericPlugin

        public void Initialize(ITaskParams ParentParams, string parameters)
        {
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.LoadXml(parameters);
            XmlNodeList nodes = xmldoc.DocumentElement.SelectNodes(@"/descendant-or-self::Calibration/CalibrationParams");
            // Exactly one CalibrationParams block is accepted. Zero or several are both rejected.
            if (nodes.Count != 1)
            {
                throw new TaskException(new TaskError(Name, @"There is less or more than one CalibrationParams in input command.", this.GetType().FullName));
            }

            this.m_Params = GenericSerializer<CalibrationParams>.FromXmlString(nodes.Item(0).OuterXml);
            this.m_Params.InheritFrom(ParentParams);
            // Outputs of this step go to the calibration folder, not the parent task's
            // destination.
            this.m_Params.DestinationPath = this.m_Params.CalibrationPath;

            nodes = xmldoc.DocumentElement.SelectNodes(@"/descendant-or-self::CalibrationPlugin/CalibrationPluginParams");
            if (nodes.Count != 1)
            {
                throw new TaskException(new TaskError(Name, @"CalibrationPluginParams not found in plugin params.", this.GetType().FullName));
            }

            m_xmlParameters = parameters;
            
            m_ShadingCalibParams = GenericSerializer<CalibrationShadingParams>.FromXmlStringParamsOnly(nodes.Item(0).OuterXml);

            // prepare folders for shading correction step images:
            if (m_ShadingCalibParams.SaveCorrectedImages)
            {
                // Corrected step images go to a sibling folder named after the scan ID, created on
                // demand.
                m_CorrPath = Path.Combine(ParentParams.DestinationPath, Params.ScanID + "_corr");
                if (!Directory.Exists(m_CorrPath))
                {
                    Directory.CreateDirectory(m_CorrPath);
                }
            }
        }

        private void Initialize(TaskImage imageIn)
        {
            if (imageIn != null)
            {
                m_Params.InheritFromImage(imageIn);
                // By default every received image counts as an X-ray image. The pre-dark and
                // post-dark split applies only to Hamamatsu sensors, and only when the pre-dark
                // count is smaller than the total.
                m_XrayImageCount = imageIn.CBInfoData.NoOfPartImages;
                if (imageIn.IsHamamatsuSensor())
                {
                    if (imageIn.CBInfoData.NoOfPreDarkPartImages < imageIn.CBInfoData.NoOfPartImages)
                    {
                        m_PreDCImageCount = imageIn.CBInfoData.NoOfPreDarkPartImages;
                        m_XrayImageCount = imageIn.CBInfoData.NoOfPartImages -  m_PreDCImageCount - imageIn.CBInfoData.NoOfPostDarkPartImages;                        
                    }
                }
            }

            // The buffer holds exactly ImageInCount images. The count check in ProcessImage keeps
            // m_ProcessedImages inside it.
            m_InputImages = new TaskImage[m_Params.ImageInCount];
            m_CalibrationWrapper = new ShadingCalibrationWrapper();

            m_ShadingCalibParams.ShadingMatrixFilename = Path.Combine(this.m_Params.DestinationPath, SHADINGMATRIXNAME);            
            if (imageIn != null)
            {
                if (imageIn.IsHamamatsuSensor())
                {
                    // Only Hamamatsu sensors get a blemish map filename. SaveControlImage uses it
                    // as its filter matrix and returns early for other sensors.
                    m_ShadingCalibParams.BlemishMapFilename = Path.Combine(m_Params.DestinationPath, BLEMISHMAPNAME);
                }
            }


            // hand over image data            
            this.m_CalibrationWrapper.Init((int)this.m_Params.ImageInSizeX, (int)this.m_Params.ImageInSizeY, m_ShadingCalibParams);

            // The effective calibration parameters, after inheriting from the parent and the first
            // image, are saved next to the results.
            string calibParamFile = Path.Combine(Params.DestinationPath, Params.ScanID + "_cali.xml");
            GenericSerializer<CalibrationParams>.ReplaceChildAndSave(m_Params, m_xmlParameters, calibParamFile);
        }


        public void ProcessImage(TaskImage imageIn)
        {
            // Setup happens lazily on the first image, because sizes and sensor type come from
            // that image's metadata.
            if (m_ProcessedImages == 0)
            {
                Initialize(imageIn);
            }

            // adjust index to get indices starting at zero
            imageIn.Index = imageIn.Index - m_PreDCImageCount;

            // handling of post DC images (if any), mark them as special data for calibration; the
            // X-ray images have indices 0 to m_XrayImageCount - 1
            if (imageIn.Index >= m_XrayImageCount)
            {
                imageIn.Index = -imageIn.Index;
            }

            // adjust image index for mother wrapper code:
            if( m_PreDCImageCount > 50 && imageIn.Index == -1) // use -2 for the one image predark images on Hamatsu detector
            {
                imageIn.Index = -2;
            }

            if (m_CalibrationWrapper == null)
            {
                TaskError error = new TaskError("CalibrationShadingProcessImageWrapperError",
                    "m_CalibrationWrapper == null", this.GetType().FullName);
                throw new TaskException(error);
            }

            // pass the following images to the wrapper:
            if (m_ProcessedImages >= m_Params.ImageInCount)
            {
                TaskError error = new TaskError("CalibrationShadingProcessImageCountError",
                     @"Process image received more images than the " + m_Params.ImageInCount + " expected images.", this.GetType().FullName);
                throw new TaskException(error);
            }

            try
            {
                // C++/CLI wrapper
                m_CalibrationWrapper.ProcessImage(imageIn.Data, imageIn.Index, imageIn.CBInfoData.GreyFilterState);

                // keep image in buffer to be able to access it in final processing step:
                m_InputImages[m_ProcessedImages] = imageIn;
            }
            catch (IndexOutOfRangeException /*ex*/)
            {
                TaskError error = new TaskError("CalibrationShadingProcessImageIndexError",
                    @"Index " + imageIn.Index + @" of input image in process image is invalid.", this.GetType().FullName);
                throw new TaskException(error);
            }
            catch (Exception /*ex*/)
            {
                // Could use its own error
                throw;
            }

            // We should not send back an output image.
            m_ProcessedImages++;

        }

        /// <summary>
        /// Creates an image file of control image for doing quality check.
        /// This is done by the 'calibration' shading correction that expects som speciale value ranges.
        /// </summary>
        void SaveControlImage()
        {
            if (!m_InputImages[0].IsHamamatsuSensor())
            {
                // works makes no sense yet on other sensors
                return;
            }
            int preDKImages = m_InputImages[0].CBInfoData.NoOfPreDarkPartImages;
            // Picks the image halfway through the non-dark part of the buffer. With 10 pre-dark
            // images and 210 processed, the index is 10 + 200/2 = 110.
            int middleImageIndex = preDKImages + (m_ProcessedImages - preDKImages)/2;
            TaskImage controlImage = m_InputImages[middleImageIndex].Clone();
            ShadingCorrectionWrapper controlImageShadingCorrectionWrapper = new ShadingCorrectionWrapper();

            // setup and init control image wrapper

            // 'mild' parameters for calibration mode
            norvaLin.Services.Correction.CorrectionParams correctionParams = new norvaLin.Services.Correction.CorrectionParams();
            correctionParams.InheritFrom(this.m_Params);
            // trhe inital filter matrix is the blemish map, use default mode thats calculating the scattering threshold
            norvaLin.Services.Correction.Shading.CorrectionShadingParams correctionShadingParams = new norvaLin.Services.Correction.Shading.CorrectionShadingParams();
            correctionShadingParams.ShadingMatrixFilename = this.m_ShadingCalibParams.BlemishMapFilename;
            // Filter mode 3 makes invalid pixels come back as valid masked data instead of being
            // dropped.
            correctionShadingParams.FilterMode = 3; // invalid data is requested as VALID_MASKED data
            correctionShadingParams.CorrectionMode = 1;

            bool initResult = controlImageShadingCorrectionWrapper.Init(correctionParams, correctionShadingParams, 0); // force recalculation to get the correct scattering correction values every time, a blemish map could have been changed
            if (!initResult)
            {
                // control image could not be generated, but the image quality is okay so returning here is fine.
                return;
            }

            // only use a noraml xray image if the wrapper can process it:
            if (controlImageShadingCorrectionWrapper.ProcessImage(controlImage.Data, controlImage.Index, controlImage.CBInfoData.GreyFilterState))
            {
                // save the control image:
                controlImage.DataFilename = Path.Combine(this.m_Params.DestinationPath, @"ShadingControlImage.img");
                controlImage.WriteImageToDisc(ImageDiskFormat.IMAGEMATRIX_BINARY_SINGLE);
            }
        }

        public string FinalProcessing()
        {
            // The full shading pass runs only if at least ImageInCount - 1 images arrived and at
            // least 190 in all; one missing image is tolerated. Otherwise the else branch reports
            // quality 0 and clears the matrix filename, so callers don't pick up a matrix file.
            if (m_ProcessedImages >= m_Params.ImageInCount - 1 && m_ProcessedImages >= 190)
            {
                DateTime time = DateTime.Now;
                ShadingCalculationStats_NET blemishCalcStats = new ShadingCalculationStats_NET();
                // The current time is passed as a binary DateTime value alongside the matrix. The
                // blemish statistics are filled into the passed object.
                m_CalibrationWrapper.FinishShadingMatrix(m_ShadingCalibParams.ShadingMatrixFilename, time.ToBinary(), blemishCalcStats);

                // The control image is built after the matrix and blemish map are written, because
                // it reads the blemish map file.
                SaveControlImage();

                ShadingCorrectionWrapper shadingCorrectionWrapper = new ShadingCorrectionWrapper();

                norvaLin.Services.Correction.CorrectionParams correctionParams = new norvaLin.Services.Correction.CorrectionParams();
                correctionParams.InheritFrom(this.m_Params);

                norvaLin.Services.Correction.Shading.CorrectionShadingParams correctionShadingParams = new norvaLin.Services.Correction.Shading.CorrectionShadingParams();
                correctionShadingParams.ShadingMatrixFilename = this.m_ShadingCalibParams.ShadingMatrixFilename;

                // The correction wrapper loads the matrix just written, so the per-image mean and
                // variance reflect the new calibration.
                shadingCorrectionWrapper.Init(correctionParams, correctionShadingParams, 0);

                MinMaxMean mean = new MinMaxMean();
                MinMaxMean variance = new MinMaxMean();

                int correctXRayImageCount = m_XrayImageCount;
                int numImagesToSkip = m_ShadingCalibParams.IgnoreImages;

                // These arrays are indexed directly by the shifted X-ray index, so they are sized
                // by the X-ray count, not by the total number of processed images.
                m_ShadingCalibParams.MeanValue = new float[correctXRayImageCount];
                m_ShadingCalibParams.Variance = new float[correctXRayImageCount];
                for (int i = 0; i < m_ProcessedImages; ++i)
                {
                    if (m_InputImages[i] == null)
                        throw new Exception("Image with index " + i + " missing. Shading matrix invalid.");

                ShadingQuality_NET imageQuality = new ShadingQuality_NET(); // mean value and variance for each image

                // The index may be negative for dark images. Those are still passed to the
                // correction wrapper but are not recorded in the per-image arrays below.
                int index = m_InputImages[i].Index; // index of X-Ray image starting with 0
                    shadingCorrectionWrapper.ProcessImage(m_InputImages[i].Data, index, m_InputImages[i].CBInfoData.GreyFilterState, imageQuality);
                    if (index >= 0)
                    {
                        m_ShadingCalibParams.MeanValue[index] = imageQuality.fMean;
                        m_ShadingCalibParams.Variance[index] = imageQuality.fVariance;

                        // Do it only when measuring Scatter Grid state (skip first N images):
                        if (m_InputImages[i].CBInfoData.GreyFilterState != 1)
                        {
                            numImagesToSkip++;
                        }
                        else if (index > numImagesToSkip)
                        {
                            mean.AddValue(imageQuality.fMean);
                            variance.AddValue(imageQuality.fVariance);
                        }

                        if (this.m_ShadingCalibParams.SaveCorrectedImages)
                        {
                            m_InputImages[i].DataFilename = Path.Combine(this.m_CorrPath, Params.ScanID + "_corr_" + index.ToString(@"D3") + @".img");
                            m_InputImages[i].WriteImageToDisc(ImageDiskFormat.IMAGEMATRIX_BINARY_SINGLE);
                        }
                    }
                    // Each buffered image is dropped once it has been corrected. This lets memory
                    // be reclaimed during the loop instead of only at the end.
                    m_InputImages[i] = null;
                }

                // calculate quality params
                m_ShadingCalibParams.Quality = CalcQualityParams(mean, variance);

                // calculat error conditions for blemish map (too much bad pixels found, to large single structures found)
                // remove quality showing that the calibration part failed
                if (blemishCalcStats.uBlemishCount > m_ShadingCalibParams.BlemishMaxNrOfBlemishPixels
                    || blemishCalcStats.uClusterCount > m_ShadingCalibParams.BlemishMaxNrOfBlemishClusters
                    || blemishCalcStats.uMaxClusterSize > m_ShadingCalibParams.BlemishMaxClusterSize)
                {
                    m_ShadingCalibParams.Quality = 0;
                }

                // transfer satistican of blemish map creation into param object to be writen to disk
                m_ShadingCalibParams.BlemishNrOfBlemishPixelsFound = (int)blemishCalcStats.uBlemishCount;
                m_ShadingCalibParams.BlemishNrOfBlemishClustersFound = (int)blemishCalcStats.uClusterCount;                
                m_ShadingCalibParams.BlemishBiggestClusterSizeInPixelFound = (int)blemishCalcStats.uMaxClusterSize;
            }
            else
            {
                // not enough images received, no valid shading matrix
                m_ShadingCalibParams.Quality = 0;
                m_ShadingCalibParams.ShadingMatrixFilename = "";
            }

            // release input image structures
            m_InputImages = null;

            // save parameter xml nlock in destination dir (can't be moved away by library user):
            if (Directory.Exists(this.m_Params.DestinationPath))
            {
                GenericSerializer<CalibrationShadingParams>.SaveXml(m_ShadingCalibParams, Path.Combine(this.m_Params.DestinationPath, SHADINGRESULTNAME));
            }
            return GenericSerializer<CalibrationShadingParams>.GetXmlString(m_ShadingCalibParams);
        }

        private float CalcQualityParams(MinMaxMean imageMean, MinMaxMean imageVar)
        {
            try
            {
                float cutoffValue = m_ShadingCalibParams.CorrectionCutoff;

                float meanMin = imageMean.Min;
                float meanMax = imageMean.Max;
                float varMin = imageVar.Min;
                float varMax = imageVar.Max;

                // No measured image (the minimum is still above the maximum) gives no quality.
                if (meanMin > meanMax)
                    return 0;

                // Each check is a hard reject. With CorrectionCutoff 1000, the smallest image mean
                // must be at least 100 and the largest at most 1000. Variance must lie within
                // 50..4000. The largest mean may be at most twice the smallest, and the largest
                // variance at most four times the smallest.
                if (meanMin < 0.1*cutoffValue)
                    return 0;

                if (meanMax > cutoffValue)
                    return 0;

                if (varMin < 50)
                    return 0;

                if (varMax > 4000)
                    return 0;

                if (meanMax > 2 * meanMin)
                    return 0;

                if (varMax > 4 * varMin)
                    return 0;

                return 1;
            }
            catch (Exception /*ex*/)
            {
                return 0;
            }
        }

        public void Release()
        {
            // Release can be called more than once, because the wrapper is nulled after disposal.
            if (m_CalibrationWrapper != null)
            {
                m_CalibrationWrapper.Dispose();
                m_CalibrationWrapper = null;
            }
        }

        public object GetTaskVolume()
        {
            return null;
        }

        #endregion

        #region IProcessingPlugin

        public bool SetProgressReceiver(ProgressReceiverDelegate progressReceiver)
        { return false; }

        #endregion

        #endregion
    }

    internal class MinMaxMean
    {
        /// <summary>
        /// Min starts at float.MaxValue so the first value always replaces it. Max starts at 0, so
        /// it never drops below 0.
        /// </summary>
        public float Min = float.MaxValue;
        public float Max;
        /// <summary>
        /// The name m_Mean holds a running sum, and the average is only taken here.
        /// </summary>
        public float Mean { get { return m_Mean / m_Count; } }

        public void AddValue(float v)
        {
            m_Mean += v;
            this.Min = Math.Min(Min, v);
            this.Max = Math.Max(Max, v);
            m_Count += 1;
        }

        int m_Count = 0;
        float m_Mean = 0;
    }
}
