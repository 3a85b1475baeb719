// Stand-in for the platform's error handling (BrariVan.Framework.ErrorHandling).
using System;

namespace BrariVan.Framework.ErrorHandling
{
    /// <summary>
    /// Platform-wide error codes.
    /// </summary>
    public enum ErrorCode
    {
        ConfigurationError,
        ComponentInitializationError
    }

    /// <summary>
    /// Base of every exception the platform's components raise.
    /// </summary>
    public class BaseException : Exception
    {
        public BaseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
