/*
 * Lists the four database engines the connection code distinguishes.
 */
namespace WelreZo.Core.Connections;

public enum DatabaseEngine
{
    PostgreSql,
    SqlServer,
    MySql,
    Oracle
}
