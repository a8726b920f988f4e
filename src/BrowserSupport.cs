/*
 * Identifies whether a request comes from Chrome or Yandex Browser and tracks which of them is
 * currently being used for the active marketplace source. BrowserSupport holds the fixed data for
 * the two browsers, parses user-agent strings, tab ids and extension origins, and builds the
 * launch command that opens a browser's extension page. BrowserSignals receives status polls,
 * per-tab visibility and focus reports, and accepted events, all stamped with UTC ticks. Detect
 * and Active later read these timestamps and treat anything older than five seconds as stale. Each
 * method that takes an id goes through RequireId, so any id other than "chrome" or "yandex"
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace PVZScannerBridge;

internal static class BrowserSupport
{
    internal static readonly string[] Ids = { "chrome", "yandex" };

    internal static string RequireId(string id) =>
        id is "chrome" or "yandex" ? id : throw new ArgumentException("Выберите Google Chrome или Яндекс Браузер.");

    internal static string Name(string id) => RequireId(id) == "yandex" ? "Яндекс Браузер" : "Google Chrome";

    internal static string ExtensionsUrl(string id) => RequireId(id) == "yandex" ? "browser://extensions/" : "chrome://extensions/";

    internal static string ExecutableName(string id) => RequireId(id) == "yandex" ? "browser.exe" : "chrome.exe";

    internal static string MenuRoute(string id) => RequireId(id) == "yandex"
        ? "Меню Яндекса → Расширения → Управление расширениями" : "⋮ → Расширения → Управление расширениями";

    /// <summary>
    /// Appends the browser's install subpath to each non-blank root and drops case-insensitive
    /// duplicates, so a root "C:\Program Files" yields "C:\Program
    /// Files\Google\Chrome\Application\chrome.exe".
    /// </summary>
    internal static string[] DefaultCandidates(string id, params string[] roots)
    {
        var parts = RequireId(id) == "yandex" ? new[] { "Yandex", "YandexBrowser", "Application", "browser.exe" }
            : new[] { "Google", "Chrome", "Application", "chrome.exe" };
        return roots.Where(r => !string.IsNullOrWhiteSpace(r))
            .Select(r => Path.Combine(new[] { r }.Concat(parts).ToArray()))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Chrome is chosen unless only Yandex was found; with neither found, the result is still
    /// "chrome".
    /// </summary>
    internal static string DefaultSelection(bool chromeFound, bool yandexFound) => chromeFound || !yandexFound ? "chrome" : "yandex";

    internal static ProcessStartInfo LaunchInfo(string id, string executable)
    {
        RequireId(id);
        // The path must be absolute and end in the file name expected for this browser, so a
        // relative path or another program is rejected before anything is started.
        if (!Path.IsPathFullyQualified(executable) || !Path.GetFileName(executable).Equals(ExecutableName(id), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Некорректный путь к браузеру.");
        var info = new ProcessStartInfo(executable) { UseShellExecute = true };
        // ArgumentList quotes the extensions URL as one argument, and the browser opens its
        // extension page directly.
        info.ArgumentList.Add(ExtensionsUrl(id));
        return info;
    }

    internal static string? FromUserAgent(string? ua)
    {
        // Blank or over-long strings are rejected before any regex runs on them.
        if (string.IsNullOrWhiteSpace(ua) || ua.Length > 2048) return null;
        const RegexOptions regexOptions = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        // The checks run in order because Yandex, Edge, Opera and Vivaldi user agents also contain
        // a Chrome token. Yandex is taken only with a versioned YaBrowser token, any other
        // Yandex-style token gives null, and Chrome is the fallback.
        if (Regex.IsMatch(ua, @"\bYaBrowser/\d", regexOptions)) return "yandex";
        if (Regex.IsMatch(ua, @"\b(?:YaBrowser|Yowser)/", regexOptions)) return null;
        if (Regex.IsMatch(ua, @"\b(?:Edg|OPR|Vivaldi|Chromium)/", regexOptions)) return null;
        return Regex.IsMatch(ua, @"\bChrome/\d", regexOptions) ? "chrome" : null;
    }
    /// <summary>
    /// NumberStyles.None allows digits only, so "-1", " 5" and values that overflow int all give
    /// null.
    /// </summary>
    internal static int? ParseTabId(string? value) =>
        int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id >= 0 ? id : null;
    internal static bool IsExtensionOrigin(string origin) =>
        Regex.IsMatch(origin, @"\Achrome-extension://[a-p]{32}\z", RegexOptions.CultureInvariant);
}

internal sealed class BrowserSignals
{
    private readonly object contextLock = new();
    /// <summary>
    /// Keyed per browser, source and tab. Focused is stored true only when the tab is also visible.
    /// </summary>
    private readonly Dictionary<(string Browser, string Source, int Tab), (long At, bool Visible, bool Focused)> tabContexts = new();
    private readonly Dictionary<(string Browser, string Source), long> sourceConnections = new();
    private readonly Dictionary<string, long> modernPolls = new();
    private readonly Dictionary<string, long> legacyPolls = new();
    /// <summary>
    /// The freshness window is five seconds. Fresh needs a positive stamp that is not in the
    /// future, so a stamp 4 s old counts and one 5 s old does not.
    /// </summary>
    private static readonly long FreshnessTicks = TimeSpan.FromSeconds(5).Ticks;
    /// <summary>
    /// These user-agent timestamps are written with Interlocked and read without contextLock,
    /// unlike the dictionaries below.
    /// </summary>
    private long chromeTicks;
    private long yandexTicks;
    private long unknownPollTicks;
    private string? eventBrowser;
    private string? eventSource;
    private int? eventTab;
    private long eventTicks;

    private static bool Fresh(long at, long now) => at > 0 && now >= at && now - at < FreshnessTicks;

    internal void Observe(string? userAgent, long utcTicks)
    {
        if (utcTicks <= 0) return;
        switch (BrowserSupport.FromUserAgent(userAgent))
        {
            case "chrome":
                Interlocked.Exchange(ref chromeTicks, utcTicks);
                break;
            case "yandex":
                Interlocked.Exchange(ref yandexTicks, utcTicks);
                break;
        }
    }

    internal bool Seen(string id, long nowTicks) =>
        Fresh(BrowserSupport.RequireId(id) == "yandex" ? Interlocked.Read(ref yandexTicks) : Interlocked.Read(ref chromeTicks), nowTicks);

    /// <summary>
    /// Returns nothing while not running, otherwise each browser seen within the freshness window.
    /// </summary>
    internal string[] Recent(long nowTicks, bool running) =>
        running ? BrowserSupport.Ids.Where(id => Seen(id, nowTicks)).ToArray() : Array.Empty<string>();

    internal void ObserveStatus(string? userAgent, string? source, string? tab, string? visible, string? focused,
        string? client, long utcTicks)
    {
        Observe(userAgent, utcTicks);
        // Popup requests still count in Observe but never affect poll or tab state.
        if (utcTicks <= 0 || client == "popup") return;
        var browser = BrowserSupport.FromUserAgent(userAgent);
        lock (contextLock)
        {
            // A fresh poll from an unrecognised browser later makes Detect give no answer. A poll
            // that carries none of the newer fields is recorded as a legacy poll.
            if (browser is null)
                unknownPollTicks = utcTicks;
            else if (client is null && source is null && tab is null && visible is null && focused is null)
                legacyPolls[browser] = utcTicks;
            else
            {
                modernPolls[browser] = utcTicks;
                if (client == "content" && source is "ozon" or "yandex")
                    sourceConnections[(browser, source)] = utcTicks;
            }
        }
        if (client is null or "content")
            ObserveContext(userAgent, source, tab, visible, focused, source ?? "", utcTicks);
    }

    internal void ObserveContext(string? userAgent, string? source, string? tab, string? visible, string? focused,
        string activeSource, long utcTicks)
    {
        var browser = BrowserSupport.FromUserAgent(userAgent);
        var tabId = BrowserSupport.ParseTabId(tab);
        if (browser is null || utcTicks <= 0 || source is not ("ozon" or "yandex") || visible is not ("0" or "1")
            || focused is not ("0" or "1") || tabId is null) return;
        lock (contextLock)
        {
            Prune(utcTicks);
            modernPolls[browser] = utcTicks;
            sourceConnections[(browser, source)] = utcTicks;
            var key = (browser, source, tabId.Value);
            // The table holds at most 512 entries. A new key evicts the entry with the oldest
            // timestamp once that limit is reached.
            if (!tabContexts.ContainsKey(key) && tabContexts.Count >= 512)
                tabContexts.Remove(tabContexts.MinBy(entry => entry.Value.At).Key);
            tabContexts[key] = (utcTicks, visible == "1", visible == "1" && focused == "1");
        }
    }

    /// <summary>
    /// Active evidence wins. Otherwise a single browser connected to this source is reported as
    /// "connected", where legacy-polling browsers count only while they have no fresh modern poll.
    /// Any fresh unknown-browser poll yields no answer.
    /// </summary>
    internal Detection Detect(long nowTicks, bool running, string? activeSource)
    {
        if (!running || activeSource is not ("ozon" or "yandex")) return new Detection(null, null);
        lock (contextLock)
        {
            var active = Active(nowTicks, running, activeSource);
            if (active is not null) return new Detection(active, "active");
            if (Fresh(unknownPollTicks, nowTicks)) return new Detection(null, null);
            var connected = sourceConnections.Where(entry => entry.Key.Source == activeSource && Fresh(entry.Value, nowTicks))
                .Select(entry => entry.Key.Browser)
                .Concat(legacyPolls.Where(entry => Fresh(entry.Value, nowTicks)
                    && (!modernPolls.TryGetValue(entry.Key, out var modern) || !Fresh(modern, nowTicks))).Select(entry => entry.Key))
                .Distinct().ToArray();
            return connected.Length == 1 ? new Detection(connected[0], "connected") : new Detection(null, null);
        }
    }

    internal void ObserveAcceptedEvent(string? userAgent, string? source, long occurredUtcTicks, int? tabId = null)
    {
        var browser = BrowserSupport.FromUserAgent(userAgent);
        // A null tabId passes the check, because a comparison with null is false.
        if (browser is null || occurredUtcTicks <= 0 || source is not ("ozon" or "yandex") || tabId < 0) return;
        lock (contextLock)
        {
            // Events older than the latest one recorded are ignored, including ones older than a
            // retired event.
            if (occurredUtcTicks < eventTicks) return;
            eventBrowser = browser;
            eventSource = source;
            eventTicks = occurredUtcTicks;
            eventTab = tabId;
        }
    }

    internal string? Active(long nowTicks, bool running, string? activeSource)
    {
        if (!running || activeSource is not ("ozon" or "yandex")) return null;
        lock (contextLock)
        {
            Prune(nowTicks);
            var sourceContexts = tabContexts.Where(entry => entry.Key.Source == activeSource && Fresh(entry.Value.At, nowTicks)).ToArray();
            var visible = sourceContexts.Where(entry => entry.Value.Visible).ToArray();
            var active = visible.Where(entry => entry.Value.Visible && entry.Value.Focused).ToArray();
            var browsers = active.Select(entry => entry.Key.Browser).Distinct().ToArray();
            // A fresh accepted event for this source names the browser unless a newer report
            // replaces it. Without a tab, the event is replaced once every matching context is
            // unfocused and at least one is at or after the event. With a tab, any matching report
            // at or after the event that is not both visible and focused replaces it.
            if (eventSource == activeSource && Fresh(eventTicks, nowTicks))
            {
                var matching = sourceContexts.Where(entry => entry.Key.Browser == eventBrowser
                    && (eventTab is null || entry.Key.Tab == eventTab.Value)).ToArray();
                var superseded = eventTab is null
                    ? matching.Length > 0 && matching.All(entry => !entry.Value.Focused)
                        && matching.Any(entry => entry.Value.At >= eventTicks)
                    : matching.Any(entry => entry.Value.At >= eventTicks && !(entry.Value.Visible && entry.Value.Focused));
                if (browsers.Length == 1 && active.Max(entry => entry.Value.At) > eventTicks)
                    RetireEvent(active.Max(entry => entry.Value.At));
                else if (!superseded) return eventBrowser;
                else RetireEvent(matching.Max(entry => entry.Value.At));
            }
            if (browsers.Length == 1) return browsers[0];
            if (browsers.Length > 1) return null;
            // With no focused tab, one browser with a visible tab is still accepted.
            var connected = visible.Select(entry => entry.Key.Browser).Distinct().ToArray();
            return connected.Length == 1 ? connected[0] : null;
        }
    }

    private void Prune(long nowTicks)
    {
        foreach (var key in tabContexts.Where(entry => !Fresh(entry.Value.At, nowTicks)).Select(entry => entry.Key).ToArray())
            tabContexts.Remove(key);
    }

    private void RetireEvent(long newerTicks)
    {
        eventTicks = Math.Max(eventTicks, newerTicks);
        eventBrowser = eventSource = null;
        eventTab = null;
    }

    /// <summary>
    /// Clears everything except the user-agent timestamps that Seen and Recent use. Reset clears
    /// those as well.
    /// </summary>
    internal void ResetActive()
    {
        lock (contextLock)
        {
            tabContexts.Clear();
            sourceConnections.Clear();
            modernPolls.Clear();
            legacyPolls.Clear();
            unknownPollTicks = 0;
            eventBrowser = eventSource = null;
            eventTicks = 0;
            eventTab = null;
        }
    }

    internal void Reset()
    {
        Interlocked.Exchange(ref chromeTicks, 0);
        Interlocked.Exchange(ref yandexTicks, 0);
        ResetActive();
    }

    /// <summary>
    /// Id is the browser, and Evidence is "active" or "connected". Both are null when the browser
    /// cannot be determined.
    /// </summary>
    internal readonly record struct Detection(string? Id, string? Evidence);
}
