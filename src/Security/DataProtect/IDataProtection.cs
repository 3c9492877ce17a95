namespace LandeRen.Foundation.Security.DataProtect
{
    /// <summary>
    /// Protects data at rest, such as the deployment secrets, and unprotects it again.
    /// </summary>
    public interface IDataProtection
    {
        byte[] Protect(byte[] data);

        byte[] Unprotect(byte[] protectedData);
    }
}
