/*
 * Exercises the component auth service through its public calls: the process-wide instance,
 * refusals at set-up, token generation, validation refusals and the replay cache. State is shared
 * across tests: the static constructor registers the Orders and Billing types, one protected
 * secret directory serves most services, and a lazily built Service is created by whichever test
 * needs it first. OtherService builds extra instances through the protected constructor without
 * touching the process-wide one. TokenFromOrders bypasses the service and calls JWTLib directly,
 * so it can forge lifetimes and versions.
 */
using LandeRen.Foundation.Common;
using LandeRen.Foundation.Common.UserMgnt.DTO;
using LandeRen.Foundation.Common.Web.Jwt;
using LandeRen.Foundation.Crypto.JWT;
using LandeRen.Foundation.Security.DataProtect.Windows;
using LandeRen.Foundation.Security.JWT;
using LandeRen.Foundation.Web;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: SupportedOSPlatform("windows")]

namespace LandeRen.Foundation.Security.Tests
{
    public class ComponentAuthServiceTests
    {
        private class ServiceType : IServiceType
        {
            public ServiceType(String appName) { AppName = appName; }
            public String AppName { get; private set; }
        }

        /// <summary>
        /// A second configuration, through the protected constructor, beside the process's service.
        /// </summary>
        private class OtherService : ComponentAuthService
        {
            /// <summary>
            /// Taking the first supported version gives a token that is refused only for the reason
            /// a test sets up, not for its version.
            /// </summary>
            public static readonly String Version = COMPONENT_AUTH_TOKEN_SUPPORTED_VERSIONS[0];

            /// <summary>
            /// Each construction reads its own loader, so it can point at another secret directory
            /// or max age than Service does.
            /// </summary>
            public OtherService(IServiceType type, PropertyLoader loader) : base(type, loader) { }
        }

        private static readonly IServiceType Orders = new ServiceType("Orders");
        private static readonly IServiceType Billing = new ServiceType("Billing");
        /// <summary>
        /// Services built on this directory derive the same key, so tokens from any of them open
        /// under the others.
        /// </summary>
        private static readonly String SecretDirectory = NewDirectory(new DataProtectionWindows().Protect(RandomNumberGenerator.GetBytes(32)));
        private static readonly SOLRAZOUserAuthDetails Alice = new SOLRAZOUserAuthDetails { tenantId = "acme", username = "alice" };
        /// <summary>
        /// Holds what GetInstance() threw before any service type was given; Record.Exception
        /// stores null if nothing was thrown.
        /// </summary>
        private static Exception refusalBeforeServiceType;

        // The process's service, built once whichever test runs first, as a service would build it.
        private static readonly Lazy<ComponentAuthService> Service = new Lazy<ComponentAuthService>(() =>
        {
            // This must run before the next line: once the instance exists, GetInstance() would
            // return it instead of refusing.
            refusalBeforeServiceType = Record.Exception(() => ComponentAuthService.GetInstance());
            return ComponentAuthService.GetInstance(Orders, Loader(SecretDirectory));
        });

        // Every service, whichever test builds it first, knows both types as its issuers.
        static ComponentAuthServiceTests()
        {
            // Field initializers and this constructor run before any test touches Service, so the
            // Lazy factory always sees both types registered.
            AllServiceTypes.KnownTypes.Add(Orders);
            AllServiceTypes.KnownTypes.Add(Billing);
        }

        private static String NewDirectory(params byte[][] files)
        {
            // Each call gets a fresh GUID-named directory, so tests never share or overwrite each
            // other's secret files.
            String dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            for (int i = 0; i < files.Length; i++)
            {
                // The names secret0, secret1 and so on sort ordinally in index order for fewer
                // than ten files, so files[0] becomes the encrypting secret.
                File.WriteAllBytes(Path.Combine(dir, "secret" + i), files[i]);
            }
            return dir;
        }

        /// <summary>
        /// A null max age is stored as null, and PropertyLoader treats it as unset. Environment
        /// variables are not consulted, because a dictionary is given.
        /// </summary>
        private static PropertyLoader Loader(String secretDirectory, String maxAgeMilliseconds = null)
        {
            return new PropertyLoader(new Dictionary<String, String>
            {
                [AbstractAuthService.JWE_DEPLOYMENT_SECRETS_DIRECTORY_PATH] = secretDirectory,
                ["jwt.token.max.age"] = maxAgeMilliseconds
            });
        }

        /// <summary>
        /// A token from Orders to Orders that the library's generator makes with another lifetime or version.
        /// </summary>
        private static String TokenFromOrders(long lifetimeSeconds, String version)
        {
            JWTIdentity orders = new JWTIdentity.Identity(new ServiceId("Orders"), Orders, TenantId.GLOBAL);
            // The authorized sets can be null here because only JweToken is called, and it never
            // reads them.
            JWTContext context = new JWTContext(orders, new Uri(SecretDirectory), null, lifetimeSeconds, false, null, null, null);
            // The audience is Orders itself, so the aud claim is "[Orders@GLOBAL]", which Service
            // accepts.
            return new JWTLib(context, new DataProtectionWindows()).JweToken(new ComponentAuthService.CATClaims { ComponentAuthVersionID = version }, orders);
        }

        [Fact]
        public void GetInstanceBuildsOneServiceForTheFirstServiceType()
        {
            ComponentAuthService service = Service.Value;

            Assert.Contains("cannot be built yet", Assert.IsType<FoundationException>(refusalBeforeServiceType).Message);
            Assert.Same(service, ComponentAuthService.GetInstance());
            Assert.Same(service, ComponentAuthService.GetInstance(Orders));
            // Once the instance exists, asking for it with a different type is refused and names
            // the type it was built with.
            Assert.Contains("already been built using Orders", Assert.Throws<FoundationException>(() => ComponentAuthService.GetInstance(Billing)).Message);
        }

        [Fact]
        public void SetUpRefusesMissingEmptyAndUnreadableSecrets()
        {
            String missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

            Assert.Contains("was not found", Assert.Throws<FoundationException>(() => new OtherService(Orders, Loader(missing))).Message);
            Assert.Contains("directory is empty", Assert.Throws<FoundationException>(() => new OtherService(Orders, Loader(NewDirectory()))).Message);
            // Three bytes are not DPAPI output, so Unprotect fails during key derivation and the
            // DERIVATION_ERROR comes back as the inner exception.
            FoundationException unreadable = Assert.Throws<FoundationException>(() => new OtherService(Orders, Loader(NewDirectory(new byte[] { 1, 2, 3 }))));
            Assert.Contains("Error creating initial JWE Keys", unreadable.Message);
            Assert.Equal(JWTHRESULT.DERIVATION_ERROR, Assert.IsType<JWTException>(unreadable.InnerException).ErrorCode);
        }

        [Fact]
        public void GenerateTokenGivesAFivePartJweFromThisServiceToTheAudience()
        {
            String token = Service.Value.GenerateToken(Orders);

            Assert.Equal(5, token.Split('.').Length);
            TokenDetails details = Service.Value.ValidateToken(token);
            Assert.Same(Orders, details.Issuer);
            Assert.Null(details.SOLRAZOUserAuthDetails);
            Assert.Equal("[Orders@GLOBAL]", details.ClaimSet.aud);
            // No lifetime is configured, so exp - iat is the library default of 180 seconds.
            Assert.Equal(JWTLib.DEFAULT_TOKEN_LIFETIME_SECONDS, details.ClaimSet.exp - details.ClaimSet.iat);
        }

        [Fact]
        public void GenerateAuthorizationHeaderGivesABearerTokenOfSingleUse()
        {
            String header = Service.Value.GenerateAuthorizationHeader(Orders, Alice);

            Assert.StartsWith("Bearer ", header);
            Assert.Equal(Alice, Service.Value.ValidateToken(header).SOLRAZOUserAuthDetails);
            // The bare token is refused after the prefixed header was accepted, so single use
            // tracks the token itself, not the header string.
            Assert.Throws<OneTimeUseTokenAlreadyUsedException>(() => Service.Value.ValidateToken(header.Substring("Bearer ".Length)));

            // Two callers that present the same tokens at the same moment: each token is accepted once.
            String[] tokens = Enumerable.Range(0, 200).Select(i => Service.Value.GenerateToken(Orders)).ToArray();
            int accepted = 0;
            using Barrier together = new Barrier(2);
            // On each round the barrier releases both threads on the same token at once. Exactly
            // one acceptance per token gives 200 in total.
            Action caller = () =>
            {
                foreach (String token in tokens)
                {
                    together.SignalAndWait();
                    try { Service.Value.ValidateToken(token); Interlocked.Increment(ref accepted); }
                    catch (OneTimeUseTokenAlreadyUsedException) { }
                }
            };
            // Any exception other than the already-used one faults its task, and WaitAll then
            // throws an AggregateException.
            Task.WaitAll(Task.Run(caller), Task.Run(caller));
            Assert.Equal(tokens.Length, accepted);
        }

        [Fact]
        public void ValidateTokenGivesTheIssuerUserClaimsAndExpiration()
        {
            // The issuer is Billing and the audience is Orders. They share SecretDirectory, so
            // Service can open the token.
            String token = new OtherService(Billing, Loader(SecretDirectory)).GenerateToken(Orders, Alice);

            TokenDetails details = Service.Value.ValidateToken(token);

            Assert.Same(Billing, details.Issuer);
            Assert.Equal(Alice, details.SOLRAZOUserAuthDetails);
            Assert.Equal("[Billing@GLOBAL]", details.ClaimSet.iss);
            Assert.NotNull(((ComponentAuthService.CATClaims)details.ClaimSet).ComponentAuthVersionID);
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(details.ClaimSet.exp.Value).DateTime, details.Expiration);
        }

        [Fact]
        public void ValidateTokenRefusesWhatIsNotACompactJweOfThisLibrary()
        {
            // This token has five parts and passes the count check, but its header names another
            // key-management algorithm.
            String otherAlgorithm = Jose.JWT.Encode("{}", new byte[32], Jose.JweAlgorithm.DIR, Jose.JweEncryption.A256GCM);

            Assert.Contains("null or empty", Assert.Throws<InvalidTokenClaimsException>(() => Service.Value.ValidateToken(" ")).Message);
            // A three-part string is refused as a signed token rather than an encrypted one.
            Assert.Contains("normal JWS token", Assert.Throws<JWTException>(() => Service.Value.ValidateToken("eyJhbGciOiJIUzI1NiJ9.e30.c2ln")).Message);
            // A string of 300 characters with no dots splits into a single part.
            Assert.Contains("legacy JWT Library", Assert.Throws<JWTException>(() => Service.Value.ValidateToken(new String('x', 300))).Message);
            Assert.Throws<InvalidTokenTypeException>(() => Service.Value.ValidateToken(otherAlgorithm));
        }

        [Fact]
        public void ValidateTokenRefusesATokenUnderAnotherSecretOrAltered()
        {
            // A second random secret gives a key that Service does not hold, so Service cannot
            // open the token at all.
            String otherSecret = NewDirectory(new DataProtectionWindows().Protect(RandomNumberGenerator.GetBytes(32)));
            String foreign = new OtherService(Billing, Loader(otherSecret)).GenerateToken(Orders);
            String[] parts = Service.Value.GenerateToken(Orders).Split('.');
            // Part 3 is the ciphertext. Changing its first character leaves the key unwrappable,
            // but the GCM check on the content then fails.
            parts[3] = (parts[3][0] == 'A' ? "B" : "A") + parts[3].Substring(1);

            JWTException refused = Assert.Throws<JWTException>(() => Service.Value.ValidateToken(foreign));
            Assert.Equal(JWTHRESULT.ENCRYPTION_ERROR, refused.ErrorCode);
            Assert.Contains("not cryptographically valid", refused.Message);
            JWTException altered = Assert.Throws<JWTException>(() => Service.Value.ValidateToken(String.Join(".", parts)));
            Assert.Equal(JWTHRESULT.JWT_VALIDATION_ERROR, altered.ErrorCode);
            Assert.Contains("not cryptographically valid", altered.Message);
        }

        [Fact]
        public void ValidateTokenRefusesAnotherAudienceAndAnUnknownIssuer()
        {
            // Service is Orders, so a token addressed to Billing carries an audience it does not
            // accept.
            String forBilling = Service.Value.GenerateToken(Billing);
            // Stranger is never registered in KnownTypes, so its issuer claim matches no accepted
            // issuer.
            String fromStranger = new OtherService(new ServiceType("Stranger"), Loader(SecretDirectory)).GenerateToken(Orders);

            Assert.Contains("invalid claims", Assert.Throws<InvalidTokenClaimsException>(() => Service.Value.ValidateToken(forBilling)).Message);
            Assert.Contains("invalid claims", Assert.Throws<InvalidTokenClaimsException>(() => Service.Value.ValidateToken(fromStranger)).Message);
        }

        [Fact]
        public void ValidateTokenRefusesExpiredOverlongAndUnversionedTokens()
        {
            // A lifetime of -1 puts exp one second before iat, so the token is already expired
            // when it is made.
            String expired = TokenFromOrders(-1, OtherService.Version);
            String unversioned = TokenFromOrders(JWTLib.DEFAULT_TOKEN_LIFETIME_SECONDS, "another version");
            // The max age is in milliseconds: 60000 is 60 seconds, below the 180-second default
            // lifetime of Service's tokens.
            ComponentAuthService oneMinuteMaxAge = new OtherService(Orders, Loader(SecretDirectory, "60000"));

            Assert.Throws<ExpiredTokenException>(() => Service.Value.ValidateToken(expired));
            Assert.Contains("version is not supported", Assert.Throws<InvalidTokenTypeException>(() => Service.Value.ValidateToken(unversioned)).Message);
            Assert.Contains("valid expiration time", Assert.Throws<InvalidTokenClaimsException>(() => oneMinuteMaxAge.ValidateToken(Service.Value.GenerateToken(Orders))).Message);
        }

        [Fact]
        public void ValidateTokenRefusesPartialUserDetails()
        {
            String partial = Service.Value.GenerateToken(Orders, new SOLRAZOUserAuthDetails { username = "alice" });
            // A user with neither field set is read back as no user at all, while a user with only
            // one field is refused.
            String empty = Service.Value.GenerateToken(Orders, new SOLRAZOUserAuthDetails());

            Assert.Contains("user details are not valid", Assert.Throws<InvalidTokenClaimsException>(() => Service.Value.ValidateToken(partial)).Message);
            Assert.Null(Service.Value.ValidateToken(empty).SOLRAZOUserAuthDetails);
        }

        [Fact]
        public void ReplayCacheFindsATokenOnlyOnceAdded()
        {
            JwtTokenReplayCache cache = new JwtTokenReplayCache();
            String token = Guid.NewGuid().ToString();

            Assert.False(cache.TryFind(token));
            Assert.True(cache.TryAdd(token, DateTime.UtcNow.AddMinutes(1)));
            Assert.True(cache.TryFind(token));
            Assert.False(cache.TryAdd(token, DateTime.UtcNow.AddMinutes(1)));
            // An empty string is never added, so it can never be found in the cache.
            Assert.False(cache.TryAdd("", DateTime.UtcNow.AddMinutes(1)));
        }
    }
}
