/*
 * Decides whether a SQL text may run and rejects at the first check that fails, in a fixed order:
 * blank input, then engine-specific lexical constructs that the parser and the server could read
 * differently, then parse failure (with one retry after spacing JSON operators), then anything
 * other than exactly one top-level SELECT, and last, regex scans of the raw text. The lexical
 * scanner and the JSON-spacing pass walk the text the same way, skipping string literals, comments
 * and quoted identifiers so that only code outside them is inspected or rewritten. Each Append
 * helper copies one such span and returns the index just past it.
 */
using System.Text;
using System.Text.RegularExpressions;
using WelreZo.Core.Connections;
using WelreZo.Core.Querying;
using SqlParser;
using SqlParser.Ast;
using SqlParser.Dialects;

namespace WelreZo.Infrastructure.Querying;

/// <summary>
/// SQL Parser AST ile fail-closed güvenlik doğrulayıcısı. Yalnızca tek bir salt-okunur <c>SELECT</c>'e izin verir;
/// diğer ifadeler, SELECT INTO, tehlikeli fonksiyonlar ve yönetim komutları reddedilir.
/// </summary>
public sealed partial class ParserSqlSafetyGuard : ISqlSafetyGuard
{
    /// <summary>
    /// The \b anchors stop INTO from matching inside a longer identifier such as INTOTAL, but the
    /// scan covers the whole raw text, so a literal like 'into' or a comment containing the word
    /// also causes a rejection.
    /// </summary>
    [GeneratedRegex(@"\bINTO\b", RegexOptions.IgnoreCase)]
    private static partial Regex IntoPattern();

    /// <summary>
    /// These names are matched as whole words anywhere in the text, case-insensitively, so an alias
    /// or column that only shares one of these names is rejected too.
    /// </summary>
    [GeneratedRegex(@"\b(pg_sleep|pg_read_file|pg_read_binary_file|pg_ls_dir|pg_stat_file|lo_import|lo_export|dblink|dblink_connect|dblink_exec|openrowset|openquery|opendatasource|xp_cmdshell|xp_dirtree|xp_fileexist|xp_regread|sp_oacreate|sp_oamethod|sp_execute_external_script|load_file|sys_exec|sys_eval|utl_file|utl_http|utl_tcp|utl_smtp|utl_inaddr|utl_dbws|dbms_sql|dbms_scheduler|dbms_job|dbms_ldap|dbms_pipe|dbms_advisor|dbms_java|dbms_xmlgen|dbms_xslprocessor|httpuritype|ctxsys)\b", RegexOptions.IgnoreCase)]
    private static partial Regex DangerousFunctionPattern();

    // İşlem-dışı yönetim komutları (yedekleme/geri yükleme, e-posta, sunucu ayarı, iş zamanlayıcı).
    [GeneratedRegex(@"\b(backup\s+(database|log)|restore\s+(database|log|filelistonly|headeronly)|reconfigure\b|sp_send_dbmail|sp_configure|sp_add_job|sp_start_job|sp_addsrvrolemember|sp_addrolemember)", RegexOptions.IgnoreCase)]
    private static partial Regex NonTransactionalCommandPattern();

    public SqlSafetyResult Validate(string sql, DatabaseEngine engine)
    {
        // Null, empty and whitespace-only input are all rejected before any scanning or parsing.
        if (string.IsNullOrWhiteSpace(sql))
        {
            return SqlSafetyResult.Reject("SQL boş.");
        }

        if (LexicalDivergenceReason(sql, engine) is { } divergence)
        {
            return SqlSafetyResult.Reject(divergence);
        }

        IList<Statement> statements;
        try
        {
            // A new Parser is created on each call, with the dialect chosen by DialectFor, and any
            // exception it throws becomes a rejection instead of escaping.
            statements = new Parser().ParseSql(sql, DialectFor(engine));
        }
        catch (Exception ex)
        {
            // JSON operatörlerinden sonra gelen dize sabitleri boşlukla ayrılarak bir kez daha denenir.
            var spaced = SpaceJsonOperators(sql, engine);
            // SpaceJsonOperators returns the very same instance when it inserted nothing, so a
            // retry would fail the same way and the original error is reported.
            if (ReferenceEquals(spaced, sql))
            {
                return SqlSafetyResult.Reject("SQL ayrıştırılamadı: " + ex.Message);
            }

            try
            {
                statements = new Parser().ParseSql(spaced, DialectFor(engine));
            }
            catch (Exception ex2)
            {
                // The first error is always reported, and the retry's message is appended only
                // when it differs from the first.
                return SqlSafetyResult.Reject("SQL ayrıştırılamadı: " + ex.Message + (ex2.Message == ex.Message
                    ? string.Empty
                    : " (normalize denemesi: " + ex2.Message + ")"));
            }
        }

        // Input made only of comments or semicolons can parse into zero statements.
        if (statements.Count == 0)
        {
            return SqlSafetyResult.Reject("Çalıştırılabilir bir ifade bulunamadı.");
        }

        // Exactly one statement is required, so 'SELECT 1; SELECT 2' is rejected even though both
        // parts are reads.
        if (statements.Count > 1)
        {
            return SqlSafetyResult.Reject("Yalnızca tek bir ifadeye izin verilir; çoklu ifade reddedildi.");
        }

        // Only the kind of the top-level statement is checked here; what nested expressions call
        // is left to the regex scans below.
        if (statements.First() is not Statement.Select)
        {
            return SqlSafetyResult.Reject("Yalnızca salt-okunur SELECT sorgularına izin verilir.");
        }

        // The regex checks run only after a single SELECT has been accepted, and they all see the
        // original text, not the spaced retry text.
        if (IntoPattern().IsMatch(sql))
        {
            return SqlSafetyResult.Reject("SELECT ... INTO (tablo oluşturur) reddedildi.");
        }

        if (DangerousFunctionPattern().IsMatch(sql))
        {
            return SqlSafetyResult.Reject("Güvenlik nedeniyle izin verilmeyen bir fonksiyon/tablo-fonksiyonu çağrısı içeriyor.");
        }

        if (NonTransactionalCommandPattern().IsMatch(sql))
        {
            return SqlSafetyResult.Reject("Güvenlik nedeniyle izin verilmeyen bir yönetim komutu içeriyor (yedekleme/geri yükleme, e-posta gönderimi, sunucu ayarı veya iş zamanlayıcı).");
        }

        return SqlSafetyResult.Allow();
    }

    /// <summary>
    /// Ayrıştırıcının ve veritabanı motorunun aynı SQL'i farklı yorumlayabileceği sözcüksel durumları bulur:
    /// dize içinde ters-eğik çizgiyle kaçırılmış tırnak, iç içe blok yorum ve MySQL/MariaDB'nin çalıştırdığı koşullu yorum.
    /// PostgreSQL için denetim yapılmaz.
    /// </summary>
    internal static string? LexicalDivergenceReason(string sql, DatabaseEngine engine)
    {
        // PostgreSQL is skipped entirely, so dollar quoting never needs handling in this scanner.
        if (engine == DatabaseEngine.PostgreSql)
        {
            return null;
        }
        // This is a single pass with one index; each branch consumes a whole literal, comment or
        // quoted identifier, so quote and comment markers inside them are ignored.
        int i = 0;
        int n = sql.Length;
        while (i < n)
        {
            char c = sql[i];
            if (c == '\'')
            {
                i++;
                while (i < n)
                {
                    // A backslash before a quote is rejected rather than interpreted, because
                    // engines differ on whether it escapes the quote, so the literal could be read
                    // as ending in two different places.
                    if (sql[i] == '\\' && i + 1 < n && sql[i + 1] == '\'')
                    {
                        return "Dize içinde ters-eğik çizgiyle kaçırılmış tırnak (\\') güvenli biçimde yorumlanamıyor; tırnağı iki kez yazarak ('') kaçırın.";
                    }

                    if (sql[i] == '\'')
                    {
                        // A doubled quote is an escaped quote inside the literal, so 'it''s' stays
                        // one literal, while a lone quote ends it; an unterminated literal simply
                        // runs to the end of the text.
                        if (i + 1 < n && sql[i + 1] == '\'') { i += 2; continue; }
                        i++;
                        break;
                    }
                    i++;
                }
            }
            else if (c == '/' && i + 1 < n && sql[i + 1] == '*')
            {
                if (engine == DatabaseEngine.MySql && i + 2 < n && (sql[i + 2] == '!' || (sql[i + 2] == 'M' && i + 3 < n && sql[i + 3] == '!')))
                {
                    return "Sunucunun çalıştırdığı koşullu yorum (/*! … */, /*M! … */) güvenli biçimde denetlenemiyor; yorumun içindeki SQL'i yorum dışına yazın ya da yorumu kaldırın.";
                }
                i += 2;
                while (i < n)
                {
                    if (sql[i] == '/' && i + 1 < n && sql[i + 1] == '*') { return "İç içe blok yorum (/* içinde /*) bu veritabanı motorunda desteklenmez ve güvenli biçimde çözümlenemez; yorumları iç içe yazmayın."; }
                    if (sql[i] == '*' && i + 1 < n && sql[i + 1] == '/') { i += 2; break; }
                    i++;
                }
            }
            else if (c == '-' && i + 1 < n && sql[i + 1] == '-')
            {
                while (i < n && sql[i] != '\n') i++;
            }
            else if (c == '#' && engine == DatabaseEngine.MySql)
            {
                while (i < n && sql[i] != '\n') i++;
            }
            else if (c == '"' || (c == '`' && engine == DatabaseEngine.MySql) || (c == '[' && engine == DatabaseEngine.SqlServer))
            {
                // Double quotes apply to every engine, backticks only to MySQL and brackets only
                // to SQL Server; a doubled closer, as in [a]]b], is part of the name.
                char closer = c switch { '[' => ']', '`' => '`', _ => '"' };
                i++;
                while (i < n)
                {
                    if (sql[i] == closer)
                    {
                        if (i + 1 < n && sql[i + 1] == closer) { i += 2; continue; }
                        i++;
                        break;
                    }
                    else i++;
                }
            }
            else i++;
        }
        // Reaching the end, even inside an unterminated literal or comment, means no divergent
        // construct was found.
        return null;
    }

    /// <summary>
    /// <c>-&gt;</c>, <c>-&gt;&gt;</c>, <c>#&gt;</c> ve <c>#&gt;&gt;</c> operatörlerinden hemen sonra gelen dize
    /// sabitinin önüne bir boşluk ekler. Dize, yorum ve tırnaklı tanımlayıcıların içi değiştirilmez.
    /// Hiçbir değişiklik yoksa aynı dize nesnesi döner.
    /// </summary>
    public static string SpaceJsonOperators(string sql, DatabaseEngine engine)
    {
        // The builder starts slightly larger than the input to leave room for the few spaces that
        // may be inserted.
        var sb = new StringBuilder(sql.Length + 8);
        bool changed = false;
        int i = 0;
        while (i < sql.Length)
        {
            char c = sql[i];
            if (c == '\'')
            {
                i = AppendSingleQuoted(sql, i, sb);
            }
            else if (c == '"')
            {
                i = AppendDoubleQuoted(sql, i, sb);
            }
            else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                i = AppendLineComment(sql, i, sb);
            }
            else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                i = AppendBlockComment(sql, i, sb);
            }
            else if (c == '$' && engine == DatabaseEngine.PostgreSql)
            {
                // Dollar quoting is recognised only for PostgreSQL, so a body such as $$ x->'k' $$
                // is copied unchanged.
                i = AppendDollarQuoted(sql, i, sb);
            }
            else if (c == '#' && engine == DatabaseEngine.MySql)
            {
                // For MySQL, '#' starts a line comment here, so #> and #>> reach the operator
                // branch below only for other engines.
                i = AppendLineComment(sql, i, sb);
            }
            else if (c == '`' && engine == DatabaseEngine.MySql)
            {
                i = AppendDelimited(sql, i, '`', sb);
            }
            else if (c == '[' && engine == DatabaseEngine.SqlServer)
            {
                i = AppendDelimited(sql, i, ']', sb);
            }
            else if ((c == '-' || c == '#') && i + 1 < sql.Length && sql[i + 1] == '>')
            {
                // For example, in data->>'name' the '-' is followed by '>' and '>', so len is 3
                // and '->>' is copied; because a quote follows, a space is added, giving data->>
                // 'name'.
                int len = i + 2 < sql.Length && sql[i + 2] == '>' ? 3 : 2;
                sb.Append(sql, i, len);
                i += len;
                if (i < sql.Length && sql[i] == '\'')
                {
                    sb.Append(' ');
                    changed = true;
                }
            }
            else
            {
                sb.Append(c);
                i++;
            }
        }

        // Returning the input instance when nothing changed is what the ReferenceEquals test in
        // Validate relies on.
        return changed ? sb.ToString() : sql;
    }

    /// <summary>
    /// Each Append helper copies from start up to the index just past the closing delimiter, or to
    /// the end of the text if there is none, and returns that index as the caller's next position.
    /// </summary>
    private static int AppendSingleQuoted(string sql, int start, StringBuilder sb)
    {
        int k = start + 1;
        while (k < sql.Length)
        {
            if (sql[k] == '\'')
            {
                if (k + 1 < sql.Length && sql[k + 1] == '\'') { k += 2; continue; }
                k++;
                break;
            }
            k++;
        }
        sb.Append(sql, start, k - start);
        return k;
    }

    private static int AppendDoubleQuoted(string sql, int start, StringBuilder sb)
    {
        int k = start + 1;
        while (k < sql.Length)
        {
            if (sql[k] == '"')
            {
                if (k + 1 < sql.Length && sql[k + 1] == '"') { k += 2; continue; }
                k++;
                break;
            }
            k++;
        }
        sb.Append(sql, start, k - start);
        return k;
    }

    private static int AppendDelimited(string sql, int start, char closer, StringBuilder sb)
    {
        int k = start + 1;
        while (k < sql.Length)
        {
            if (sql[k] == closer)
            {
                if (k + 1 < sql.Length && sql[k + 1] == closer) { k += 2; continue; }
                k++;
                break;
            }
            k++;
        }
        sb.Append(sql, start, k - start);
        return k;
    }

    /// <summary>
    /// The scan stops at the newline without consuming it, so the main loop copies the newline
    /// itself.
    /// </summary>
    private static int AppendLineComment(string sql, int start, StringBuilder sb)
    {
        int k = start;
        while (k < sql.Length && sql[k] != '\n') k++;
        sb.Append(sql, start, k - start);
        return k;
    }

    private static int AppendBlockComment(string sql, int start, StringBuilder sb)
    {
        int k = start + 2;
        int depth = 1;
        while (k < sql.Length && depth > 0)
        {
            if (sql[k] == '/' && k + 1 < sql.Length && sql[k + 1] == '*') { depth++; k += 2; }
            else if (sql[k] == '*' && k + 1 < sql.Length && sql[k + 1] == '/') { depth--; k += 2; }
            else k++;
        }
        sb.Append(sql, start, k - start);
        return k;
    }

    /// <summary>
    /// A tag is $ followed by letters, digits or underscores and then $, as in $fn$; when no
    /// closing $ follows, as in $1, only the '$' is copied and scanning resumes after it.
    /// </summary>
    private static int AppendDollarQuoted(string sql, int start, StringBuilder sb)
    {
        int k = start + 1;
        while (k < sql.Length && (char.IsLetterOrDigit(sql[k]) || sql[k] == '_')) k++;
        if (k >= sql.Length || sql[k] != '$')
        {
            sb.Append(sql[start]);
            return start + 1;
        }

        string tag = sql[start..(k + 1)];
        // The body ends at the next identical tag, found by ordinal search; without one, the rest
        // of the text is treated as quoted.
        int close = sql.IndexOf(tag, k + 1, StringComparison.Ordinal);
        int after = close < 0 ? sql.Length : close + tag.Length;
        sb.Append(sql, start, after - start);
        return after;
    }

    /// <summary>
    /// Engines not listed here fall back to the generic dialect.
    /// </summary>
    private static Dialect DialectFor(DatabaseEngine engine)
        => engine switch
        {
            DatabaseEngine.SqlServer => new MsSqlDialect(),
            DatabaseEngine.PostgreSql => new PostgreSqlDialect(),
            DatabaseEngine.MySql => new MySqlDialect(),
            _ => new GenericDialect(),
        };
}
