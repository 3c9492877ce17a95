/*
 * Exception raised when a token's claims, version or expiration fail checks, or parsing fails
 * during validation.
 */
using LandeRen.Foundation.Crypto.JWT;
using System;

namespace LandeRen.Foundation.Security.JWT
{
    public class InvalidTokenClaimsException : JWTException
    {
        /// <summary>
        /// Both constructors use JWT_VALIDATION_ERROR, so tell it apart by type.
        /// </summary>
        public InvalidTokenClaimsException(String message) : base(JWTHRESULT.JWT_VALIDATION_ERROR, message) { }
        public InvalidTokenClaimsException(String message, Exception cause) : base(JWTHRESULT.JWT_VALIDATION_ERROR, message, cause) { }
    }
}
