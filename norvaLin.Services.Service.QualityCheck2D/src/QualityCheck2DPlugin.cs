/*
 * Runs a 2D image quality check on the first image of a task: a grey-window check and an SNR
 * check, each against a reference value with lower and upper limits. It also writes a
 * shading-corrected copy of that image. The public Initialize parses the XML command into task
 * parameters and QualityCheck2DParams, then the private Initialize builds the native check module
 * and a shading plugin and writes the parameters to disk. ProcessImage stores both check results
 * in the shared QualityCheck2DParams, and FinalProcessing saves them and returns them as XML.
 * Release frees the module and plugin.
 */
using System;
using System.Xml;
using System.IO;
using norvaLin.Services.Reconstruction.FBP;
using norvaLin.Services.Threading;
using norvaLin.Services.Correction.Shading;
using norvaLin.Utilities.Logging;
using norvaLin.Services.IO;


namespace norvaLin.Services.Service.QualityCheck
{
    public class QualityCheck2DPlugin : IProcessingPlugin, IGenericPlugin
    {

        string m_Name = "QualityCheck2D";

        TaskParams m_Params;
        QualityCheck2DParams m_QCParams;
        String m_xmlParameters;
        /// <summary>
        /// Counts handled images; ProcessImage only raises it from 0 to 1, so only the first image
        /// is checked and later images pass through untouched.
        /// </summary>
        int m_ProcessedImages;

        /// <summary>
        /// Created by the private Initialize and disposed in Release; ProcessImage refuses to run
        /// while it is null.
        /// </summary>
        HiLib.Services.QualityCheck2DWrapper m_QC;
        CorrectionShadingPlugin m_ShadingPlugin;
        /// <summary>
        /// Filled through the shading plugin's out parameter; its pixel data is then changed in
        /// place before being written.
        /// </summary>
        TaskImage m_ShadingCorrectedImage;

        #region IProcessingPlugin Members

        public ITaskParams Params
        {
            get
            {
                // Creates empty TaskParams when Initialize has not run yet; Initialize later
                // replaces this object.
                if (m_Params == null)
                {
                    m_Params = new TaskParams();
                }
                return m_Params;
            }
        }


        /// <summary>
        /// Inizalize the Quality Check 2D
        /// </summary>
        public void Initialize(ITaskParams ParentParams, string parameters)
        {
            // parameters has two nodes. First is Services.Threading.TaskParams, which should be
            // the same as Parentparams with correct filename, secound if CustomPlugin/CustomPluginParams
            // which has the QualityCheck2DParams in it.

            #region TaskParams

            XmlDocument inputParams = new XmlDocument();
            inputParams.LoadXml(parameters);

            // Matches TaskParams under any Custom element in the document; exactly one match is
            // required.
            XmlNodeList nodes = inputParams.DocumentElement.SelectNodes("/descendant-or-self::Custom/TaskParams");
            if (nodes.Count != 1)
            {
                throw new TaskException(new TaskError(Name, "There is less or more than one CustomParams in input command." + parameters, GetType().FullName));
            }

            m_Params = GenericSerializer<TaskParams>.FromXmlString(nodes.Item(0).OuterXml);
            // Values missing from the command are taken from the parent parameters.
            m_Params.InheritFrom(ParentParams);
            // The backslash is appended unconditionally.
            m_Params.DestinationPath = m_Params.DestinationPath + "\\";
            #endregion TaskParams

            #region QualityCheck2DParams

            nodes = inputParams.DocumentElement.SelectNodes("/descendant-or-self::CustomPlugin/CustomPluginParams");
            if (nodes.Count != 1)
            {
                throw new TaskException(new TaskError(Name, "CustomPluginParams not found in plugin params.", GetType().FullName));
            }

            // The raw command is kept so the private Initialize can save a copy with its
            // TaskParams child replaced.
            m_xmlParameters = parameters;
            m_QCParams = GenericSerializer<QualityCheck2DParams>.FromXmlStringParamsOnly(nodes.Item(0).OuterXml);
            #endregion QualityCheck2DParams

            // initializes QualityCheck2D-module
            Initialize();
        }

        /// <summary>
        /// Initializes Quality Check 2D with given m_QCParam.
        /// </summary>
        private void Initialize()
        {
            // An earlier check module and shading plugin are released first.
            Release();
            m_QC = new HiLib.Services.QualityCheck2DWrapper();
            // The module is sized from the task's input width and height, cast to int, and limited
            // to the configured ROI.
            m_QC.Init((int)m_Params.ImageInSizeX, (int)m_Params.ImageInSizeY, m_QCParams.ROI);

            // Create as well the shadingplugin since it is needed to save the 2dimage
            m_ShadingPlugin = new CorrectionShadingPlugin();
            m_ShadingPlugin.CorrectionParams = new norvaLin.Services.Correction.CorrectionParams();
            m_ShadingPlugin.CorrectionParams.ImageInBitDepth = m_Params.ImageInBitDepth;
            m_ShadingPlugin.CorrectionParams.ImageInSizeX = m_Params.ImageInSizeX;
            m_ShadingPlugin.CorrectionParams.ImageInSizeY = m_Params.ImageInSizeY;
            m_ShadingPlugin.CorrectionParams.CalibrationPath = m_Params.CalibrationPath;
            // The empty element gives no settings; the plugin relies on the CorrectionParams
            // assigned just above.
            m_ShadingPlugin.Initialize("<CorrectionPluginParams></CorrectionPluginParams>");

            string dest = QualityFolder.CreateFolder(m_Params);
            // Saves the parameters before any results exist; FinalProcessing later overwrites this
            // same file with the results.
            GenericSerializer<QualityCheck2DParams>.SaveXml(m_QCParams, Path.Combine(dest, "QualityCheck2DResult.xml"));
            string customParams = Path.Combine(Params.DestinationPath, Params.ScanID + "_custom.xml");
            // Writes the stored command, with the current TaskParams in place of the original
            // child, as ScanID plus "_custom.xml" in the destination folder.
            GenericSerializer<TaskParams>.ReplaceChildAndSave(m_Params, m_xmlParameters, customParams);
        }

        /// <summary>
        /// Uses QualityCheck2D dll to check images.
        /// </summary>
        public void ProcessImage(TaskImage imageIn)
        {
            Logger logger = new Logger("Service.QualityCheck2D");
            if (imageIn == null)
            {
                throw new TaskException(new TaskError("Quality2DProcessImageError",
                    "Input image is null", GetType().FullName));
            }

            if (m_QC == null || m_ShadingPlugin == null)
            {
                throw new TaskException(new TaskError("Quality2DProcessImageNotInitializedError",
                    "QualityCheck2DPlugin was not initialized.", GetType().FullName));
            }
            if (m_ProcessedImages == 0)
            {
                // The counter is raised before the try, so a failing first image is not retried on
                // the next call.
                m_ProcessedImages++;
                try
                {
                    // Image properties override the task parameters, so the reinitialization below
                    // uses the image's own size.
                    m_Params.InheritFromImage(imageIn);
                    // Re-running Initialize releases the check module and shading plugin made
                    // earlier and creates new ones. It also rewrites the result and custom XML
                    // files.
                    Initialize();

                    // If GWparam or SNRparam is null, the resulting exception is caught below and
                    // only logged.
                    m_QCParams.GWparam.SetResult(m_QC.CheckGW(
                        imageIn.Data,
                        m_QCParams.GWparam.Reference,
                        m_QCParams.GWparam.LowerLimit,
                        m_QCParams.GWparam.UpperLimit));

                    m_QCParams.SNRparam.SetResult(m_QC.CheckSNR(
                        imageIn.Data,
                        m_QCParams.SNRparam.Reference,
                        m_QCParams.SNRparam.LowerLimit,
                        m_QCParams.SNRparam.UpperLimit));

                    // Create a shading corrected image
                    m_ShadingPlugin.ProcessImage(imageIn, out m_ShadingCorrectedImage);
                    if (m_ShadingCorrectedImage == null)
                    {
                        throw new TaskException(new TaskError("Quality2DProcessImageError",
                            "Could not do shading correction on image.", GetType().FullName));
                    }
                    // need to change all with intesity 65535 to 0
                    uint highIntensity = 65535;
                    // Scans SizeX times SizeY entries, for example 12 for a 4 by 3 image, setting
                    // each pixel equal to 65535 to 0.
                    for (int i = 0; i < m_ShadingCorrectedImage.SizeX * m_ShadingCorrectedImage.SizeY; i++)
                    {
                        if (m_ShadingCorrectedImage.Data[i] == highIntensity)
                        {
                            m_ShadingCorrectedImage.Data[i] = 0;
                        }
                    }

                    string dest = QualityFolder.CreateFolder(m_Params);
                    // The header describes a single part image; it is written into the quality
                    // folder as QualityCheck2DShadingCor.img.
                    IMGImageFile img = new IMGImageFile(m_ShadingCorrectedImage.SizeX, m_ShadingCorrectedImage.SizeY);

                    img.CBTag.NoOfPartImages = 1;
                    img.CBTag.PartImageNo = 1;
                    img.CBTag.strProgramBaseName = "QualityCheck2DPlugin";

                    img.Write(dest + "\\QualityCheck2DShadingCor.img", m_ShadingCorrectedImage.Data);

                }
                catch (Exception e)
                {
                    // Only the message is logged and nothing is rethrown, so ProcessImage returns
                    // normally, keeping any results set before the failure.
                    logger.Error("Exception in alogrithm: " + e.Message);
                }

            }

        }

        /// <summary>
        /// Saves QualityCheck2DParams to file and outputs them as string.
        /// </summary>
        public string FinalProcessing()
        {
            // m_QCParams is set only by the public Initialize, so this fails if that was never
            // called.
            if (m_QCParams == null)
            {
                throw new TaskException(new TaskError("Quality2DReleaseNoInitError",
                    "QualityCheck2DPlugin was not initialized.", GetType().FullName));
            }
            string dest = QualityFolder.CreateFolder(m_Params);
            GenericSerializer<QualityCheck2DParams>.SaveXml(m_QCParams, dest + "\\QualityCheck2DResult.xml");
            // Returns the same parameters, including any check results, that were just saved.
            return GenericSerializer<QualityCheck2DParams>.GetXmlString(m_QCParams);
        }

        /// <summary>
        /// Releases the m_QC and m_ShadingPlugin-objects.
        /// </summary>
        public void Release()
        {
            if (m_ShadingPlugin != null)
            {
                m_ShadingPlugin.Release();
                // Fields are set to null so repeated calls, including the one inside Initialize,
                // skip parts already released.
                m_ShadingPlugin = null;
            }
            if (m_QC != null)
            {
                m_QC.Dispose();
                m_QC = null;
            }
        }

        public object GetTaskVolume()
        {
            // No volume is produced by this plugin.
            return null;
        }

        public bool SetProgressReceiver(ProgressReceiverDelegate progressReceiver)
        {
            // The receiver is not stored and false is returned.
            return false;

        }
        public string Name { get { return m_Name; } }

        #endregion
    }
}
