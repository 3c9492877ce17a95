using System;
using System.Collections.Generic;

namespace LandeRen.Foundation.Crypto.JWT
{
    /// <summary>
    /// What a JWTLib works with: this service's identity, where its secrets are, and whom it
    /// accepts tokens from and for.
    /// </summary>
    public class JWTContext
    {
        public JWTIdentity MyIdentity { get; private set; }

        public Uri DeploymentSecretDirectory { get; private set; }

        /// <summary>
        /// The secrets that open HSP tokens; null when the service takes none.
        /// </summary>
        public Uri HspSecretDirectory { get; private set; }

        /// <summary>
        /// The lifetime of generated tokens; null for the default of 180 seconds.
        /// </summary>
        public long? TokenLifetimeSeconds { get; private set; }

        /// <summary>
        /// Whether generated tokens compress their claims (DEFLATE).
        /// </summary>
        public bool Compress { get; private set; }

        public HashSet<JWTIdentity> AuthorizedIssuers { get; private set; }

        public HashSet<JWTIdentity> AuthorizedSubjects { get; private set; }

        public HashSet<JWTIdentity> AuthorizedAudiences { get; private set; }

        public JWTContext(JWTIdentity myIdentity, Uri deploymentSecretDirectory, Uri hspSecretDirectory, long? tokenLifetimeSeconds, bool compress,
            HashSet<JWTIdentity> authorizedIssuers, HashSet<JWTIdentity> authorizedSubjects, HashSet<JWTIdentity> authorizedAudiences)
        {
            MyIdentity = myIdentity;
            DeploymentSecretDirectory = deploymentSecretDirectory;
            HspSecretDirectory = hspSecretDirectory;
            TokenLifetimeSeconds = tokenLifetimeSeconds;
            Compress = compress;
            AuthorizedIssuers = authorizedIssuers;
            AuthorizedSubjects = authorizedSubjects;
            AuthorizedAudiences = authorizedAudiences;
        }
    }
}
