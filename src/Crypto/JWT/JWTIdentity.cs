using LandeRen.Foundation.Common;
using LandeRen.Foundation.Web;
using System;

namespace LandeRen.Foundation.Crypto.JWT
{
    /// <summary>
    /// Who issues, is the subject of or receives a token. Its string form is the claim value.
    /// </summary>
    public abstract class JWTIdentity
    {
        public abstract IServiceType ServiceType { get; }

        /// <summary>
        /// A service of a tenant, written in claims as [serviceId@tenantId].
        /// </summary>
        public sealed class Identity : JWTIdentity
        {
            private readonly ServiceId serviceId;
            private readonly IServiceType serviceType;
            private readonly TenantId tenantId;

            public Identity(ServiceId serviceId, IServiceType serviceType, TenantId tenantId)
            {
                this.serviceId = serviceId;
                this.serviceType = serviceType;
                this.tenantId = tenantId;
            }

            public override IServiceType ServiceType => serviceType;

            public override String ToString() => "[" + serviceId + "@" + tenantId + "]";
        }
    }
}
