// Stand-in for Windows DPAPI, System.Security.Cryptography.ProtectedData (package
// System.Security.Cryptography.ProtectedData), which works only on Windows. Compiled into
// WelreZo.Infrastructure on other systems, with only what DpapiSecretProtector calls: Protect, Unprotect and
// DataProtectionScope.CurrentUser. The work goes to ASP.NET Core Data Protection with a per-user key ring kept
// under the user's ApplicationData/WelreZo folder; the entropy is the protector's purpose, so data protected
// under other entropy, or changed, fails with CryptographicException.
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;

namespace System.Security.Cryptography;

/// <summary>Whose keys protect the data; only the current user's exist here.</summary>
public enum DataProtectionScope
{
    CurrentUser,
}

/// <summary>Protects and unprotects bytes with the current user's key ring.</summary>
public static class ProtectedData
{
    private static readonly Lazy<IDataProtectionProvider> Provider = new(CreateProvider);

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        => ProtectorFor(optionalEntropy).Protect(userData);

    /// <summary>Throws <see cref="CryptographicException"/> for changed data or data protected under other entropy.</summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        => ProtectorFor(optionalEntropy).Unprotect(encryptedData);

    private static IDataProtector ProtectorFor(byte[]? entropy)
        => Provider.Value.CreateProtector("ProtectedData", Convert.ToBase64String(entropy ?? []));

    private static IDataProtectionProvider CreateProvider()
    {
        var keys = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelreZo", "DataProtection-Keys");
        return new ServiceCollection()
            .AddDataProtection()
            .SetApplicationName("WelreZo")
            .PersistKeysToFileSystem(new DirectoryInfo(keys))
            .Services
            .BuildServiceProvider()
            .GetRequiredService<IDataProtectionProvider>();
    }
}
