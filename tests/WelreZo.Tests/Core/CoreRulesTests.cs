/*
 * Pins down pure rules with no host or database involved: Turkish-aware tokenizing and stem
 * matching, question normalizing, and picking a repair hint from an engine error. It also covers
 * spotting infrastructure tables, overlaying annotations on column comments and resolving raw risk
 * flags to real columns. Theories pair inputs with the exact output each rule must give, including
 * blank and null input.
 */
using WelreZo.Core.Annotations;
using WelreZo.Core.Llm;
using WelreZo.Core.Schema;
using WelreZo.Core.Text;
using Xunit;

namespace WelreZo.Tests.Core;

public class CoreRulesTests
{
    /// <summary>
    /// Builds a text column where only the name and the optional comment vary; the comment is the
    /// part the overlay test changes.
    /// </summary>
    private static ColumnSchema C(string name, string? comment = null) => new(name, "text", true, false, comment);

    [Theory]
    [InlineData("Müşteri", "musteri")]
    [InlineData("IŞIK İL", "isik il")]
    [InlineData("ŞehirAdı music_id", "sehir adi music id")]
    [InlineData("Sipariş2024Tutar, ürün-fiyatı!", "siparis2024 tutar urun fiyati")]
    [InlineData(" \t", "")]
    [InlineData(null, "")]
    public void Tokenize_folds_turkish_and_splits(string? text, string expected) =>
        Assert.Equal(expected, string.Join(' ', TurkishText.Tokenize(text)));

    /// <summary>
    /// Either token may be the stem, so musteri matches musteriler as well as siparisleri matching
    /// siparis. The stem must have at least three letters, and the leftover must be a known ending.
    /// </summary>
    [Theory]
    [InlineData("id", "id", true)]
    [InlineData("siparisleri", "siparis", true)]
    [InlineData("musteri", "musteriler", true)]
    [InlineData("orders", "order", true)]
    [InlineData("ids", "id", false)]          // stem under 3 letters
    [InlineData("siparisxy", "siparis", false)] // not a known ending
    [InlineData("kargo", "argo", false)]      // not a prefix
    public void Tokens_match_on_equality_or_stem_plus_ending(string question, string schema, bool expected) =>
        Assert.Equal(expected, TurkishText.TokensMatch(question, schema));

    /// <summary>
    /// Unlike Tokenize, normalizing keeps Turkish letters such as ş and ç unfolded, and it drops
    /// only trailing punctuation.
    /// </summary>
    [Theory]
    [InlineData("  Kaç   müşteri\tvar?!. ", "kaç müşteri var")]
    [InlineData("SATIŞ\n\ntoplamı", "satiş toplamı")]
    public void Normalizer_collapses_whitespace_lowercases_and_drops_end_punctuation(string question, string expected) =>
        Assert.Equal(expected, QuestionNormalizer.Normalize(question));

    /// <summary>
    /// Hints come in ordered groups, and the first group whose pattern appears in the error wins,
    /// so a message matching both GROUP BY and an unknown identifier gets the identifier hint.
    /// Unmatched, blank or null errors give no hint.
    /// </summary>
    [Theory]
    [InlineData("ERROR: division by zero", "Wrap EVERY division")]
    [InlineData("ORA-01476: divisor is equal to zero", "Wrap EVERY division")]
    [InlineData("Unknown column 'x' in 'field list'", "Use ONLY identifiers")]
    [InlineData("[error code: 42803] column \"a\" must appear in the GROUP BY clause", "Every SELECT-list column")]
    [InlineData("column x must appear in the GROUP BY; Invalid column name 'x'", "Use ONLY identifiers")] // earlier group wins
    [InlineData("invalid input syntax for type date: \"31.12.2024\"", "Write date literals")]
    [InlineData("permission denied for table t", null)]
    [InlineData("  ", null)]
    [InlineData(null, null)]
    public void Repair_hint_picks_first_matching_group(string? error, string? expectedStart)
    {
        var hint = RepairHints.For(error);
        if (expectedStart is null) Assert.Null(hint);
        else Assert.StartsWith(expectedStart, hint);
    }

    /// <summary>
    /// HangFire is recognised by schema name regardless of case, while __efmigrationshistory and
    /// the qrtz_ prefix are recognised by table name.
    /// </summary>
    [Theory]
    [InlineData("HangFire", "job", true)]
    [InlineData("dbo", "__efmigrationshistory", true)]
    [InlineData("public", "qrtz_triggers", true)]
    [InlineData("public", "customers", false)]
    public void Infrastructure_tables_are_recognised_by_schema_name_or_prefix(string schema, string table, bool expected) =>
        Assert.Equal(expected, InfrastructureTables.IsWellKnown(schema, table));

    [Fact]
    public void Without_infrastructure_drops_them_and_keeps_identity_when_none()
    {
        var clean = new SchemaCatalog([new("public", "orders", null, [], [])]);
        var mixed = new SchemaCatalog([.. clean.Tables, new("dbo", "sysdiagrams", null, [], [])]);

        // With nothing to drop, the same catalog instance comes back, so a caller can detect the
        // no-change case by reference.
        Assert.Same(clean, InfrastructureTables.WithoutInfrastructure(clean));
        Assert.Equal(["public.orders"], InfrastructureTables.WithoutInfrastructure(mixed).Tables.Select(t => t.QualifiedName));
    }

    [Fact]
    public void Overlay_appends_meanings_preferring_the_qualified_key()
    {
        var catalog = new SchemaCatalog([new("sales", "orders", null, [C("amount", "Amount"), C("ref"), C("note")], [])]);
        // Keys may be schema.table.column or table.column. The schema part matches
        // case-insensitively and the qualified key wins over the shorter one. A meaning is
        // appended to an existing comment after " | " or becomes the comment when there is none,
        // and a blank meaning is skipped.
        var result = SchemaAnnotationOverlay.Apply(catalog, new Dictionary<string, string>
        {
            ["SALES.orders.amount"] = "in cents",
            ["orders.amount"] = "ignored",
            ["orders.ref"] = "invoice number",
            ["orders.note"] = " ",
        });

        Assert.Equal(["Amount | in cents", "invoice number", null], result.Tables[0].Columns.Select(c => c.Comment));
        // Apply leaves its input untouched and returns a new catalog, or the same instance when no
        // entry applies, as with the empty value.
        Assert.Equal("Amount", catalog.Tables[0].Columns[0].Comment);
        Assert.Same(catalog, SchemaAnnotationOverlay.Apply(catalog, new Dictionary<string, string> { ["orders.ref"] = "" }));
    }

    [Fact]
    public void Risk_flags_pin_to_real_columns_once()
    {
        var catalog = new SchemaCatalog([
            new("dbo", "users", null, [new ColumnSchema("Email", "nvarchar", true, false, null)], []),
            new("crm", "users", null, [new ColumnSchema("tckn", "char(11)", true, false, null)], [])]);

        // Matching ignores case and falls back to the table name alone when the schema misses.
        // Only the first flag per real column is kept, the reason is trimmed and a blank reason
        // becomes null. Confidence is clamped into 0..1, so 1.7 becomes 1 and -0.2 becomes 0, and
        // the flag for the nonexistent phone column is dropped.
        var flags = ColumnRiskFlagResolver.Resolve([
            new RawColumnRiskFlag("DBO", "USERS", "email", " e-posta ", 1.7),
            new RawColumnRiskFlag("public", "users", "Email", "again", 0.5), // same column via table-name fallback
            new RawColumnRiskFlag("public", "users", "tckn", " ", -0.2),     // fallback finds it in crm
            new RawColumnRiskFlag("dbo", "users", "phone", "tel", 0.9),      // no such column
        ], catalog);

        Assert.Equal(
            [new ColumnRiskFlag("dbo", "users", "Email", "nvarchar", "e-posta", 1), new ColumnRiskFlag("crm", "users", "tckn", "char(11)", null!, 0)],
            flags);
    }
}
