/*
 * Reconstructs a volume from projection images through FBP slicing and runs image-quality checks
 * on the input and on the result. Initialize(parent, xml) must run first. ProcessImage is then
 * called once per projection up to ImageInCount, then FinalProcessing, then Release. One chosen
 * projection gets a gray-value check as it arrives. After all projections, the three middle slices
 * are reconstructed, and low-contrast, MTF10 and SNR checks run on the sagittal slice. The counter
 * m_ProcessedImages, the slicing object and the QualityCheck3DParams instance carry state across
 * these calls. The filled parameters are saved to the quality folder and returned as XML.
 */
using System;
using System.Linq;
using System.Xml.Serialization;

using norvaLin.Services.Threading;
using norvaLin.Services.Reconstruction.FBP;
using norvaLin.Services.IO;
using norvaLin.Services.Reconstruction;
using norvaLin.Utilities.Logging;

namespace norvaLin.Services.Service.QualityCheck
{
    public class QualityCheck3DPlugin : IProcessingPlugin, IGenericPlugin
    {
        #region members

        private string m_Name = "QualityCheck3D";
        /// <summary>
        /// Picks the middle slice on each axis. With VolSizeZ 512 the index is 256. With 511 it is
        /// (int)255.5 = 255.
        /// </summary>
        private const double slicePos = 0.5;
        private FBPLibParams m_Params = null;
        private QualityCheck3DParams m_QCParams;
        private string m_xmlParameters;

        private int m_ProcessedImages;
        private FBPLibSlicing m_FBPSlicing;

        #endregion members

        #region IProcessingPlugin members

        /// <summary>
        /// Creates an empty FBPLibParams on first access, so callers get a non-null object even
        /// before Initialize, which replaces it.
        /// </summary>
        public ITaskParams Params
        {
          get 
          {
            if (m_Params == null)
              m_Params = new FBPLibParams();
            return m_Params;
          }
        }

        /// <summary>
        /// The procedure XML must contain exactly one Custom/FBPLibParams node and one
        /// CustomPlugin/CustomPluginParams node at any depth, or a TaskException is thrown. The
        /// full XML is kept so it can be written back with the updated FBP parameters.
        /// </summary>
        public void Initialize(ITaskParams ParentParams, string parameters)
        {
            // parameters is a complete plugin procedure. get FBPLib params and QualityCheck3D params from 'custom'
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(parameters);
            System.Xml.XmlNodeList nodes = doc.DocumentElement.SelectNodes("/descendant-or-self::Custom/FBPLibParams");
            if(nodes.Count != 1)
            {
                throw new TaskException(new TaskError(Name, "There is less or more than one FBPLibParams in input command.", GetType().FullName));
            }
            m_Params = GenericSerializer<FBPLibParams>.FromXmlString(nodes.Item(0).OuterXml);
            // ParkerGradientCorrection is forced off after inheriting from the parent, so the
            // parent cannot switch it back on. The trailing backslash lets file names be appended
            // directly to DestinationPath later.
            m_Params.InheritFrom(ParentParams);
            m_Params.ParkerGradientCorrection = false;
            m_Params.DestinationPath += @"\";

            nodes = doc.DocumentElement.SelectNodes("/descendant-or-self::CustomPlugin/CustomPluginParams");
            if(nodes.Count != 1)
            {
                throw new TaskException(new TaskError(Name, "CustomPluginParams not found in plugin params.", GetType().FullName));
            }
            m_xmlParameters = parameters;
            m_QCParams = GenericSerializer<QualityCheck3DParams>.FromXmlStringParamsOnly(nodes.Item(0).OuterXml);

          Initialize();
        }

        /// <summary>
        /// Runs both from the public Initialize and again on the first image, after the image sizes
        /// are inherited. Each run creates a fresh FBPLibSlicing, resets the image counter and
        /// rewrites the initial result and parameter files.
        /// </summary>
        private void Initialize()
        {
            // One slice per axis is requested, at the same middle indices FinalProcessing later
            // reads back.
            int[] slicesXNo = { (int)(m_Params.VolSizeX * slicePos) };
            int[] slicesYNo = { (int)(m_Params.VolSizeY * slicePos) };
            int[] slicesZNo = { (int)(m_Params.VolSizeZ * slicePos) };

            m_FBPSlicing = new FBPLibSlicing();
            m_FBPSlicing.Initialize(m_Params, slicesXNo, slicesYNo, slicesZNo);

            m_ProcessedImages = 0;
            m_QCParams.SliceResolution = m_FBPSlicing.Params.VoxelSizeX;

            string path = QualityFolder.CreateFolder(m_Params);
            GenericSerializer<QualityCheck3DParams>.SaveXml(m_QCParams, path + "\\QualityCheck3DResult.xml");

            // Writes the original procedure XML together with the current FBPLibParams to
            // ScanID_custom.xml in the destination folder.
            string name = Params.DestinationPath + Params.ScanID + "_custom.xml"; // gather all params in one text file
            GenericSerializer<FBPLibParams>.ReplaceChildAndSave(m_Params, m_xmlParameters, name);
        }

        public void ProcessImage(TaskImage imageIn)
        {
            // The first image re-initializes the plugin with sizes taken from that image, so the
            // slicing matches the actual input.
            if (m_ProcessedImages == 0)
            {
                m_Params.InheritFromImage(imageIn);
                Initialize();
            }

            if (imageIn == null || imageIn.Data.Length < 1)
            {
                throw new TaskException(new TaskError("Quality3DProcessImageIsNull", "An empty image was passed to QualityCheck3DPlugin.", GetType().FullName));
            }

            if (m_FBPSlicing == null)
            {
                throw new TaskException(new TaskError("Quality3DProcessImageNotInitializedError", "QualityCheck3DPlugin was not initialized.", GetType().FullName));
            }

            // ImageInCount is a hard cap. An extra image is rejected before it reaches the
            // slicing.
            if (m_ProcessedImages >= m_Params.ImageInCount)
            {
                throw new TaskException(new TaskError("Quality3DProcessImageImageCountError", "Too many images supplied to ProcessImage", GetType().FullName));
            }

            // The gray-value check runs at most once, on the image whose zero-based index equals
            // CheckImageNo, and only if gray-value limits are configured. That image is also saved
            // as a single-part IMG file.
            if (m_ProcessedImages == m_QCParams.CheckImageNo && m_QCParams.GWparam != null)
            {
                HiLib.Services.QualityCheck2DWrapper grayValueCheck = new HiLib.Services.QualityCheck2DWrapper();
                grayValueCheck.Init((int)m_Params.ImageInSizeX, (int)m_Params.ImageInSizeY, m_QCParams.ROI_GW);
                HiLib.Services.TestResult result = grayValueCheck.CheckGW(imageIn.Data, m_QCParams.GWparam.Reference, m_QCParams.GWparam.LowerLimit, m_QCParams.GWparam.UpperLimit);
                m_QCParams.GWparam.SetResult(result);

                string path = QualityFolder.CreateFolder(m_Params);
                IMGImageFile imgFile = new IMGImageFile(imageIn.SizeX, imageIn.SizeY);
                imgFile.CBTag.NoOfPartImages = 1;
                imgFile.CBTag.PartImageNo = 1;
                imgFile.CBTag.strProgramBaseName = "QualityCheck3DPlugin";
                imgFile.Write(path + "\\QualityCheck3DShadingCor.img", imageIn.Data);
            }

            // Every image, the checked one included, is fed to the reconstruction. The counter
            // increases afterwards, so the index is zero-based.
            m_FBPSlicing.ProcessImage(imageIn);
            m_ProcessedImages++;
        }

        /// <summary>
        /// If fewer than ImageInCount images arrived, it only warns and returns the current
        /// parameters as XML, without reconstructing or running the 3D checks.
        /// </summary>
        public string FinalProcessing()
        {
            Logger logger = new Logger("Service.QualityCheck3D");
            if (m_FBPSlicing == null)
            {
                throw new TaskException(new TaskError("Quality3DReleaseNoInitError", "QualityCheck3DPlugin was not initialized.", GetType().FullName));
            }

            if (m_ProcessedImages < m_Params.ImageInCount)
            {
                logger.Warn("Release was called before all images were processed");
                return GenericSerializer<QualityCheck3DParams>.GetXmlString(m_QCParams);
            }

            // The slices must be reconstructed here before GetSlice can return them.
            m_FBPSlicing.ProcessSlices();

            // Order is axial, coronal, sagittal. Index 2, the sagittal slice, is the one analyzed
            // below.
            TaskImage[] taskImages = new TaskImage[3];
            taskImages[0] = m_FBPSlicing.GetSlice((int)(m_Params.VolSizeZ * slicePos), FBPLibSlicing.Orientation.axi);
            taskImages[1] = m_FBPSlicing.GetSlice((int)(m_Params.VolSizeY * slicePos), FBPLibSlicing.Orientation.cor);
            taskImages[2] = m_FBPSlicing.GetSlice((int)(m_Params.VolSizeX * slicePos), FBPLibSlicing.Orientation.sag);
            
            try
            {
            HiLib.Services.QualityCheck3DWrapper ld = new HiLib.Services.QualityCheck3DWrapper();
            ld.Init(taskImages[2].Data, (int)taskImages[2].SizeX, (int)taskImages[2].SizeY);
            // The configured ROIs are the starting point. When a refined set comes back, it
            // replaces them, so both the checks and the saved XML use the refined ROIs. A null
            // result keeps the configured ones.
            HiLib.Services.QualityROIs rois = ld.SearchOptimalROIs(m_QCParams.LowContrast_ROI1, m_QCParams.LowContrast_ROI2,
                                                                    m_QCParams.ROI_MTF10, m_QCParams.ROI_SNR);
            if (rois != null)
            {
                m_QCParams.LowContrast_ROI1 = rois.ROI_LC1;
                m_QCParams.LowContrast_ROI2 = rois.ROI_LC2;
                m_QCParams.ROI_MTF10 = rois.ROI_MTF;
                m_QCParams.ROI_SNR = rois.ROI_SNR;
            }

            // The low-contrast check needs the limits of both LowContrast and LowContrastStd.
            if(m_QCParams.LowContrast != null && m_QCParams.LowContrastStd != null)
            {
                m_QCParams.LowContrast.SetResult(ld.CheckLowContrast(m_QCParams.LowContrast_ROI1, m_QCParams.LowContrast_ROI2,
                                                            m_QCParams.LowContrast.Reference, m_QCParams.LowContrast.LowerLimit,
                                                            m_QCParams.LowContrastStd.Reference, m_QCParams.LowContrastStd.LowerLimit,
                                                            m_QCParams.LowContrastStd.UpperLimit));
            }

              // ld.CheckLowContrast() will automatically NOT check for LC error, because these only give information about the remaining noise on the image
              if (m_QCParams.LowContrastStd != null)
                  m_QCParams.LowContrastStd.Passed = true;

              if (m_QCParams.MTF10 != null)
              {
                // The MTF10 measurement is given the voxel size in X as a float, so the result is
                // scaled to the reconstruction's spatial resolution.
                HiLib.Services.TestResult mtf_result = ld.CheckMTF10(m_QCParams.ROI_MTF10, m_QCParams.MTF10.Reference, m_QCParams.MTF10.LowerLimit, (float)m_Params.VoxelSizeX);
                m_QCParams.MTF10.SetResult(mtf_result);
              }

              if (m_QCParams.SNRparam != null)
              {
                HiLib.Services.TestResult snr_result = ld.CheckSNR(m_QCParams.ROI_SNR, m_QCParams.SNRparam.Reference, m_QCParams.SNRparam.LowerLimit, m_QCParams.SNRparam.UpperLimit);
                m_QCParams.SNRparam.SetResult(snr_result);
              }
            }
            catch (Exception e)
            {
              // A failing check is only logged. Results not yet set keep their previous values,
              // and saving and returning still happen.
              logger.Error("Exception in algorithm: " + e.Message);
            }

            try
            {
                // Overwrites the result XML written during initialization. The same parameters are
                // also saved under the root name QualityCheck2DParams, along with the FBP
                // parameters and the three slices.
                string path = QualityFolder.CreateFolder(m_Params);

                // save QualityCheckParams
                GenericSerializer<QualityCheck3DParams>.SaveXml(m_QCParams, path + "\\QualityCheck3DResult.xml");

                // save FBP reconstruction params
                GenericSerializer<FBPLibParams>.SaveXml(m_FBPSlicing.Params, path + "\\QualityCheckFBP.xml");

                // save resultant image file (and 2D result file
                GenericSerializer<QualityCheck3DParams>.SaveXml(m_QCParams, path + "\\QualityCheck2DResult.xml", "QualityCheck2DParams");
                for (int i=0; i<3; i++)
                {
                    IMGImageFile imgFile = new IMGImageFile(taskImages[i].SizeX, taskImages[i].SizeY);
                    imgFile.CBTag.NoOfPartImages = 3;
                    // Part numbers are 1-based, so the slices are written as parts 1, 2 and 3 of
                    // 3.
                    imgFile.CBTag.PartImageNo = (ushort)(i+1);
                    imgFile.CBTag.strProgramBaseName = "QualityCheck3DPlugin";
                    imgFile.Write(path + "\\QualityCheck3DSlice" + i + ".img", taskImages[i].Data);
                }
            }
            catch (Exception e)
            {
                // A save failure is also only logged, so the caller still receives the result XML.
                logger.Error("Exception in saving results: " + e.Message);
            }

            string resultProcedure = GenericSerializer<QualityCheck3DParams>.GetXmlString(m_QCParams);
            
            return resultProcedure;
        }

        /// <summary>
        /// After Release the slicing object is null, so a later FinalProcessing throws the
        /// not-initialized error.
        /// </summary>
        public void Release()
        {
            if(m_FBPSlicing!=null)
            {
                m_FBPSlicing.Release();
            }
            m_FBPSlicing = null;
        }


        public object GetTaskVolume()
        {
            return null; // not implemented
        }
        
        public bool SetProgressReceiver(ProgressReceiverDelegate progressReceiver)
        {
            return false; // not implemented
        }

        #endregion IProcessingPlugin members

        #region IGenericPlugin members

        /// <summary>
        /// Fixed as QualityCheck3D. It also serves as the error source in Initialize's exceptions.
        /// </summary>
        public string Name { get { return m_Name; } }
      
        #endregion
    }
}
