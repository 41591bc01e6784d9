/*
 * Copies the database to a timestamped SQLite file through DatabaseService, records each attempt
 * in the backup history and prunes old automatic backups. Replace and merge restores each take a
 * safety backup first, and a replace re-initializes the database afterwards.
 */
using System;
using System.Linq;
using System.IO;

namespace ShuchuKun;

public sealed class BackupService
{
    private readonly DatabaseService _database;

    public BackupService(DatabaseService database)
    {
        _database = database;
    }

    public string CreateBackup(string type, string? destinationPath = null)
    {
        AppPaths.EnsureDirectories();
        var backupName = $"shuchu-kun_{type}_{DateTime.Now:yyyyMMdd_HHmmss}.sqlite";
        // The app's standard backup folder is used only when the open database is the default one;
        // otherwise backups go to a Backups folder beside the database file.
        var defaultBackupDirectory = string.Equals(_database.DatabasePath, AppPaths.DatabasePath, StringComparison.OrdinalIgnoreCase)
            ? AppPaths.BackupDirectory
            : Path.Combine(Path.GetDirectoryName(_database.DatabasePath)!, "Backups");
        var destination = destinationPath ?? Path.Combine(defaultBackupDirectory, backupName);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

        try
        {
            _database.BackupTo(destination);
            _database.SetSetting("last_backup_at", DatabaseService.NowText());
            _database.AddBackupHistory(type, destination, "success", "");
            // Pruning always targets the default folder, even when an explicit destination was
            // given.
            CleanupAutoBackups(defaultBackupDirectory);
            return destination;
        }
        catch (Exception ex)
        {
            _database.AddBackupHistory(type, destination, "failed", ex.Message);
            // The failure is logged before rethrowing, so callers still see the exception.
            throw;
        }
    }

    public void ReplaceDatabase(string backupPath)
    {
        // If this safety backup throws, the replacement never runs.
        CreateBackup("restore_before_replace");
        _database.ReplaceWithDatabase(backupPath);
        _database.Initialize();
    }

    public MergeResult MergeDatabase(string backupPath)
    {
        CreateBackup("restore_before_merge");
        return _database.MergeFrom(backupPath);
    }

    private void CleanupAutoBackups(string backupDirectory)
    {
        var retention = _database.GetBackupRetentionCount();
        if (!Directory.Exists(backupDirectory))
        {
            return;
        }

        // Only files named with the auto type are pruned; newest are kept by creation time, so a
        // retention of 5 with 8 files deletes the 3 oldest.
        var autoBackups = Directory.GetFiles(backupDirectory, "shuchu-kun_auto_*.sqlite")
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.CreationTime)
            .Skip(retention);

        foreach (var file in autoBackups)
        {
            try
            {
                file.Delete();
            }
            catch
            {
                // 一時的なファイルロックでも、次回保存時に再度整理される。
            }
        }
    }
}
