using System.Text.RegularExpressions;

namespace WelreZo.Infrastructure.Protect;

public sealed partial class UnsafePatternScanner
{
    // SQL Server'a özgü tehlikeli komutlar: backup/restore, reconfigure ve yönetim saklı yordamları.
    [GeneratedRegex(@"\b(backup\s+(database|log)|restore\s+(database|log|filelistonly|headeronly)|reconfigure\b|sp_send_dbmail|sp_configure|sp_add_job|sp_start_job|sp_addsrvrolemember|sp_addrolemember)", RegexOptions.IgnoreCase)]
    private static partial Regex DangerousSqlRegex();
}
