/*
 * Builds the database, backup and CSV services on one database file, takes an automatic backup at
 * start-up, and lets each button pick a file in a dialog and hand its path to a job. Every job
 * goes through Run, which reports its message or error and then reloads both grids from the
 * database.
 */
using System.Windows;
using Microsoft.Win32;

namespace ShuchuKun;

public partial class MainWindow : Window
{
    private const string CsvFilter = "CSV ファイル (*.csv)|*.csv";
    private const string BackupFilter = "バックアップ (*.sqlite)|*.sqlite";
    private readonly DatabaseService _database;
    private readonly BackupService _backup;
    private readonly CsvService _csv;

    public MainWindow()
    {
        InitializeComponent();
        // Directories are ensured before the database is opened, and Initialize creates the tables
        // before either service or the grids read them.
        AppPaths.EnsureDirectories();
        _database = new DatabaseService(AppPaths.DatabasePath);
        _database.Initialize();
        _backup = new BackupService(_database);
        _csv = new CsvService(_database, _backup);
        // Going through Run also fills both grids for the first time; a failed auto backup shows
        // an error but the window still opens, and the null message shows no box.
        Run(() =>
        {
            _backup.CreateBackup("auto");
            return null;
        });
    }

    private void ExportItems_Click(object sender, RoutedEventArgs e) => Export("learning_items.csv", _csv.ExportItems);

    private void ExportSessions_Click(object sender, RoutedEventArgs e) => Export("study_sessions.csv", _csv.ExportSessions);

    private void ImportItems_Click(object sender, RoutedEventArgs e) => Open(CsvFilter, "", path => Counts(_csv.ImportItems(path)));

    private void ImportSessions_Click(object sender, RoutedEventArgs e) => Open(CsvFilter, "", path => Counts(_csv.ImportSessions(path)));

    private void Backup_Click(object sender, RoutedEventArgs e) => Run(() => "バックアップを作成しました: " + _backup.CreateBackup("manual"));

    private void Restore_Click(object sender, RoutedEventArgs e) => Open(BackupFilter, AppPaths.BackupDirectory, path =>
    {
        _backup.ReplaceDatabase(path);
        return "バックアップから復元しました。";
    });

    private void Merge_Click(object sender, RoutedEventArgs e) => Open(BackupFilter, AppPaths.BackupDirectory, path =>
    {
        var result = _backup.MergeDatabase(path);
        return $"学習項目 {result.ItemsAdded} 件、学習記録 {result.SessionsAdded} 件を追加し、{result.SessionsSkipped} 件をスキップしました。";
    });

    private static string Counts(ImportResult result) => $"追加 {result.Success} 件、スキップ {result.Skipped} 件、失敗 {result.Failed} 件";

    private void Export(string fileName, Action<string> export)
    {
        var dialog = new SaveFileDialog { Filter = CsvFilter, FileName = fileName };
        if (dialog.ShowDialog(this) == true) Run(() =>
        {
            export(dialog.FileName);
            return "エクスポートしました: " + dialog.FileName;
        });
    }

    private void Open(string filter, string directory, Func<string, string> job)
    {
        var dialog = new OpenFileDialog { Filter = filter, InitialDirectory = directory };
        // When the dialog is cancelled, nothing runs and the grids are not reloaded; for the CSV
        // dialogs the empty directory leaves the starting folder to the dialog.
        if (dialog.ShowDialog(this) == true) Run(() => job(dialog.FileName));
    }

    // Every job runs here: an exception is shown and the window stays usable; the grids are filled again afterwards.
    private void Run(Func<string?> job)
    {
        try
        {
            if (job() is { } message) MessageBox.Show(message, Title);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // Reloading runs after success and failure alike, so the grids show the database as the
        // job left it.
        ItemsGrid.ItemsSource = _database.GetItems(true);
        SessionsGrid.ItemsSource = _database.GetSessions();
    }
}
