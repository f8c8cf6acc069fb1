/*
 * Runs a distortion calibration from an XML command: it reads the calibration settings, passes
 * each incoming image to a native calibration wrapper, then scores the result and writes a
 * calibration file and an XML report. The public Initialize parses the XML and calls the private
 * Initialize, which builds and sets up the wrapper and saves a parameter copy. The first
 * ProcessImage call takes properties from the image and runs that setup again. ProcessImage checks
 * the image count and index before handing over a copy of the pixels; wrapper errors are logged
 * and flagged rather than thrown. FinalProcessing either reports quality 0 or finishes the
 * calibration and takes the worst of several metric scores, and Release disposes the wrapper.
 */
using System;
using System.Linq;
using norvaLin.Services.Reconstruction.FBP;
using HiLib.Calibration;
using norvaLin.Services.Threading;
using System.IO;
using norvaLin.Utilities.Logging;

namespace norvaLin.Services.Calibration.Distorsion
{
    /// <summary>
    /// Settings and results of the distortion calibration; filled from CalibrationPluginParams XML
    /// in Initialize and serialized back out by FinalProcessing.
    /// </summary>
    [Serializable]
    public class CalibrationDistorsionParams
    {
        /// <summary>
        /// Overall score from 0 to 1 set by FinalProcessing; 0 when images were missing or a
        /// wrapper error occurred.
        /// </summary>
        private float m_quality;
        /// <summary>
        /// Overwritten in Initialize with DestinationPath combined with Distorsion.bin, and emptied
        /// by FinalProcessing on failure.
        /// </summary>
        private string m_DistorsionParamFilename;
        private int m_HistoThreshold;
        private float m_GridSize;
        private int m_PolyDegree;
        /// <summary>
        /// Quality records filled by the wrapper's FinishDistortionCali and stored here for the XML
        /// result.
        /// </summary>
        private DistorsionQuality_NET[] m_QualityParams;

        public float Quality
        {
            get { return m_quality; }
            set { m_quality = value; }
        }

        public string DistorsionParamFilename
        {
            get { return m_DistorsionParamFilename; }
            set { m_DistorsionParamFilename = value; }
        }

        public int HistoThreshold
        {
            get { return m_HistoThreshold; }
            set { m_HistoThreshold = value; }
        }

        public float GridSize
        {
            get { return m_GridSize; }
            set { m_GridSize = value; }
        }

        public int PolyDegree
        {
            get { return m_PolyDegree; }
            set { m_PolyDegree = value; }
        }

        public DistorsionQuality_NET[] QualityParams
        {
            get { return m_QualityParams; }
            set { m_QualityParams = value; }
        }

        public CalibrationDistorsionParams() { }
    }

    public class CalibrationDistorsionPlugin : IProcessingPlugin, IGenericPlugin
    {
        private string m_Name = "DistorsionCalib";

        private const string DISTORSION_PARAM_NAME = "Distorsion.bin";
        private const string DISTORSION_RESULT_NAME = "DistorsionResult.xml";

        /// <summary>
        /// Task parameters; null until Initialize or the Params getter creates them.
        /// </summary>
        private CalibrationParams m_Params;
        private CalibrationDistorsionParams m_DistorsionCalibParams;
        /// <summary>
        /// The raw XML command, kept so ReplaceChildAndSave can write it back with the updated
        /// CalibrationParams.
        /// </summary>
        private string m_xmlParameters;


        /// <summary>
        /// Images accepted by ProcessImage, including those whose wrapper call failed; a value of
        /// zero triggers the first-image setup.
        /// </summary>
        private int m_ProcessedImages;
        /// <summary>
        /// Set when the wrapper throws in ProcessImage, so FinalProcessing skips the calculation.
        /// </summary>
        private bool m_fProcessError;
        private DistorsionCalibrationWrapper m_CalibrationWrapper;
        /// <summary>
        /// Filled by reference in FinishDistortionCali and read by CalcQuality.
        /// </summary>
        private DistorsionQuality_NET[] m_Quality;

        /// <summary>
        /// Creates default params lazily so callers get a non-null object even before Initialize.
        /// </summary>
        public ITaskParams Params
        {
            get
            {
                if (m_Params == null) m_Params = new CalibrationParams();
                return m_Params;
            }
        }

        public string Name
        {
            get { return m_Name; }
        }

        /// <summary>
        /// Requires exactly one Calibration/CalibrationParams node and exactly one
        /// CalibrationPlugin/CalibrationPluginParams node in the XML; otherwise it throws
        /// TaskException. Parent settings are inherited, and output is sent to the calibration
        /// path.
        /// </summary>
        public void Initialize(ITaskParams ParentParams, string parameters)
        {
            //Convert parameters into XML format
            System.Xml.XmlDocument xmlDoc;
            xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.LoadXml(parameters);
            System.Xml.XmlNodeList paramsNode;

            //Load CalibrationParams
            paramsNode = xmlDoc.DocumentElement.SelectNodes("/descendant-or-self::Calibration/CalibrationParams");
            if (paramsNode.Count != 1)
            {
                throw new TaskException(new TaskError(Name, "There is less or more than one CalibrationParams in input command.", this.GetType().FullName));
            }
            m_Params = GenericSerializer<CalibrationParams>.FromXmlString(paramsNode[0].OuterXml);
            m_Params.InheritFrom(ParentParams);
            m_Params.DestinationPath = m_Params.CalibrationPath;

            //Load CalibrationDistorsionParams from CalibrationPluginParams
            paramsNode = xmlDoc.DocumentElement.SelectNodes("/descendant-or-self::CalibrationPlugin/CalibrationPluginParams");
            if (paramsNode.Count != 1)
            {
                throw new TaskException(new TaskError(Name, "CalibrationPluginParams not found in plugin params.", this.GetType().FullName));
            }

            // Stored before Initialize, which needs it to write the _cali.xml copy.
            m_xmlParameters = parameters;
            m_DistorsionCalibParams = GenericSerializer<CalibrationDistorsionParams>.FromXmlStringParamsOnly(paramsNode[0].OuterXml);

            Initialize();
        }

        /// <summary>
        /// Resets the error flag and replaces the wrapper with one sized from the image count and
        /// dimensions. It then sets the output filename and saves the parameters as ScanID_cali.xml
        /// in DestinationPath. This runs once from the public Initialize and again on the first
        /// image.
        /// </summary>
        private void Initialize()
        {
            m_fProcessError = false;
            // The first image initialises again; the wrapper made before is released.
            if (m_CalibrationWrapper != null)
                m_CalibrationWrapper.Dispose();
            m_CalibrationWrapper = new DistorsionCalibrationWrapper();

            uint pCount = m_Params.ImageInCount;
            uint projX = m_Params.ImageInSizeX;
            uint projY = m_Params.ImageInSizeY;
            m_CalibrationWrapper.Init((int)pCount, (int)projX, (int)projY, m_DistorsionCalibParams.HistoThreshold,
                                    m_DistorsionCalibParams.GridSize, m_DistorsionCalibParams.PolyDegree);

            m_DistorsionCalibParams.DistorsionParamFilename = Path.Combine(m_Params.DestinationPath, DISTORSION_PARAM_NAME);

            // Params returns m_Params here, so this uses the same object; for example, ScanID S1
            // gives S1_cali.xml.
            string resultParametersFilename = Path.Combine(Params.DestinationPath, Params.ScanID + "_cali.xml");
            GenericSerializer<CalibrationParams>.ReplaceChildAndSave(m_Params, m_xmlParameters, resultParametersFilename);
        }

        /// <summary>
        /// Checks run in this order: first-image setup, wrapper present, count below ImageInCount,
        /// index within 0 to ImageInCount minus 1. With ImageInCount 3, a fourth image throws, and
        /// so does an image with index 3.
        /// </summary>
        public void ProcessImage(norvaLin.Services.Threading.TaskImage imageIn)
        {
            //Update image properties in plugin params the first time we find an image
            if (m_ProcessedImages == 0)
            {
                // The image may change the size and count, so the wrapper is rebuilt to match.
                m_Params.InheritFromImage(imageIn);
                Initialize();
            }

            if (m_CalibrationWrapper == null)
            {
                throw new TaskException(new TaskError("CalibrationDistorsionProcessImageWrapperError", "m_CalibrationWrapper == null", this.GetType().FullName));
            }

            if (m_ProcessedImages >= m_Params.ImageInCount)
            {
                throw new TaskException(new TaskError("CalibrationDistorsionProcessImageCountError", "Process image received more images than the " + m_Params.ImageInCount + " expected images.", this.GetType().FullName));
            }

            if (imageIn.Index < 0 || imageIn.Index >= m_Params.ImageInCount)
            {
                throw new TaskException(new TaskError("CalibrationDistorsionProcessImageIndexError", "Index " + imageIn.Index + " of input image in process image is out of range.", this.GetType().FullName));
            }

            try
            {
                // Clone gives the wrapper its own copy of the pixel array, separate from the task
                // image's buffer.
                m_CalibrationWrapper.ProcessImage(imageIn.Index, (ushort[])imageIn.Data.Clone());
            }
            catch (Exception ex)
            {
                // A wrapper failure does not stop the task: the hint is logged and the flag makes
                // FinalProcessing report quality 0.
                m_fProcessError = true;
                Logger log = new Logger("CalibrationDistorsionPlugin");
                log.Error(ex.Message + " Is the distortion phantom correctly installed?");
            }

            // Counted even after a failure, so the count check still limits the total number of
            // calls.
            m_ProcessedImages++;
        }

        /// <summary>
        /// Returns the distortion params as XML. WriteCalibrationFile is called even on failure,
        /// then with an empty filename, and the XML result file is saved only if the destination
        /// folder exists.
        /// </summary>
        public string FinalProcessing()
        {
            //Do not perform final calculations if a process error was found
            if (m_ProcessedImages < m_Params.ImageInCount || m_fProcessError)
            {                
                m_DistorsionCalibParams.Quality = 0.0f;
                m_DistorsionCalibParams.DistorsionParamFilename = "";
            }
            else
            {
                m_CalibrationWrapper.FinishDistortionCali(ref m_Quality);
                m_DistorsionCalibParams.QualityParams = m_Quality;
                m_DistorsionCalibParams.Quality = CalcQuality();
            }
            // The timestamp is the DateTime.ToBinary value of the current local time.
            m_CalibrationWrapper.WriteCalibrationFile(m_DistorsionCalibParams.DistorsionParamFilename, DateTime.Now.ToBinary());

            if (Directory.Exists(m_Params.DestinationPath))
            {
                GenericSerializer<CalibrationDistorsionParams>.SaveXml(m_DistorsionCalibParams, Path.Combine(m_Params.DestinationPath, DISTORSION_RESULT_NAME));
            }
            return GenericSerializer<CalibrationDistorsionParams>.GetXmlString(m_DistorsionCalibParams);
        }

        /// <summary>
        /// Takes the worst-case value of each metric over all quality records and maps each to a
        /// score from 0 to 1. The smallest score is the result, so a single bad metric sets the
        /// overall quality. Any exception, such as a null m_Quality, gives 0. An empty array leaves
        /// minMatchedPoints at Int32.MaxValue, which scores 0.
        /// </summary>
        private float CalcQuality()
        {
            try
            {
                int maxDubiousMatches = 0;
                int minMatchedPoints = Int32.MaxValue;
                int maxMatchedPoints = 0;
                float maxMeanDeviation = 0;
                float maxMaxDeviation = 0;
                foreach (DistorsionQuality_NET q in m_Quality)
                {
                    if (q.iDubiousMatches > maxDubiousMatches)
                    {
                        maxDubiousMatches = q.iDubiousMatches;
                    }
                    if (q.iMatchedPoints > maxMatchedPoints)
                    {
                        maxMatchedPoints = q.iMatchedPoints;
                    }
                    if (q.iMatchedPoints < minMatchedPoints)
                    {
                        minMatchedPoints = q.iMatchedPoints;
                    }
                    if (q.fMeanDeviation > maxMeanDeviation)
                    {
                        maxMeanDeviation = q.fMeanDeviation;
                    }
                    if (q.fMaxDeviation > maxMaxDeviation)
                    {
                        maxMaxDeviation = q.fMaxDeviation;
                    }
                }

                // Matched points score 1 between 601 and 700; a count of 575 gives (575-550)/50 =
                // 0.5, a count of 700 gives (701-700)/1 = 1, and 701 or more gives 0.
                float scoreMinMatchedPoints = ValToQuality(minMatchedPoints, 550, 600, 700, 701);
                float scoreMaxMatchedPoints = ValToQuality(maxMatchedPoints, 550, 600, 700, 701);

                // Dubious matches score 1 for 0 matches, 0.7 for 1 and 0.4 for 2; 3 or more, or a
                // negative count, leaves 0.
                float scoreMaxDubiousMatches = 0.0f;
                if (maxDubiousMatches == 0)
                    scoreMaxDubiousMatches = 1.0f;
                if (maxDubiousMatches == 1)
                    scoreMaxDubiousMatches = 0.7f;
                if (maxDubiousMatches == 2)
                    scoreMaxDubiousMatches = 0.4f;

                // A mean deviation of 0 gives (0+0.01)/0.01 = 1, anything below 0.3 gives 1, 0.9
                // gives (1.5-0.9)/1.2 = 0.5, and 1.5 or more gives 0.
                float scoreMeanDeviation = ValToQuality(maxMeanDeviation, -0.01f, 0.0f, 0.3f, 1.5f);
                // Full score below 1.5, falling linearly to 0 at 10; for example, 5.75 gives
                // (10-5.75)/8.5 = 0.5.
                float scoreMaxDeviation = ValToQuality(maxMaxDeviation, -0.01f, 0.0f, 1.5f, 10);

                return Math.Min(scoreMinMatchedPoints,
                        Math.Min(scoreMaxMatchedPoints,
                        Math.Min(scoreMaxDubiousMatches,
                        Math.Min(scoreMeanDeviation, scoreMaxDeviation))));
            }
            catch (Exception)
            {
                return 0.0f;
            }
        }

        /// <summary>
        /// Piecewise-linear score that is 1 strictly inside (l2, r1). It rises from 0 just above l1
        /// to 1 at l2, falls from 1 at r1 toward 0 at r2, and is 0 at or below l1 and at or above
        /// r2. The callers pass bounds ordered l1 &lt; l2 &lt; r1 &lt; r2.
        /// </summary>
        private float ValToQuality(float val, float l1, float l2, float r1, float r2)
        {
            if (val > l2 && val < r1)
                return 1.0f;

            if (val > l1 && val <= l2)
                return (val - l1) / (l2 - l1);

            if (val >= r1 && val < r2)
                return (r2 - val) / (r2 - r1);

            return 0.0f;
        }

        /// <summary>
        /// Disposes the wrapper and clears the reference, so a second call does nothing;
        /// ProcessImage then throws unless no image has been processed yet.
        /// </summary>
        public void Release()
        {
            if (m_CalibrationWrapper != null)
            {
                m_CalibrationWrapper.Dispose();
                m_CalibrationWrapper = null;
            }
        }

        /// <summary>
        /// No volume is produced; null is always returned.
        /// </summary>
        public object GetTaskVolume()
        {
            return null;
        }

        /// <summary>
        /// Progress receivers are ignored and false is returned.
        /// </summary>
        public bool SetProgressReceiver(ProgressReceiverDelegate progressReceiver)
        {
            return false;
        }
    }
}
