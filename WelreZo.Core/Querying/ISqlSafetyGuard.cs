/*
 * Declares validating SQL text for a given engine into a safety result.
 */
using WelreZo.Core.Connections;

namespace WelreZo.Core.Querying;

public interface ISqlSafetyGuard
{
    SqlSafetyResult Validate(string sql, DatabaseEngine engine);
}
