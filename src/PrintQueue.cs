/*
 * Keeps a list of print jobs in memory and mirrors it to a JSON file after every change, so the
 * queue survives restarts. On load, jobs still pending or sending are turned into interrupted
 * jobs, because the previous run ended before their print was confirmed. Status changes go through
 * SetStatus, which counts attempts and stamps the time. SentShelfLabel takes the newest sent shelf
 * job as the label that can be reprinted. Trim caps the list at 180 finished entries but never
 * drops unfinished jobs or failed batch prints.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PVZScannerBridge;

/// <summary>
/// Print settings for one batch job: copies, ink area size and horizontal offset. Its presence on
/// an entry also keeps failed or interrupted batch jobs from being trimmed.
/// </summary>
internal sealed record ShelfBatchPrint(int Copies, float InkWidth, float InkHeight, decimal OffsetXmm);

internal sealed record SentShelfLabel(
    string Code,
    string DisplayCode,
    string Marketplace,
    int? Attempts,
    DateTimeOffset SentAt)
{
    /// <summary>
    /// The flag is left out of the JSON while it is false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsOzonOutboundNumber { get; init; }

    // Only real shelf origins remain eligible; receipt/outbound repeats and bare host
    // classification stay on their distinct paths.
    internal static bool HasShelfOrigin(PrintJobEntry job) =>
        job.Source switch
        {
            "Автоматически" => true,
            "Вручную" => true,
            "Повтор" => job.IsShelfRepeat ?? job.Marketplace is "ozon" or "wildberries" or "yandex",
            _ => false
        };

    /// <summary>
    /// Both codes must be non-blank and at most 64 characters.
    /// </summary>
    internal bool IsValid =>
        !string.IsNullOrWhiteSpace(Code) &&
        Code.Length <= 64 &&
        !string.IsNullOrWhiteSpace(DisplayCode) &&
        DisplayCode.Length <= 64;

    // The persisted recall wins when its print metric was written later; an older or malformed
    // recall snapshot can never overwrite a newer queued sent label.
    internal static SentShelfLabel Restore(JsonElement metrics, SentShelfLabel queued)
    {
        // Takes the restored label only if it is valid and at least as recent as the queued one,
        // so an equal timestamp goes to the restored label.
        try
        {
            if (metrics.TryGetProperty("lastSentShelf", out JsonElement lastSentShelf) &&
                JsonSerializer.Deserialize<SentShelfLabel>(lastSentShelf) is { } restored &&
                restored.IsValid &&
                (queued is null || restored.SentAt >= queued.SentAt))
            {
                return restored;
            }
        }
        catch (JsonException) { }
        // This path also covers a metrics object that has no lastSentShelf property, or one whose
        // fields have the wrong JSON type.
        return queued;
    }

    // Only a label with shelf-print evidence may enter the session-scoped class-correcting recall.
    internal static SentShelfLabel? FromJob(PrintJobEntry job)
    {
        // Only sent jobs of shelf origin qualify; every other job gives null.
        if (job.Status != "sent" || !HasShelfOrigin(job)) return null;
        // A failed parse leaves sentAt at default(DateTimeOffset), so such a label sorts earliest
        // in MostRecentSentShelf. A value without an offset is read as local time, which matches
        // the non-sent timestamp format.
        DateTimeOffset.TryParse(
            job.UpdatedAt,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeLocal,
            out DateTimeOffset sentAt);
        // A blank DisplayCode falls back to Code, and a null marketplace becomes an empty string.
        SentShelfLabel label = new(
            job.Code,
            string.IsNullOrWhiteSpace(job.DisplayCode) ? job.Code : job.DisplayCode,
            job.Marketplace ?? "",
            job.Attempts,
            sentAt) { IsOzonOutboundNumber = job.IsOzonOutboundNumber };
        return label.IsValid ? label : null;
    }
}

/// <summary>
/// Not synchronized, so all calls are expected to come from one thread.
/// </summary>
internal sealed class PrintJobQueue
{
    const int MaxEntries = 180;
    readonly string filePath;
    readonly List<PrintJobEntry> items = [];

    public PrintJobQueue(string path)
    {
        filePath = path;
        try
        {
            if (File.Exists(path))
            {
                // Any read or parse failure is swallowed, so a missing or broken file gives an
                // empty queue.
                List<PrintJobEntry>? persisted = JsonSerializer.Deserialize<List<PrintJobEntry>>(File.ReadAllText(path));
                // Null array elements in the JSON are skipped.
                if (persisted is not null) items.AddRange(persisted.Where(x => x is not null));
                Trim(items);
                bool interrupted = false;
                foreach (PrintJobEntry item in items.Where(x => x.Status is "pending" or "sending"))
                {
                    item.Status = "interrupted";
                    item.Details = "Программа была закрыта до подтверждения отправки. Проверьте бумагу перед повтором.";
                    item.UpdatedAt = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                    interrupted = true;
                }
                // The file is written again only when at least one job changed.
                if (interrupted) Save();
            }
        }
        // An unreadable file is moved aside, so the next Save cannot overwrite the jobs it holds.
        catch { try { File.Move(path, $"{path}.{DateTime.Now:yyyyMMddHHmmss}.unreadable"); } catch { } }
    }

    public PrintJobEntry Add(
        string code,
        string source,
        string session = "",
        string status = "pending",
        string details = "",
        string marketplace = "",
        string paper = "",
        string displayCode = "",
        int? previousAttempts = 0,
        string previewPng = "",
        string? reprintDisplayCode = null,
        bool? isShelfRepeat = null,
        bool isOzonOutboundNumber = false)
    {
        PrintJobEntry entry = new()
        {
            Code = code,
            Source = source,
            Session = session,
            Status = status,
            Details = details,
            Marketplace = marketplace,
            Paper = paper,
            DisplayCode = displayCode,
            Attempts = previousAttempts,
            PreviewPng = previewPng,
            ReprintDisplayCode = reprintDisplayCode,
            IsShelfRepeat = isShelfRepeat,
            IsOzonOutboundNumber = isOzonOutboundNumber
        };
        // Save swallows I/O errors, so the entry stays in memory even if the file write fails.
        items.Add(entry);
        Trim(items);
        Save();
        return entry;
    }

    internal void AddShelfBatch(
        IEnumerable<string> numbers,
        string paper,
        string printer,
        ShelfBatchPrint batch,
        string source = "Пакетная печать",
        int? previousAttempts = 0)
    {
        // Works on a copy and calls Write directly, so a failed write throws to the caller and
        // leaves the in-memory list unchanged.
        List<PrintJobEntry> joined = [.. items];
        // Every number gets the same batch settings and attempt count, and IsShelfRepeat is false,
        // so batch jobs never count as shelf origin through the repeat rule.
        joined.AddRange(numbers.Select(number => new PrintJobEntry
        {
            Code = number,
            DisplayCode = number,
            Source = source,
            Printer = printer,
            Paper = paper,
            ShelfBatch = batch,
            Attempts = previousAttempts,
            IsShelfRepeat = false,
            Details = $"Копий: {batch.Copies}"
        }));
        Trim(joined);
        Write(joined);
        items.Clear();
        items.AddRange(joined);
    }

    public PrintJobEntry? Find(string id) => items.FirstOrDefault(x => x.Id == id);

    /// <summary>
    /// Marks the job as a shelf repeat and uses the display code as the reprint code. The attempt
    /// count from the original job is carried over.
    /// </summary>
    internal PrintJobEntry AddShelfRepeat(SentShelfLabel label, string paper, string previewPng) =>
        Add(label.Code, "Повтор", "", "pending", "", label.Marketplace, paper,
            label.DisplayCode, label.Attempts, previewPng, label.DisplayCode, true,
            label.IsOzonOutboundNumber);

    /// <summary>
    /// Reversing first makes MaxBy, which keeps the first maximum it meets, prefer the most
    /// recently queued job when timestamps tie. An empty queue gives null.
    /// </summary>
    internal SentShelfLabel? MostRecentSentShelf() =>
        items.AsEnumerable().Reverse().Select(SentShelfLabel.FromJob).OfType<SentShelfLabel>()
            .MaxBy(label => label.SentAt);

    public bool Paused { get; set; }
    /// <summary>
    /// Jobs leave in the order they were added; a paused queue hands out nothing.
    /// </summary>
    public PrintJobEntry? NextPending() => Paused ? null : items.FirstOrDefault(x => x.Status == "pending");
    public IReadOnlyList<PrintJobEntry> Latest(int limit = 75) => items.TakeLast(limit).Reverse().ToArray();
    /// <summary>
    /// Counts jobs that are in flight as well as those waiting.
    /// </summary>
    public int PendingCount => items.Count(x => x.Status is "pending" or "sending");
    public int FailureCount => items.Count(x => x.Status is "failed" or "interrupted");
    public int SkippedCount => items.Count(x => x.Status == "skipped");

    public void SetStatus(PrintJobEntry item, string status, string details = "", string printer = "")
    {
        // Attempts rise only on a change into sending, not on a repeated sending update. A null
        // count stays null.
        if (status == "sending" && item.Status != "sending") item.Attempts = item.Attempts + 1;
        item.Status = status;
        item.Details = details;
        if (printer.Length > 0) item.Printer = printer;
        // Sent jobs get a timestamp with a zone offset, which FromJob reads back. Other statuses
        // get local time without an offset.
        item.UpdatedAt = status == "sent"
            ? DateTimeOffset.Now.ToString("O") // ISO-8601 with zone offset; parsed cross-culture at restore.
            : DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        Save();
    }

    public void CancelAutomaticPending(string session)
    {
        // Only pending automatic jobs from the given session are cancelled. The file is saved even
        // when nothing matched.
        foreach (PrintJobEntry item in items.Where(x => x.Status == "pending" && x.Source == "Автоматически" && x.Session == session))
        {
            item.Status = "cancelled";
            item.Details = "Сканер остановлен. Задание не отправлено.";
            item.UpdatedAt = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        }
        Save();
    }

    public void ClearCompleted()
    {
        // Leaves only pending and sending jobs.
        items.RemoveAll(x => x.Status is not ("pending" or "sending"));
        Save();
    }

    public void ClearQueue()
    {
        // Also drops pending jobs; only a print in flight survives.
        if (items.RemoveAll(job => job.Status != "sending") > 0) Save();
    }

    // Remove only finished entries the operator picked in the history editor;
    // an in-flight "sending" print is left untouched.
    public void Remove(IEnumerable<string> ids)
    {
        // Ids are matched by exact, case-sensitive comparison.
        HashSet<string> selected = ids.ToHashSet(StringComparer.Ordinal);
        if (items.RemoveAll(job => job.Status != "sending" && selected.Contains(job.Id)) > 0) Save();
    }

    static void Trim(List<PrintJobEntry> entries)
    {
        // Only trimmable entries count toward the cap, so unfinished jobs can push the list past
        // 180. For example, 185 trimmable entries give 5 to drop.
        int finishedToDrop = entries.Count(IsTrimmable) - MaxEntries;
        if (finishedToDrop > 0)
        {
            // RemoveAll scans from the front and the counter drops only for trimmable entries, so
            // the oldest finished entries go first until the excess is gone.
            entries.RemoveAll(entry => IsTrimmable(entry)
                                       && finishedToDrop-- > 0);
        }
    }

    // Unfinished jobs and failed batch prints are never rotated out.
    internal static bool IsTrimmable(PrintJobEntry entry) =>
        entry.Status switch
        {
            "pending" or "sending" => false,
            "interrupted" or "failed" => entry.ShelfBatch is null,
            _ => true
        };

    void Save() { try { Write(items); } catch { } }
    /// <summary>
    /// Writes to a .tmp file and then moves it over the target with overwrite, so the JSON file is
    /// swapped in one step rather than rewritten in place.
    /// </summary>
    void Write(List<PrintJobEntry> entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        string temp = filePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(entries));
        File.Move(temp, filePath, true);
    }
}
