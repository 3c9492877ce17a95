using System;

namespace LandeRen.Foundation.Common
{
    /// <summary>
    /// Raised when a foundation service cannot be set up or used.
    /// </summary>
    public class FoundationException : Exception
    {
        public FoundationException(String message) : base(message) { }
        public FoundationException(String message, Exception cause) : base(message, cause) { }
    }
}
