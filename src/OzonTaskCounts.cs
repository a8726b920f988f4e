/*
 * Tracks task counts per pickup point as reported by browser tabs and decides when an observation
 * is a genuine new-task increase. Two input paths feed one confirmed count per point: Observe
 * takes a plain count from one tab, and ObserveBadges takes a select/transfer badge pair. While
 * the badge pair is fresh, it overrides the count path. UseScope must run first: it hashes the
 * account identity, clears all state and reloads the snapshot that matches that identity. Every
 * accepted change marks the state dirty, and Save persists the confirmed counts and badges,
 * retrying a failed write on the next observation.
 */
using System.IO;
using System.Text.Json;

namespace PVZScannerBridge;

// Несколько вкладок могут снимать состояние в разные моменты, поэтому сигнал даёт только
// строгое увеличение подтверждённого числа; уменьшение принимается без сигнала.
// Подтверждения хранятся в файле и не исчезают при перезапуске расширения или браузера.
internal sealed class OzonTaskCounts
{
    /// <summary>
    /// Caps the number of tracked points, both in memory through HasRoom and when a snapshot is
    /// loaded.
    /// </summary>
    private const int MaxPoints = 128;
    // Срок, в течение которого показание вкладки считается текущим.
    private const int LeaseMs = 85_000;
    // Пока показание бейджей свежее, счётный путь для этой точки не учитывается.
    private const int BadgeLeaseMs = 150_000;
    private readonly string? file;
    /// <summary>
    /// Holds the uppercase hex SHA-256 of the current identity. Save writes it with scope!, so
    /// UseScope must have run before a save.
    /// </summary>
    private string? scope;
    private bool dirty;
    private readonly Dictionary<string, Reading> reporters = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> confirmed = new(StringComparer.Ordinal);
    // Последняя пара бейджей (выбор/перенос) по каждой точке.
    private readonly Dictionary<string, BadgeReading> badges = new(StringComparer.Ordinal);
    // SentAt — время ИЗМЕРЕНИЯ вкладки, а не момента полученного сообщения: так старая
    // фоновая вкладка, позже проявившаяся, видна как старый снимок (больший SentAt перекрывает
    // меньший) и не подтверждает задачу ложно.
    // LastSeen — только срок жизни показания, никогда не используется для упорядочения.
    private sealed record Reading(int Tab, Guid Document, long SentAt, long LastSeen, int Count, bool Focused);
    private sealed record BadgeReading(int Select, int Transfer, long SentAt);
    private sealed record Snapshot(string Scope, Dictionary<string, int> Counts,
        Dictionary<string, BadgeReading>? Badges = null);

    internal OzonTaskCounts(string? file = null)
    {
        this.file = file;
    }
    /// <summary>
    /// Drops only the live tab readings; confirmed counts and badges stay. The next report for each
    /// point is therefore judged against the confirmed number.
    /// </summary>
    internal void Reset() => reporters.Clear();
    internal void UseScope(string identity)
    {
        // The stored Scope is compared exactly with this value, so a snapshot saved under another
        // identity is ignored and the scope starts empty.
        var next = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(identity)));
        if (scope == next)
        {
            return;
        }

        // Состояние прежнего кабинета не переносится в новый.
        scope = next;
        dirty = false;
        badges.Clear();
        reporters.Clear();
        confirmed.Clear();
        if (file is null || !File.Exists(file))
        {
            return;
        }
        try
        {
            var snapshot = JsonSerializer.Deserialize<Snapshot>(
                StrictSettingsJson.ReadBoundedFile(file, 64 * 1024));
            if (
                snapshot?.Counts is { Count: <= MaxPoints } counts
                && snapshot.Scope == next)
            {
                foreach (var point in snapshot.Counts)
                {
                    // Keys must be 64 lowercase hex characters and counts must be 0–99 999. Bad
                    // entries are skipped one by one while the rest still load.
                    if (point.Key.Length == 64
                        && point.Key.All(ch => char.IsAsciiHexDigitLower(ch))
                        && point.Value is >= 0 and <= 99_999)
                    {
                        confirmed.Add(point.Key, point.Value);
                    }
                }
                // Пара бейджей восстанавливается, только если сходится с подтверждённым числом.
                if (snapshot.Badges is { Count: <= MaxPoints })
                {
                    foreach (var (point, badge) in snapshot.Badges)
                    {
                        // For example, confirmed 7 with a stored select 4 and transfer 3 is
                        // restored, but select 4 and transfer 2 is dropped because 6 ≠ 7.
                        if (badge is { Select: >= 0 and <= 100, Transfer: >= 0 and <= 100, SentAt: > 0 }
                            && confirmed.TryGetValue(point, out var total)
                            && total == badge.Select + badge.Transfer)
                        {
                            badges[point] = badge;
                        }
                    }
                }
            }
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException or InvalidDataException) { }
    }
    /// <summary>
    /// Clears every point and, when a file is configured, always persists the empty state, because
    /// dirty is forced on.
    /// </summary>
    internal void Forget()
    {
        reporters.Clear();
        badges.Clear();
        confirmed.Clear();
        dirty = true;
        Save();
    }
    private void Save()
    {
        if (file is null || !dirty)
        {
            return;
        }
        try
        {
            StrictSettingsJson.WriteAtomic(file, JsonSerializer.SerializeToUtf8Bytes(
                new Snapshot(scope!, confirmed, badges)));
            dirty = false;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Повтор на следующем снимке.
        }
    }
    /// <summary>
    /// Returns true for a known point or while fewer than 128 points exist. At the cap, it evicts
    /// the first confirmed point whose tab reading is more than LeaseMs older than now and whose
    /// badge pair is more than BadgeLeaseMs older than the incoming sentAt. If no such point
    /// exists, the new point is refused.
    /// </summary>
    private bool HasRoom(string point, long sentAt, long now)
    {
        if (confirmed.ContainsKey(point) || confirmed.Count < MaxPoints)
        {
            return true;
        }
        var idleKey = confirmed.Keys.FirstOrDefault(key =>
            (!reporters.TryGetValue(key, out var reporter) || now - reporter.LastSeen > LeaseMs)
            && (!badges.TryGetValue(key, out var badge) || sentAt - badge.SentAt > BadgeLeaseMs));
        if (idleKey is null)
        {
            return false;
        }
        confirmed.Remove(idleKey);
        reporters.Remove(idleKey);
        badges.Remove(idleKey);
        return true;
    }
    /// <summary>
    /// Ignores a pair that is not newer than the stored one. With a previous pair, any component
    /// rising signals, so 2/1 → 2/2 gives true and 2/1 → 1/1 gives false. Without a previous pair,
    /// confirmed 5 followed by 3/3 gives true, and with no confirmed count it gives false.
    /// </summary>
    internal bool ObserveBadges(string point, long sentAt, int select, int transfer, long now)
    {
        badges.TryGetValue(point, out var previous);
        if ((previous is not null && sentAt <= previous.SentAt) || !HasRoom(point, sentAt, now))
        {
            return false;
        }

        var total = select + transfer;
        var countConfirmed = confirmed.TryGetValue(point, out var previousCount);
        // Без предыдущей пары рост считается только относительно подтверждённого числа.
        var edge = previous is null ? countConfirmed && total > previousCount
            : select > previous.Select || transfer > previous.Transfer;
        // Пара бейджей заменяет счётное показание и подтверждённое число.
        reporters.Remove(point);
        badges[point] = new BadgeReading(select, transfer, sentAt);
        confirmed[point] = total;
        // Only a changed pair marks the state dirty. Save still runs so an earlier failed write is
        // retried.
        if (previous is null || previous.Select != select || previous.Transfer != transfer)
        {
            dirty = true;
        }
        Save();
        return edge;
    }
    /// <summary>
    /// Returns true only for a strict rise over the confirmed count; the first sighting of a point
    /// only records it.
    /// </summary>
    public bool Observe(
        string point, int tab, Guid document, long sentAt,
        int count, bool baseline, bool focused, long now)
    {
        // Свежая пара бейджей временно вытесняет счётный путь для этой точки.
        var hasBadge = badges.TryGetValue(point, out var badge);
        if (hasBadge && sentAt - badge!.SentAt <= BadgeLeaseMs)
        {
            return false;
        }

        reporters.TryGetValue(point, out var previous);
        var sameSource = previous is not null && previous.Tab == tab && previous.Document == document;
        // A reading counts as current for 85 000 ms after it was last received.
        var current = previous is not null && now - previous.LastSeen <= LeaseMs;
        if (current)
        {
            // Старое сообщение не имеет права перезаписать более новое измерение.
            if (sentAt < previous!.SentAt || (sameSource && sentAt == previous.SentAt))
            {
                return false;
            }
            // Другой источник при живом показании принимается, только если он перехватил
            // фокус у несфокусированного или это baseline той же вкладки.
            if (!sameSource && (!focused || previous.Focused) && (!baseline || tab != previous.Tab))
            {
                return false;
            }
        }
        var present = confirmed.TryGetValue(point, out var previousCount);
        if (!HasRoom(point, sentAt, now))
        {
            return false;
        }

        reporters[point] = new Reading(tab, document, sentAt, now, count, focused);
        // Непрерывное продолжение того же источника, который видел подтверждённое число.
        var report = sameSource && current && !baseline && previous!.Count == previousCount;
        // When a stale badge exists, a rise also needs the same live source to exceed its own
        // previous count. For example, with confirmed 3 and that source going 3 → 5 the result is
        // true, but a new tab reporting 5 neither signals nor updates the count.
        var increase = present && count > previousCount &&
            (!hasBadge || (sameSource && current && !baseline && count > previous!.Count));

        // A write here clears the badge, so later counts are no longer judged against the old
        // pair.
        if (!present || increase || (count < previousCount && report))
        {
            confirmed[point] = count;
            badges.Remove(point);
            dirty = true;
        }
        Save();
        return increase;
    }
}
