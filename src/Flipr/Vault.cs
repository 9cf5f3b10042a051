using System.Security.Cryptography;

namespace Flipr;

/// <summary>Encrypts saved logins for the current Windows user (DPAPI).</summary>
public static class Vault
{
    public static byte[] Protect(byte[] data) => ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);

    public static byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
}
