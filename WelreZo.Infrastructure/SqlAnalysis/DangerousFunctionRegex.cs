using System.Text.RegularExpressions;

namespace WelreZo.Infrastructure.SqlAnalysis;

/// <summary>
/// Source-generated regex matching known dangerous SQL function names
/// across PostgreSQL, MySQL, SQL Server, and Oracle dialects.
/// </summary>
public static partial class DangerousFunctionRegex
{
    /// <summary>
    /// Source-generated compiled regex for dangerous SQL function detection.
    /// Uses case-insensitive matching with word-boundary anchoring.
    /// </summary>
    [GeneratedRegex(
        @"\b(pg_sleep|pg_read_file|pg_read_binary_file|pg_ls_dir|pg_stat_file|"
        + @"lo_import|lo_export|"
        + @"dblink|dblink_connect|dblink_exec|"
        + @"openrowset|openquery|opendatasource|"
        + @"xp_cmdshell|xp_dirtree|xp_fileexist|xp_regread|"
        + @"sp_oacreate|sp_oamethod|sp_execute_external_script|"
        + @"load_file|sys_exec|sys_eval|"
        + @"utl_file|utl_http|utl_tcp|utl_smtp|utl_inaddr|utl_dbws|"
        + @"dbms_sql|dbms_scheduler|dbms_job|dbms_ldap|dbms_pipe|dbms_advisor|dbms_java|dbms_xmlgen|dbms_xslprocessor|"
        + @"httpuritype|ctxsys)\b",
        RegexOptions.IgnoreCase)]
    public static partial Regex DangerousFunctionPattern();
}
