/*
 * All three fields default to null, so any may be omitted.
 */
namespace WelreZo.Api.Contracts;

public sealed record RunSqlRequest(string? Sql = null, string? Database = null, string? QueryId = null);
