namespace WelreZo.Core.Connections;

/// <summary>
/// Encrypts and decrypts connection bundles with a password.
/// </summary>
public interface IConnectionBundleCodec
{
    /// <summary>Serializes and encrypts <paramref name="bundle"/>.</summary>
    byte[] Encrypt(ConnectionBundle bundle, string password);

    /// <summary>Returns the inner bundle on success.</summary>
    ConnectionBundle Decrypt(byte[] data, string password);
}
