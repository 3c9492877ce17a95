using System;
using System.Collections.Generic;
using System.Linq;

namespace LandeRen.Foundation.Web
{
    /// <summary>
    /// The service types this process knows. A caller adds its types to KnownTypes before it
    /// builds an auth service, whose issuers and subjects are all of them.
    /// </summary>
    public static class AllServiceTypes
    {
        public static readonly HashSet<IServiceType> KnownTypes = new HashSet<IServiceType>();

        /// <summary>
        /// Gets the known service type with the given app name, or null.
        /// </summary>
        public static IServiceType getFromAppName(String appName)
        {
            return KnownTypes.FirstOrDefault(type => type.AppName == appName);
        }
    }
}
