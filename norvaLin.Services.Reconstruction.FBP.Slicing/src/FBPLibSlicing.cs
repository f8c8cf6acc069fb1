/*
 * Reconstructs selected sagittal, coronal and axial slices incrementally from a stream of
 * projection images instead of a full volume. Initialize allocates one zeroed float buffer per
 * requested slice position and clears the projection matrices. The first ProcessImage then loads
 * and transforms the matrices and starts the wrapper. Every later image is filtered and
 * backprojected into all registered buffers. GetSlice converts one accumulated buffer into an
 * image, and Release disposes the wrapper at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CSML;
using HiLib;
using HiLib.FBP;
using norvaLin.Utilities.Logging;
using norvaLin.Services.Threading;

namespace norvaLin.Services.Reconstruction.FBP
{
    public class FBPLibSlicing
    {
        /// <summary>
        /// The aliases let callers use anatomical names: axi and Axial both mean XY, sag means ZY
        /// and cor means ZX.
        /// </summary>
        public enum Orientation { XY, ZY, ZX, axi = XY, Axial = XY, sag = ZY, cor = ZX };

        /// <summary>
        /// Each buffer is keyed by its slice position along its normal axis. A sorted dictionary
        /// makes each ProcessImage pass visit positions in ascending order. This one holds sagittal
        /// slices, yData holds coronal ones and zData holds axial ones.
        /// </summary>
        private IDictionary<int, float[]> xData = new SortedDictionary<int, float[]>();
        private IDictionary<int, float[]> yData = new SortedDictionary<int, float[]>();
        private IDictionary<int, float[]> zData = new SortedDictionary<int, float[]>();

        private FBPLibWrapper m_FBPLib;
        private FBPLibParams m_Params;

        /// <summary>
        /// Starts as the 4x4 identity, so the projection matrices keep their loaded values unless
        /// the five-argument Initialize supplies a transform.
        /// </summary>
        private Matrix m_ProjTransMat;

        private Logger m_Logger;
        public FBPLibParams Params
        {
            get { return m_Params; }
        }

        public FBPLibSlicing()
        {   
            m_Logger = new Logger("Service.FBPLibSlicing");
            m_Logger.Debug("Constructor");
            m_FBPLib = new FBPLibWrapper();
            m_Params = new FBPLibParams();
            m_ProjTransMat = Matrix.Identity(4);
         }

        /// <summary>
        /// The four-argument overload never resets m_ProjTransMat, so a transform set here stays in
        /// effect for later Initialize calls that pass none.
        /// </summary>
        public void Initialize(FBPLibParams parameters, int[] sagitalPos, int[] coronalPos, int[] axialPos, Matrix projTrans)
        {
            m_Logger.Debug("Initialize with transformation matrix");
            m_ProjTransMat = projTrans;
            Initialize(parameters, sagitalPos, coronalPos, axialPos);
        }

        public void Initialize(FBPLibParams parameters, int[] sagitalPos, int[] coronalPos, int[] axialPos)
        {
            m_Logger.Debug("Initialize");

            m_Params = parameters;
            // Setting ProjectionMatrices to null makes the next ProcessImage run InitMatrices
            // again, so new parameters take effect after re-initialization.
            m_FBPLib.IsSliceMode = true;
            m_Params.ProjectionMatrices = null;
            xData.Clear();
            yData.Clear();
            zData.Clear();

            if (sagitalPos != null)
            {
                for (int i = 0; i < sagitalPos.GetLength(0); ++i)
                {
                    // A sagittal slice spans Z by Y, so a 256x256x128 volume gives 128*256 = 32768
                    // floats.
                    int size = m_Params.VolSizeZ * m_Params.VolSizeY;
                    float[] slice = new float[size];
                    Array.Clear(slice, 0, slice.GetLength(0));
                    // A repeated position keeps its first buffer; positions from an earlier
                    // Initialize are dropped above.
                    if (!xData.ContainsKey(sagitalPos[i]))
                    {
                        xData.Add(sagitalPos[i], slice);
                    }
                }
            }

            if (coronalPos != null)
            {
                for (int i = 0; i < coronalPos.Length; ++i)
                {
                    // Coronal slices span X by Z.
                    int size = m_Params.VolSizeX * m_Params.VolSizeZ;
                    float[] slice = new float[size];
                    Array.Clear(slice, 0, slice.GetLength(0));
                    if (!yData.ContainsKey(coronalPos[i]))
                    {
                        yData.Add(coronalPos[i], slice);
                    }
                }
            }

            if (axialPos != null)
            {
                for (int i = 0; i < axialPos.Length; ++i)
                {
                    // Axial slices span X by Y.
                    int size = m_Params.VolSizeX * m_Params.VolSizeY;
                    float[] slice = new float[size];
                    Array.Clear(slice, 0, slice.GetLength(0));
                    if (!zData.ContainsKey(axialPos[i]))
                    {
                        zData.Add(axialPos[i], slice);
                    }
                }
            }
        }

        /// <summary>
        /// Runs once per Initialize, on the first image, because parameters are inherited from that
        /// image. A false return from InitializeReco is raised as an exception, so ProcessImage
        /// never processes an image with an uninitialized wrapper.
        /// </summary>
        private void InitMatrices(TaskImage imageIn)
        {
            m_Logger.Debug("Init matrices");
            m_Params.InheritFromImage(imageIn);

            double startTimeStamp = imageIn.CBInfoData.GetStartTimeStamp();
            double endTimeStamp = imageIn.CBInfoData.GetEndTimeStamp();

            // Always true outside pulse mode. In pulse mode it holds only when the sensor check is
            // false and ImageInCount exceeds 200; with 150 images it is false.
            bool correctPulseProj = (!imageIn.CBInfoData.IsPulseMode() || (!imageIn.IsHamamatsuSensor() && m_Params.ImageInCount > 200));

            m_Params.LoadProjectionMatrices(correctPulseProj, startTimeStamp, endTimeStamp);
            TransformProjectionMatrices(m_ProjTransMat);

            if (!m_FBPLib.InitializeReco(m_Params))
            {
                throw new Exception("FBPLib InitializeReco Error.");
            }
        }

        /// <summary>
        /// Each 12-value array is a row-major 3x4 matrix. It gets a bottom row of 0,0,0,1 and is
        /// multiplied by transMatrix on the right, and its first three rows are written back in
        /// place.
        /// </summary>
        private void TransformProjectionMatrices(Matrix transMatrix)
        {
            m_Logger.Debug("Transform Projection Matrices");
            m_Logger.Debug("Transformation matrix: \\n" + transMatrix);

            for (int i = 0; i < m_Params.ProjectionMatrices.Length; ++i)
            {
                double[,] data = new double[4, 4];
                data[0, 0] = m_Params.ProjectionMatrices[i][0];
                data[0, 1] = m_Params.ProjectionMatrices[i][1];
                data[0, 2] = m_Params.ProjectionMatrices[i][2];
                data[0, 3] = m_Params.ProjectionMatrices[i][3];
                data[1, 0] = m_Params.ProjectionMatrices[i][4];
                data[1, 1] = m_Params.ProjectionMatrices[i][5];
                data[1, 2] = m_Params.ProjectionMatrices[i][6];
                data[1, 3] = m_Params.ProjectionMatrices[i][7];
                data[2, 0] = m_Params.ProjectionMatrices[i][8];
                data[2, 1] = m_Params.ProjectionMatrices[i][9];
                data[2, 2] = m_Params.ProjectionMatrices[i][10];
                data[2, 3] = m_Params.ProjectionMatrices[i][11];
                data[3, 3] = 1.0;

                Matrix newMat = new Matrix(data);

                // The bottom row of the product equals the bottom row of transMatrix. The divisor
                // below is therefore transMatrix[4,4], so a value of 2 halves every entry and the
                // usual value of 1 leaves the scale alone.
                newMat = newMat * transMatrix;
                newMat = newMat / newMat[4, 4].Re;

                // The Matrix indexer counts from 1, so newMat[1,1] corresponds to data[0,0].
                m_Params.ProjectionMatrices[i][0] = newMat[1, 1].Re;
                m_Params.ProjectionMatrices[i][1] = newMat[1, 2].Re;
                m_Params.ProjectionMatrices[i][2] = newMat[1, 3].Re;
                m_Params.ProjectionMatrices[i][3] = newMat[1, 4].Re;
                m_Params.ProjectionMatrices[i][4] = newMat[2, 1].Re;
                m_Params.ProjectionMatrices[i][5] = newMat[2, 2].Re;
                m_Params.ProjectionMatrices[i][6] = newMat[2, 3].Re;
                m_Params.ProjectionMatrices[i][7] = newMat[2, 4].Re;
                m_Params.ProjectionMatrices[i][8] = newMat[3, 1].Re;
                m_Params.ProjectionMatrices[i][9] = newMat[3, 2].Re;
                m_Params.ProjectionMatrices[i][10] = newMat[3, 3].Re;
                m_Params.ProjectionMatrices[i][11] = newMat[3, 4].Re;

                string currMatrix = "";
                for (int j = 0; j < m_Params.ProjectionMatrices[i].Length; ++j)
                {
                    currMatrix += m_Params.ProjectionMatrices[i][j];
                    currMatrix += " ";
                }
            }
        }

        /// <summary>
        /// Increment slice processing.
        /// </summary>
        /// <param name="imageIn">TaskImage containing current image data.</param>
        public void ProcessImage(TaskImage imageIn)
        {
            if (m_Params.ProjectionMatrices == null)
            {
                InitMatrices(imageIn);
            }

            // Each image must go through ProcessImage before it is backprojected. All slices then
            // accumulate that image's contribution into their buffers, so the buffers hold partial
            // sums until the last image.
            m_FBPLib.ProcessImage(imageIn.Data, imageIn.Index);

            foreach (System.Collections.Generic.KeyValuePair<int, float[]> pair in xData)
            {
                // The wrapper's axis codes are 1 for sagittal (x), 2 for coronal (y) and 0 for
                // axial (z).
                m_FBPLib.BackprojectionSlice(pair.Value, 1, pair.Key, imageIn.Index);
            }
            foreach (System.Collections.Generic.KeyValuePair<int, float[]> pair in yData)
            {
                m_FBPLib.BackprojectionSlice(pair.Value, 2, pair.Key, imageIn.Index);
            }
            foreach (System.Collections.Generic.KeyValuePair<int, float[]> pair in zData)
            {
                m_FBPLib.BackprojectionSlice(pair.Value, 0, pair.Key, imageIn.Index);
            }
        }

        public void ProcessSlices()
        {

            m_FBPLib.ReadBackParams(m_Params);
        }

        public TaskImage GetSlice(int index, Orientation orientation)
        {
            float[] volSlice = null;
            try 
            {
                switch(orientation)
                {
                    case Orientation.XY:
                        // A position not passed to Initialize makes the dictionary lookup throw.
                        // That exception is re-raised below with the key and orientation
                        // prepended.
                        volSlice = zData[index];
                        break;
                    case Orientation.ZY:
                        volSlice = xData[index];
                        break;
                    case Orientation.ZX:
                        volSlice = yData[index];
                        break;
                }
            }
            catch (Exception e) 
            {
                string message = String.Format("FBPLibSlicing. The wanted key {0} with orientation {1} is not availible. ", index, orientation);
                throw new Exception(message + e.Message);
            }

            // Axial slices are X by Y, sagittal ones Y by Z and coronal ones X by Z.
            uint width = (uint)(orientation == Orientation.ZY ? m_Params.VolSizeY : m_Params.VolSizeX);
            uint height = (uint)(orientation == Orientation.XY ? m_Params.VolSizeY : m_Params.VolSizeZ);
            TaskImage return_slice = new TaskImage(width, height, index);
            // The raw accumulated floats are converted into the new image's data buffer by the
            // wrapper.
            m_FBPLib.FloatToNormedSlice(volSlice, return_slice.Data);

            return return_slice;
        }

        public void Release()
        {
            // The wrapper is set to null after disposal, so Release must be the last call on this
            // instance.
            m_FBPLib.Dispose();
            m_FBPLib = null;
        }


    }
}
