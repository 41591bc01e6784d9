/*
 * Drives the database, backup and CSV services against a temporary database the same way the
 * window does, checking exports, imports, backups with pruning and failure, restore and merge.
 * xUnit builds a fresh instance for each test, so each test gets its own directory and empty
 * tables, and Dispose deletes that directory afterwards.
 */
using Microsoft.Data.Sqlite;

namespace ShuchuKun.Tests;

public sealed class JobTests : IDisposable
{
    /// <summary>
    /// A fixed start time lets exported dates and durations be asserted as exact text.
    /// </summary>
    private static readonly DateTime Start = new(2026, 1, 2, 9, 0, 0);
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly DatabaseService _database;
    private readonly BackupService _backup;
    private readonly CsvService _csv;

    // Joined as MainWindow joins them; backups go to a Backups folder beside this database.
    public JobTests()
    {
        _database = new DatabaseService(Path.Combine(_dir, "test.sqlite"));
        _database.Initialize();
        _backup = new BackupService(_database);
        _csv = new CsvService(_database, _backup);
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Files are matched by the shuchu-kun_{type}_ pattern, so the type string picks which backups
    /// count.
    /// </summary>
    private string[] Backups(string type) => Directory.GetFiles(Path.Combine(_dir, "Backups"), $"shuchu-kun_{type}_*.sqlite");

    private static List<string> Names(string path) => new DatabaseService(path).GetItems(true).Select(x => x.Name).ToList();

    private string Write(string name, params string[] lines)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllLines(path, lines);
        return path;
    }

    private string Scalar(string sql)
    {
        // Pooling is off, as in the service, so the file is not held open when Dispose deletes the
        // directory; a NULL result comes back as "".
        using var connection = new SqliteConnection($"Data Source={_database.DatabasePath};Pooling=False");
        connection.Open();
        return Convert.ToString(new SqliteCommand(sql, connection).ExecuteScalar()) ?? "";
    }

    /// <summary>
    /// Initialize runs a second time and must leave the tables empty; the single auto backup must
    /// be the path CreateBackup returned.
    /// </summary>
    [Fact]
    public void OpenProgram_KeepsTablesAndMakesAnAutoBackup()
    {
        _database.Initialize();
        Assert.Empty(_database.GetItems(true));
        Assert.Empty(_database.GetSessions());
        Assert.Equal([_backup.CreateBackup("auto")], Backups("auto"));
    }

    /// <summary>
    /// The second item has no order, so it gets 3 + 1 = 4; every field is quoted and inner quotes
    /// are doubled.
    /// </summary>
    [Fact]
    public void ExportItems_WritesArchivedItemsInOrderAndQuotes()
    {
        _database.EnsureItemForImport("英語", "active", 3);
        _database.EnsureItemForImport("数学,\"応用\"", "archived", null);
        var path = Path.Combine(_dir, "items.csv");
        _csv.ExportItems(path);
        var lines = File.ReadAllLines(path);
        Assert.Equal("id,name,status,display_order,created_at,updated_at,archived_at", lines[0]);
        Assert.StartsWith("\"1\",\"英語\",\"active\",\"3\",", lines[1]);
        Assert.StartsWith("\"2\",\"数学,\"\"応用\"\"\",\"archived\",\"4\",", lines[2]);
    }

    /// <summary>
    /// 09:00 to 10:30 is 90 minutes, exported as 5400 seconds.
    /// </summary>
    [Fact]
    public void ExportSessions_WritesDatesAndDuration()
    {
        _database.AddStudySession(_database.EnsureItemForImport("英語", "active", null).Id, "英語", Start, Start.AddMinutes(90), "単語");
        var path = Path.Combine(_dir, "sessions.csv");
        _csv.ExportSessions(path);
        Assert.StartsWith("\"1\",\"1\",\"英語\",\"2026-01-02 09:00:00\",\"2026-01-02 10:30:00\",\"5400\",\"単語\",", File.ReadAllLines(path)[1]);
    }

    /// <summary>
    /// 数学 is new and keeps order 7, 英語 already exists and is skipped, and the empty name fails, one
    /// of each; the backup holds only 英語, the state before the import.
    /// </summary>
    [Fact]
    public void ImportItems_BacksUpFirstThenCountsAddedSkippedAndFailed()
    {
        _database.EnsureItemForImport("英語", "active", null);
        var path = Write("items.csv", "id,name,status,display_order", "9,数学,active,7", "8,英語,active,1", "7,,active,3");
        Assert.Equal(new ImportResult(1, 1, 1), _csv.ImportItems(path));
        Assert.Equal(["英語"], Names(Backups("csv_import_before_items").Single()));
        Assert.Equal(7, _database.GetItemByName("数学")!.DisplayOrder);
    }

    /// <summary>
    /// The first row matches the existing one-hour session and is skipped, the second adds an
    /// archived 数学 item, and the slash date fails; ordering by start puts the added session at
    /// index 1.
    /// </summary>
    [Fact]
    public void ImportSessions_SkipsDuplicatesAndFailsUnreadableRows()
    {
        _database.AddStudySession(_database.EnsureItemForImport("英語", "active", null).Id, "英語", Start, Start.AddHours(1), "");
        var path = Write("sessions.csv", "header",
            "1,1,英語,2026-01-02 09:00:00,2026-01-02 10:00:00,3600,",
            "2,5,数学,2026-01-03 09:00:00,2026-01-03 09:30:00,1800,復習",
            "3,5,数学,2026/01/04 09:00,2026-01-04 09:30:00,1800,");
        Assert.Equal(new ImportResult(1, 1, 1), _csv.ImportSessions(path));
        Assert.Single(Backups("csv_import_before_sessions"));
        var (math, added) = (_database.GetItemByName("数学")!, _database.GetSessions()[1]);
        Assert.Equal(("archived", math.Id, 1800L), (math.Status, added.LearningItemId, added.DurationSeconds));
    }

    /// <summary>
    /// Retention 2 with three empty auto files: after a manual backup two auto files remain, while
    /// manual files, one fake and one new, are not pruned.
    /// </summary>
    [Fact]
    public void BackupNow_CopiesRecordsAndPrunesOnlyAutoBackupsBeyondRetention()
    {
        _database.EnsureItemForImport("英語", "active", null);
        _database.SetSetting("backup_retention_count", "2");
        Directory.CreateDirectory(Path.Combine(_dir, "Backups"));
        foreach (var name in new[] { "auto_1", "auto_2", "auto_3", "manual_1" }) Write($"Backups/shuchu-kun_{name}.sqlite");
        Assert.Equal(["英語"], Names(_backup.CreateBackup("manual")));
        Assert.Equal((2, 2), (Backups("auto").Length, Backups("manual").Length));
        Assert.Equal("success", Scalar("SELECT status FROM backup_history"));
        Assert.NotEqual("", Scalar("SELECT value FROM settings WHERE key = 'last_backup_at'"));
    }

    /// <summary>
    /// The target is an existing directory, so the copy throws; the test expects both the exception
    /// and a "failed" history row.
    /// </summary>
    [Fact]
    public void BackupNow_RecordsAndRethrowsAFailure()
    {
        Assert.Throws<SqliteException>(() => _backup.CreateBackup("manual", Directory.CreateDirectory(Path.Combine(_dir, "taken")).FullName));
        Assert.Equal("failed", Scalar("SELECT status FROM backup_history"));
    }

    /// <summary>
    /// Restoring first backs up the current 英語 and 数学 data; the text file is rejected and the
    /// restored data stays.
    /// </summary>
    [Fact]
    public void Restore_BacksUpFirstThenReplacesDataAndRefusesANonDatabase()
    {
        _database.EnsureItemForImport("英語", "active", null);
        var path = _backup.CreateBackup("manual");
        _database.EnsureItemForImport("数学", "active", null);
        _backup.ReplaceDatabase(path);
        Assert.Equal(["英語"], Names(_database.DatabasePath));
        Assert.Equal(["英語", "数学"], Names(Backups("restore_before_replace").Single()));
        Assert.Throws<SqliteException>(() => _backup.ReplaceDatabase(Write("text.sqlite", "not a database")));
        Assert.Equal(["英語"], Names(_database.DatabasePath));
    }

    /// <summary>
    /// The backup shares the 英語 session, which is skipped, and gains 数学 with a session, both added;
    /// 国語 exists only locally and is kept, and the new session points to this database's 数学 id.
    /// </summary>
    [Fact]
    public void Merge_BacksUpFirstThenAddsWhatIsMissingAndSkipsTheRest()
    {
        _database.AddStudySession(_database.EnsureItemForImport("英語", "active", null).Id, "英語", Start, Start.AddHours(1), "");
        var path = _backup.CreateBackup("manual");
        _database.EnsureItemForImport("国語", "active", null);
        var other = new DatabaseService(path);
        other.AddStudySession(other.EnsureItemForImport("数学", "active", null).Id, "数学", Start.AddDays(1), Start.AddDays(1).AddHours(2), "");
        Assert.Equal(new MergeResult(1, 1, 1), _backup.MergeDatabase(path));
        Assert.Equal(["英語", "国語"], Names(Backups("restore_before_merge").Single()));
        Assert.Equal(_database.GetItemByName("数学")!.Id, _database.GetSessions()[1].LearningItemId);
    }
}
