/*
 * Keys are derived once at construction: each file in the secrets directory, in ordinal name
 * order, is unprotected and run through HKDF-SHA256 into a 32-byte key. JweToken fills the
 * registered claims in place and encrypts under the first key. Validate checks the part count and
 * header algorithms first, then tries each key in turn, parses the claims, and checks issuer,
 * subject and audience against the context's sets and exp against the clock. HSP tokens follow the
 * same path with their own key list.
 */
using Jose;
using LandeRen.Foundation.Security.DataProtect;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace LandeRen.Foundation.Crypto.JWT
{
    /// <summary>
    /// Generates and validates compact JWE tokens (A256KW, A256GCM) under keys derived from the
    /// deployment secrets. Each file directly in a secrets directory is one secret, protected
    /// through the IDataProtection. Tokens are encrypted under the first secret's key; any secret's
    /// key opens them.
    /// </summary>
    public class JWTLib : IJWTGenerator, IJWTValidator
    {
        public const long DEFAULT_TOKEN_LIFETIME_SECONDS = 180;

        private readonly JWTContext context;
        private readonly List<byte[]> keys;
        private readonly List<byte[]> hspKeys;

        public JWTLib(JWTContext context, IDataProtection dataProtection)
        {
            this.context = context;
            keys = DeriveKeys(context.DeploymentSecretDirectory, dataProtection);
            // With no HSP directory the list is empty, so validating with hspToken tries no key
            // and ends in Decrypt's final throw.
            hspKeys = context.HspSecretDirectory == null ? new List<byte[]>() : DeriveKeys(context.HspSecretDirectory, dataProtection);
        }

        private static List<byte[]> DeriveKeys(Uri secretDirectory, IDataProtection dataProtection)
        {
            try
            {
                // Ordinal order decides which secret encrypts: "secret0" sorts before "secret1"
                // and becomes keys[0]. The 32-byte output matches the 256-bit key A256KW needs.
                return Directory.GetFiles(secretDirectory.LocalPath).OrderBy(file => file, StringComparer.Ordinal)
                    .Select(file => HKDF.DeriveKey(HashAlgorithmName.SHA256, dataProtection.Unprotect(File.ReadAllBytes(file)), 32))
                    .ToList();
            }
            catch (Exception e)
            {
                // A missing directory, an unreadable file and a failed Unprotect all end here as
                // the same DERIVATION_ERROR, with the cause kept.
                throw new JWTException(JWTHRESULT.DERIVATION_ERROR, "A deployment secret cannot be read or unprotected: " + e.Message, e);
            }
        }

        public String JweToken(JWTClaims claims, JWTIdentity audience)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The caller's claims object is changed in place, and the subject is always this
            // service itself.
            claims.iss = context.MyIdentity.ToString();
            claims.sub = claims.iss;
            claims.aud = audience.ToString();
            claims.iat = now;
            // Example: with no lifetime set and now = 1000, exp = 1180. A negative lifetime gives
            // a token that is already expired.
            claims.exp = now + (context.TokenLifetimeSeconds ?? DEFAULT_TOKEN_LIFETIME_SECONDS);
            return Jose.JWT.Encode(claims, keys[0], JweAlgorithm.A256KW, JweEncryption.A256GCM, context.Compress ? JweCompression.DEF : null);
        }

        public T Validate<T>(String token, bool ignoreExpiration, bool hspToken) where T : JWTClaims
        {
            // A compact JWE has five dot-separated parts and a JWS has three. An empty string
            // splits into one part and is refused here.
            if (token.Split('.').Length != 5)
            {
                throw new JWTException(JWTHRESULT.JWT_FORMAT_INVALID, "The token is not a compact JWE token");
            }

            IDictionary<String, object> header;
            try
            {
                header = Jose.JWT.Headers(token);
            }
            catch (Exception e)
            {
                throw new JWTException(JWTHRESULT.JWT_FORMAT_INVALID, "The token header cannot be read", e);
            }
            header.TryGetValue("alg", out object alg);
            header.TryGetValue("enc", out object enc);
            // A missing alg or enc reads as null, which fails Equals, so headers without them are
            // refused as NOT_SUPPORTED before any decryption.
            if (!"A256KW".Equals(alg) || !"A256GCM".Equals(enc))
            {
                throw new JWTException(JWTHRESULT.NOT_SUPPORTED, "The token's algorithms are not supported: " + alg + " " + enc);
            }

            String payload = Decrypt(token, hspToken ? hspKeys : keys);
            T claims;
            try
            {
                // Any payload that Jose's JSON mapper cannot turn into T is reported as a format
                // error.
                claims = Jose.JWT.DefaultSettings.JsonMapper.Parse<T>(payload);
            }
            catch (Exception e)
            {
                throw new JWTException(JWTHRESULT.JWT_FORMAT_INVALID, "The token claims cannot be read", e);
            }

            if (!IsClaimOf(context.AuthorizedIssuers, claims.iss) || !IsClaimOf(context.AuthorizedSubjects, claims.sub) || !IsClaimOf(context.AuthorizedAudiences, claims.aud))
            {
                throw new JWTException(JWTHRESULT.JWT_INVALID_CLAIM, "The token's issuer, subject or audience is not authorized: " + claims.iss + " " + claims.sub + " " + claims.aud);
            }
            // An exp equal to the current second already counts as expired, because the comparison
            // is <=.
            if (!ignoreExpiration && claims.exp <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            {
                throw new JWTException(JWTHRESULT.EXPIRED_JWT_EXCEPTION, "The token expired at " + claims.exp);
            }
            return claims;
        }

        /// <summary>
        /// A key that does not unwrap the token's content key fails Jose's integrity check and the
        /// next key is tried. A key that unwraps it, but under which the content does not decrypt,
        /// means the token was altered.
        /// </summary>
        private static String Decrypt(String token, List<byte[]> candidateKeys)
        {
            foreach (byte[] key in candidateKeys)
            {
                try
                {
                    return Jose.JWT.Decode(token, key, JweAlgorithm.A256KW, JweEncryption.A256GCM);
                }
                catch (IntegrityException)
                {
                }
                catch (EncryptionException e)
                {
                    throw new JWTException(JWTHRESULT.JWT_VALIDATION_ERROR, "The token content does not decrypt under its key", e);
                }
            }
            // Reached when no key opens the token, including when the list is empty. It escapes as
            // Jose's EncryptionException rather than a JWTException.
            throw new EncryptionException("No secret opens the token");
        }

        private static bool IsClaimOf(HashSet<JWTIdentity> identities, String claim)
        {
            // Claims are matched by the identities' string forms, such as "[Orders@GLOBAL]". A
            // null set makes Any throw ArgumentNullException.
            return identities.Any(identity => identity.ToString() == claim);
        }
    }
}
