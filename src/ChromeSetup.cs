/*
 * Checks the bundled browser extension folder and finds Chrome or Yandex Browser on disk. It also
 * opens the chosen browser, hands the folder to the clipboard or Explorer, and self-tests the
 * embedded wizard page. ValidateExtension is the gate: Snapshot, CopyPath, ShowFolder and SelfTest
 * all run it first. DetectBrowser merges BrowserSupport's default locations with App Paths
 * registry entries and returns the first one that exists.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Win32;

namespace PVZScannerBridge;

internal static class ChromeSetup
{
    internal const string ExtensionsUrl = "chrome://extensions/";
    /// <summary>
    /// Resolved to a full path under the application base directory, so the path that SelfTest
    /// compares against is the same string Snapshot reports.
    /// </summary>
    internal static string ExtensionFolder => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "ChromeExtension"));

    /// <summary>
    /// Reads manifest.json and requires manifest_version 3 and a name that starts with the fixed
    /// prefix. The four script and popup files must also be present. It returns the manifest
    /// version, or an empty string when that is null, and throws on malformed JSON, missing
    /// properties or missing files.
    /// </summary>
    internal static string ValidateExtension(string folder)
    {
        folder = Path.GetFullPath(folder);
        var manifest = Path.Combine(folder, "manifest.json");
        using var document = JsonDocument.Parse(File.ReadAllText(manifest));
        var root = document.RootElement;
        if (root.GetProperty("manifest_version").GetInt32() != 3 || !(root.GetProperty("name").GetString() ?? "").StartsWith("FendaNia Scanner", StringComparison.Ordinal)) throw new InvalidDataException("Папка содержит другое расширение.");
        foreach (var file in new[] { "background.js", "content.js", "popup.html", "popup.js" }) if (!File.Exists(Path.Combine(folder, file))) throw new FileNotFoundException("Отсутствует файл расширения: " + file);
        return root.GetProperty("version").GetString() ?? "";
    }

    internal static string? DetectChrome() => DetectBrowser("chrome");

    /// <summary>
    /// Registry hits are appended after the default candidates, so a default location that exists
    /// wins over an App Paths entry. The current user's entries are read before the machine-wide
    /// ones.
    /// </summary>
    internal static string? DetectBrowser(string id)
    {
        BrowserSupport.RequireId(id);
        var candidates = BrowserSupport.DefaultCandidates(id, new[] { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetEnvironmentVariable("ProgramW6432") ?? "", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }).ToList();
        // A 64-bit system reads both registry views, because a browser registered by a 32-bit
        // installer appears only in the 32-bit view.
        var views = Environment.Is64BitOperatingSystem ? new[] { RegistryView.Registry64, RegistryView.Registry32 } : new[] { RegistryView.Default };
        var appPath = @$"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\{BrowserSupport.ExecutableName(id)}";
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine }) foreach (var view in views) try
        {
            using var root = RegistryKey.OpenBaseKey(hive, view); using var key = root.OpenSubKey(appPath);
            // Trimming quotes turns a stored value like "C:\x\chrome.exe" (with quotes) into a
            // usable path, and relative or missing paths are skipped.
            var value = (key?.GetValue("") as string)?.Trim().Trim('"'); if (string.IsNullOrWhiteSpace(value) || !File.Exists(value) || !Path.IsPathFullyQualified(value)) continue;
            var company = FileVersionInfo.GetVersionInfo(value).CompanyName ?? "";
            // For Yandex the file's company name must contain the Latin or Cyrillic brand name, so
            // an unrelated file with the same name is ignored.
            if (id == "yandex" && !company.Contains("Yandex", StringComparison.OrdinalIgnoreCase) && !company.Contains("Яндекс", StringComparison.OrdinalIgnoreCase)) continue;
            if (Path.GetFileName(value).Equals(BrowserSupport.ExecutableName(id), StringComparison.OrdinalIgnoreCase)) candidates.Add(value);
        }
        catch (Exception error) when (error is UnauthorizedAccessException or System.Security.SecurityException or IOException or ArgumentException) { }
        return candidates.Distinct(StringComparer.OrdinalIgnoreCase).FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Only the listed exception kinds become the user-facing error text; anything else propagates.
    /// Each browser is detected once and the result is reused for the per-browser entries.
    /// </summary>
    internal static object Snapshot(bool openPage = false, string? preferredBrowser = null)
    {
        var ready = false; var error = ""; var installed = "";
        try { installed = ValidateExtension(ExtensionFolder); ready = true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or KeyNotFoundException or InvalidDataException)
        { error = "Файлы расширения недоступны. Переустановите Scanner, не удаляя лицензию и настройки."; }
        var chrome = DetectBrowser("chrome") is not null; var yandex = DetectBrowser("yandex") is not null;
        // Each per-browser "found" flag is the Chrome result for "chrome" and the Yandex result
        // for any other id, so this assumes Ids holds exactly those two.
        return new { browserFound = chrome, extensionReady = ready, extensionVersion = installed, extensionPath = ExtensionFolder, error, openPage, preferredBrowser = preferredBrowser is null ? BrowserSupport.DefaultSelection(chrome, yandex) : BrowserSupport.RequireId(preferredBrowser), explicitSelection = preferredBrowser is not null, browsers = BrowserSupport.Ids.Select(id => new { id, name = BrowserSupport.Name(id), found = id == "chrome" ? chrome : yandex, extensionsUrl = BrowserSupport.ExtensionsUrl(id), menuRoute = BrowserSupport.MenuRoute(id) }).ToArray() };
    }

    internal static void OpenExtensions(string id = "chrome")
    {
        BrowserSupport.RequireId(id);
        // When the browser is missing, the message tells the user to open it manually and type the
        // extensions address.
        var browser = DetectBrowser(id) ?? throw new FileNotFoundException(BrowserSupport.Name(id) + " не найден. Откройте его вручную и введите " + BrowserSupport.ExtensionsUrl(id));
        Process.Start(BrowserSupport.LaunchInfo(id, browser));
    }

    /// <summary>
    /// Validation runs first, so the clipboard and Explorer only ever receive a folder that passed
    /// the checks.
    /// </summary>
    internal static void CopyPath() { ValidateExtension(ExtensionFolder); System.Windows.Forms.Clipboard.SetText(ExtensionFolder); }
    internal static void ShowFolder() { ValidateExtension(ExtensionFolder); Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = true, ArgumentList = { ExtensionFolder } }); }

    /// <summary>
    /// Throws InvalidDataException when the rendered embedded page lacks any required marker or
    /// when the snapshot reports an unready extension, a different path, or a browser count other
    /// than two.
    /// </summary>
    internal static void SelfTest()
    {
        ValidateExtension(ExtensionFolder);
        using var stream = typeof(ChromeSetup).Assembly.GetManifestResourceStream("PVZScannerBridge.Aurora.index.html") ?? throw new InvalidDataException("Встроенный интерфейс не найден.");
        using var reader = new StreamReader(stream);
        var html = AppVersion.RenderHtml(reader.ReadToEnd());
        foreach (var marker in new[] { "id=\"chrome-setup\"", "id=\"chrome-path\"", "id=\"chrome-open\"", "Управление расширениями", "Загрузить распакованное расширение", "chromeSetupReady", "browser-choice", "Яндекс Браузер", "browser://extensions/" })
            if (!html.Contains(marker, StringComparison.Ordinal)) throw new InvalidDataException("Мастер Aurora неполон: " + marker);
        // Serializing as object uses the runtime anonymous type, so its property names can be read
        // back from the JSON element.
        var snapshot = JsonSerializer.SerializeToElement<object>(Snapshot());
        if (!snapshot.GetProperty("extensionReady").GetBoolean() || snapshot.GetProperty("extensionPath").GetString() != ExtensionFolder || snapshot.GetProperty("browsers").GetArrayLength() != 2)
            throw new InvalidDataException("Не удалось проверить расширение/браузеры.");
    }
}
