/*
 * Exception raised by VerifyOneTimeUse when a token is already in, or concurrently added to, the
 * replay cache.
 */
using LandeRen.Foundation.Crypto.JWT;

namespace LandeRen.Foundation.Security.JWT
{
    public class OneTimeUseTokenAlreadyUsedException : JWTException
    {
        public OneTimeUseTokenAlreadyUsedException() : base(JWTHRESULT.JWT_VALIDATION_ERROR, "Token was already used before") { }
    }
}
