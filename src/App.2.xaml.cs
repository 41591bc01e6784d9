/*
 * Resolves the per-user data folders and moves learning items and study sessions between the
 * database and CSV files. Exports write a fixed header and fully quoted fields in UTF-8 with a
 * byte order mark. Imports first request a backup, parse the file with a small quote-aware reader,
 * skip the header row and tally each data row as added, skipped or failed.
 */
using System.IO;

namespace ShuchuKun;

public static class AppPaths
{
    /// <summary>
    /// Every path sits under the user's local application data folder and is computed once, when
    /// the class is first used.
    /// </summary>
    public static string AppDataDirectory { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Shuchu-kun");
    public static string DatabasePath { get; } = Path.Combine(AppDataDirectory, "shuchu-kun.sqlite");
    public static string BackupDirectory { get; } = Path.Combine(AppDataDirectory, "Backups");
    public static string SettingsDirectory { get; } = Path.Combine(AppDataDirectory, "Settings");

    /// <summary>
    /// Directory.CreateDirectory does nothing for a folder that already exists, so this can run on
    /// every start.
    /// </summary>
    public static void EnsureDirectories()
    {
        Directory.CreateDirectory(AppDataDirectory);
        Directory.CreateDirectory(BackupDirectory);
        Directory.CreateDirectory(SettingsDirectory);
    }
}

public sealed class CsvService
{
    private readonly DatabaseService _database;
    private readonly BackupService _backup;

    public CsvService(DatabaseService database, BackupService backup)
    {
        _database = database;
        _backup = backup;
    }

    public void ExportItems(string path)
    {
        var rows = new List<string> { "id,name,status,display_order,created_at,updated_at,archived_at" };
        rows.AddRange(_database.GetItems(true).Select(x => string.Join(",", Csv(x.Id), Csv(x.Name), Csv(x.Status), Csv(x.DisplayOrder), Csv(x.CreatedAt), Csv(x.UpdatedAt), Csv(x.ArchivedAt ?? ""))));
        WriteUtf8Bom(path, rows);
    }

    public void ExportSessions(string path)
    {
        var rows = new List<string> { "id,learning_item_id,learning_item_name_snapshot,started_at,ended_at,duration_seconds,memo,created_at,updated_at" };
        rows.AddRange(_database.GetSessions().Select(x => string.Join(",", Csv(x.Id), Csv(x.LearningItemId), Csv(x.LearningItemNameSnapshot), Csv(DatabaseService.DateText(x.StartedAt)), Csv(DatabaseService.DateText(x.EndedAt)), Csv(x.DurationSeconds), Csv(x.Memo), Csv(x.CreatedAt), Csv(x.UpdatedAt))));
        WriteUtf8Bom(path, rows);
    }

    public ImportResult ImportItems(string path)
    {
        // The backup is requested before any row is read, so even a file whose rows all fail has
        // one taken first.
        _backup.CreateBackup("csv_import_before_items", null);
        int success = 0, skipped = 0, failed = 0;
        foreach (var cols in ReadRows(path).Skip(1))
        {
            try
            {
                if (cols.Count < 2 || string.IsNullOrWhiteSpace(cols[1]))
                {
                    failed++;
                    continue;
                }

                // Only the name column is required. A row holding just id and name passes archived
                // as the status and null as the order, and a non-numeric order also becomes null.
                var status = cols.Count >= 3 ? cols[2] : "archived";
                int? order = cols.Count >= 4 && int.TryParse(cols[3], out var parsedOrder) ? parsedOrder : null;
                var existed = _database.GetItemByName(cols[1]);
                _database.EnsureItemForImport(cols[1], status, order);
                var current = _database.GetItemByName(cols[1]);
                // Success comes from looking the name up before and after the call. For example,
                // two rows both named Math give one success and one skip, because the second
                // lookup already finds the item.
                if (existed == null && current != null) success++; else skipped++;
            }
            catch
            {
                failed++;
            }
        }
        return new ImportResult(success, skipped, failed);
    }

    public ImportResult ImportSessions(string path)
    {
        _backup.CreateBackup("csv_import_before_sessions", null);
        int success = 0, skipped = 0, failed = 0;
        foreach (var cols in ReadRows(path).Skip(1))
        {
            try
            {
                // Columns follow the export layout: index 2 is the name snapshot, 3 and 4 are the
                // start and end, 5 is the duration and 6 is the memo. The id columns are ignored.
                if (cols.Count < 7)
                {
                    failed++;
                    continue;
                }

                var name = cols[2];
                var started = DatabaseService.ParseDate(cols[3]);
                var ended = DatabaseService.ParseDate(cols[4]);
                var duration = long.Parse(cols[5]);
                if (_database.SessionExists(started, ended, name, duration))
                {
                    skipped++;
                    continue;
                }

                // Passes archived as the status for this name, then stores the session against the
                // id of the returned item.
                var item = _database.EnsureItemForImport(name, "archived", null);
                _database.AddStudySession(item.Id, name, started, ended, cols[6]);
                success++;
            }
            catch
            {
                failed++;
            }
        }
        return new ImportResult(success, skipped, failed);
    }

    private static void WriteUtf8Bom(string path, IEnumerable<string> lines) => File.WriteAllLines(path, lines, new System.Text.UTF8Encoding(true));

    private static string Csv(object value)
    {
        var text = Convert.ToString(value) ?? "";
        // Every field is quoted and inner quotes are doubled, so He said "hi" becomes "He said
        // ""hi""". Commas or line breaks inside a value stay in one field.
        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }

    private static List<List<string>> ReadRows(string path)
    {
        var rows = new List<List<string>>();
        var text = File.ReadAllText(path, System.Text.Encoding.UTF8);
        var cols = new List<string>();
        var sb = new System.Text.StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            // A doubled quote inside a quoted field gives one literal quote. Any other quote flips
            // quoted mode, wherever it appears in the field.
            if (ch == '"')
            {
                if (inQuotes && i + 1 < text.Length && text[i + 1] == '"')
                {
                    sb.Append('"');
                    i++;
                }
                else
                {
                    inQuotes = !inQuotes;
                }
                continue;
            }
            if (ch == ',' && !inQuotes)
            {
                cols.Add(sb.ToString());
                sb.Clear();
                continue;
            }
            if ((ch == '\r' || ch == '\n') && !inQuotes)
            {
                if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                cols.Add(sb.ToString());
                sb.Clear();
                // A line holding one empty column, such as a blank line, is dropped. A line of
                // only commas is kept, because it has several columns.
                if (cols.Count > 1 || cols.Any(value => value.Length > 0)) rows.Add(cols);
                cols = [];
                continue;
            }
            sb.Append(ch);
        }
        // Keeps a last row that has no line break after it.
        if (sb.Length > 0 || cols.Count > 0)
        {
            cols.Add(sb.ToString());
            rows.Add(cols);
        }
        return rows;
    }
}
