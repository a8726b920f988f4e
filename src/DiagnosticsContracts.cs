/*
 * Defines the diagnostic snapshot and event records, a bounded in-memory journal of events, and
 * allow-list sanitizers. The sanitizers reduce free text to known words, version patterns or
 * exception type names. Entries are sanitised when created and again when BuildDiagnostics exports
 * them.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace PVZScannerBridge;

internal sealed record DiagnosticSnapshot(
    string ApplicationVersion, string WebViewVersion, bool ScannerRunning,
    bool PrinterSelected, bool BrowserConnected, string ActiveMarketplace);
internal sealed record DiagnosticLogEntry(
    DateTimeOffset AtUtc, string Area, string EventName,
    string? ExceptionType = null, int? HResult = null)
{
    /// <summary>
    /// Area and event names are sanitised at once. The exception type name is stored as is and is
    /// filtered only when the report is built.
    /// </summary>
    internal static DiagnosticLogEntry Create(string area, string eventName,
        Exception? exception = null) =>
        new(DateTimeOffset.UtcNow, DiagnosticSanitizer.Area(area),
            DiagnosticSanitizer.Event(eventName),
            exception?.GetType().FullName, exception?.HResult);
}

/// <summary>
/// Keeps the newest 200 events. Record and Snapshot lock the same object, so they can be called
/// from several threads.
/// </summary>
internal sealed class DiagnosticJournal
{
    private readonly object sync = new();
    private readonly Queue<DiagnosticLogEntry> events = new();
    internal void Record(string area, string eventName, Exception? exception = null)
    {
        lock (sync)
        {
            events.Enqueue(DiagnosticLogEntry.Create(area, eventName, exception));
            while (events.Count > 200) events.Dequeue();  // retain newest events
        }
    }
    /// <summary>
    /// Returns a copy made under the lock, so later calls to Record do not change the returned
    /// array.
    /// </summary>
    internal DiagnosticLogEntry[] Snapshot() { lock (sync) return events.ToArray(); }
}

internal static class DiagnosticSanitizer
{
    private static readonly HashSet<string> Areas =
        new(StringComparer.Ordinal) { "application", "scanner", "printing", "settings",
            "webview", "browser", "updates", "licensing", "marketplace" };
    private static readonly HashSet<string> Events =
        new(StringComparer.Ordinal) { "started", "stopped", "ready", "unavailable",
            "operation_failed", "startup_failed", "saved", "imported", "exported",
            "report_created", "connection_failed", "error", "warning" };

    /// <summary>
    /// Unknown or null areas become "application", and unknown or null events become "error", so no
    /// arbitrary text passes through.
    /// </summary>
    internal static string Area(string? value) =>
        value is not null && Areas.Contains(value) ? value : "application";
    internal static string Event(string? value) =>
        value is not null && Events.Contains(value) ? value : "error";
    internal static string Marketplace(string? value) => value is "ozon" or "yandex" or "wildberries" ? value : "none";
    /// <summary>
    /// Requires 2 to 5 dotted numeric parts with an optional tag after "-" or "+". "1.2.3-beta"
    /// passes, while "1" or "v1.2" becomes "unknown". A match slower than 50 ms throws
    /// RegexMatchTimeoutException.
    /// </summary>
    internal static string Version(string? value) =>
        value is not null && value.Length <= 80 && Regex.IsMatch(
            value,
            @"^\d{1,5}(?:\.\d{1,8}){1,4}(?:[-+][A-Za-z0-9._-]{1,40})?$",
            RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(50)) ? value : "unknown";
    /// <summary>
    /// Accepts a dotted type name whose last segment ends in Exception or Error, such as
    /// System.IO.IOException. Names containing "+" or "`", or longer than 160 characters, become
    /// null.
    /// </summary>
    internal static string? ExceptionType(string? value) =>
        value is not null && value.Length <= 160 && Regex.IsMatch(
            value,
            @"^(?:[A-Za-z_][A-Za-z0-9_]*\.)*(?:Exception|Error|[A-Za-z_][A-Za-z0-9_]*(?:Exception|Error))$",
            RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(50)) ? value : null;
}
