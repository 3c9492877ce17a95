using System;

namespace LandeRen.Foundation.Crypto.JWT
{
    public interface IJWTValidator
    {
        /// <summary>
        /// Decrypts the token and checks its claims. With hspToken the HSP secrets open it in
        /// place of the deployment secrets.
        /// </summary>
        T Validate<T>(String token, bool ignoreExpiration, bool hspToken) where T : JWTClaims;
    }
}
