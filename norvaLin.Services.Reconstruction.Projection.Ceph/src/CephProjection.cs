/*
 * Adapts a CephControllerWrapper to the projection plugin interface so a host can drive it in a
 * fixed order: assign ProjectionParams, call Initialize to build and configure the wrapper from
 * XML and the volume geometry, pass the volume with ProcessVolume, call Finish to compute and
 * fetch the image, then Release to dispose of the wrapper. The parameters object is shared with
 * the caller, because Initialize and Finish write the output bit depth and image size back into
 * it.
 */
using System;
using norvaLin.DataController;
using norvaLin.Services.Threading;

namespace norvaLin.Services.Reconstruction.Projection.Ceph
{
    /// <summary>
    /// plugin class for CEPHControllerWrapper
    /// </summary>
    public class CephProjection : IProjectionPlugin
    {
        string m_Name = "CephProjection";
        ProjectionParams m_ProjParams = null;
        Object m_Host = null;
        CephControllerWrapper m_CephWrapper = null;

        #region IGenericPlugin Members

        /// <summary>
        /// a reference of the host that is used to free the
        /// plugin from the system
        /// </summary>
        public Object Host
        {
            get { return m_Host; }
            set { m_Host = value; }
        }

        /// <summary>
        /// the name of the plugin
        /// </summary>
        public String Name
        {
            get { return m_Name; }
        }

        #endregion

        #region IProjectionPlugin Members

        /// <summary>
        /// the projection parameters used for reconstruction
        /// </summary>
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
        /// initialize the projection plugin
        /// </summary>
        /// <param name="parameters"> initialization parameters </param>
        /// <returns> initialization result </returns>
        public string Initialize(String parameters)
        {
            // Initialize reads the volume geometry from these params, so they must be assigned
            // first; a VolSizeZ below 1 means there are no slices to project.
            if (m_ProjParams == null)
            {
                throw new TaskException(
                    new TaskError("CephProjectionIniProjParamsError", "Projection params have not been set.", GetType().FullName));
            }

            if (m_ProjParams.FBPParams.VolSizeZ < 1)
            {
                throw new TaskException(
                    new TaskError("CephProjectionInitVolSlicesCountError", "No volume slices count in input paramters.", GetType().FullName));
            }
            
            m_CephWrapper = new CephControllerWrapper();

            m_CephWrapper.SetPropertiesFromXML(parameters);
            // Unless the XML text contains "Normal" anywhere, the defaults for the wrapper's
            // current type are applied, and this happens after the XML has been loaded.
            if (!parameters.Contains("Normal")) m_CephWrapper.SetDefaultValues(m_CephWrapper.GetCephType(), true);

            m_CephWrapper.SetScanID(m_ProjParams.FBPParams.ScanID);
            m_CephWrapper.SetSlicesParams(m_ProjParams.FBPParams.VolSizeX,
                m_ProjParams.FBPParams.VolSizeY, m_ProjParams.FBPParams.VolSizeZ, 
                m_ProjParams.FBPParams.VoxelSizeX, m_ProjParams.FBPParams.VoxelSizeY,
                m_ProjParams.FBPParams.VoxelSizeZ);

            // Written into the shared params so the caller sees the output bit depth.
            m_ProjParams.ImageOutBitDepth = 12;

            // The returned XML is read back from the wrapper after all setup calls, not echoed
            // from the input.
            return m_CephWrapper.GetXMLFromProperties();
        }

        /// <summary>
        /// pass a volume to the projection plugin
        /// </summary>
        /// <param name="volIn"> volume </param>
        public void ProcessVolume(TaskVolume volIn)
        {
            // A call before Initialize or after Release lands here, because both leave the wrapper
            // null.
            if (m_CephWrapper == null)
            {
                throw new TaskException(
                    new TaskError("CephProjectionProcessWrapperError", "CephWrapper is not initialized", GetType().FullName));
            }

            m_CephWrapper.SetVolume(volIn);
        }

        /// <summary>
        /// calculate and return the projection image
        /// </summary>
        /// <returns> projection image </returns>
        public TaskImage Finish(out String resultXml)
        {
            if (m_CephWrapper == null)
            {
                throw new TaskException(
                    new TaskError("CephProjectionFinishWrapperError", "CephWrapper is not initialized", GetType().FullName));
            }

            // Reads the voxel sizes from ProjectionParams as it stands now, so replacing the
            // params after Initialize changes what is used here.
            m_CephWrapper.Compute(m_ProjParams.FBPParams.VoxelSizeX, m_ProjParams.FBPParams.VoxelSizeY,
                m_ProjParams.FBPParams.VoxelSizeZ, false, false, false);

            // Both start at 0 and are filled in by GetResultImage through ref, then stored as
            // unsigned sizes on the image and copied into the shared params.
            Int32 dataWidth = 0;
            Int32 dataHeight = 0;
            TaskImage projImg = new TaskImage();
            projImg.Data = m_CephWrapper.GetResultImage(ref dataWidth, ref dataHeight);
            projImg.SizeX = (uint)dataWidth;
            projImg.SizeY = (uint)dataHeight;

            m_ProjParams.ImageOutSizeX = projImg.SizeX;
            m_ProjParams.ImageOutSizeY = projImg.SizeY;

            // The settings XML is read after Compute, so it reflects the wrapper's state after
            // computing.
            resultXml = m_CephWrapper.GetXMLFromProperties();

            return projImg;
        }

        /// <summary>
        /// releases internal resources
        /// </summary>
        public void Release()
        {
            if (m_CephWrapper != null)
                m_CephWrapper.Dispose();
            // Clearing the field makes later ProcessVolume or Finish calls throw TaskException,
            // and makes a second Release do nothing.
            m_CephWrapper = null;
        }

        #endregion
    }
}
