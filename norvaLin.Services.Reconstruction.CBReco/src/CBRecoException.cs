using System;

namespace norvaLin.Services.Reconstruction.CBReco
{
    /// <summary>
    /// This exception is thrown to notify user of a problem when using the CBReco command.
    /// </summary>
    public class CBRecoException : ApplicationException
    {
        /// <summary>
        /// Constructs a <see cref="CBRecoException"/>.
        /// </summary>
        /// <param name="message">The exception's message.</param>
        public CBRecoException(string message)
            : base(message)
        {
            // empty
        }

        /// <summary>
        /// Constructs a <see cref="CBRecoException"/>.
        /// </summary>
        /// <param name="message">The exception's message.</param>
        /// <param name="innerException">The inner exception.</param>
        public CBRecoException(string message, Exception innerException)
            : base(message, innerException)
        {
            // empty
        }
    }
}
