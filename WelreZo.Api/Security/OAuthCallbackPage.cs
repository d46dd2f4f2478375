/*
 * Returns one of two fixed Turkish HTML pages to the browser at the end of an OAuth sign-in, built
 * by Page from a title and a message.
 */
namespace WelreZo.Api.Security;

/// <summary>The small pages the browser shows when an OAuth sign-in comes back.</summary>
public static class OAuthCallbackPage
{
    public static IResult Success() => Page("Giriş tamamlandı", "Giriş başarılı. Bu pencereyi kapatıp WelreZo uygulamasına dönebilirsiniz.");

    public static IResult Failure() => Page("Giriş tamamlanamadı", "Giriş tamamlanamadı. WelreZo uygulamasına dönüp yeniden deneyin.");

    /// <summary>
    /// The title fills both the browser tab title and the page heading.
    /// </summary>
    private static IResult Page(string title, string message) => Results.Content(
        $"<!DOCTYPE html><html lang=\"tr\"><head><meta charset=\"utf-8\"><title>{title}</title></head>" +
        $"<body><h1>{title}</h1><p>{message}</p></body></html>",
        "text/html; charset=utf-8");
}
