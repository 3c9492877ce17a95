using System;

namespace LandeRen.Foundation.Crypto.JWT
{
    public interface IJWTGenerator
    {
        /// <summary>
        /// Encrypts the claims, from this service to the audience, as a compact JWE token.
        /// </summary>
        String JweToken(JWTClaims claims, JWTIdentity audience);
    }
}
