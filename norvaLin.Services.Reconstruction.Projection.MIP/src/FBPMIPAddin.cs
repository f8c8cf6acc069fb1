/*
 * Wraps a CephControllerWrapper as a projection plugin that turns a volume into one 2D image.
 * Callers set ProjectionParams, then call Initialize, ProcessVolume, Finish and Release in that
 * order. The wrapper created in Initialize is the state these calls share, and ProcessVolume and
 * Finish throw until it exists. Finish computes the projection, mirrors each row, pads both sizes
 * to multiples of 4 and returns the image with the wrapper's XML adjusted to match.
 */
using System;
using norvaLin.Services.Threading;
using norvaLin.Services;
using norvaLin.DataController;

namespace norvaLin.Services.Reconstruction.Projection.Ceph
{
    public class FBPMIPAddin:IProjectionPlugin
    {
        private string m_Name = "FBPProjAddin";
        private ProjectionParams m_ProjParams;
        private CephControllerWrapper m_MIPWrapper;

        public string Name
        {
            get
            {
                return m_Name;
            }
        }

        public ProjectionParams ProjectionParams
        {
            get
            {
                return m_ProjParams;
            }
            set
            {
                m_ProjParams = value;
            }
        }

        /// <summary>
        /// Throws before creating any wrapper unless ProjectionParams is set and VolSizeZ is at
        /// least 1. Volume geometry comes from FBPParams, and the output bit depth is forced to 12
        /// on the shared params object. The returned XML reflects the wrapper after all these
        /// settings.
        /// </summary>
        public string Initialize(string parameters)
        {
            if(m_ProjParams == null)
                throw new TaskException(new TaskError("CephProjectionIniProjParamsError", "Projection params have not been set.", this.GetType().FullName));

            int NSlices = m_ProjParams.FBPParams.VolSizeZ;
            if(NSlices < 1)
                throw new TaskException(new TaskError("CephProjectionInitVolSlicesCountError", "No volume slices count in input paramters.",this.GetType().FullName));

            m_MIPWrapper = new CephControllerWrapper();
            m_MIPWrapper.SetPropertiesFromXML(parameters);
            m_MIPWrapper.SetScanID(m_ProjParams.FBPParams.ScanID);
            m_MIPWrapper.SetSlicesParams(m_ProjParams.FBPParams.VolSizeX, m_ProjParams.FBPParams.VolSizeY, m_ProjParams.FBPParams.VolSizeZ, m_ProjParams.FBPParams.VoxelSizeX, m_ProjParams.FBPParams.VoxelSizeY, m_ProjParams.FBPParams.VoxelSizeZ);

            m_ProjParams.ImageOutBitDepth = 12;
            
            double angleX = -1.9198621771937625;
            double angleY = -0.17453292519943295;
            m_MIPWrapper.SetRotation(angleX , angleY);

            return m_MIPWrapper.GetXMLFromProperties();
        }

        public void ProcessVolume(TaskVolume volIn)
        {
            if (m_MIPWrapper == null)
                throw new TaskException(new TaskError("MIPProjectionProcessVolumeError", "MIPWrapper is not initialized", this.GetType().FullName));
            
            
            // Only hands the volume to the wrapper; the projection itself is computed later, in
            // Finish.
            m_MIPWrapper.SetVolume(volIn);
            return;
        }

        public TaskImage Finish(out string resultXml)
        {
            if (m_MIPWrapper == null)
                throw new TaskException(new TaskError("MIPProjectionFinishError", "MIPWrapper is not initialized", this.GetType().FullName));

            bool isCephImage = true;
            // The second-to-last flag is the negation of isCephImage, so it is false here.
            m_MIPWrapper.Compute(m_ProjParams.FBPParams.VoxelSizeX, m_ProjParams.FBPParams.VoxelSizeY, m_ProjParams.FBPParams.VoxelSizeZ,
                false, !isCephImage,true);
            int projWidth = 0;
            int projHeight = 0;
            TaskImage panImage = new TaskImage();
            panImage.Data = m_MIPWrapper.GetResultImage(ref projWidth, ref projHeight);
            panImage.SizeX = (uint)projWidth;
            panImage.SizeY = (uint)projHeight;

            //Rk: The image has to be flipped
            panImage = FlipImage(panImage);

            panImage = SizeDivBy4(panImage);
            resultXml = m_MIPWrapper.GetXMLFromProperties();
            resultXml = resultXml.Replace("CephParams", "MIPParams");
            // The size tags change only when padding changed the size; for example, a width of 509
            // turns "<ProjSizeX>509" into "<ProjSizeX>512".
            resultXml = resultXml.Replace("<ProjSizeX>" + projWidth, "<ProjSizeX>" + panImage.SizeX);
            resultXml = resultXml.Replace("<ProjSizeY>" + projHeight, "<ProjSizeY>" + panImage.SizeY);
            return panImage;
        }

        public void Release()
        {
            // Setting the field to null afterwards makes a second Release do nothing and makes
            // later ProcessVolume or Finish calls throw.
            if (m_MIPWrapper != null)
                m_MIPWrapper.Dispose();
            m_MIPWrapper = null;
        }

        private TaskImage SizeDivBy4(TaskImage inImage)
        {
            //Output image size need to be divisable with 4; Otherwise Dicom will fails.
            if (inImage.SizeX % 4 == 0 && inImage.SizeY % 4 == 0)
                return inImage; //no need to change
            // Rounds up to the next multiple of 4; for example, 509 gives ((509+3)/4)*4 = 512.
            // Rows are copied into the top-left of the larger image, and extra columns and rows
            // keep what the new image was created with.
            uint newX = ((inImage.SizeX + 3) / 4) * 4;
            uint newY = ((inImage.SizeY + 3) / 4) * 4;

            TaskImage outImage = new TaskImage(newX, newY, 0);
            for (int y = 0; y < inImage.SizeY; y++)
            {
                System.Array.Copy(inImage.Data, y * inImage.SizeX, outImage.Data, y * outImage.SizeX, inImage.SizeX);
            }
            return outImage;
        }

        private TaskImage FlipImage(TaskImage panImage)
        {
            TaskImage retImage = new TaskImage(panImage.SizeX, panImage.SizeY, 0);
            for (int indY = 0; indY < panImage.SizeY; indY++)
            {
                for (int indX = 0; indX < panImage.SizeX; indX++)
                {
                    // Mirrors each row left to right; with SizeX 5, the pixel at indX 0 lands at
                    // index 4 of the same row, and indX 4 lands at 0.
                    retImage.Data[indY * panImage.SizeX + panImage.SizeX - indX - 1] = panImage.Data[indY * panImage.SizeX + indX];
                }
            }
            return retImage;
        }
    }
}
