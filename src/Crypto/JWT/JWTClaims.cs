using System;

namespace LandeRen.Foundation.Crypto.JWT
{
    /// <summary>
    /// The registered claims of a token. iat and exp are seconds since the Unix epoch.
    /// </summary>
    public class JWTClaims
    {
        public String iss { get; set; }

        public String sub { get; set; }

        public String aud { get; set; }

        public long? iat { get; set; }

        public long? exp { get; set; }
    }
}
