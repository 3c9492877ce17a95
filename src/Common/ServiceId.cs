using System;

namespace LandeRen.Foundation.Common
{
    /// <summary>
    /// Identifies a service by its application name.
    /// </summary>
    public record ServiceId(String Id)
    {
        public override String ToString() => Id;
    }
}
