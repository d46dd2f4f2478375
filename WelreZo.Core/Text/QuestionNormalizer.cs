namespace WelreZo.Core.Text;

/// <summary>
/// Normalizes a question string for use as a cache key:
/// trims whitespace, collapses runs of whitespace to a single space, lowercases,
/// and strips trailing ? . ! (and any space left before them)
/// </summary>
public static class QuestionNormalizer
{
    public static string Normalize(string question) =>
        string.Join(' ', question.Split((char[])null!, System.StringSplitOptions.RemoveEmptyEntries))
            .ToLowerInvariant()
            .TrimEnd('?', '.', '!', ' ');
}
