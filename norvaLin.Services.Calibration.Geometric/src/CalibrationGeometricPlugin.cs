/*
 * Runs a geometric calibration over a stream of projection images by passing them to a calibration
 * wrapper and saving what it produces. The host first calls the public Initialize with an XML
 * command, which fills the calibration and plugin parameters. The first ProcessImage call then
 * builds the wrapper from identifiers carried by that image and writes a _cali.xml copy of the
 * command. Each image is checked against the expected count and index range before being handed
 * on. FinalProcessing computes matrices only when every expected image arrived, writes the results
 * into the destination folder and returns the geometric parameters as XML. Release disposes the
 * wrapper.
 */
using System;
using System.Linq;
using norvaLin.Services.Reconstruction.FBP;
using norvaLin.Services.IO.IMGHandler;
using norvaLin.Services.Threading;
using System.Xml.Serialization;
using norvaLin.Utilities.Logging;
using System.Xml;
using System.IO;
using System.Reflection;
using HiLib.Calibration;

namespace norvaLin.Services.Calibration.Geometric
{
    /// <summary>
    /// norvaLin Plugin for geometric calibration of input image data
    /// </summary>
    public class CalibrationGeometricPlugin : IProcessingPlugin, IGenericPlugin
    {
        /// <summary>
        /// Plugin name.
        /// </summary>
        private string m_Name = "GeometricCalib";
        /// <summary>
        /// Result file names, combined with DestinationPath in FinalProcessing; sensor, diaphragm
        /// and shading2 each get an XML file plus a bin file, while the geometric result gets an
        /// XML file only.
        /// </summary>
        private const string GEOM_PARAM_RESULT = "GeometricResult.xml";
        private const string SENSOR_PARAM_RESULT = "SensorCalibResult.xml";
        private const string DIAPHRAGM_PARAM_RESULT = "DiaphragmCalibResult.xml";
        private const string SHADING2_PARAM_RESULT = "Shading2Result.xml";
        private const string SENSOR_BIN = "Sensor.bin";
        private const string DIAPHRAGM_BIN = "Diaphragm.bin";
        private const string SHADING2_BIN = "Shading_2.bin"; 

        // Parameters
        private CalibrationParams m_Params;
        /// <summary>
        /// Plugin-level parameters that are passed to the wrapper's Init and CalcMatrices and also
        /// carry the Quality and file name that FinalProcessing returns.
        /// </summary>
        private CalibrationGeometricParams m_GeometricCalibParams;
        /// <summary>
        /// The full command XML is kept so the private Initialize can write a copy with the updated
        /// CalibrationParams child in place.
        /// </summary>
        private string m_xmlParameters;

        // Number of processed images
        private int m_ProcessedImages;

        // Object to call calibration dll functions
        private GeometryCalibrationWrapper m_CalibrationWrapper = null;

        /// <summary>
        /// Lazily creates default parameters, so reading Params before Initialize returns an empty
        /// CalibrationParams instead of null.
        /// </summary>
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

        /// <summary>
        /// Name of the plugin
        /// </summary>
        public string Name
        {
            get { return m_Name; }
        }

        public void Initialize(ITaskParams ParentParams, String parameters)
        {
            // Extract Plugin node
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(parameters);

            // Get Plugin Params
            XmlNodeList calibParams = doc.DocumentElement.SelectNodes("/descendant-or-self::Calibration/CalibrationParams");
            // Exactly one CalibrationParams node must match anywhere in the document; zero or
            // several matches abort initialization.
            if (calibParams.Count != 1)
            {
                throw new TaskException(new TaskError(Name, "There is less or more than one CalibrationParams in input command.", this.GetType().FullName));
            }

            m_Params = GenericSerializer<CalibrationParams>.FromXmlString(calibParams.Item(0).OuterXml);
            m_Params.InheritFrom(ParentParams);
            // Set after InheritFrom so any destination inherited from the parent is overridden,
            // and every output file lands in the calibration folder.
            m_Params.DestinationPath = m_Params.CalibrationPath;

            // This node must also match exactly once; it is parsed into the plugin-specific
            // parameters below.
            XmlNodeList calibPlugins = doc.DocumentElement.SelectNodes("/descendant-or-self::CalibrationPlugin/CalibrationPluginParams");
            if (calibPlugins.Count != 1)
            {
                throw new TaskException(new TaskError(Name, "CalibrationPluginParams not found in plugin params.", this.GetType().FullName));
            }

            m_xmlParameters = parameters;
            m_GeometricCalibParams = GenericSerializer<CalibrationGeometricParams>.FromXmlStringParamsOnly(calibPlugins.Item(0).OuterXml);
        }

        /// <summary>
        /// Called from ProcessImage for the first image only, because the calibration and sequence
        /// IDs come from the image data rather than from the command.
        /// </summary>
        private void Initialize(uint CalibID, uint SequenceID)
        {
            m_CalibrationWrapper = new GeometryCalibrationWrapper();

            // Read PdsModel from embedded resources
            string pdsModelTxt = null;
            string resourceName = "norvaLin.Services.Calibration.Geometric.PdsModel.txt";

            Assembly _assembly = Assembly.GetAssembly(GetType());
            // The PdsModel text is read in full from a resource embedded in this assembly and
            // handed to the wrapper as a string.
            using (Stream stream = _assembly.GetManifestResourceStream(resourceName))
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    pdsModelTxt = reader.ReadToEnd();
                }
            }

            if (pdsModelTxt == null)
            {
                throw new TaskException(new TaskError("CalibrationGeometricInitializePdsModelError",
                            "Cannot read PdsModel from resources.", this.GetType().FullName));
            }

            // send calibration command to calibration DLL
            m_CalibrationWrapper.Init(m_Params, m_GeometricCalibParams, CalibID, SequenceID, pdsModelTxt);

            /* save the file out to the destination path. */
            String outFileName = System.IO.Path.Combine(Params.DestinationPath, Params.ScanID + "_cali.xml");

            /* save XML locally, so that the child structure is written with the new content */
            GenericSerializer<CalibrationParams>.ReplaceChildAndSave(m_Params, m_xmlParameters, outFileName);
        }

        public void ProcessImage(TaskImage imageIn)
        {
            // The counter is still zero if an earlier first-image setup threw, so the next image
            // retries the setup.
            if (m_ProcessedImages == 0)
            {
                m_Params.InheritFromImage(imageIn);
                // Set before the wrapper is created because Init receives m_GeometricCalibParams
                // and so sees this file name.
                m_GeometricCalibParams.GeometricParamFilename = GeometricParametersIO.GetCalibFilename(m_Params.DestinationPath, imageIn.CBInfoData.GeoCalibID, imageIn.CBInfoData.SequenceID);

                this.Initialize(imageIn.CBInfoData.GeoCalibID, imageIn.CBInfoData.SequenceID);
            }

            if (m_CalibrationWrapper == null)
            {
                throw new TaskException(new TaskError("CalibrationGeometricProcessImageWrapperError", 
                            "m_CalibrationWrapper == null", this.GetType().FullName));
            }

            // With ImageInCount 300, images 0 through 299 by count are accepted and a 301st call
            // throws before reaching the wrapper.
            if (m_ProcessedImages >= m_Params.ImageInCount)
            {
                throw new TaskException(new TaskError("CalibrationGeometricProcessImageCountError", 
                    "Process image received more images than the " + m_Params.ImageInCount + " expected images.", this.GetType().FullName));
            }

            // The index is checked separately from the count and must lie in 0 to ImageInCount -
            // 1; arrival order is not checked.
            if (imageIn.Index < 0 || imageIn.Index >= m_Params.ImageInCount)
            {
                throw new TaskException(new TaskError("CalibrationGeometricProcessImageIndexError",
                    "Index " + imageIn.Index + " of input image in process image is out of range.", this.GetType().FullName));
            }

            /* call calibration function */
            double dTimeStamp = imageIn.CBInfoData.GetProjectionTimeStamp();
            // The counter is raised only after the wrapper accepts the image, so a throwing call
            // does not count toward completion.
            m_CalibrationWrapper.ProcessImage(imageIn.Data, dTimeStamp, imageIn.Index);
            m_ProcessedImages++;
        }

       
        public string FinalProcessing()
        {
            Logger logger = new Logger("CalibrationGeometricPlugin");

            // An incomplete run skips CalcMatrices entirely; with zero images the wrapper was
            // never created, and this branch keeps it from being used.
            if (m_ProcessedImages < m_Params.ImageInCount)
            {
                // Not all images processed, force quality to 0
                m_GeometricCalibParams.Quality = 0;
                // Clearing the name means the returned XML carries no parameter file name for an
                // incomplete run.
                m_GeometricCalibParams.GeometricParamFilename = "";
            }
            else
            {
                // all images processed
                m_CalibrationWrapper.CalcMatrices(m_GeometricCalibParams);

                // Too few images processed, force quality to zero
                if (m_ProcessedImages < 200)
                {
                    // In this branch the processed count equals ImageInCount, so a full run of 150
                    // expected images still computes matrices but reports quality 0.
                    m_GeometricCalibParams.Quality = 0;
                }
            }

            // Only save geometricCalibration data if output directory exists
            if (Directory.Exists(m_Params.DestinationPath))
            {
                /* Save out the sensor Calibration */
                // Without any processed image there is no wrapper and so no sensor, diaphragm or
                // shading2 result.
                CalibrationSensorParams calibSensorResults = m_CalibrationWrapper == null ? null : m_CalibrationWrapper.GetSensorCalibrationResults();
                // Each result set is optional; a null from the wrapper skips both its XML file and
                // its bin file.
                if (calibSensorResults != null)
                {
                    GenericSerializer<CalibrationSensorParams>.SaveXml(calibSensorResults, System.IO.Path.Combine(m_Params.DestinationPath, SENSOR_PARAM_RESULT));
                    string sensorWithHeader = GenericSerializer<CalibrationSensorParams>.GetXmlString(calibSensorResults);
                    // The bin file is written from the same serialized XML string, so the XML and
                    // bin outputs hold the same content.
                    GeometricParametersIO.WriteSensorBin(System.IO.Path.Combine(m_Params.DestinationPath, SENSOR_BIN), sensorWithHeader);
                }

                /* Save out the diaphragm Calibration */
                CalibrationDiaphragmParams calibDiaphragmResults = m_CalibrationWrapper == null ? null : m_CalibrationWrapper.GetDiaphragmCalibrationResults();
                if (calibDiaphragmResults != null)
                {
                    GenericSerializer<CalibrationDiaphragmParams>.SaveXml(calibDiaphragmResults, System.IO.Path.Combine(m_Params.DestinationPath, DIAPHRAGM_PARAM_RESULT));
                    string diaphragmWithHeader = GenericSerializer<CalibrationDiaphragmParams>.GetXmlString(calibDiaphragmResults);
                    GeometricParametersIO.WriteDiaphragmBin(System.IO.Path.Combine(m_Params.DestinationPath, DIAPHRAGM_BIN), diaphragmWithHeader);
                }

                /* Save out the shading2 Calibration */
                CalibrationShading2Params calibShading2Results = m_CalibrationWrapper == null ? null : m_CalibrationWrapper.GetShading2CalibrationResults();
                if (calibShading2Results != null)
                {
                    GenericSerializer<CalibrationShading2Params>.SaveXml(calibShading2Results, System.IO.Path.Combine(m_Params.DestinationPath, SHADING2_PARAM_RESULT));
                    string shading2WithHeader = GenericSerializer<CalibrationShading2Params>.GetXmlString(calibShading2Results);
                    GeometricParametersIO.WriteShading2Bin(System.IO.Path.Combine(m_Params.DestinationPath, SHADING2_BIN), shading2WithHeader);
                }

                // Save the results to XML
                if (m_GeometricCalibParams.NumValidMatrices > 0 || m_Params.ImageInCount > 3)
                {
                    // Written when any matrix is valid or more than three images were expected, so
                    // an incomplete run of 300 expected images still saves its quality 0 result.
                    GenericSerializer<CalibrationGeometricParams>.SaveXml(m_GeometricCalibParams, System.IO.Path.Combine(m_Params.DestinationPath, GEOM_PARAM_RESULT));
                }
            }

            // Return XML params
            return GenericSerializer<CalibrationGeometricParams>.GetXmlString(m_GeometricCalibParams);
        }

        /// <summary>
        /// Nulling the field after Dispose makes a second Release do nothing, and a later
        /// ProcessImage past the first image fails the wrapper null check.
        /// </summary>
        public void Release()
        {
            // Release Calibration wrapper
            if (m_CalibrationWrapper != null)
            {
                m_CalibrationWrapper.Dispose();
                m_CalibrationWrapper = null;
            }
        }

        public object GetTaskVolume()
        {
            // No volume is produced here; the results leave only as files and as the returned XML.
            return null;
        }

        public bool SetProgressReceiver(ProgressReceiverDelegate progressReceiver)
        {
            // Returning false tells the caller that progress reporting is not supported.
            return false;
        }
    }
}
