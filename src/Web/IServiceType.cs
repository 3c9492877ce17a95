using System;

namespace LandeRen.Foundation.Web
{
    /// <summary>
    /// A kind of service that issues or receives tokens. Implemented by the library's callers.
    /// </summary>
    public interface IServiceType
    {
        String AppName { get; }
    }
}
