/*
 * Keeps learning items, study sessions, settings and backup history in one SQLite file, and copies
 * or merges whole database files. Each public read or write goes through Execute or Query, which
 * open a fresh unpooled connection, bind positional $0, $1… parameters through Command and close
 * it again, so the path is the only state kept between calls. Dates are stored as fixed-format
 * local-time text. Initialize must run before other calls on a new file.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace ShuchuKun;

public sealed class DatabaseService
{
    /// <summary>
    /// Fixed-width and zero-padded, so text order in ORDER BY started_at is chronological and
    /// sub-second parts are dropped; ParseDate accepts only this exact shape, such as "2026-01-02
    /// 09:00:00".
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd HH:mm:ss";

    public DatabaseService(string databasePath)
    {
        DatabasePath = databasePath;
    }

    public string DatabasePath { get; }

    public static string NowText() => DateText(DateTime.Now);

    public static string DateText(DateTime value) => value.ToString(DateFormat, CultureInfo.InvariantCulture);

    public static DateTime ParseDate(string text) => DateTime.ParseExact(text, DateFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Every CREATE uses IF NOT EXISTS, so running this on each start keeps existing rows; all four
    /// statements run in one command.
    /// </summary>
    public void Initialize() => Execute("""
        CREATE TABLE IF NOT EXISTS learning_items (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT, status TEXT, display_order INTEGER, created_at TEXT, updated_at TEXT, archived_at TEXT);
        CREATE TABLE IF NOT EXISTS study_sessions (id INTEGER PRIMARY KEY AUTOINCREMENT, learning_item_id INTEGER, learning_item_name_snapshot TEXT, started_at TEXT, ended_at TEXT, duration_seconds INTEGER, memo TEXT, created_at TEXT, updated_at TEXT);
        CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT);
        CREATE TABLE IF NOT EXISTS backup_history (type TEXT, path TEXT, status TEXT, message TEXT, created_at TEXT);
        """);

    /// <summary>
    /// includeArchived is bound to $0, so true matches every row and false keeps rows whose status
    /// is not 'archived'; id breaks ties between equal display_order values.
    /// </summary>
    public List<LearningItem> GetItems(bool includeArchived) =>
        Query("SELECT * FROM learning_items WHERE $0 OR status <> 'archived' ORDER BY display_order, id", ReadItem, includeArchived);

    public LearningItem? GetItemByName(string name) =>
        Query("SELECT * FROM learning_items WHERE name = $0", ReadItem, name).FirstOrDefault();

    public LearningItem EnsureItemForImport(string name, string status, int? displayOrder)
    {
        if (GetItemByName(name) is { } item) return item;
        var now = NowText();
        // A null displayOrder appends after the current maximum, or uses 0 on an empty table: with
        // one item at order 3, the next gets 4. $3 fills both timestamps, and archived_at is set
        // only for status "archived".
        Execute("""
            INSERT INTO learning_items (name, status, display_order, created_at, updated_at, archived_at)
            VALUES ($0, $1, COALESCE($2, (SELECT COALESCE(MAX(display_order) + 1, 0) FROM learning_items)), $3, $3, $4)
            """, name, status, displayOrder, now, status == "archived" ? now : null);
        return GetItemByName(name)!;
    }

    public List<StudySession> GetSessions() => Query(
        "SELECT * FROM study_sessions ORDER BY started_at, id",
        r => new StudySession(r.GetInt64(0), r.GetInt64(1), r.GetString(2), ParseDate(r.GetString(3)), ParseDate(r.GetString(4)), r.GetInt64(5), r.GetString(6), r.GetString(7), r.GetString(8)));

    /// <summary>
    /// A session counts as a duplicate when start, end, name snapshot and duration all match; item
    /// id and memo are ignored, and dates are compared as DateText strings.
    /// </summary>
    public bool SessionExists(DateTime startedAt, DateTime endedAt, string name, long durationSeconds) => Query(
        "SELECT 1 FROM study_sessions WHERE started_at = $0 AND ended_at = $1 AND learning_item_name_snapshot = $2 AND duration_seconds = $3",
        r => true, DateText(startedAt), DateText(endedAt), name, durationSeconds).Count > 0;

    /// <summary>
    /// Duration is the whole seconds between the two times, truncated: 90 minutes gives 5400. Both
    /// timestamps take the one NowText value in $6.
    /// </summary>
    public void AddStudySession(long itemId, string nameSnapshot, DateTime startedAt, DateTime endedAt, string memo) => Execute("""
        INSERT INTO study_sessions (learning_item_id, learning_item_name_snapshot, started_at, ended_at, duration_seconds, memo, created_at, updated_at)
        VALUES ($0, $1, $2, $3, $4, $5, $6, $6)
        """, itemId, nameSnapshot, DateText(startedAt), DateText(endedAt), (long)(endedAt - startedAt).TotalSeconds, memo, NowText());

    public void SetSetting(string key, string value) => Execute("INSERT OR REPLACE INTO settings (key, value) VALUES ($0, $1)", key, value);

    /// <summary>
    /// A missing row or a value that is not an int, such as "abc", yields 5; "2" yields 2.
    /// </summary>
    public int GetBackupRetentionCount() =>
        int.TryParse(Query("SELECT value FROM settings WHERE key = 'backup_retention_count'", r => r.GetString(0)).FirstOrDefault(), out var count) ? count : 5;

    public void AddBackupHistory(string type, string path, string status, string message) => Execute(
        "INSERT INTO backup_history (type, path, status, message, created_at) VALUES ($0, $1, $2, $3, $4)", type, path, status, message, NowText());

    public void BackupTo(string path) => Copy(DatabasePath, path);

    // SQLite's online backup API writes the backup's pages into the open database; a file that is not a database throws first.
    public void ReplaceWithDatabase(string backupPath) => Copy(backupPath, DatabasePath);

    public MergeResult MergeFrom(string backupPath)
    {
        var source = new DatabaseService(backupPath);
        var items = source.GetItems(true);
        var names = items.ToDictionary(x => x.Id, x => x.Name);
        var itemsBefore = GetItems(true).Count;
        // Items are matched by name; new ones keep their source status but go after the highest
        // order here. itemsAdded is the change in row count, so a name match adds nothing.
        foreach (var item in items) EnsureItemForImport(item.Name, item.Status, null);
        int itemsAdded = GetItems(true).Count - itemsBefore, sessionsAdded = 0, sessionsSkipped = 0;
        foreach (var session in source.GetSessions())
        {
            if (SessionExists(session.StartedAt, session.EndedAt, session.LearningItemNameSnapshot, session.DurationSeconds))
            {
                sessionsSkipped++;
                continue;
            }
            // Falls back to the snapshot name when the session's item id is not among the source
            // items; only then can "archived" create an item, since every source item already
            // exists here.
            var item = EnsureItemForImport(names.GetValueOrDefault(session.LearningItemId, session.LearningItemNameSnapshot), "archived", null);
            AddStudySession(item.Id, session.LearningItemNameSnapshot, session.StartedAt, session.EndedAt, session.Memo);
            sessionsAdded++;
        }
        return new MergeResult(itemsAdded, sessionsAdded, sessionsSkipped);
    }

    /// <summary>
    /// Relies on SELECT * returning columns in CREATE TABLE order; only archived_at is checked for
    /// NULL.
    /// </summary>
    private static LearningItem ReadItem(SqliteDataReader r) =>
        new(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetInt32(3), r.GetString(4), r.GetString(5), r.IsDBNull(6) ? null : r.GetString(6));

    private static void Copy(string fromPath, string toPath)
    {
        // The source opens read-only; BackupDatabase overwrites the destination's contents and
        // creates the file when it is absent.
        using var source = Open(fromPath, SqliteOpenMode.ReadOnly);
        using var destination = Open(toPath, SqliteOpenMode.ReadWriteCreate);
        source.BackupDatabase(destination);
    }

    private static SqliteConnection Open(string path, SqliteOpenMode mode)
    {
        // With pooling off, disposing the connection closes the file, so it can be deleted,
        // replaced or copied straight after a call.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Pooling = false }.ToString());
        connection.Open();
        return connection;
    }

    private void Execute(string sql, params object?[] args)
    {
        using var connection = Open(DatabasePath, SqliteOpenMode.ReadWriteCreate);
        using var command = Command(connection, sql, args);
        command.ExecuteNonQuery();
    }

    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params object?[] args)
    {
        using var connection = Open(DatabasePath, SqliteOpenMode.ReadWriteCreate);
        using var command = Command(connection, sql, args);
        using var reader = command.ExecuteReader();
        var rows = new List<T>();
        while (reader.Read()) rows.Add(read(reader));
        return rows;
    }

    private static SqliteCommand Command(SqliteConnection connection, string sql, object?[] args)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        // Parameters are named by position, so "$0" binds args[0]; a null argument is sent as
        // DBNull.Value and stored as NULL.
        for (var i = 0; i < args.Length; i++) command.Parameters.AddWithValue("$" + i, args[i] ?? DBNull.Value);
        return command;
    }
}
