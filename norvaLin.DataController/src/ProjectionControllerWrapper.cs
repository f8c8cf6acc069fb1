/*
 * Abstract base for projection controllers that holds a native volume image pointer, a volume task
 * and per-axis voxel spacing, leaving result-image production to subclasses and cleanup to an
 * overridable Dispose(bool).
 */
using System;
using norvaLin.Services.Threading;
using HiLib.NImage;


namespace norvaLin.DataController
{
    /*注意： abstract 表示不能通过new实例化此类，即此类只能通过继承来实现*/
    public abstract partial class ProjectionControllerWrapper : IDisposable
    {
        /// <summary>
        /// Keeps only the three sampling values, as voxel sizes along X, Y and Z.
        /// </summary>
        public void SetSlicesParams(int width, int height, int numSlices, double samplX, double samplY, double samplZ)
        {
            m_dVoxelSizeX = samplX;
            m_dVoxelSizeY = samplY;
            m_dVoxelSizeZ = samplZ;
        }
        protected unsafe ProjectionControllerWrapper()
        {
            // Starts with no native volume attached.
            m_pVolData = null;
        }       
        
        protected unsafe hiImage* m_pVolData;
        protected TaskVolume m_vol;
        protected double m_dVoxelSizeX;
        protected double m_dVoxelSizeY;
        protected double m_dVoxelSizeZ;

        /*必须对继承此类的所有派生类都有效*//*此方法为纯虚函数  case1 ：子类要实现超类的特定内容*/
        protected abstract unsafe ResultImage* GetResultImage();
   
        #region IDisposable Members
        /// <summary>
        /// Disposes of unmanaged and managed resources.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            // Called after the cleanup so the runtime skips finalizing an object already disposed.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
