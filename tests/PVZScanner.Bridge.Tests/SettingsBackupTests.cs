/*
 * Settings backup and diagnostics through the host's messages: an exported backup imported again
 * puts the label settings back, a damaged backup is refused and changes nothing, and the
 * diagnostics archive holds its three entries with no free text, settings or paths in them.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using PVZScannerBridge;
using static PVZScanner.Bridge.Tests.TestSupport;

namespace PVZScanner.Bridge.Tests;

/// <summary>
/// Each test runs on the shared window thread through OnWindowThread, builds an AuroraWindow with
/// connectChrome false, and drives it only through HostTests.SendAsync messages, the way the page
/// would.
/// </summary>
public class SettingsBackupTests
{
    /// <summary>
    /// The tests expect the program's settings.json under this folder of DataHome, which
    /// TestSupport sets up as the data folder for the whole run.
    /// </summary>
    private static readonly string Folder = Path.Combine(DataHome, "PVZScannerBridge");
    private static readonly string SettingsFile = Path.Combine(Folder, "settings.json");

    /// <summary>
    /// A missing file reads as an empty array, so before-and-after byte comparisons still work when
    /// nothing was ever written; the diagnostics test's cleanup also treats an empty result as
    /// "delete the file".
    /// </summary>
    private static byte[] Stored(string path) => File.Exists(path) ? File.ReadAllBytes(path) : [];

    /// <summary>
    /// Serialises the bridge snapshot and reads one string property; a missing key throws
    /// KeyNotFoundException and fails the test.
    /// </summary>
    private static string Text(AuroraWindow window, string key) => Read(window.Bridge.Snapshot()).GetProperty(key).GetString()!;

    /// <summary>
    /// Replaces the window's file picker so every save or open request gets the same fresh path; an
    /// export and a later import in one test therefore meet at one file.
    /// </summary>
    private static string ChooseNewFile(AuroraWindow window, string extension)
    {
        var path = Path.Combine(DataHome, "backup-" + Guid.NewGuid().ToString("N") + extension);
        window.ChooseFile = _ => path;
        return path;
    }

    /// <summary>
    /// Saves pvz and size, exports, changes both, then imports, and checks both the live snapshot
    /// and settings.json. The new size always differs from the old one: 30x20 becomes 40x40, and
    /// anything else becomes 30x20.
    /// </summary>
    [Fact]
    public void ExportedSettingsImportBack() => OnWindowThread(async () =>
    {
        using var window = new AuroraWindow(connectChrome: false);
        ChooseNewFile(window, ".json");
        var (pvz, size) = (Text(window, "pvz"), Text(window, "size"));
        await HostTests.SendAsync(window, new { type = "settings.export" });
        await HostTests.SendAsync(window, new { type = "configure", key = "pvz", value = "ПВЗ Другая 3" });
        await HostTests.SendAsync(window, new { type = "configure", key = "size", value = size == "30x20" ? "40x40" : "30x20" });
        // Without this check, an unchanged size would let the post-import equality pass without
        // proving the import restored anything.
        Assert.NotEqual(size, Text(window, "size"));

        await HostTests.SendAsync(window, new { type = "settings.import" });
        Assert.Equal((pvz, size), (Text(window, "pvz"), Text(window, "size")));
        // settings.json stores the same values under PascalCase names (Pvz, Size), unlike the
        // lowercase snapshot keys.
        using var stored = JsonDocument.Parse(File.ReadAllBytes(SettingsFile));
        Assert.Equal((pvz, size), (stored.RootElement.GetProperty("Pvz").GetString(), stored.RootElement.GetProperty("Size").GetString()));
    });

    /// <summary>
    /// Two damaged forms are tried: a well-formed backup with changed values, including the size
    /// 99x99, and the export cut to half its length, for example 1000 characters cut to 500. Each
    /// must throw InvalidDataException out of SendAsync and leave both the live settings and the
    /// stored file byte-for-byte unchanged.
    /// </summary>
    [Fact]
    public void DamagedBackupIsRefusedAndChangesNothing() => OnWindowThread(async () =>
    {
        using var window = new AuroraWindow(connectChrome: false);
        var file = ChooseNewFile(window, ".json");
        await HostTests.SendAsync(window, new { type = "settings.export" });
        var exported = File.ReadAllText(file);
        var foreign = JsonNode.Parse(exported)!.AsObject();
        foreign["operationalSettings"]!["pvz"] = "ПВЗ Чужая 1";
        foreign["operationalSettings"]!["size"] = "99x99";
        // The baseline is taken after the export but before any import. The raw text is compared,
        // so any change at all in the captured settings counts.
        var (operational, settings) = (window.Bridge.CaptureOperationalSettings().GetRawText(), Stored(SettingsFile));

        foreach (var damaged in new[] { foreign.ToJsonString(), exported.Substring(0, exported.Length / 2) })
        {
            File.WriteAllText(file, damaged);
            await Assert.ThrowsAsync<InvalidDataException>(() => HostTests.SendAsync(window, new { type = "settings.import" }));
            Assert.Equal(operational, window.Bridge.CaptureOperationalSettings().GetRawText());
            Assert.Equal(settings, Stored(SettingsFile));
        }
    });

    /// <summary>
    /// Maps each archive entry's full name to its text. ToDictionary throws on a repeated entry
    /// name, so a duplicate entry fails the test.
    /// </summary>
    private static Dictionary<string, string> ZipTexts(byte[] bytes)
    {
        using var zip = new ZipArchive(new MemoryStream(bytes));
        return zip.Entries.ToDictionary(entry => entry.FullName, entry => new StreamReader(entry.Open()).ReadToEnd());
    }

    /// <summary>
    /// Plants an alert preferences file with a free-text note, sets a pvz value, and sends a theme
    /// message that is refused, which must log a settings warning. It then exports diagnostics and
    /// checks the entry names, the event fields and their fixed vocabularies, and that none of the
    /// planted texts or the data path leak into any entry.
    /// </summary>
    [Fact]
    public void DiagnosticsArchiveHoldsNoFreeText() => OnWindowThread(async () =>
    {
        // The original bytes are kept so the finally block can put this shared file back for later
        // tests in the same data folder.
        var alertsFile = Path.Combine(Folder, "ozon-task-preferences.json");
        var alerts = Stored(alertsFile);
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(alertsFile, "{\"enabled\":true,\"note\":\"Секретная заметка\"}");
            using var window = new AuroraWindow(connectChrome: false);
            var path = ChooseNewFile(window, ".zip");
            await HostTests.SendAsync(window, new { type = "configure", key = "pvz", value = "ПВЗ Приватная 17" });
            await Assert.ThrowsAsync<InvalidDataException>(() => HostTests.SendAsync(window, new { type = "theme", theme = "neon" }));
            await HostTests.SendAsync(window, new { type = "diagnostics.export" });

            var texts = ZipTexts(File.ReadAllBytes(path));
            // Names are sorted ordinally, so only the set of entries matters, not their order in
            // the archive.
            Assert.Equal(new[] { "README.txt", "diagnostics.json", "events.json" }, texts.Keys.OrderBy(name => name, StringComparer.Ordinal));
            var events = JsonDocument.Parse(texts["events.json"]).RootElement.EnumerateArray().ToArray();
            // Exactly these five field names are allowed, so an event carries no message or other
            // free-text field.
            Assert.All(events, entry => Assert.Equal(new[] { "area", "atUtc", "eventName", "exceptionType", "hResult" },
                entry.EnumerateObject().Select(property => property.Name).OrderBy(name => name, StringComparer.Ordinal)));
            Assert.All(events, entry => Assert.Contains(entry.GetProperty("area").GetString(), new[] { "application", "scanner", "printing", "settings", "webview", "browser", "updates", "licensing", "marketplace" }));
            Assert.All(events, entry => Assert.Contains(entry.GetProperty("eventName").GetString(), new[] { "started", "stopped", "ready", "unavailable", "operation_failed", "startup_failed", "saved", "imported", "exported", "report_created", "connection_failed", "error", "warning" }));
            Assert.Contains(events, entry => entry.GetProperty("area").GetString() == "settings" && entry.GetProperty("eventName").GetString() == "warning" &&
                                             entry.GetProperty("exceptionType").GetString() == typeof(InvalidDataException).FullName);
            // The pvz value, the note, the refused theme name, two further phrases and the data
            // folder path must appear in no entry.
            foreach (var text in texts.Values)
                foreach (var secret in new[] { "Приватная", "Секретная", "Неизвестное поле", "neon", "Некорректная", DataHome })
                    Assert.DoesNotContain(secret, text);
        }
        finally
        {
            // An empty saved value means the file did not exist before the test, so it is deleted
            // rather than written back.
            if (alerts.Length == 0) File.Delete(alertsFile);
            else File.WriteAllBytes(alertsFile, alerts);
        }
    });
}
