using LandeRen.Foundation.Common.UserMgnt.DTO;
using LandeRen.Foundation.Security.JWT;
using LandeRen.Foundation.Web;
using System;

namespace LandeRen.Foundation.Crypto.JWT
{
    /// <summary>
    /// The TokenDetails class encapsulates the desired details from inside a parsed and validated JWT
    /// </summary>
    public class TokenDetails
    {
        /// <summary>
        /// Gets the issuer.
        /// </summary>
        /// <value>
        /// The issuer.
        /// </value>
        public IServiceType Issuer { get; private set; }

        /// <summary>
        /// Gets the SOLRAZO user authentication details.
        /// </summary>
        /// <value>
        /// The SOLRAZO user authentication details.
        /// </value>
        public SOLRAZOUserAuthDetails SOLRAZOUserAuthDetails { get; private set; }

        /// <summary>
        /// Gets the claim set.
        /// </summary>
        /// <value>
        /// The claim set.
        /// </value>
        public JWTClaims ClaimSet { get; private set; }

        /// <summary>
        /// Null when the three-argument constructor is used; only the four-argument constructor
        /// sets it.
        /// </summary>
        public DateTime? Expiration{ get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="TokenDetails"/> class.
        /// </summary>
        /// <param name="issuer">The issuer.</param>
        /// <param name="userDetails">The user details.</param>
        /// <param name="theClaims">The claims.</param>
        public TokenDetails(IServiceType issuer, SOLRAZOUserAuthDetails userDetails, JWTClaims theClaims)
        {
            Issuer = issuer;
            SOLRAZOUserAuthDetails = userDetails;
            ClaimSet = theClaims;
        }

        /// <summary>
        /// ValidateToken uses this overload, so validated tokens always carry an expiration.
        /// </summary>
        public TokenDetails(IServiceType issuer, SOLRAZOUserAuthDetails userDetails, JWTClaims theClaims, DateTime expirationTime)
            :this (issuer, userDetails, theClaims)
        {
            Expiration = expirationTime;
        }
    }
}
