using LandeRen.Foundation.Common;
using LandeRen.Foundation.Common.UserMgnt.DTO;
using LandeRen.Foundation.Crypto.JWT;
using LandeRen.Foundation.Security.DataProtect;
using LandeRen.Foundation.Security.DataProtect.Windows;
using LandeRen.Foundation.Web;
using Jose;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace LandeRen.Foundation.Security.JWT
{
    /// <summary>
    /// Generate and validate a JWE-based authorization token
    /// </summary>
    public abstract class AbstractAuthService
    {
        public const string HTTP_BEARER_AUTHENTICATION_SCHEME = "Bearer ";

        public const string JWE_DEPLOYMENT_SECRETS_DIRECTORY_PATH = "jwt.deployment.secret.directory.path";


        /// <summary>
        /// Gets the list of the authorized issuers
        /// </summary>
        /// MUST only be called after MyIdentity has been initialized
        /// <value>
        /// The authorized issuers.
        /// </value>
        protected abstract HashSet<JWTIdentity> AuthorizedIssuers { get; }

        protected abstract HashSet<JWTIdentity> AuthorizedSubjects { get; }

        protected abstract HashSet<JWTIdentity> AuthorizedAudiences { get; }

        protected abstract List<string> SupportedTokenVersions { get; }

        /// <summary>
        /// Gets the property loader.
        /// </summary>
        /// <value>
        /// The property loader.
        /// </value>
        public PropertyLoader MyPropertyLoader { get; protected set; }

        /// <summary>
        /// Gets or sets the service identifier.
        /// </summary>
        /// <value>
        /// The service identifier.
        /// </value>
        protected ServiceId MyServiceId { get; set; }

        /// <summary>
        /// Gets or sets my identity./
        /// </summary>
        /// <value>
        /// My identity.
        /// </value>
        protected JWTIdentity MyIdentity { get; set; }

        /// <summary>
        /// Gets or sets the token generator.
        /// </summary>
        /// <value>
        /// The token generator.
        /// </value>
        protected IJWTGenerator TokenGenerator { get; set; }

        /// <summary>
        /// Gets or sets the token validator.
        /// </summary>
        /// <value>
        /// The token validator.
        /// </value>
        protected IJWTValidator TokenValidator { get; set; }

        /// <summary>
        /// Gets the jwt context.
        /// </summary>
        /// <value>
        /// The jwt context.
        /// </value>
        protected JWTContext Context { get; private set; }


        /// <summary>
        /// Gets a value indicating whether [protect as user].
        /// </summary>
        /// <value>
        /// <c>true</c> if [protect as user]; otherwise, <c>false</c>.
        /// </value>
        protected bool ProtectAsUser { get; private set; }


        /// <summary>
        /// Initializes a new instance of the <see cref="AbstractAuthService" /> class.
        /// </summary>
        /// <param name="owningServiceType">Type of the owning service.</param>
        /// <param name="owningServiceId">The owning service identifier.</param>
        /// <param name="loader">The loader.</param>
        protected AbstractAuthService(IServiceType owningServiceType, ServiceId owningServiceId, PropertyLoader loader) : this(owningServiceType, owningServiceId, loader, true)
        {
        }

        /// <summary>
        /// InitializeJwtLibrary runs at the end of this constructor and reads the abstract issuer,
        /// subject and audience properties. Overrides must therefore not depend on anything a
        /// derived constructor body sets.
        /// </summary>
        protected AbstractAuthService(IServiceType owningServiceType, ServiceId owningServiceId, PropertyLoader loader, bool protectAsUser)
        {
            MyServiceId = owningServiceId;

            // A null loader is replaced with a default PropertyLoader, so MyPropertyLoader is
            // never null after construction.
            MyPropertyLoader = (loader == null) ? new PropertyLoader() : loader;

            // MyIdentity must be set before InitializeJwtLibrary, because the JWTContext and the
            // audience set both use it.
            MyIdentity = new JWTIdentity.Identity(owningServiceId, owningServiceType, TenantId.GLOBAL);

            // This must be assigned before the library is initialized, because the DataProtection
            // getter reads it while the JWTLib is built.
            ProtectAsUser = protectAsUser;

            //Initialize the JWT library
            InitializeJwtLibrary(ProtectAsUser);
        }


        /// <summary>
        /// Gets the default deployment secrets directory name.
        /// </summary>
        /// <returns></returns>
        public static String getDefaultDeploymentSecretsDirectoryName()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "LandeRen", "jwt", "DeploymentSecrets");
        }

        /// <summary>
        /// Gets the path to deployment secret directory.
        /// </summary>
        /// <returns></returns>
        protected Uri getPathToDeploymentSecretDirectory()
        {
            // The configured property overrides the default directory under the machine-wide
            // application data folder.
            String dir = MyPropertyLoader.getProperty(JWE_DEPLOYMENT_SECRETS_DIRECTORY_PATH, getDefaultDeploymentSecretsDirectoryName());

            if (!Directory.Exists(dir))
            {
                throw new FoundationException("The JWT Library DeploymentSecrets file or directory was not found. Current Path: " + dir + " The location of this file can be changed by the system property " + JWE_DEPLOYMENT_SECRETS_DIRECTORY_PATH);
            }

            // Only files directly in the directory are counted, not files in subdirectories, so a
            // directory holding only subfolders is rejected.
            if (Directory.GetFiles(dir).Length == 0)
            {
                throw new FoundationException("The JWT Library DeploymentSecrets directory is empty. At least one deployment secret must be defined. Current Path: " + dir + " The location of this file can be changed by the system property " + JWE_DEPLOYMENT_SECRETS_DIRECTORY_PATH);
            }

            return new Uri(dir);
        }

        /// <summary>
        /// Initializes the JWT library.
        /// </summary>
        /// <param name="protectAsUser">if set to <c>true</c> [protect as user].</param>
        /// <exception cref="FoundationException"></exception>
        protected virtual void InitializeJwtLibrary(bool protectAsUser)
        {
            try
            {
                // Any failure in here, including a missing or empty secrets directory, surfaces as
                // a FoundationException from the catch blocks below.
                Context = new JWTContext(MyIdentity, getPathToDeploymentSecretDirectory(), null, null, false, AuthorizedIssuers, AuthorizedSubjects, AuthorizedAudiences);

                JWTLib jwtLib = new JWTLib(Context, DataProtection);

                TokenGenerator = jwtLib;
                TokenValidator = jwtLib;
            }
            catch (JWTException ex)
            {
                // A key derivation failure is reported separately because the secret files are
                // protected per account. A service running under a different user cannot read
                // them.
                if (ex.ErrorCode == JWTHRESULT.DERIVATION_ERROR)
                {
                    throw new FoundationException("Error initializing JWT Library: Error creating initial JWE Keys. This error can be caused by the secret file being unreadable. Verify that the secret file was encrypted by the user account under which the service is running. You may need to recreate if service user has changed.", ex);
                }
                else
                {
                    throw new FoundationException("Error initializing JWT Library: " + ex.Message, ex);
                }
            }
            catch (Exception e)
            {
                throw new FoundationException("Error initializing JWT Library: " + e.Message, e);
            }
        }

        /// <summary>
        /// Gets the data protection implementation.
        /// </summary>
        /// <value>
        /// The data protection.
        /// </value>
        protected IDataProtection DataProtection
        {
            get
            {

                // Only Windows is supported. The check runs on every read of this property, not
                // once.
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    throw new FoundationException("JWE Auth services currently only support the windows operating system. Bad day for you. Sorry.");
                }

                // A new instance is created on each read, using the current ProtectAsUser value.
                var dpWindows = new DataProtectionWindows();
                dpWindows.setProtectAsUser(ProtectAsUser);
                return dpWindows;
            }
        }

        /// <summary>
        /// Validates the specified JWE token.
        /// </summary>
        /// <param name="jweToken">The jwe token.</param>
        /// <returns></returns>
        /// <exception cref="InvalidTokenTypeException">A JWE Token is required but a normal JWT token was found.</exception>
        /// <exception cref="JWTException"></exception>
        /// <exception cref="InvalidTokenClaimsException">Error parsing the token</exception>
        /// <exception cref="Exception"></exception>
        protected T Validate<T>(String jweToken) where T : ClaimsWithTypeAndVersion
        {
            // This stays null unless a validator call succeeds. Every path that leaves it null
            // throws before the checks below.
            T claims = null;
            try
            {
                // The first validation pass. The retry in the EncryptionException handler passes
                // true as the last argument.
                claims = TokenValidator.Validate<T>(jweToken, false, false);
            } 
            catch (JWTException ex)
            {
                if (ex.ErrorCode == JWTHRESULT.NOT_SUPPORTED)
                {
                    throw new InvalidTokenTypeException("A JWE Token is required but a normal JWT token was found.");
                }
                else if (ex.ErrorCode == JWTHRESULT.EXPIRED_JWT_EXCEPTION)
                {
                    throw new ExpiredTokenException("The token has expired and is no longer valid", ex);
                }
                else if (ex.ErrorCode == JWTHRESULT.JWT_VALIDATION_ERROR || ex.ErrorCode == JWTHRESULT.JWT_FORMAT_INVALID)
                {
                    // The number of dot-separated segments identifies the token shape. Three means
                    // a signed JWS, five means a JWE, and one long segment means no JWT structure.
                    String[] pieces = jweToken.Split('.');

                    if (pieces.Length == 3)
                    {
                        throw new JWTException(ex.ErrorCode, "A JWE Token is required but a normal JWS token was found. Verify the sender is using the new JWT Library");
                    }
                    else if (pieces.Length == 1 && jweToken.Length > 200)
                    {
                        throw new JWTException(ex.ErrorCode, "A JWE Token is required but no JWT token was found. Instead it might be an encrypted JWT from our legacy JWT Library. Verify the sender is using the new JWT Libray");
                    }
                    else if (pieces.Length == 5)
                    {
                        // A five-part token that fails decryption points to a secret mismatch. Any
                        // other five-part failure is treated as bad claims.
                        if (ex.InnerException is EncryptionException)
                        {
                            throw new JWTException(ex.ErrorCode, "Token is not cryptographically valid. Verify the issuer is using the correct shared secret", ex);
                        }
                        else
                        {
                            throw new InvalidTokenClaimsException("Error parsing the token", ex);
                        }
                        
                    }
                    else
                    {
                        throw ex;
                    }
                }
                else
                {
                    throw ex;
                }
            } 
            catch (EncryptionException ee)
            {
                // Check for HSP tokens - claims will contain additional properties
                try
                {
                    // The second pass only decides which message to report. Its result is never
                    // returned, because both branches below throw.
                    claims = TokenValidator.Validate<T>(jweToken, false, true);
                } 
                catch (Exception)
                {
                    // Only used to check for HSP tokens - ignore exception as not valid HSP token
                }

                if (claims != null)
                {
                    throw new JWTException(JWTHRESULT.ENCRYPTION_ERROR, "Token is not a cryptographically valid HSP token.", ee);
                }
                else
                {
                    throw new JWTException(JWTHRESULT.ENCRYPTION_ERROR, "Token is not cryptographically valid. Verify the issuer is using the correct shared secret", ee);
                }
            }
            catch (Exception e)
            {
                // Any other failure is wrapped as invalid claims. Exceptions thrown inside the
                // catch blocks above are not caught here.
                throw new InvalidTokenClaimsException("Error validating the token", e);
            }

            // Ensure the token version is supported
            if (claims.GetTokenVersion() == null || !SupportedTokenVersions.Contains(claims.GetTokenVersion()))
            {
                throw new InvalidTokenTypeException("Token version is not supported: " + claims.GetTokenVersion());
            }

            // Ensure a valid token expiration is provided
            if (!claims.exp.HasValue || !claims.iat.HasValue)
            {
                throw new InvalidTokenClaimsException("The token does not have a valid expiration time");
            }

            return claims;
        }

        /// <summary>
        /// Base for claim sets that carry a version tag and optional user details. Subclasses
        /// supply GetTokenVersion.
        /// </summary>
        public abstract class ClaimsWithTypeAndVersion : JWTClaims
        {
            public SOLRAZOUserAuthDetails solrazoUserAuthDetails { get; set; }

            protected ClaimsWithTypeAndVersion() { }

            protected ClaimsWithTypeAndVersion(SOLRAZOUserAuthDetails userDetails)
            {
                solrazoUserAuthDetails = userDetails;
            }

            public abstract String GetTokenVersion();

            /// <summary>
            /// Returns null for no user or an all-default user. It throws only when some user data
            /// is present but the tenant or username is missing.
            /// </summary>
            public SOLRAZOUserAuthDetails getVerifiedUserAuthDetails()
            {
                if (solrazoUserAuthDetails == null)
                {
                    return null;
                }
                else if (solrazoUserAuthDetails.Equals(new SOLRAZOUserAuthDetails()))
                {
                    return null;
                }
                else if (String.IsNullOrEmpty(solrazoUserAuthDetails.tenantId) || String.IsNullOrEmpty(solrazoUserAuthDetails.username))
                {
                    throw new InvalidTokenClaimsException("Included user details are not valid");
                }
                return solrazoUserAuthDetails;
            }
        }
    }
}
