/*
 * Declares a string-to-string protect and unprotect pair for secrets.
 */
namespace WelreZo.Core.Connections;

public interface ISecretProtector
{
    string Protect(string plaintext);
    string Unprotect(string ciphertext);
}
