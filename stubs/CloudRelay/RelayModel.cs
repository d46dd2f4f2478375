// Plain stand-in for the maker's cloud relay (sign-in, plan/quota, model): its "model", which computes every
// answer from the request by matching the question's words against the schema; nothing is canned.
using WelreZo.Core.Annotations;
using WelreZo.Core.Connections;
using WelreZo.Core.Llm;
using WelreZo.Core.Schema;
using WelreZo.Core.Text;

namespace CloudRelay;

/// <summary>
/// Word matching in place of a language model, with the Turkish folding and suffix rules of
/// <see cref="TurkishText"/>: generation, table routing, verification and the risk scan.
/// </summary>
internal static class RelayModel
{
    /// <summary>Column-name words that look personal or secret, with the guess and confidence given for them.</summary>
    private static readonly (string Guess, double Confidence, string[] Keys)[] RiskRules =
    [
        ("E-posta adresi", 0.95, ["email", "eposta", "mail"]),
        ("Telefon numarası", 0.9, ["phone", "telefon", "tel", "gsm", "mobile", "cep"]),
        ("Ulusal kimlik numarası", 0.9, ["tckn", "kimlik", "national", "ssn"]),
        ("IBAN", 0.95, ["iban"]),
        ("Kart numarası", 0.85, ["card", "kart", "pan", "cvv"]),
        ("Parola veya gizli anahtar", 0.95, ["password", "passwd", "pwd", "sifre", "parola", "secret", "token"]),
        ("Maaş", 0.85, ["salary", "maas", "wage"]),
        ("Adres", 0.8, ["address", "adres"]),
        ("Doğum tarihi", 0.85, ["birth", "birthdate", "dogum", "dob"]),
    ];

    /// <summary>
    /// Selects the columns the question names (all when it names none) from the best-matching table, in the
    /// request's dialect and row limit. A repair answers the plain select of that table; no matching table means
    /// the question is not answerable.
    /// </summary>
    public static SqlGenerationResult Generate(SqlGenerationRequest request)
    {
        var words = Words(request.Question);
        var table = request.Schema.Tables
            .Select(t => (Table: t, Score: Score(words, t)))
            .Where(s => s.Score > 0)
            .OrderByDescending(s => s.Score)
            .Select(s => s.Table)
            .FirstOrDefault();
        var input = request.Question + " " + SchemaText(request.Schema);
        if (table is null)
            return new SqlGenerationResult(string.Empty, false, null, Usage(input, string.Empty));

        var columns = request.PriorAttempt is null ? NamedColumns(words, table) : [];
        var sql = Select(table, columns, request.Dialect, request.RowLimit);
        return new SqlGenerationResult(sql, true, ChartSpec.Table, Usage(input, sql));
    }

    /// <summary>The candidates whose table name or columns meet the question's words, best first, at most maxTables.</summary>
    public static TableRouteResult Route(string question, IReadOnlyList<TableRouteCandidate> candidates, int maxTables)
    {
        var words = Words(question);
        return new TableRouteResult(candidates
            .Select(c => (c.QualifiedName, Score: words.Count(w =>
                Meets(w, TurkishText.Tokenize(c.QualifiedName[(c.QualifiedName.LastIndexOf('.') + 1)..]))
                || (c.Columns ?? []).Any(col => Meets(w, TurkishText.Tokenize(col))))))
            .Where(c => c.Score > 0)
            .OrderByDescending(c => c.Score)
            .Take(Math.Max(0, maxTables))
            .Select(c => c.QualifiedName)
            .ToList());
    }

    /// <summary>Passes when any of the question's words meets a table or column of the schema.</summary>
    public static bool Verify(string question, SchemaCatalog schema)
    {
        var words = Words(question);
        return schema.Tables.Any(t => Score(words, t) > 0);
    }

    /// <summary>Flags columns whose names look personal or secret; a whole-word hit is surer than a part of a word.</summary>
    public static object Scan(SchemaCatalog schema)
    {
        var flags = new List<RawColumnRiskFlag>();
        foreach (var table in schema.Tables)
        {
            foreach (var column in table.Columns)
            {
                var tokens = TurkishText.Tokenize(column.Name);
                var joined = string.Concat(tokens);
                foreach (var (guess, confidence, keys) in RiskRules)
                {
                    if (keys.Any(k => tokens.Any(t => TurkishText.TokensMatch(t, k))))
                        flags.Add(new RawColumnRiskFlag(table.Schema, table.Name, column.Name, guess, confidence));
                    else if (keys.Any(k => k.Length >= 4 && joined.Contains(k, StringComparison.Ordinal)))
                        flags.Add(new RawColumnRiskFlag(table.Schema, table.Name, column.Name, guess, confidence - 0.2));
                    else
                        continue;
                    break;
                }
            }
        }
        var output = string.Join(" ", flags.Select(f => $"{f.Table} {f.Column} {f.Guess}"));
        return new { flags, usage = Usage(SchemaText(schema), output) };
    }

    /// <summary>
    /// The question's words plus each pair of neighbours run together, so "e-posta" meets a column named eposta.
    /// </summary>
    private static List<string> Words(string question)
    {
        var tokens = TurkishText.Tokenize(question);
        return tokens.Concat(tokens.Zip(tokens.Skip(1), (a, b) => a + b)).ToList();
    }

    /// <summary>A question word on the table's name weighs most, then on its comment, then on a column.</summary>
    private static int Score(IReadOnlyList<string> words, TableSchema table)
    {
        var name = TurkishText.Tokenize(table.Name);
        var comment = TurkishText.Tokenize(table.Comment);
        return words.Sum(w => Meets(w, name) ? 3 : Meets(w, comment) ? 2 : table.Columns.Any(c => Names(w, c)) ? 1 : 0);
    }

    /// <summary>Columns met by the question's words that are not already spent on the table's own name.</summary>
    private static List<ColumnSchema> NamedColumns(IReadOnlyList<string> words, TableSchema table)
    {
        var name = TurkishText.Tokenize(table.Name);
        var rest = words.Where(w => !Meets(w, name)).ToList();
        return table.Columns.Where(c => rest.Any(w => Names(w, c))).ToList();
    }

    private static bool Names(string word, ColumnSchema column) =>
        Meets(word, TurkishText.Tokenize(column.Name)) || Meets(word, TurkishText.Tokenize(column.Comment));

    private static bool Meets(string word, IReadOnlyList<string> tokens) =>
        tokens.Any(t => TurkishText.TokensMatch(word, t));

    private static string Select(TableSchema table, List<ColumnSchema> columns, string dialect, int rowLimit)
    {
        var list = columns.Count == 0 ? "*" : string.Join(", ", columns.Select(c => Quote(c.Name, dialect)));
        var from = string.IsNullOrEmpty(table.Schema)
            ? Quote(table.Name, dialect)
            : $"{Quote(table.Schema, dialect)}.{Quote(table.Name, dialect)}";
        if (rowLimit <= 0)
            return $"SELECT {list} FROM {from}";
        return dialect switch
        {
            SqlDialects.SqlServer => $"SELECT TOP ({rowLimit}) {list} FROM {from}",
            SqlDialects.Oracle => $"SELECT {list} FROM {from} FETCH FIRST {rowLimit} ROWS ONLY",
            _ => $"SELECT {list} FROM {from} LIMIT {rowLimit}",
        };
    }

    private static string Quote(string name, string dialect) => dialect switch
    {
        SqlDialects.SqlServer => $"[{name.Replace("]", "]]")}]",
        SqlDialects.MySql => $"`{name.Replace("`", "``")}`",
        _ => $"\"{name.Replace("\"", "\"\"")}\"",
    };

    private static string SchemaText(SchemaCatalog schema) =>
        string.Join(" ", schema.Tables.SelectMany(t => t.Columns.Select(c => c.Name).Prepend(t.Name)));

    /// <summary>Word counts in place of the model's token counts.</summary>
    private static LlmUsage Usage(string input, string output) =>
        new(TurkishText.Tokenize(input).Count, TurkishText.Tokenize(output).Count);
}
