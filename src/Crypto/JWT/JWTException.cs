using System;

namespace LandeRen.Foundation.Crypto.JWT
{
    /// <summary>
    /// Raised when a token cannot be generated or validated, or the keys cannot be derived.
    /// </summary>
    public class JWTException : Exception
    {
        public JWTHRESULT ErrorCode { get; private set; }

        public JWTException(JWTHRESULT errorCode, String message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public JWTException(JWTHRESULT errorCode, String message, Exception cause) : base(message, cause)
        {
            ErrorCode = errorCode;
        }
    }
}
