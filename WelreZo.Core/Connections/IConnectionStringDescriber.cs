/*
 * Declares describing a connection string per engine and carrying over a stored password.
 */
namespace WelreZo.Core.Connections;

public interface IConnectionStringDescriber
{
    ConnectionDetails Describe(DatabaseEngine engine, string connectionString);
    string CarryOverPassword(DatabaseEngine engine, string candidate, string stored);
}
