using Microsoft.IdentityModel.Tokens;
using LandeRen.Foundation.Common;
using LandeRen.Foundation.Common.UserMgnt.DTO;
using LandeRen.Foundation.Common.Web;
using LandeRen.Foundation.Common.Web.Jwt;
using LandeRen.Foundation.Crypto.JWT;
using LandeRen.Foundation.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace LandeRen.Foundation.Security.JWT
{
    /// <summary>
    /// Generate and validate a JWE-based authorization token
    /// </summary>
    public class ComponentAuthService : AbstractAuthService
    {
        /// <summary>
        /// GetClaims stamps the first entry into new tokens. Validation accepts any entry in the
        /// list.
        /// </summary>
        protected static readonly List<String> COMPONENT_AUTH_TOKEN_SUPPORTED_VERSIONS = new List<String> { "802d7b83-0585-4be5-8ab5-4f9831ee399c" };

        private static readonly Object INSTANCE_LOCK = new Object();

        //Singleton pattern so this can be called from anywhere in .NET without requiring user to build their own
        //instance with a service type. Also allows additional system property setup to be performed before instantiating
        //a service instance if desired
        protected static IServiceType SingletonServiceType = null;
        protected static PropertyLoader SingletonPropertyLoader = null;

        /// <summary>
        /// Gets a value indicating whether [protect as user].
        /// </summary>
        /// <value>
        /// <c>true</c> if [protect as user]; otherwise, <c>false</c>.
        /// </value>
        protected static bool ProtectAsUser { get; private set; }

        /// <summary>
        /// Instance of the Component Auth Service
        /// </summary>
        /// Only do the thread-safe initialization when used
        /// However it is impossible to rebuild the singleton if it depends on an app name
        /// Doesn't matter which thread gets there first but see all the overloaded
        /// GetInstance methods that take a service type for ways to get the singleton setup
        /// before any threads are started
        /// If you are using the PublicationOnly option, no locks are taken to control reading or publication to the underlying object. 
        /// There may be multiple threads executing the factory method; the first thread to complete sets the initialized value. 
        /// If the initialization causes reentrancy, an InvalidOperation exception (“ValueFactory attempted to access the Value property of this instance") is thrown. 
        /// If exceptions are cached and an exception was previously cached, PublicationOnly rethrows the cached exception too.
        /// PublicationOnly thread-safe mode does not keep any transient state (exceptions resulting from the invocation of factory methods), which avoids the possibility of deadlock. 
        /// In cases where it would be acceptable for multiple threads to invoke the factory method, it is usually considerably faster 
        /// than other options when Lazy<T> is called by multiple threads for the first time, particularly if the factory method is 
        /// lightweight. The PublicationOnly option is rarely useful in cases where the initialized object is large and resource-intensive, 
        /// as would be typical of classes for which Lazy<T> is recommended.
        protected static readonly Lazy<ComponentAuthService> INSTANCE = new Lazy<ComponentAuthService>(() =>
        {
            // The factory throws until some GetInstance overload has supplied a service type.
            if (SingletonServiceType == null)
            {
				throw new FoundationException("ComponentAuthService cannot be built yet! A ServiceType is required to build one. Verify that your application is getting an instance with the correct service type very early in your application initialization. i.e ComponentAuthService.getInstance(ServiceType.YourService) will set things up.");
            }

            // With PublicationOnly, a failed factory call is not cached, so a later call after the
            // service type is set can still succeed. Several threads may each build an instance,
            // and the first one to finish wins.
            return new ComponentAuthService(SingletonServiceType, SingletonPropertyLoader, ProtectAsUser);
        }, LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// Gets the instance.
        /// </summary>
        /// BUILDS THE SINGLETON if it does not already exist
        /// <returns></returns>
        public static ComponentAuthService GetInstance(bool protectAsUser = true)
        {
            // This only affects an instance that has not been built yet. The value is read once,
            // at construction.
            ProtectAsUser = protectAsUser; //If this is later called with different value will apply to new token

            return ComponentAuthService.INSTANCE.Value;
        }

        /// <summary>
        /// Gets the instance using the specified owning service type.
        /// </summary>
        /// <param name="owningServiceType">Type of the owning service.</param>
        /// BUILDS THE SINGLETON if it does not already exist
        /// It is impossible to rebuild the singleton if it depends on an app name
        /// <returns></returns>
        public static ComponentAuthService GetInstance(IServiceType owningServiceType, bool protectAsUser = true)
        {

            // This compares by reference, so an equal but separate IServiceType object is also
            // rejected once the instance exists.
            if (INSTANCE.IsValueCreated && !ReferenceEquals(INSTANCE.Value.MyIdentity.ServiceType, owningServiceType))
            {
                throw new FoundationException("ComponentAuthService has already been built using " + INSTANCE.Value.MyIdentity.ServiceType.AppName + " so cannot be built using " + owningServiceType.AppName);
            }

            ProtectAsUser = protectAsUser; //If this is later called with different value will apply to new token

            // The instance is only built after this assignment, so the factory sees the new type.
            SingletonServiceType = owningServiceType; //Might set this even though instance already built above. No harm done.

            return ComponentAuthService.INSTANCE.Value;
        }

        /// <summary>
        /// Gets the instance using the specified owning service type.
        /// </summary>
        /// <param name="owningServiceType">Type of the owning service.</param>
        /// BUILDS THE SINGLETON if it does not already exist
        /// It is impossible to rebuild the singleton if it depends on an app name
        /// <returns></returns>
        public static ComponentAuthService GetInstance(IServiceType owningServiceType, PropertyLoader propertyLoader, bool protectAsUser = true)
        {

            //Set property load first! If instance already built, it will be ignored
            if (!ComponentAuthService.INSTANCE.IsValueCreated)
            {
                // The loader is captured only before the first build. Later loaders are ignored.
                SingletonPropertyLoader = propertyLoader;
            }

            ProtectAsUser = protectAsUser; //If this is later called with different value will apply to new token

            // Delegating here repeats the ProtectAsUser assignment and runs the service type
            // conflict check.
            return ComponentAuthService.GetInstance(owningServiceType, protectAsUser);
        }

        protected ComponentAuthService(IServiceType myServiceType, PropertyLoader loader) : this(myServiceType, loader, true)
        {
        }

        /// <summary>
        /// The value is read in milliseconds and converted to seconds in
        /// getMaxAllowedTokenAgeSeconds.
        /// </summary>
        public readonly String JWT_TOKEN_MAX_AGE = "jwt.token.max.age";

        /// <summary>
        /// Token Replay cache to enable single use tokens
        /// </summary>
        private readonly ITokenReplayCache tokenReplayCache = new JwtTokenReplayCache();

        protected ComponentAuthService(IServiceType myServiceType, PropertyLoader loader, bool protectAsUser) : base(myServiceType, new ServiceId(myServiceType.AppName), loader, protectAsUser)
        {
        }

        #region Acquire/Generate a token

        /// <summary>
        /// Generates a JWE token which will not include details about an SOLRAZO user
        /// </summary>
        /// <returns>Returns a valid JWE token ready for use.</returns>
        /// <exception cref="JWTException">An error occured when generating the requested JWE token.</exception>
        public String GenerateToken(IServiceType audience)
        {
            return GenerateToken(audience, null);
        }

        /// <summary>
        /// Generates a JWE token which will include the details of an SOLRAZO user. This call may care about the current user account.
        ///    This call will include the SOLRAZO identity of this instance of the JWT Library
        /// </summary>
        /// <param name="audience">The service which is wanting to consume the token</param>
        /// <param name="userAuthDetails">The SOLRAZO user who the token will be given on behalf of.</param>
        /// <returns>Returns a valid JWE token ready for use.</returns>
        /// <exception cref="JWTException">An error occured when generating the requested JWE token.</exception>
        public String GenerateToken(IServiceType audience, SOLRAZOUserAuthDetails userAuthDetails)
        {
            return TokenGenerator.JweToken(GetClaims(userAuthDetails), GetAudienceIdentity(audience));
        }

        /// <summary>
        /// Gets the audience identity.
        /// </summary>
        /// <param name="audience">The audience.</param>
        /// <returns></returns>
        protected JWTIdentity GetAudienceIdentity(IServiceType audience)
        {
            return new JWTIdentity.Identity(new ServiceId(audience.AppName), audience, TenantId.GLOBAL);
        }

        /// <summary>
        /// Gets the authorization header.
        /// </summary>
        /// <param name="audience">The audience.</param>
        /// <returns></returns>
        public String GenerateAuthorizationHeader(IServiceType audience)
        {
            return GenerateAuthorizationHeader(audience, null);
        }

        /// <summary>
        /// Gets the authorization header using the specified audience.
        /// </summary>
        /// <param name="audience">The audience.</param>
        /// <param name="userAuthDetails">The user authentication details.</param>
        /// <returns></returns>
        public String GenerateAuthorizationHeader(IServiceType audience, SOLRAZOUserAuthDetails userAuthDetails)
        {
            return ComponentAuthService.HTTP_BEARER_AUTHENTICATION_SCHEME + GenerateToken(audience, userAuthDetails);
        }
        #endregion

        #region Validate a token

        /// <summary>
        /// Validates the specified token
        /// </summary>
        /// <param name="jweToken">The JWE token.</param>
        /// <returns></returns>
        /// <exception cref="InvalidTokenClaimsException">The token contains invalid claims.</exception>
        public TokenDetails ValidateToken(String jweToken)
        {
            //Verify we got a property token
            if (String.IsNullOrWhiteSpace(jweToken))
            {
                throw new InvalidTokenClaimsException("Token is null or empty");
            }

            //Remove any authorization scheme
            String validToken = jweToken;
            // The prefix match is case-sensitive and includes the trailing space, so "bearer x" is
            // not stripped.
            if (validToken.StartsWith(HTTP_BEARER_AUTHENTICATION_SCHEME))
            {
                validToken = jweToken.Substring(HTTP_BEARER_AUTHENTICATION_SCHEME.Length);
            }

            try
            {
                // Validate has already ensured that exp and iat are present, so the subtraction
                // and exp.Value below never see null.
                CATClaims claims = Validate<CATClaims>(validToken);

                // Adjust max token age for client and server clock variance
                long? tokenLifetime = claims.exp - claims.iat;
                long maxTokenAge = getMaxAllowedTokenAgeSeconds();
                if (tokenLifetime > maxTokenAge)
                {
                    throw new InvalidTokenClaimsException("The token does not have a valid expiration time");
                }

                // Verify token has not been used before
                DateTimeOffset expTime = DateTimeOffset.FromUnixTimeSeconds(claims.exp.Value);
                // The replay check runs only after the cryptographic and claim checks pass, so
                // rejected tokens never enter the cache.
                VerifyOneTimeUse(validToken, expTime);

                // The issuer is resolved from the iss string. The user details call may throw
                // InvalidTokenClaimsException for partial user data.
                return new TokenDetails(getServiceTypeFromClaimString(claims.iss), claims.getVerifiedUserAuthDetails(), claims, expTime.DateTime);
            }
            catch (JWTException e)
            {
                if (e.ErrorCode == JWTHRESULT.JWT_INVALID_CLAIM)
                {
                    throw new InvalidTokenClaimsException("The token contains invalid claims", e);
                }
                else
                {
                    throw e;
                }
            }
        }

        private IServiceType getServiceTypeFromClaimString(String claimString)
        {
            // Retrieve app name from claim string
            String appName = claimString.Replace("[", "").Replace("]", "").Split('.', '@')[0];
            return AllServiceTypes.getFromAppName(appName);
        }

        protected void VerifyOneTimeUse(String theToken, DateTimeOffset tokenExpireTime)
        {
            // Verify token was not previously used
            if (tokenReplayCache.TryFind(theToken))
            {
                // The cache key is the token string without the Bearer prefix, so the same token
                // with or without the prefix counts as one use.
                throw new OneTimeUseTokenAlreadyUsedException();
            }

            // Save/cache the token for one time use verification. The add is atomic and fails when a
            // concurrent request added the same token after the lookup above.
            if (!tokenReplayCache.TryAdd(theToken, tokenExpireTime.AddMinutes(1).UtcDateTime))
            {
                throw new OneTimeUseTokenAlreadyUsedException();
            }
        }

        #endregion

        #region Component Auth service specific program configuration

        protected override HashSet<JWTIdentity> AuthorizedAudiences
        {
            // Only tokens addressed to this service's own identity are accepted.
            get { return new HashSet<JWTIdentity> { MyIdentity }; }
        }

        protected override HashSet<JWTIdentity> AuthorizedIssuers
        {
            get
            {
                // Any known service type may issue a token. A new set is built on each read.
                return new HashSet<JWTIdentity>(AllServiceTypes.KnownTypes.Select(ea => new JWTIdentity.Identity(new ServiceId(ea.AppName), ea, TenantId.GLOBAL)));
            }
        }

        protected override HashSet<JWTIdentity> AuthorizedSubjects
        {
            get
            {
                return new HashSet<JWTIdentity>(AllServiceTypes.KnownTypes.Select(ea => new JWTIdentity.Identity(new ServiceId(ea.AppName), ea, TenantId.GLOBAL)));
            }
        }

        protected override List<string> SupportedTokenVersions => COMPONENT_AUTH_TOKEN_SUPPORTED_VERSIONS;

        protected int getMaxAllowedTokenAgeSeconds()
        {
            // Integer division truncates. For example, 1999 ms gives 1 s, and any value below 1000
            // gives 0, which rejects every token with a positive lifetime.
            return MyPropertyLoader.GetProperty<Int32Parser, int>(JWT_TOKEN_MAX_AGE, 180000) / 1000;
        }

        protected CATClaims GetClaims(SOLRAZOUserAuthDetails userAuthDetails)
        {
            // claims with version
            return new CATClaims(userAuthDetails) { ComponentAuthVersionID = COMPONENT_AUTH_TOKEN_SUPPORTED_VERSIONS[0] };
        }

        public class CATClaims : ClaimsWithTypeAndVersion
        {
            public CATClaims() { }

            public CATClaims(SOLRAZOUserAuthDetails optionalUserDetails) : this()
            {
                solrazoUserAuthDetails = optionalUserDetails;
            }

            public String ComponentAuthVersionID { get; set; }

            public override string GetTokenVersion()
            {
                return ComponentAuthVersionID;
            }
        }

        #endregion
    }
}
