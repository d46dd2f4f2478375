using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WelreZo.Core.Cloud;
using WelreZo.Core.Storage;

namespace WelreZo.Infrastructure.Storage;

public sealed class AccountScopedDataPaths : IAccountDataPaths
{
    private static readonly string[] MigratedFiles = { "connections.json" };
    private static readonly SemaphoreSlim MigrationGate = new(1, 1);

    private readonly ICloudTokenStore _tokenStore;
    private readonly string _baseDir;

    public AccountScopedDataPaths(ICloudTokenStore tokenStore, string? baseDir = null)
    {
        _tokenStore = tokenStore;
        _baseDir = baseDir ?? DefaultBaseDir();
    }

    private static string DefaultBaseDir() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelreZo");

    /// <summary>
    /// Returns the base folder when no user is signed in, otherwise a per-account folder created on
    /// first use.
    /// </summary>
    public async Task<string> GetDataDirectoryAsync(CancellationToken cancellationToken)
    {
        var userId = (await _tokenStore.LoadAsync(cancellationToken))?.UserId;
        if (userId is not Guid id)
            return _baseDir;

        var scopedDir = Path.Combine(_baseDir, "accounts", ScopeKey(id));
        // Existing folder means migration already ran, so the gate is skipped.
        if (Directory.Exists(scopedDir))
            return scopedDir;

        // Static gate serialises migration across all instances so two callers cannot move the
        // same file.
        await MigrationGate.WaitAsync(cancellationToken);
        try
        {
            // A caller that waited here finds the folder the first caller finished.
            if (Directory.Exists(scopedDir))
                return scopedDir;
            // Files move into a staging folder that takes the account folder's name only once all
            // have moved, so no caller sees a half-migrated folder and a failed move is retried.
            var stagingDir = scopedDir + ".migrating";
            Directory.CreateDirectory(stagingDir);
            foreach (var file in MigratedFiles)
            {
                var source = Path.Combine(_baseDir, file);
                var target = Path.Combine(stagingDir, file);
                // Never overwrites a file an earlier attempt already moved; the older copy stays in
                // the base folder.
                if (File.Exists(source) && !File.Exists(target))
                    File.Move(source, target);
            }
            Directory.Move(stagingDir, scopedDir);
        }
        finally
        {
            MigrationGate.Release();
        }
        return scopedDir;
    }

    private static string ScopeKey(Guid userId) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(userId.ToString("N"))))[..12];
}
