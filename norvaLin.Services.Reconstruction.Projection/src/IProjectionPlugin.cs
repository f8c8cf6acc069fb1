using norvaLin.Services.Threading;

namespace norvaLin.Services.Reconstruction.Projection
{
    /// <summary>
    /// IProjectionPlugin interface.
    /// </summary>
    public interface IProjectionPlugin : IGenericPlugin
    {
        /// <summary>
        /// Set by the caller before Initialize: the output and the volume's FBPParams.
        /// </summary>
        ProjectionParams ProjectionParams { get; set; }

        /// <summary>
        /// Hands over the reconstructed volume.
        /// </summary>
        void ProcessVolume(TaskVolume volIn);

        /// <summary>
        /// Computes the projection: the result image and its parameters as XML.
        /// </summary>
        TaskImage Finish(out string resultXml);

        /// <summary>
        /// Initialize the necessary objects required for the projection procedure.
        /// </summary>
        /// <param name="parameters">Parameter string.</param>
        /// <returns>Result message.</returns>
        string Initialize(string parameters);

        /// <summary>
        /// Release all used objects.
        /// </summary>
        void Release();
    }
}
