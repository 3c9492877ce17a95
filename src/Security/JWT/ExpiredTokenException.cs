/*
 * Exception thrown by Validate when the JWT library reports an expired token, keeping the original
 * cause.
 */
using LandeRen.Foundation.Crypto.JWT;
using System;

namespace LandeRen.Foundation.Security.JWT
{
    public class ExpiredTokenException : JWTException
    {
        public ExpiredTokenException(String message, Exception cause) : base(JWTHRESULT.EXPIRED_JWT_EXCEPTION, message, cause) { }
    }
}
