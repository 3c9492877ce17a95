using System;

namespace LandeRen.Foundation.Common
{
    /// <summary>
    /// Identifies a tenant. Services themselves belong to the GLOBAL tenant.
    /// </summary>
    public record TenantId(String Id)
    {
        public static readonly TenantId GLOBAL = new TenantId("GLOBAL");

        public override String ToString() => Id;
    }
}
