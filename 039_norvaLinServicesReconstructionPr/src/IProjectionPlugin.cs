namespace norvaLin.Services.Reconstruction.Projection
{
    /// <summary>
    /// IProjectionPlugin interface.
    /// </summary>
    public interface IProjectionPlugin
    {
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
