using System.Security.Cryptography;
using System.Text.Json;
using WelreZo.Core.Connections;

namespace WelreZo.Infrastructure.Connections;

/// <summary>
/// Password-protected connection bundles. The file is a fixed ASCII marker, a format version byte, the PBKDF2 salt,
/// the AES-GCM nonce and tag, then the encrypted JSON of the <see cref="ConnectionBundle"/>. Marker, version and salt
/// are bound as associated data, so a changed header byte fails authentication like a changed payload byte.
/// </summary>
public sealed class ConnectionBundleCodec : IConnectionBundleCodec
{
    private const byte CurrentVersion = 1;
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeySize = 32;
    private const int Iterations = 600_000;

    private static ReadOnlySpan<byte> Marker => "WZBUNDLE"u8;

    // Associated data: marker + version + salt.
    private static int HeaderSize => Marker.Length + 1 + SaltSize;

    public byte[] Encrypt(ConnectionBundle bundle, string password)
    {
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(bundle);
        var data = new byte[HeaderSize + NonceSize + TagSize + plaintext.Length];
        var header = data.AsSpan(0, HeaderSize);
        Marker.CopyTo(header);
        header[Marker.Length] = CurrentVersion;
        var salt = header[(Marker.Length + 1)..];
        RandomNumberGenerator.Fill(salt);
        var nonce = data.AsSpan(HeaderSize, NonceSize);
        RandomNumberGenerator.Fill(nonce);

        using var aes = new AesGcm(DeriveKey(password, salt), TagSize);
        aes.Encrypt(nonce, plaintext, data.AsSpan(HeaderSize + NonceSize + TagSize), data.AsSpan(HeaderSize + NonceSize, TagSize), header);
        return data;
    }

    public ConnectionBundle Decrypt(byte[] data, string password)
    {
        if (data.Length <= Marker.Length || !data.AsSpan().StartsWith(Marker))
        {
            throw new BundleFormatException();
        }

        // The version is read before the length check, so a newer file with a different layout is
        // reported as a version problem rather than as "not a bundle".
        var version = data[Marker.Length];
        if (version != CurrentVersion)
        {
            throw new BundleVersionException(version);
        }
        if (data.Length < HeaderSize + NonceSize + TagSize)
        {
            throw new BundleFormatException();
        }

        var header = data.AsSpan(0, HeaderSize);
        var ciphertext = data.AsSpan(HeaderSize + NonceSize + TagSize);
        var plaintext = new byte[ciphertext.Length];
        try
        {
            using var aes = new AesGcm(DeriveKey(password, header[(Marker.Length + 1)..]), TagSize);
            aes.Decrypt(data.AsSpan(HeaderSize, NonceSize), ciphertext, data.AsSpan(HeaderSize + NonceSize, TagSize), plaintext, header);
        }
        catch (AuthenticationTagMismatchException)
        {
            // A wrong password and a changed byte both end here and cannot be told apart.
            throw new BundleDecryptException();
        }

        try
        {
            return JsonSerializer.Deserialize<ConnectionBundle>(plaintext) ?? throw new BundleFormatException();
        }
        catch (JsonException)
        {
            throw new BundleFormatException();
        }
    }

    private static byte[] DeriveKey(string password, ReadOnlySpan<byte> salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, KeySize);
}
