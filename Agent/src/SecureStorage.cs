using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Agent;

/// <summary>
/// Keeps the sign-in token for the current user, encrypted with ProtectedData, in the
/// TALLARELAgent application-data folder (where LiveToolWindow keeps its data too).
/// </summary>
public static class SecureStorage
{
    private static readonly string _tokenPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TALLARELAgent", "token.dat");

    public static bool TryGetToken(out string token)
    {
        token = LoadToken();
        return !string.IsNullOrEmpty(token);
    }

    /// <summary>Null when no token is stored, or when it cannot be decrypted for this user.</summary>
    public static string? LoadToken()
    {
        if (!File.Exists(_tokenPath))
            return null;
        try
        {
            return Encoding.UTF8.GetString(
                ProtectedData.Unprotect(File.ReadAllBytes(_tokenPath), null, DataProtectionScope.CurrentUser));
        }
        catch (CryptographicException)
        {
            // A file from another user or machine counts as no token, so the user signs in again.
            return null;
        }
    }

    public static void SaveToken(string token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_tokenPath)!);
        File.WriteAllBytes(_tokenPath,
            ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
    }

    public static void ClearToken()
    {
        // Checked first: File.Delete throws when the folder itself does not exist yet.
        if (File.Exists(_tokenPath))
            File.Delete(_tokenPath);
    }
}
