using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace LandeRen.Foundation.Security.DataProtect.Windows
{
    /// <summary>
    /// Windows DPAPI: data protected as user can only be unprotected by the same user account,
    /// otherwise by any account on the same machine.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class DataProtectionWindows : IDataProtection
    {
        private DataProtectionScope scope = DataProtectionScope.CurrentUser;

        public void setProtectAsUser(bool protectAsUser)
        {
            scope = protectAsUser ? DataProtectionScope.CurrentUser : DataProtectionScope.LocalMachine;
        }

        public byte[] Protect(byte[] data)
        {
            return ProtectedData.Protect(data, null, scope);
        }

        public byte[] Unprotect(byte[] protectedData)
        {
            return ProtectedData.Unprotect(protectedData, null, scope);
        }
    }
}
