/*
 * Carries a question string; database and language default to null when omitted.
 */
namespace WelreZo.Api.Contracts;

public sealed record GenerateSqlRequest(string Question, string? Database = null, string? Language = null);
