/*
 * Tests the connection string describer in two roles. First, it splits a string into host, port,
 * database, user and whether a password is present, per engine, and returns null when it cannot.
 * Second, it copies a stored password into an edited string, but only when the edited string lacks
 * a password, needs one and a stored one exists.
 */
using WelreZo.Core.Connections;
using WelreZo.Infrastructure.Connections;
using Xunit;

namespace WelreZo.Tests.Infrastructure;

public class ConnectionStringDescriberTests
{
    private readonly ConnectionStringDescriber _describer = new();

    /// <summary>
    /// SQL Server gives the port after a comma in Data Source, and Oracle packs host, port and
    /// service into Data Source as host:port/name. The describer must split both into separate
    /// fields. The MySQL row has no Password key, so HasPassword is false.
    /// </summary>
    [Theory]
    [InlineData(DatabaseEngine.PostgreSql, "Host=db1;Port=5433;Database=sales;Username=ali;Password=x", "db1", "5433", "sales", "ali", true)]
    [InlineData(DatabaseEngine.MySql, "Server=db2;Port=3307;Database=shop;User ID=veli", "db2", "3307", "shop", "veli", false)]
    [InlineData(DatabaseEngine.SqlServer, "Data Source=db3,1444;Initial Catalog=crm;User ID=sa;Password=p", "db3", "1444", "crm", "sa", true)]
    [InlineData(DatabaseEngine.Oracle, "Data Source=db4:1521/ORCL;User Id=scott;Password=tiger", "db4", "1521", "ORCL", "scott", true)]
    public void Describes_the_parts_of_a_connection_string(
        DatabaseEngine engine, string connectionString, string host, string port, string database, string user, bool hasPassword)
    {
        var details = _describer.Describe(engine, connectionString);

        Assert.Equal(new ConnectionDetails { Host = host, Port = port, Database = database, User = user, HasPassword = hasPassword }, details);
    }

    /// <summary>
    /// A whitespace-only string, and a string with a key the PostgreSQL format does not know, must
    /// both give null rather than partial details.
    /// </summary>
    [Theory]
    [InlineData(DatabaseEngine.PostgreSql, " ")]
    [InlineData(DatabaseEngine.PostgreSql, "Host=db1;Bogus=1")]
    public void Cannot_describe_a_blank_or_unreadable_string(DatabaseEngine engine, string connectionString)
        => Assert.Null(_describer.Describe(engine, connectionString));

    [Theory]
    [InlineData(DatabaseEngine.PostgreSql, "Host=h;Username=u", "Host=h;Username=u;Password=secret")]
    [InlineData(DatabaseEngine.MySql, "Server=h;User ID=u", "Server=h;User ID=u;Password=secret")]
    [InlineData(DatabaseEngine.SqlServer, "Data Source=h;User ID=u", "Data Source=h;User ID=u;Password=secret")]
    [InlineData(DatabaseEngine.Oracle, "Data Source=h:1521/X;User Id=u", "Data Source=h:1521/X;User Id=u;Password=secret")]
    public void Carries_the_stored_password_into_a_string_without_one(DatabaseEngine engine, string candidate, string stored)
    {
        // The result is passed back through Describe, so the password must sit under a key the
        // engine's own parsing recognises, not just appear somewhere in the text.
        var result = _describer.CarryOverPassword(engine, candidate, stored)!;

        Assert.Contains("secret", result);
        Assert.True(_describer.Describe(engine, result)!.HasPassword);
    }

    /// <summary>
    /// Each row must return the candidate unchanged. In the first it already has its own password,
    /// in the second it uses integrated security, and in the third the stored string holds no
    /// password to carry over.
    /// </summary>
    [Theory]
    [InlineData(DatabaseEngine.MySql, "Server=h;User ID=u;Password=mine", "Server=h;User ID=u;Password=old")]
    [InlineData(DatabaseEngine.SqlServer, "Data Source=h;Integrated Security=true", "Data Source=h;User ID=u;Password=old")]
    [InlineData(DatabaseEngine.PostgreSql, "Host=h;Username=u", "Host=h;Username=u")]
    public void Keeps_the_candidate_when_it_has_a_password_needs_none_or_none_is_stored(
        DatabaseEngine engine, string candidate, string stored)
        => Assert.Equal(candidate, _describer.CarryOverPassword(engine, candidate, stored));
}
