/*
 * Checks three things. The connection bundle codec must round-trip an organisation id and its
 * profiles under a password. Each kind of damage to the encrypted bytes must map to its own
 * exception type. The import inspector must accept a parsable connection string and reject one it
 * cannot parse. All tests share one static codec and one static bundle, and the damage test
 * encrypts afresh on every run, so one case's changes never reach another.
 */
using WelreZo.Core.Connections;
using WelreZo.Infrastructure.Connections;
using Xunit;

namespace WelreZo.Tests.Infrastructure;

public class BundleTests
{
    private static readonly ConnectionBundleCodec Codec = new();

    private static ConnectionProfile Profile(string id, DatabaseEngine engine, string cs) =>
        new() { Id = id, Name = $"Bağlantı {id}", Engine = engine, ConnectionString = cs, RowLimit = 100 };

    /// <summary>
    /// Both profiles carry non-ASCII characters in their names and connection strings, so the round
    /// trip also checks text encoding. The organisation id is generated once, when the class is
    /// first used.
    /// </summary>
    private static readonly ConnectionBundle Bundle = new()
    {
        OrgId = Guid.NewGuid(),
        Profiles =
        [
            Profile("pg", DatabaseEngine.PostgreSql, "Host=127.0.0.1;Database=satis;Username=u;Password=gizli"),
            Profile("my", DatabaseEngine.MySql, "Server=127.0.0.1;Database=stok;User ID=u;Password=şifre"),
        ],
    };

    [Fact]
    public void Round_trip_keeps_org_and_every_profile()
    {
        var back = Codec.Decrypt(Codec.Encrypt(Bundle, "parola-1"), "parola-1");

        Assert.Equal(Bundle.OrgId, back.OrgId);
        // ConnectionProfile supports the with expression elsewhere, so it is a record, and the two
        // lists are compared element by element by value.
        Assert.Equal(Bundle.Profiles, back.Profiles);
    }

    [Theory]
    [InlineData("wrong-password", typeof(BundleDecryptException))]
    [InlineData("flip-last", typeof(BundleDecryptException))]
    [InlineData("version-7", typeof(BundleVersionException))]
    [InlineData("truncate", typeof(BundleFormatException))]
    [InlineData("random", typeof(BundleFormatException))]
    public void Damaged_or_foreign_files_give_their_own_exception(string damage, Type expected)
    {
        var data = Codec.Encrypt(Bundle, "parola-1");
        var password = "parola-1";
        switch (damage)
        {
            case "wrong-password": password = "parola-2"; break;
            // Flipping the lowest bit of the last byte must fail with the same decrypt error as a
            // wrong password.
            case "flip-last": data[^1] ^= 1; break;
            // Writing 7 into the byte at offset 8 must give a version error whose message shows
            // the value as "(7)", which is checked after the throw.
            case "version-7": data[8] = 7; break;
            // Keeping only the first 20 bytes, or replacing everything with 200 random bytes, must
            // be reported as a format error rather than a decrypt error.
            case "truncate": data = data[..20]; break;
            case "random": data = System.Security.Cryptography.RandomNumberGenerator.GetBytes(200); break;
        }

        var ex = Assert.Throws(expected, () => Codec.Decrypt(data, password));
        if (ex is BundleVersionException) Assert.Contains("(7)", ex.Message);
    }

    [Fact]
    public void Inspector_describes_a_readable_string_and_refuses_an_unreadable_one()
    {
        var inspector = new ConnectionImportInspector(new ConnectionStringDescriber());

        var ok = inspector.Inspect(Bundle.Profiles[0]);
        var bad = inspector.Inspect(Profile("x", DatabaseEngine.PostgreSql, "bu bir bağlantı dizesi değil"));

        // The whole inspection is compared at once: allowed, no reject reason, and a target made
        // of the engine name plus the host and database from the first profile's string.
        Assert.Equal(new ImportInspection(true, null, new ImportTarget("PostgreSql", "127.0.0.1", "satis")), ok);
        Assert.False(bad.Allowed);
        Assert.Null(bad.Target);
        Assert.Contains("okunamadı", bad.RejectReason);
    }
}
