/*
 * Carries a single flag reporting whether the query was pinned.
 */
namespace WelreZo.Api.Contracts;

public sealed record VerifyQueryResult(bool Pinned);
