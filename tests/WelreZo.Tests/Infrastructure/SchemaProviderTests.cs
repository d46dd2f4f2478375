/*
 * Reads schema metadata from live PostgreSQL and MySQL test databases through the two schema
 * providers. A setup script creates a country table and a city table with a composite primary key,
 * a non-null foreign key and comments. The catalog must then report names, comments, key flags,
 * nullability and the foreign key with its referenced schema. The remaining tests cover connection
 * testing, database listing and write-access detection for a full login and a read-only login.
 */
using WelreZo.Core.Connections;
using WelreZo.Core.Schema;
using WelreZo.Infrastructure.Schema;
using Xunit;

namespace WelreZo.Tests.Infrastructure;

[Collection("Databases")]
public class SchemaProviderTests
{
    /// <summary>
    /// In PostgreSQL the referenced table lives in a separate schema, so the foreign key must name
    /// that schema rather than the city table's own. The child table is dropped before the parent
    /// so the reference cannot block the drop.
    /// </summary>
    private const string PostgresSetup =
        "CREATE SCHEMA IF NOT EXISTS wz_ref; DROP TABLE IF EXISTS public.sp_city; DROP TABLE IF EXISTS wz_ref.sp_country; " +
        "CREATE TABLE wz_ref.sp_country (id INT PRIMARY KEY, name VARCHAR(40)); " +
        "CREATE TABLE public.sp_city (id INT, part INT, country_id INT NOT NULL REFERENCES wz_ref.sp_country (id), " +
        "PRIMARY KEY (id, part)); " +
        "COMMENT ON TABLE public.sp_city IS 'Şehirler'; COMMENT ON COLUMN public.sp_city.country_id IS 'Ülke';";

    /// <summary>
    /// Here both tables live in the connected database, so the expected referenced schema is that
    /// database's name. InnoDB is named so the foreign key is kept and can be read back.
    /// </summary>
    private const string MySqlSetup =
        "DROP TABLE IF EXISTS sp_city; DROP TABLE IF EXISTS sp_country; " +
        "CREATE TABLE sp_country (id INT PRIMARY KEY, name VARCHAR(40)) ENGINE=InnoDB; " +
        "CREATE TABLE sp_city (id INT, part INT, country_id INT NOT NULL COMMENT 'Ülke', PRIMARY KEY (id, part), " +
        "FOREIGN KEY (country_id) REFERENCES sp_country (id)) ENGINE=InnoDB COMMENT='Şehirler';";

    /// <summary>
    /// Any engine other than PostgreSQL gets the MySQL provider.
    /// </summary>
    private static ISchemaProvider Provider(DatabaseEngine engine)
        => engine == DatabaseEngine.PostgreSql ? new PostgreSqlSchemaProvider() : new MySqlSchemaProvider();

    /// <summary>
    /// Picks one of four test connection strings from the engine and the read-only flag; every
    /// engine other than PostgreSQL falls to the MySQL strings.
    /// </summary>
    private static ConnectionProfile Profile(DatabaseEngine engine, bool readOnly = false) => new()
    {
        Id = "p",
        Name = "p",
        Engine = engine,
        ConnectionString = (engine, readOnly) switch
        {
            (DatabaseEngine.PostgreSql, false) => TestDatabases.Postgres,
            (DatabaseEngine.PostgreSql, true) => TestDatabases.PostgresReadOnly,
            (_, false) => TestDatabases.MySql,
            _ => TestDatabases.MySqlReadOnly,
        },
    };

    [Theory]
    [InlineData(DatabaseEngine.PostgreSql, "wz_ref")]
    [InlineData(DatabaseEngine.MySql, "welrezo_test")]
    public async Task Reads_tables_comments_keys_and_foreign_keys_with_schema(DatabaseEngine engine, string refSchema)
    {
        var profile = Profile(engine);
        await TestDatabases.RunAsync(engine, profile.ConnectionString,
            engine == DatabaseEngine.PostgreSql ? PostgresSetup : MySqlSetup);

        var catalog = await Provider(engine).GetSchemaAsync(profile);

        var city = catalog.Tables.Single(t => t.Name == "sp_city");
        Assert.Equal("Şehirler", city.Comment);
        // Columns must come back in declaration order, with both parts of the composite key marked
        // as primary key and country_id not.
        Assert.Equal(["id", "part", "country_id"], city.Columns.Select(c => c.Name));
        Assert.Equal([true, true, false], city.Columns.Select(c => c.IsPrimaryKey));
        var countryId = city.Columns[2];
        Assert.Equal(("Ülke", false), (countryId.Comment, countryId.IsNullable));
        // The foreign key is compared as column, referenced schema, table and column, so leaving
        // out the schema would fail on PostgreSQL.
        Assert.Equal(new ForeignKey("country_id", refSchema, "sp_country", "id"), Assert.Single(city.ForeignKeys));

        // Finding the table by QualifiedName checks that the name joins schema and table with a
        // dot.
        var country = catalog.Tables.Single(t => t.QualifiedName == refSchema + ".sp_country");
        // A table without a comment must give null, not an empty string.
        Assert.Null(country.Comment);
        Assert.True(country.Columns.Single(c => c.Name == "name").IsNullable);
    }

    [Theory]
    [InlineData(DatabaseEngine.PostgreSql)]
    [InlineData(DatabaseEngine.MySql)]
    public async Task Tests_the_connection_and_lists_the_databases(DatabaseEngine engine)
    {
        var provider = Provider(engine);
        var profile = Profile(engine);

        Assert.True(await provider.TestConnectionAsync(profile));
        // The appended wrong Password must make the login fail, and TestConnectionAsync must
        // report this as false rather than throw.
        Assert.False(await provider.TestConnectionAsync(profile with { ConnectionString = profile.ConnectionString + ";Password=wrong" }));
        var databases = await provider.ListDatabasesAsync(profile);
        Assert.Contains("welrezo_test", databases);
        Assert.Contains("welrezo_test2", databases);
    }

    [Theory]
    [InlineData(DatabaseEngine.PostgreSql)]
    [InlineData(DatabaseEngine.MySql)]
    public async Task Write_access_is_true_for_a_writer_and_false_for_a_read_only_login(DatabaseEngine engine)
    {
        var provider = Provider(engine);

        // The full login must report write access and the read-only login must not, on both
        // engines.
        Assert.True(await provider.HasWriteAccessAsync(Profile(engine)));
        Assert.False(await provider.HasWriteAccessAsync(Profile(engine, readOnly: true)));
    }
}
