/*
 * Exception type named for OpenMP use across several application domains; it adds no data, and its
 * protected constructor supports runtime serialization alongside the Serializable attribute.
 */
using System;

namespace CrtImplementationDetails
{
    [Serializable]
    class OpenMPWithMultipleAppdomainsException : Exception
    {
        protected OpenMPWithMultipleAppdomainsException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

        /// <summary>
        /// Create a new exception with no text
        /// </summary>
        public OpenMPWithMultipleAppdomainsException()
            : base() { }

    }
}
