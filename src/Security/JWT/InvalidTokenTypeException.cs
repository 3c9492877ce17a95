/*
 * Exception for non-JWE tokens or unsupported token versions, carrying the NOT_SUPPORTED code.
 */
using LandeRen.Foundation.Crypto.JWT;

namespace LandeRen.Foundation.Security.JWT
{
    public class InvalidTokenTypeException : JWTException
    {
        public InvalidTokenTypeException(string message) : base(JWTHRESULT.NOT_SUPPORTED, message) { }
    }
}
