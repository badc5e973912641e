using System.Security.Cryptography;
using System.Text;

namespace Belsavel.Core;

/// <summary>
/// API keys are kept encrypted with DPAPI for the current Windows user, as base64 in the settings,
/// so a copied settings file is useless on another account or PC.
/// </summary>
public static class Secrets
{
    public static string? Protect(string? secret)
    {
        if (string.IsNullOrEmpty(secret)) return null;
        var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(data);
    }

    /// <summary>Null for a missing value or one that cannot be decrypted (another user or PC).</summary>
    public static string? Unprotect(string? stored)
    {
        if (string.IsNullOrEmpty(stored)) return null;
        try
        {
            var data = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;
        }
    }
}
