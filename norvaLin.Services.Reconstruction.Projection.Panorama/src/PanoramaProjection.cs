/*
 * Turns a reconstructed volume into one panoramic projection image by handing the work to a
 * PanoramaControllerWrapper. Callers set ProjectionParams, then call Initialize, pass the volume
 * to ProcessVolume, and call Finish. Initialize creates the wrapper that the other two methods
 * require, and Release disposes it. Finish mirrors the wrapper's result left to right, pads it so
 * both sides are multiples of 4, and writes the padded size back into ProjectionParams and the
 * returned XML.
 */
using System;

using norvaLin.DataController;
using norvaLin.Services.Threading;
using norvaLin.Services.Reconstruction;
using norvaLin.Services;

namespace norvaLin.Services.Reconstruction.Projection.Panorama
{
    public class PanoramaProjection : IProjectionPlugin
    {
        private string m_Name = "PanoramaProjection";
        public string Name
        {
            get { return m_Name; }
        }

        ProjectionParams m_ProjParams;
        public ProjectionParams ProjectionParams
        {
            get { return m_ProjParams; }
            set { m_ProjParams = value; }
        }

        /// <summary>
        /// Created by Initialize and null before that and after Release; the guards in
        /// ProcessVolume and Finish check this.
        /// </summary>
        PanoramaControllerWrapper m_PanWrapper;

        /// <summary>
        /// Throws TaskException if the parameters are unset or VolSizeZ is below 1. Otherwise it
        /// configures a new wrapper from the XML, the scan ID and the volume and voxel sizes, and
        /// returns the wrapper's properties as XML.
        /// </summary>
        public string Initialize(string parameters)
        {
            if (m_ProjParams == null)
            {
                TaskError taskError = new TaskError("PanoramaProjectionInitProjParamsError", "Projection params have not been set.", this.GetType().FullName);
                throw new TaskException(taskError);
            }

            int volSlicesCount = m_ProjParams.FBPParams.VolSizeZ;
            if (volSlicesCount < 1)
            {
                TaskError taskError = new TaskError("PanoramaProjectionInitVolSlicesCountError", "No volume slices count in input paramters.", this.GetType().FullName);
                throw new TaskException(taskError);
            }

            m_PanWrapper = new PanoramaControllerWrapper();
            m_PanWrapper.SetPropertiesFromXML(parameters);
            m_PanWrapper.SetScanID(m_ProjParams.FBPParams.ScanID);
            m_PanWrapper.SetSlicesParams(m_ProjParams.FBPParams.VolSizeX, m_ProjParams.FBPParams.VolSizeY, m_ProjParams.FBPParams.VolSizeZ,
                                            m_ProjParams.FBPParams.VoxelSizeX, m_ProjParams.FBPParams.VoxelSizeY, m_ProjParams.FBPParams.VoxelSizeZ);

            // The output bit depth in the shared parameters is set to 12, whatever the parameters
            // held before.
            m_ProjParams.ImageOutBitDepth = 12;

            return m_PanWrapper.GetXMLFromProperties();
        }

        public void ProcessVolume(TaskVolume volIn)
        {
            if (m_PanWrapper == null)
            {
                TaskError taskError = new TaskError("PanoramaProjectionProcessWrapperError", "PanoramaWrapper is not initialized", this.GetType().FullName);
                throw new TaskException(taskError);
            }

            // The wrapper only receives the volume here; the projection is computed in Finish.
            m_PanWrapper.SetVolume(volIn);
        }

        public norvaLin.Services.Threading.TaskImage Finish(out string resultXml)
        {
            // compute projection
            if (m_PanWrapper == null)
            {
                TaskError taskError = new TaskError("PanoramaProjectionFinishWrapperError", "PanoramaWrapper is not initialized", this.GetType().FullName);
                throw new TaskException(taskError);
            }

            m_PanWrapper.Compute(m_ProjParams.FBPParams.VoxelSizeX, m_ProjParams.FBPParams.VoxelSizeY, m_ProjParams.FBPParams.VoxelSizeZ, false);

            // getProjection
            int projSizeX = 0, projSizeY = 0;
            TaskImage projection = new TaskImage();
            // The wrapper writes the unpadded size through the ref arguments, and these values are
            // kept so the XML tags can be found later.
            projection.Data = m_PanWrapper.GetResultImage(ref projSizeX, ref projSizeY);
            projection.SizeX = (uint)projSizeX;
            projection.SizeY = (uint)projSizeY;

            projection = FlipImage(projection);
            projection = SizeDivBy4(projection);

            // The output size recorded in the parameters is the padded size of the returned image.
            m_ProjParams.ImageOutSizeX = projection.SizeX;
            m_ProjParams.ImageOutSizeY = projection.SizeY;

            resultXml = m_PanWrapper.GetXMLFromProperties();
            // Only the text "<ProjSizeX>" followed by the unpadded number is replaced; for
            // example, 501 becomes 504.
            resultXml = resultXml.Replace("<ProjSizeX>" + projSizeX, "<ProjSizeX>" + projection.SizeX);
            resultXml = resultXml.Replace("<ProjSizeY>" + projSizeY, "<ProjSizeY>" + projection.SizeY);

            return projection;
        }

        private TaskImage FlipImage(TaskImage panImage)
        {
            TaskImage flippedImage = new TaskImage(panImage.SizeX, panImage.SizeY, 0);
            for (long i = 0; i < panImage.SizeY; i++)
            {
                for (long j = 0; j < panImage.SizeX; j++)
                {
                    // Mirrors each row horizontally: with a width of 5, column 0 goes to column 4
                    // and column 4 goes to column 0, while row order stays the same.
                    flippedImage.Data[i * panImage.SizeX + (panImage.SizeX - j - 1)] = panImage.Data[i * panImage.SizeX + j];
                }
            }
            return flippedImage;
        }

        private TaskImage SizeDivBy4(TaskImage inImage)
        {
            // An image that is already aligned is returned as the same instance, with no copy
            // made.
            if (inImage.SizeX % 4 == 0 && inImage.SizeY % 4 == 0)
            {
                return inImage;
            }

            // Rounds up to the next multiple of 4, so 501 gives 504/4*4 = 504 and 500 stays 500.
            uint sizeXNew = (inImage.SizeX + 3) / 4 * 4;
            uint sizeYNew = (inImage.SizeY + 3) / 4 * 4;

            TaskImage newImage = new TaskImage(sizeXNew, sizeYNew, 0);

            for (long i = 0; i < inImage.SizeY; i++)
            {
                // Each row is copied to the start of a wider row. The padding columns on the right
                // and the extra rows at the bottom keep the values the constructor gave them.
                Array.Copy(inImage.Data, i * inImage.SizeX, newImage.Data, i * newImage.SizeX, inImage.SizeX);
            }
            return newImage;
        }

        /// <summary>
        /// After Release, ProcessVolume and Finish throw until Initialize runs again, and a second
        /// Release does nothing.
        /// </summary>
        public void Release()
        {
            if (m_PanWrapper != null)
            {
                m_PanWrapper.Dispose();
            }

            m_PanWrapper = null;
        }
    }
}
