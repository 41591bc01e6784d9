/*
 * Immutable records carry items, sessions, import and merge tallies, and calendar and summary data
 * between the database, the CSV code and the views. ImportResult holds the three counts that each
 * CSV import returns.
 */
using System.Windows.Media;

namespace ShuchuKun;

public sealed record LearningItem(long Id, string Name, string Status, int DisplayOrder, string CreatedAt, string UpdatedAt, string? ArchivedAt);
/// <summary>
/// StartedAt and EndedAt are DateTime values, which CSV export formats through
/// DatabaseService.DateText. CreatedAt and UpdatedAt are already strings.
/// </summary>
public sealed record StudySession(long Id, long LearningItemId, string LearningItemNameSnapshot, DateTime StartedAt, DateTime EndedAt, long DurationSeconds, string Memo, string CreatedAt, string UpdatedAt);
public sealed record ImportResult(int Success, int Skipped, int Failed);
public sealed record MergeResult(int ItemsAdded, int SessionsAdded, int SessionsSkipped);
public sealed record DurationBreakdown(int Years, int Months, int Days, int Hours, int Minutes, int Seconds, long TotalDays);
public sealed record CalendarDay(DateTime Date, bool IsInCurrentMonth, bool IsToday, bool IsSelected, bool IsWeekend, long TotalSeconds);
public sealed record SummaryRow(string Name, long Seconds);
public sealed record GuideResult(string Headline, string Detail);
public enum HistoryViewMode { Day, Week, Month, Year }
public sealed record TimerAppearance(Brush Card, Brush Badge, Brush Command, Brush BadgeText);
