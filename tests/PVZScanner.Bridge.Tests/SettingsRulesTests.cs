/*
 * The strict rules of the settings files: the app preferences file keeps its values and window
 * placement, and anything off its one shape falls back to defaults; a settings backup is refused
 * for a wrong format, unknown key, unsupported size, reversed enabled shelf range or bad style;
 * stored Ozon alert settings keep going past an unknown tone but not past a bad key or volume; an
 * update channel accepts only its own architecture and installer address.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using PVZScannerBridge;
using PVZScannerBridge.Updates;
using static PVZScanner.Bridge.Tests.TestSupport;

namespace PVZScanner.Bridge.Tests;

/// <summary>
/// These tests call the stores and readers directly, without a window, on files written under
/// DataHome/rules with unique names.
/// </summary>
public class SettingsRulesTests
{
    /// <summary>
    /// NewFile only builds the path; Write creates the folder first, so a save through NewFile
    /// relies on the store to create it.
    /// </summary>
    private static string NewFile() => Path.Combine(DataHome, "rules", Guid.NewGuid().ToString("N") + ".json");

    private static string Write(string text)
    {
        var path = NewFile();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// The placement has a negative left edge (-100) and the final true flag, and both must come
    /// back unchanged. A load with no problem must leave LastLoadError null.
    /// </summary>
    [Fact]
    public void PreferencesAndWindowPlacementSurviveSaveAndLoad()
    {
        var path = NewFile();
        var preferences = new AppPreferences { CloseToTray = true, SoundOnScan = false, LastMarketplace = "wildberries" };
        var placement = new WindowPlacement(-100, 20, 1000, 700, true);
        new AppPreferencesStore(path).Save(preferences, placement);

        var store = new AppPreferencesStore(path);
        Assert.Equal(preferences, store.Load());
        Assert.Equal(placement, store.LoadWindowPlacement());
        Assert.Null(store.LastLoadError);
    }

    /// <summary>
    /// The control file proves the base text loads with its stored values and a placement. Each
    /// variant then differs by one thing: an unknown key, a repeated schemaVersion, 16,400 padding
    /// spaces, schemaVersion 2, a trailing comma, or a comment. Every one must give default
    /// preferences, a recorded error and no placement.
    /// </summary>
    [Fact]
    public void PreferencesFileOffItsShapeFallsBackToDefaults()
    {
        const string preferences = "{\"autoStartScanner\":false,\"startWithWindows\":false,\"startInTray\":false,\"closeToTray\":true," +
                                   "\"notifyErrors\":false,\"rememberWindow\":true,\"soundOnScan\":true,\"soundOnError\":true}";
        static string Stored(string tail = "") =>
            "{\"schemaVersion\":1,\"preferences\":" + preferences + ",\"window\":{\"left\":0,\"top\":0,\"width\":900,\"height\":600}" + tail + "}";
        var control = new AppPreferencesStore(Write(Stored()));
        Assert.False(control.Load().NotifyErrors);
        Assert.NotNull(control.LoadWindowPlacement());

        foreach (var text in new[]
                 {
                     Stored(",\"theme\":\"dark\""), Stored(",\"schemaVersion\":1"), Stored() + new string(' ', 16_400),
                     Stored().Replace("\"schemaVersion\":1", "\"schemaVersion\":2"), Stored(","), Stored("/* note */")
                 })
        {
            var store = new AppPreferencesStore(Write(text));
            Assert.Equal(new AppPreferences(), store.Load());
            Assert.NotNull(store.LastLoadError);
            Assert.Null(store.LoadWindowPlacement());
        }
    }

    private static byte[] ExportedBackup()
    {
        var style = new { Align = "center", Bold = true, Italic = false, Underline = false };
        var snapshot = Json(new
        {
            printer = "PDF", size = "58x40", pvz = "ПВЗ Тест", showPvz = true, showDate = true, showTime = false, showSuffix = true,
            cooldown = 10, printOffsetX = 1.5m, duplicateProtectionEnabled = true, shelfRangeStart = 121, shelfRangeEnd = 0,
            shelfRangeEnabled = false, titleScalePercent = 100, numberScalePercent = 90, footerScalePercent = 110,
            titleStyle = style, numberStyle = style, footerStyle = style, autoPrint = true, printOzonNamedShelves = true
        });
        return SettingsTransfer.Export(snapshot, new AppPreferences { CloseToTray = true }, "dark", "1.2.3");
    }

    [Fact]
    public void BackupIsImportedBackAndRefusedOffItsRules()
    {
        var exported = ExportedBackup();
        var draft = SettingsTransfer.ReadImport(exported);
        Assert.Equal(new AppPreferences { CloseToTray = true }, draft.Preferences);
        Assert.Equal("dark", draft.Theme);
        Assert.Equal("ПВЗ Тест", draft.OperationalSettings["pvz"].GetString());
        Assert.Equal("center", draft.OperationalSettings["titleStyle"].GetProperty("align").GetString());

        // Re-parses the original export every time, so each damaged copy differs from it by
        // exactly one change.
        byte[] With(Action<JsonObject> change)
        {
            var root = JsonNode.Parse(exported)!.AsObject();
            change(root);
            return Encoding.UTF8.GetBytes(root.ToJsonString());
        }
        static JsonObject Operational(JsonObject root) => root["operationalSettings"]!.AsObject();
        static void Reversed(JsonObject root, bool enabled)
        {
            Operational(root)["shelfRangeEnabled"] = enabled;
            Operational(root)["shelfRangeStart"] = 50;
            Operational(root)["shelfRangeEnd"] = 10;
        }

        // A reversed range (50 to 10) is accepted while the range is disabled; this line passes as
        // long as it does not throw.
        SettingsTransfer.ReadImport(With(root => Reversed(root, false)));
        // Each copy must be refused: a foreign format name, an unknown key, a size with an
        // upper-case X, the same reversed range when enabled, and an unknown alignment.
        foreach (var damaged in new[]
                 {
                     With(root => root["format"] = "Other.Settings"),
                     With(root => Operational(root)["volume"] = 5),
                     With(root => Operational(root)["size"] = "30X20"),
                     With(root => Reversed(root, true)),
                     With(root => Operational(root)["titleStyle"]!["align"] = "middle")
                 })
            Assert.Throws<InvalidDataException>(() => SettingsTransfer.ReadImport(damaged));
    }

    /// <summary>
    /// An unknown tone is replaced by "alice" while the other stored values are kept. An unknown
    /// key, or a volume of 101, makes the load throw instead.
    /// </summary>
    [Fact]
    public void StoredOzonAlertSettingsSkipAnUnknownToneButNotABadValue()
    {
        var loaded = OzonTaskPreferences.Load(Write("{\"enabled\":true,\"tone\":\"robot\",\"volume\":30,\"windowsNotification\":false,\"repeatCount\":3}"));
        Assert.Equal(new OzonTaskPreferences(true, "alice", 30, false, 3), loaded);

        Assert.Throws<InvalidDataException>(() => OzonTaskPreferences.Load(Write("{\"enabled\":true,\"loud\":true}")));
        Assert.Throws<InvalidDataException>(() => OzonTaskPreferences.Load(Write("{\"volume\":101}")));
    }

    /// <summary>
    /// The x64 channel accepts only a matching architecture string, an installer name ending in
    /// x64.exe, and its own host; the same file name on another host is refused.
    /// </summary>
    [Fact]
    public void ChannelAcceptsOnlyItsOwnArchitectureAndInstaller()
    {
        var channel = ReleaseChannel.ForProcess(Architecture.X64);
        const string own = "https://updates.example/updates/releases/PVZyeScanner-Setup-1.2.0-x64.exe";
        channel.CheckPayload("1.2.0", "x64", own);
        Assert.Throws<InvalidOperationException>(() => channel.CheckPayload("1.2.0", "x86", own));
        Assert.Throws<InvalidOperationException>(() => channel.CheckPayload("1.2.0", "x64", own.Replace("x64.exe", "x86.exe")));
        Assert.Throws<InvalidOperationException>(() => channel.CheckPayload("1.2.0", "x64", "https://mirror.example/PVZyeScanner-Setup-1.2.0-x64.exe"));
    }
}
