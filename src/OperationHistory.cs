/*
 * Records pickup-point activity as JSON lines, one file per local day named yyyy-MM-dd.jsonl, plus
 * a legacy.jsonl that holds imported print-queue history. Add appends under a lock and keeps an
 * entry in a pending queue until its write succeeds, while RecentForHome and Query read both the
 * files and that queue under the same lock. HistoryFilter turns a JSON request into period,
 * marketplace, result and code conditions, which Query applies while it also totals today's
 * outcomes. Clear empties the journal and WriteCsv exports rows; the journal methods absorb
 * storage errors and report them through return values.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace PVZScannerBridge;

/// <summary>
/// One journal line; Kind is the raw event or print status, and the derived properties below map it
/// onto the result and source shown to staff.
/// </summary>
internal sealed record JournalEntry(
    DateTimeOffset At,
    string Kind,
    string Message,
    string Code,
    string Marketplace = "",
    long? DurationMs = null)
{
    /// <summary>
    /// Folds the many kinds into four results used for filtering and for today's counts, so any
    /// unknown kind becomes "info" and is counted nowhere.
    /// </summary>
    internal string Result => Kind switch
    {
        "sent" or "scan" => "success",
        "skipped" or "cancelled" => "skipped",
        "failed" or "error" or "interrupted" => "error",
        _ => "info"
    };

    /// <summary>
    /// Scans are credited to their marketplace, or to a generic scanner label when the marketplace
    /// is unknown; print outcomes are credited to the printer and everything else to the program.
    /// </summary>
    internal string Source => Kind switch
    {
        "scan" => Marketplace switch { "ozon" => "Ozon", "wildberries" => "Wildberries", "yandex" => "Яндекс Маркет", _ => "Сканер" },
        "sent" or "failed" or "interrupted" or "skipped" or "cancelled" => "Принтер",
        _ => "Программа"
    };

    internal string ResultLabel => Result switch { "success" => "Успешно", "skipped" => "Пропущено", "error" => "Ошибка", _ => "Событие" };
}

internal sealed record HistoryFilter(string Period, string Market, string Status, string Search, bool Ascending)
{
    /// <summary>
    /// A missing or non-string property reads as an empty string, which the period, market and
    /// status checks treat as their default.
    /// </summary>
    internal static HistoryFilter Read(JsonElement data)
    {
        string Value(string key) => data.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
        return new HistoryFilter(Value("period"), Value("market"), Value("status"), Value("search").Trim(), Value("order") == "asc");
    }

    /// <summary>
    /// Start is inclusive and counts today, so "week" on the 10th begins on the 4th, giving seven
    /// days; an unknown or empty period means today only.
    /// </summary>
    internal DateTime Start(DateTime today) => Period switch
    {
        "all" => DateTime.MinValue,
        "month" => today.AddDays(-29),
        "week" => today.AddDays(-6),
        "yesterday" => today.AddDays(-1),
        _ => today,
    };

    /// <summary>
    /// The end is exclusive and compared by local calendar day, and the code search is a
    /// case-insensitive substring match.
    /// </summary>
    internal bool Matches(JournalEntry entry, DateTime start, DateTime end)
    {
        var day = entry.At.LocalDateTime.Date;
        return day >= start && day < end && (Market is "" or "all" || entry.Marketplace == Market) && (Status is "" or "all" || entry.Result == Status) && (Search.Length == 0 || entry.Code.Contains(Search, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// Every method that touches the journal files or the pending queue takes the same lock, so reads
/// never see a half-flushed queue.
/// </summary>
internal sealed class OperationHistory(string directory)
{
    /// <summary>
    /// Raised on every Add and Clear, letting callers notice that the journal changed.
    /// </summary>
    internal long Revision { get; private set; }
    private readonly object sync = new();
    /// <summary>
    /// Entries whose file append has not yet succeeded, oldest first; they still appear in reads.
    /// </summary>
    private readonly Queue<JournalEntry> pending = new();

    // File-system and permission failures are handled, never thrown to the caller.
    private static bool StorageError(Exception e) => e is IOException or UnauthorizedAccessException;

    /// <summary>
    /// Only exact yyyy-MM-dd names count as day files, so legacy.jsonl and temp files are never
    /// taken for a day.
    /// </summary>
    private static bool TryGetJournalDay(string name, out DateTime day) =>
        DateTime.TryParseExact(name, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out day);

    /// <summary>
    /// One-time migration of finished print jobs: the presence of legacy.jsonl marks it done, so
    /// later calls return at once.
    /// </summary>
    internal void ImportQueue(IEnumerable<PrintJobEntry> jobs)
    {
        string? temp = null;
        try
        {
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "legacy.jsonl");
            if (File.Exists(path)) return;
            // A unique temp name in the same directory lets the finished file be moved into place
            // in one step.
            temp = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            using (var writer = new StreamWriter(temp))
            {
                foreach (var job in jobs)
                {
                    // Only finished statuses with a parsable time are kept; times without an
                    // offset are read as local.
                    if ((job.Status is "sent" or "failed" or "interrupted" or "skipped" or "cancelled")
                        && DateTimeOffset.TryParse(job.UpdatedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var at))
                    {
                        // A blank job detail is replaced by a fixed message for that status.
                        var message = string.IsNullOrWhiteSpace(job.Details) ? job.Status switch
                        {
                            "sent" => "Задание передано в Windows",
                            "failed" => "Ошибка печати",
                            "interrupted" => "Отправка прервана",
                            "skipped" => "Печать пропущена",
                            _ => "Задание отменено",
                        } : job.Details;
                        writer.WriteLine(JsonSerializer.Serialize(new JournalEntry(at, job.Status, message, job.Code, job.Marketplace)));
                    }
                }
            }
            // Only publish a fully written migration record. A partial temp file
            // must not make an interrupted migration appear complete.
            File.Move(temp, path);
        }
        catch (Exception e) when (StorageError(e)) { return; }
        finally { if (temp != null) try { File.Delete(temp); } catch (Exception e) when (StorageError(e)) { } }
    }

    /// <summary>
    /// Returns false when the journal could not be reset or some day file could not be deleted.
    /// </summary>
    internal bool Clear()
    {
        lock (sync)
        {
            string? swap = null;
            string[] existing;
            try
            {
                Directory.CreateDirectory(directory);
                // The list of day files is taken before anything changes, so entries added after
                // the lock is released land in fresh files.
                existing = Directory.GetFiles(directory, "*.jsonl")
                    .Where(path => TryGetJournalDay(Path.GetFileNameWithoutExtension(path), out _))
                    .ToArray();
                swap = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(swap, "");
                // Replacing legacy.jsonl with an empty file drops the imported history and,
                // because the file still exists, stops ImportQueue from importing it again.
                File.Move(swap, Path.Combine(directory, "legacy.jsonl"), true);
                swap = null;
            }
            catch (Exception e) when (StorageError(e)) { return false; }
            finally { if (swap != null) try { File.Delete(swap); } catch (Exception e) when (StorageError(e)) { } }
            // Pending entries are dropped only after the reset succeeded, so a failed reset leaves
            // the journal untouched.
            pending.Clear();
            Revision++;
            var removed = true;
            foreach (var path in existing) try { File.Delete(path); } catch (Exception e) when (StorageError(e)) { removed = false; }
            return removed;
        }
    }

    /// <summary>
    /// Home-screen activity needs a non-blank code and a scan or finished print kind.
    /// </summary>
    internal static bool IsDashboardActivity(JournalEntry entry) =>
        !string.IsNullOrWhiteSpace(entry.Code) && entry.Kind is "scan" or "sent" or "failed" or "skipped" or "cancelled" or "interrupted";

    /// <summary>
    /// Collects the newest rows of any kind and, separately, the newest activity rows, then returns
    /// each oldest first.
    /// </summary>
    internal (JournalEntry[] Recent, JournalEntry[] Activity) RecentForHome(int limit = 4)
    {
        // At most four rows are returned.
        limit = Math.Clamp(limit, 1, 4);
        var rows = new List<JournalEntry>(limit);
        var activity = new List<JournalEntry>(limit);
        lock (sync)
        {
            // Pending entries are newer than anything on disk, so they are taken first, newest
            // first.
            foreach (var entry in pending.Reverse())
            {
                if (rows.Count < limit) rows.Add(entry);
                if (activity.Count < limit && IsDashboardActivity(entry))
                    activity.Add(entry);
            }
            try
            {
                if (Directory.Exists(directory))
                {
                    // Lexicographic order of yyyy-MM-dd names is chronological.
                    // Malformed rows are ignored.
                    foreach (var file in Directory.EnumerateFiles(directory, "*.jsonl")
                                 .Select(path => (Path: path, Day: Path.GetFileNameWithoutExtension(path)))
                                 .Where(file => file.Day == "legacy" || TryGetJournalDay(file.Day, out _))
                                 .OrderByDescending(file => file.Day == "legacy" ? "" : file.Day,
                                     StringComparer.Ordinal))
                    {
                        // Files are visited newest day first, with legacy.jsonl last because it
                        // sorts as an empty name; reading stops once both lists are full.
                        if (rows.Count >= limit && activity.Count >= limit) break;
                        // Stream the file and keep only a bounded tail.
                        var tail = new Queue<JournalEntry>(limit);
                        var activityTail = new Queue<JournalEntry>(limit);
                        try
                        {
                            using var stream = new FileStream(file.Path, FileMode.Open,
                                FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                            using var reader = new StreamReader(stream);
                            while (reader.ReadLine() is { } line)
                            {
                                JournalEntry? entry;
                                try { entry = JsonSerializer.Deserialize<JournalEntry>(line); }
                                catch (JsonException) { continue; }
                                // A line missing a required field or with a default timestamp is
                                // dropped, just like unparsable JSON.
                                if (entry is not { At.Year: > 1, Kind: not null,
                                                       Message: not null, Code: not null })
                                    continue;
                                if (tail.Count == limit) tail.Dequeue();
                                tail.Enqueue(entry);
                                if (IsDashboardActivity(entry))
                                {
                                    if (activityTail.Count == limit) activityTail.Dequeue();
                                    activityTail.Enqueue(entry);
                                }
                            }
                        }
                        catch (Exception e) when (StorageError(e))
                        { continue; }
                        // Each tail is added newest first so that earlier days only fill what is
                        // left.
                        foreach (var entry in tail.Reverse()) if (rows.Count < limit) rows.Add(entry);
                        foreach (var entry in activityTail.Reverse()) if (activity.Count < limit) activity.Add(entry);
                    }
                }
            }
            catch (Exception e) when (StorageError(e)) { }
        }
        // Apply the same chronological sort that Query uses.
        return (rows.OrderBy(e => e.At).ToArray(), activity.OrderBy(e => e.At).ToArray());
    }

    /// <summary>
    /// The new entry joins the queue first so that a failed write keeps it, and the next Add
    /// retries older entries before newer ones, keeping file order.
    /// </summary>
    internal void Add(JournalEntry entry)
    {
        lock (sync)
        {
            Revision++;
            pending.Enqueue(entry);
            try
            {
                Directory.CreateDirectory(directory);
                while (pending.TryPeek(out var next))
                {
                    // The file is chosen by the entry's own local date, not the current date.
                    var day = next.At.LocalDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    File.AppendAllText(Path.Combine(directory, day + ".jsonl"), JsonSerializer.Serialize(next) + "\n");
                    // Dequeued only after the append succeeded.
                    pending.Dequeue();
                }
            }
            catch (Exception e) when (StorageError(e)) { }
        }
    }

    /// <summary>
    /// Returns filtered rows, today's totals, whether anything could not be read or written, and
    /// whether the journal holds any data.
    /// </summary>
    internal (List<JournalEntry> Rows, object Metrics, bool Malformed, bool HasData) Query(HistoryFilter filter)
    {
        var today = DateTime.Today;
        var start = filter.Start(today);
        // For "yesterday" on the 10th, start is the 9th and the exclusive end is the 10th; every
        // other period runs through today.
        var end = filter.Period == "yesterday" ? today : today.AddDays(1);
        var rows = new List<JournalEntry>();
        int success = 0, skipped = 0, errors = 0, measured = 0;
        double totalMs = 0;
        void Accept(JournalEntry entry)
        {
            // Today's totals ignore the filter and count every entry dated today; durations below
            // zero are not averaged.
            if (entry.At.LocalDateTime.Date == today)
            {
                switch (entry.Result)
                {
                    case "success": success++; break;
                    case "skipped": skipped++; break;
                    case "error": errors++; break;
                }
                if (entry.DurationMs is { } milliseconds && milliseconds >= 0)
                {
                    measured++;
                    totalMs += milliseconds;
                }
            }
            if (filter.Matches(entry, start, end)) rows.Add(entry);
        }

        var malformed = false;
        var present = false;
        lock (sync)
        {
            try
            {
                if (Directory.Exists(directory))
                    foreach (var path in Directory.EnumerateFiles(directory, "*.jsonl"))
                    {
                        var file = Path.GetFileNameWithoutExtension(path);
                        var day = TryGetJournalDay(file, out var fileDay);
                        // Only day files and legacy.jsonl are read; legacy.jsonl has no date and
                        // is always read.
                        if (!day && file != "legacy") continue;
                        // Data is present once any journal file is non-empty.
                        if (!present) present = new FileInfo(path).Length > 0;
                        // Dated files outside the period are skipped; today's file is always read for the metrics.
                        if (day && fileDay != today
                            && (fileDay < start || fileDay >= end)) continue;
                        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                        using var reader = new StreamReader(stream);
                        while (reader.ReadLine() is { } line)
                        {
                            // Lines that do not parse or lack required fields mark the result as
                            // malformed instead of stopping the read.
                            try { if (JsonSerializer.Deserialize<JournalEntry>(line) is { At.Year: > 1, Kind: not null, Message: not null, Code: not null } entry) Accept(entry); else malformed = true; }
                            catch (JsonException) { malformed = true; }
                        }
                    }
            }
            catch (Exception e) when (StorageError(e))
            { malformed = true; }
            foreach (var entry in pending) Accept(entry);
            // Leftover pending entries mean a write failed, so the journal is reported as both
            // holding data and incomplete.
            if (pending.Count > 0) { malformed = present = true; }
        }
        var list = (filter.Ascending ? rows.OrderBy(e => e.At) : rows.OrderByDescending(e => e.At)).ToList();
        var dayName = today.ToString("yyyy-MM-dd");
        // The average is null when no entry today carried a usable duration.
        return (list, new
        {
            date = dayName,
            success,
            skipped,
            errors,
            averageMs = measured > 0 ? totalMs / measured : (double?)null
        }, malformed, present);
    }

    /// <summary>
    /// Writes a semicolon-separated file with a UTF-8 byte order mark; the temp file sits beside
    /// the target so the final move replaces it whole.
    /// </summary>
    internal static void WriteCsv(string path, IEnumerable<JournalEntry> rows)
    {
        string Field(string value)
        {
            // A leading plus, minus, equals or at sign (after spaces), or a leading tab or
            // carriage return, gets an apostrophe prefix so spreadsheet programs show the text
            // instead of evaluating it; quotes are then doubled.
            if (value.TrimStart().FirstOrDefault() is '+' or '-' or '=' or '@' || value.StartsWith('\t') || value.StartsWith('\r')) value = "'" + value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
        var temp = Path.Combine(Path.GetDirectoryName(path)!, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var writer = new StreamWriter(temp, false, new UTF8Encoding(true)))
            {
                writer.WriteLine("Дата и время;Номер;Источник;Маркетплейс;Результат;Комментарий");
                foreach (var row in rows)
                    writer.WriteLine(string.Join(";", new[] { row.At.LocalDateTime.ToString("dd.MM.yyyy HH:mm:ss"), row.Code, row.Source, row.Marketplace, row.ResultLabel, row.Message }.Select(Field)));
            }
            // On success the temp file is gone; on failure the finally step removes it and the
            // exception reaches the caller.
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
