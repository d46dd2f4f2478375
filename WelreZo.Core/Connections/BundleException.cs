namespace WelreZo.Core.Connections;

/// Base for all <see cref="ConnectionBundle"/> load failures, so callers can
/// catch the whole family in one place while still telling the distinct,
/// Turkish-facing outcomes apart (wrong password, wrong version, not a bundle)
/// vs a generic structural/crypto failure.
public abstract class BundleException : Exception
{
    /// <summary>
    /// Protected so the only instances are the sealed outcomes below, letting callers catch the
    /// base and switch on the concrete type.
    /// </summary>
    protected BundleException(string message) : base(message) { }
}

/// Decryption failed — a wrong password, or a file that was tampered with or
/// corrupted (both present the same way).
public sealed class BundleDecryptException : BundleException
{
    /// <summary>
    /// Takes no detail on purpose: a wrong password and a damaged file fail the same way, so the
    /// message cannot say which.
    /// </summary>
    public BundleDecryptException()
        : base("Parola hatalı veya dosya bozulmuş/değiştirilmiş.") { }
}

/// The file is a bundle, but of a version this build can't read.
public sealed class BundleVersionException : BundleException
{
    /// <summary>
    /// The unreadable version number is put into the message so the person can see what the file
    /// claims to be.
    /// </summary>
    public BundleVersionException(int version)
        : base($"Bu dosya sürümü ({version}) desteklenmiyor; WelreZo'ı güncelleyin.") { }
}

/// The file is not a valid connection bundle.
public sealed class BundleFormatException : BundleException
{
    public BundleFormatException()
        : base("Geçerli bir WelreZo bağlantı dosyası değil.") { }
}
