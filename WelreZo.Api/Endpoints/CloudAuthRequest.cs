/*
 * Defines an immutable, value-equal record pairing an email string with a password string.
 */
namespace WelreZo.Api.Endpoints;

public sealed record CloudAuthRequest(string Email, string Password);
