/*
 * Adapts a panorama controller wrapper to the projection plugin interface, taking a reconstructed
 * volume to a single 2D image. The caller sets ProjectionParams, then calls Initialize,
 * ProcessVolume, Finish and Release in that order. Initialize creates the logger and the wrapper,
 * and fills the wrapper from the XML parameters and the volume geometry. ProcessVolume and Finish
 * then work through that wrapper and throw a TaskException if it is missing.
 */
using norvaLin.Services.Threading;
using norvaLin.DataController;
using norvaLin.Utilities.Logging;

namespace norvaLin.Services.Reconstruction.Projection.Panorama
{
    public class TDIPanoramaProjection : IProjectionPlugin
    {
        string m_Name = "TDIPanoramaProjection";
        public string Name
        {
            get { return m_Name; }
        }

        /// <summary>
        /// Must be assigned before Initialize, which rejects null and also writes back into it.
        /// </summary>
        ProjectionParams m_ProjParams;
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
        /// Created by Initialize and disposed and cleared by Release, so ProcessVolume and Finish
        /// fail after Release until Initialize runs again.
        /// </summary>
        TDIPanoramaControllerWrapper m_PanWrapper;


        Logger m_Logger;


        public string Initialize(string parameters)
        {
            m_Logger = new Logger(m_Name);
            m_Logger.Info(" TDIPanoramaProjection Plugin Initialize\n");
            
            if (m_ProjParams == null)
                throw new TaskException(new TaskError("PanoramaProjectionInitProjParamsError", "Projection params have not been set.", this.GetType().FullName));

            int numVolSlices = m_ProjParams.FBPParams.VolSizeZ;
            

            // A volume needs at least one Z slice, so a value of zero or a negative one stops
            // initialization here, before any wrapper is created.
            if (numVolSlices < 1)
                throw new TaskException(new TaskError("PanoramaProjectionInitVolSlicesCountError", "No volume slices count in input paramters.", this.GetType().FullName));

            m_PanWrapper = new TDIPanoramaControllerWrapper();
            m_PanWrapper.SetPropertiesFromXML(parameters);

            m_PanWrapper.SetScanID(m_ProjParams.FBPParams.ScanID);

            m_PanWrapper.SetSlicesParams(m_ProjParams.FBPParams.VolSizeX, 
                                         m_ProjParams.FBPParams.VolSizeY, 
                                         m_ProjParams.FBPParams.VolSizeZ, 
                                         m_ProjParams.FBPParams.VoxelSizeX, 
                                         m_ProjParams.FBPParams.VoxelSizeY, 
                                         m_ProjParams.FBPParams.VoxelSizeZ);

            // Changes the shared params object, so the caller sees a 12-bit output depth after
            // this returns.
            m_ProjParams.ImageOutBitDepth = 12u;


            // The returned XML reflects the wrapper's properties after the parameters and geometry
            // above were applied.
            return m_PanWrapper.GetXMLFromProperties();
        }

        public void ProcessVolume(TaskVolume volIn)
        {
            m_Logger.Info(" TDIPanoramaProjection ProcessVolume\n");

            if (m_PanWrapper == null)
                throw new TaskException(new TaskError("PanoramaProjectionProcessWrapperError", "PanoramaWrapper is not initialized", this.GetType().FullName));

            m_PanWrapper.SetVolume(volIn);
        }

        public TaskImage Finish(out string resultXml)
        {
            // compute final image from computed volume

            if (m_PanWrapper == null)
                throw new TaskException(new TaskError("PanoramaProjectionFinishWrapperError", "PanoramaWrapper is not initialized", this.GetType().FullName));

            m_Logger.Info("TDIPanoramaProjection Compute start\n");

            // Runs on the volume given earlier to ProcessVolume, using the same voxel sizes that
            // Initialize passed to the wrapper.
            m_PanWrapper.Compute(m_ProjParams.FBPParams.VoxelSizeX, m_ProjParams.FBPParams.VoxelSizeY, m_ProjParams.FBPParams.VoxelSizeZ, false);
            m_Logger.Info("TDIPanoramaProjection Compute end\n");

            int width = 0;
            int height = 0;

            TaskImage im = new TaskImage();
            // The wrapper fills in width and height through the ref arguments, so both stay 0
            // until this call returns.
            im.Data = m_PanWrapper.GetResultImage(ref width, ref height);
            im.SizeX = (uint)width;
            im.SizeY = (uint)height;

           
            resultXml = m_PanWrapper.GetXMLFromProperties();

            return im;
        }

        public void Release()
        {
            // Calling this a second time does nothing, because the field is cleared after
            // disposal.
            if (m_PanWrapper != null)
            {
                m_PanWrapper.Dispose();
                m_PanWrapper = null;
            }
        }
    }
}
