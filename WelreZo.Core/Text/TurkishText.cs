using System.Text;

namespace WelreZo.Core.Text;

/// <summary>
/// Turkish-aware tokenizing for matching questions against schema names: folds ç ğ ı İ ö ş ü to
/// their ASCII letters and lower-cases, so "Müşteri" meets "musteri".
/// </summary>
public static class TurkishText
{
    /// <summary>Endings a token may carry over its stem: plurals and Turkish case suffixes.</summary>
    private static readonly HashSet<string> Endings = new(StringComparer.Ordinal)
    {
        "s", "es",
        "ler", "lar", "leri", "lari", "lerin", "larin", "lere", "lara", "lerde", "larda", "lerden", "lardan",
        "i", "u", "e", "a", "yi", "yu", "ye", "ya", "si", "su", "in", "un", "nin", "nun", "sin", "sun",
        "de", "da", "te", "ta", "den", "dan", "ten", "tan", "deki", "daki", "nde", "nda", "ndeki", "ndaki",
    };

    /// <summary>
    /// Splits on anything not a letter or digit and at camelCase humps ("music_id" and "musicId"
    /// give music, id); null or blank gives no tokens.
    /// </summary>
    public static IReadOnlyList<string> Tokenize(string? text)
    {
        var tokens = new List<string>();
        if (string.IsNullOrWhiteSpace(text))
        {
            return tokens;
        }

        var current = new StringBuilder();
        var previousLower = false;
        foreach (var c in text)
        {
            if (!char.IsLetterOrDigit(c))
            {
                Flush(current, tokens);
                previousLower = false;
                continue;
            }

            if (char.IsUpper(c) && previousLower)
            {
                Flush(current, tokens);
            }

            current.Append(Fold(c));
            previousLower = char.IsLower(c) || char.IsDigit(c);
        }

        Flush(current, tokens);
        return tokens;
    }

    /// <summary>
    /// Equal tokens match, and so do two where the longer is the shorter (at least 3 letters) plus
    /// an ending ("siparisleri" meets "siparis").
    /// </summary>
    public static bool TokensMatch(string questionToken, string schemaToken)
    {
        if (string.Equals(questionToken, schemaToken, StringComparison.Ordinal))
        {
            return true;
        }

        var (shorter, longer) = questionToken.Length <= schemaToken.Length
            ? (questionToken, schemaToken)
            : (schemaToken, questionToken);
        return shorter.Length >= 3
            && longer.StartsWith(shorter, StringComparison.Ordinal)
            && Endings.Contains(longer[shorter.Length..]);
    }

    private static void Flush(StringBuilder current, List<string> tokens)
    {
        if (current.Length > 0)
        {
            tokens.Add(current.ToString());
            current.Clear();
        }
    }

    private static char Fold(char c) => c switch
    {
        'ç' or 'Ç' => 'c',
        'ğ' or 'Ğ' => 'g',
        'ı' or 'I' or 'İ' => 'i',
        'ö' or 'Ö' => 'o',
        'ş' or 'Ş' => 's',
        'ü' or 'Ü' => 'u',
        _ => char.ToLowerInvariant(c),
    };
}
