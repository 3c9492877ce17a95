using Microsoft.IdentityModel.Tokens;
using System;
using System.Runtime.Caching;

namespace LandeRen.Foundation.Common.Web.Jwt
{
    /// <summary>
    ///     Token Replay cache to enable single-use tokens
    /// </summary>
    public class JwtTokenReplayCache : ITokenReplayCache
    {
        //Token Replay cache to track single use JWTs
        private ObjectCache cache = MemoryCache.Default;

        public bool TryAdd(string securityToken, DateTime expiresOn)
        {
            if (string.IsNullOrEmpty(securityToken))
            {
                return false;
            }
            // Each entry is kept one second past the given expiry, so a token still counts as used
            // up to its own expiry. For example, an expiry of T keeps the entry until T+1s.
            var policy = new CacheItemPolicy { AbsoluteExpiration = expiresOn.AddSeconds(1) };
            // MemoryCache.Add returns false and keeps the first entry when the key already exists,
            // so a duplicate token is never overwritten.
            return cache.Add(securityToken, securityToken, policy);
        }

        public bool TryFind(string securityToken)
        {
            return cache.Contains(securityToken);
        }
    }
}
