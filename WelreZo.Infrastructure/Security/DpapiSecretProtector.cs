/*
 * Encrypts and decrypts secret strings with Windows DPAPI bound to the current user, storing the
 * encrypted bytes as Base64 so Protect output round-trips through Unprotect.
 */
using System;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using WelreZo.Core.Connections;

namespace WelreZo.Infrastructure.Security;

[SupportedOSPlatform("windows")]
public sealed class DpapiSecretProtector : ISecretProtector
{
    /// <summary>
    /// Both directions pass this same entropy; ciphertext protected with different entropy fails to
    /// unprotect.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("WelreZo.v1");

    public string Protect(string plaintext) =>
        Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(plaintext), Entropy, DataProtectionScope.CurrentUser));

    public string Unprotect(string ciphertext)
    {
        var bytes = ProtectedData.Unprotect(
            Convert.FromBase64String(ciphertext), Entropy, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(bytes);
    }
}
