/*
 * Turns the label print settings, preferences and theme into a versioned JSON backup, and reads
 * such a backup back strictly. It also packs anonymised diagnostics into a ZIP archive in memory.
 * Export and ReadImport both send the operational fields through ValidateOperational, so the same
 * ranges, lengths and style shape apply on both paths. Import returns a SettingsImportDraft and
 * applies nothing itself. BuildDiagnostics takes a DiagnosticSnapshot and journal entries and
 * writes them only after another pass through DiagnosticSanitizer.
 */
using System.Buffers;
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace PVZScannerBridge;

internal static class SettingsTransfer
{
    /// <summary>
    /// Export and ReadImport share this limit of 262144 bytes, so any file that Export writes stays
    /// small enough to import.
    /// </summary>
    internal const int MaximumImportBytes = 256 * 1024;
    private const string Format = "PVZyeScanner.Settings";
    /// <summary>
    /// The field order here sets the order in which keys are written under operationalSettings.
    /// Every key must be present in the snapshot at export time.
    /// </summary>
    private static readonly string[] OperationalFields =
    [
        "printer", "size", "pvz", "showPvz", "showDate", "showTime", "showSuffix", "cooldown",
        "printOffsetX", "duplicateProtectionEnabled", "shelfRangeStart", "shelfRangeEnd",
        "shelfRangeEnabled", "titleScalePercent", "numberScalePercent", "footerScalePercent",
        "titleStyle", "numberStyle", "footerStyle", "autoPrint", "printOzonNamedShelves"
    ];
    /// <summary>
    /// Label sizes are matched exactly and case-sensitively, so "30X20" is rejected.
    /// </summary>
    private static readonly HashSet<string> PaperSizes = new(StringComparer.Ordinal)
    {
        "30x20", "40x30", "40x40", "50x30", "58x30", "58x40",
        "60x40", "75x50", "100x50", "A4 (210x297)"
    };

    internal static byte[] Export(
        JsonElement bridgeSnapshot,
        AppPreferences preferences,
        string theme,
        string? applicationVersion = null)
    {
        // The snapshot is checked by StrictSettingsJson before any property is read, so a
        // non-object fails here rather than inside TryGetProperty.
        StrictSettingsJson.RequireObject(bridgeSnapshot, "параметры печати");
        StrictSettingsJson.RequireUniqueProperties(bridgeSnapshot);
        var data = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var key in OperationalFields)
        {
            if (!bridgeSnapshot.TryGetProperty(key, out var value))
            {
                throw new InvalidDataException("Не удалось получить все рабочие параметры приложения.");
            }
            // Style objects may arrive with PascalCase keys from the live snapshot and are
            // rewritten to lowercase. The other values are cloned so they remain valid after the
            // snapshot's document is gone.
            data.Add(key, key.EndsWith("Style", StringComparison.Ordinal) ? NormalizeStyle(value, true) : value.Clone());
        }
        // The collected values go through the same validation as an import, so an out-of-range
        // value stops the export instead of producing a file that could not be imported again.
        var operational = ValidateOperational(JsonSerializer.SerializeToElement(data));
        ValidateTheme(theme);
        using var output = new MemoryStream();
        using (var writer = new Utf8JsonWriter(output, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteString("format", Format);
            writer.WriteNumber("schemaVersion", 1);
            // Uses the explicit version or the assembly version. A value that fails
            // DiagnosticSanitizer.Version is written as "unknown".
            writer.WriteString("applicationVersion", DiagnosticSanitizer.Version(applicationVersion ?? typeof(SettingsTransfer).Assembly.GetName().Version?.ToString() ?? "unknown"));
            writer.WritePropertyName("preferences");
            JsonSerializer.Serialize(writer, preferences, AppPreferencesStore.JsonOptions);
            writer.WritePropertyName("operationalSettings");
            writer.WriteStartObject();
            foreach (var key in OperationalFields)
            {
                writer.WritePropertyName(key);
                operational[key].WriteTo(writer);
            }
            writer.WriteEndObject();
            writer.WriteString("theme", theme);
            writer.WriteEndObject();
        }
        // The size is checked after the JSON is serialised, because only the finished bytes show
        // whether the file would pass ReadImport.
        var bytes = output.ToArray();
        if (bytes.Length > MaximumImportBytes)
        {
            throw new InvalidDataException("Файл настроек слишком большой.");
        }
        return bytes;
    }

    internal static SettingsImportDraft ReadImport(byte[] bytes, AppPreferences? previous = null)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        if (bytes.Length == 0 || bytes.Length > MaximumImportBytes)
        {
            throw new InvalidDataException("Недопустимый размер файла настроек.");
        }
        try
        {
            // Any parse failure here throws an exception that the catch below wraps.
            using var document = StrictSettingsJson.Parse(bytes);
            var root = document.RootElement;
            // Every other property is read with GetProperty, so a missing one throws
            // KeyNotFoundException and ends up as InvalidDataException. Only applicationVersion is
            // optional.
            StrictSettingsJson.RequireOnly(root, ["format", "schemaVersion", "applicationVersion", "preferences", "operationalSettings", "theme"]);
            if (root.GetProperty("format").GetString() != Format ||
                !root.GetProperty("schemaVersion").TryGetInt32(out var schema) || schema != 1)
            {
                throw new InvalidDataException("Это не поддерживаемая копия настроек PVZye Scanner.");
            }
            if (root.TryGetProperty("applicationVersion", out var version))
            {
                // The version is checked only for type, emptiness, length (80) and control
                // characters, and its value is discarded.
                _ = ReadText(version, 80, false);
            }
            var preferences = AppPreferences.ReadFromUi(root.GetProperty("preferences"), previous);
            var operational = ValidateOperational(root.GetProperty("operationalSettings"));
            // A null theme becomes an empty string, which ValidateTheme then rejects.
            var theme = root.GetProperty("theme").GetString() ?? "";
            ValidateTheme(theme);
            return new SettingsImportDraft(preferences, operational, theme);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException or
                                           FormatException or OverflowException or ArgumentException)
        {
            throw new InvalidDataException("Не удалось проверить файл настроек. Выберите корректную резервную копию.", exception);
        }
    }

    internal static SettingsImportDraft ReadImportFile(string path, AppPreferences? previous = null) =>
        ReadImport(StrictSettingsJson.ReadBoundedFile(path, MaximumImportBytes), previous);

    internal static void WriteFileAtomically(string path, byte[] bytes) =>
        StrictSettingsJson.WriteAtomic(path, bytes);

    /// <summary>
    /// Checks each field against its own rule and returns a read-only map of cloned values. Style
    /// values are replaced by their normalised form.
    /// </summary>
    private static IReadOnlyDictionary<string, JsonElement> ValidateOperational(JsonElement settings)
    {
        StrictSettingsJson.RequireOnly(settings, OperationalFields);
        var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var key in OperationalFields)
        {
            if (!settings.TryGetProperty(key, out var value))
            {
                // Only printOzonNamedShelves may be absent, so backups without it still import.
                // The result then has no entry for that key.
                if (key == "printOzonNamedShelves")
                {
                    continue;
                }
                throw new InvalidDataException("В резервной копии отсутствуют рабочие параметры.");
            }
            switch (key)
            {
                case "printer": ReadText(value, 1024, true); break;
                case "pvz": ReadText(value, 2048, true); break;
                case "size":
                    if (!PaperSizes.Contains(ReadText(value, 32, false)))
                    {
                        throw new InvalidDataException("В резервной копии указан неподдерживаемый размер этикетки.");
                    }
                    break;
                case "cooldown": RequireInteger(value, 1, 60); break;
                case "shelfRangeStart": RequireInteger(value, 1, 999999); break;
                case "shelfRangeEnd": RequireInteger(value, 0, 999999); break;
                case "titleScalePercent":
                case "numberScalePercent":
                case "footerScalePercent": RequireInteger(value, 60, 150); break;
                case "printOffsetX":
                    // The offset must be a JSON number within -6 to 6, both limits included. For
                    // example, 6.0 is accepted and 6.01 is rejected.
                    if (value.ValueKind != JsonValueKind.Number || !value.TryGetDecimal(out var offset) || offset < -6m || offset > 6m)
                    {
                        throw new InvalidDataException("В резервной копии указано некорректное смещение печати.");
                    }
                    break;
                case "titleStyle":
                case "numberStyle":
                case "footerStyle":
                    value = NormalizeStyle(value, false);
                    break;
                // All remaining fields are switches and must be literal true or false. The strings
                // "true" and 1 are both rejected.
                default:
                    if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    {
                        throw new InvalidDataException("Некорректный переключатель в резервной копии.");
                    }
                    break;
            }
            values.Add(key, value.Clone());
        }
        var start = values["shelfRangeStart"].GetInt32();
        var end = values["shelfRangeEnd"].GetInt32();
        // An end of 0 is always accepted. The order is enforced only when the range is enabled:
        // start 50 with end 10 throws, and start 50 with end 0 passes.
        if (values["shelfRangeEnabled"].GetBoolean() && end > 0 && end < start)
        {
            throw new InvalidDataException("Конец диапазона полок меньше начала.");
        }
        return new ReadOnlyDictionary<string, JsonElement>(values);
    }

    /// <summary>
    /// Takes a style object with an alignment string and three booleans and returns a new element
    /// with exactly the lowercase keys align, bold, italic and underline. The keys accepted on
    /// input depend on allowPascalCase.
    /// </summary>
    private static JsonElement NormalizeStyle(JsonElement value, bool allowPascalCase)
    {
        var names = allowPascalCase
            ? new[] { "Align", "Bold", "Italic", "Underline" }
            : new[] { "align", "bold", "italic", "underline" };
        // On the export path the casing is chosen by whether a lowercase "align" key exists. An
        // object that mixes casings therefore fails the key check.
        if (allowPascalCase && value.ValueKind == JsonValueKind.Object && value.TryGetProperty("align", out _))
        {
            names = ["align", "bold", "italic", "underline"];
        }
        StrictSettingsJson.RequireOnly(value, names);
        // names[0] is always the alignment key. A non-string value makes GetString throw
        // InvalidOperationException, which ReadImport wraps.
        if (value.GetProperty(names[0]).GetString() is not ("left" or "center" or "right"))
        {
            throw new InvalidDataException("Некорректное выравнивание текста в резервной копии.");
        }
        foreach (var name in names.Skip(1))
        {
            var item = value.GetProperty(name);
            if (item.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                throw new InvalidDataException("Некорректное оформление текста в резервной копии.");
            }
        }
        var align = value.GetProperty(names[0]).GetString();
        var bold = value.GetProperty(names[1]).GetBoolean();
        var italic = value.GetProperty(names[2]).GetBoolean();
        var underline = value.GetProperty(names[3]).GetBoolean();
        return JsonSerializer.SerializeToElement(new { align, bold, italic, underline });
    }

    /// <summary>
    /// Returns the string only if it is non-empty (unless allowEmpty is set), no longer than
    /// maximumLength UTF-16 units, and free of control characters such as tab or newline.
    /// </summary>
    private static string ReadText(JsonElement value, int maximumLength, bool allowEmpty)
    {
        if (value.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException("В файле ожидается текстовое значение.");
        }
        var text = value.GetString() ?? "";
        if ((!allowEmpty && text.Length == 0) || text.Length > maximumLength || text.Any(char.IsControl))
        {
            throw new InvalidDataException("Некорректное текстовое значение в резервной копии.");
        }
        return text;
    }

    private static void RequireInteger(JsonElement value, int minimum, int maximum)
    {
        // Both limits are inclusive. A fractional value such as 5.5, or one beyond the Int32
        // range, fails TryGetInt32 and is rejected.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var actual) ||
            actual < minimum || actual > maximum)
        {
            throw new InvalidDataException("Числовая настройка находится вне допустимого диапазона.");
        }
    }

    private static void ValidateTheme(string theme)
    {
        if (theme is not ("light" or "dark"))
        {
            throw new InvalidDataException("Некорректная тема оформления.");
        }
    }

    /// <summary>
    /// Builds the archive entirely in memory and returns its bytes. The caller decides where to
    /// store it.
    /// </summary>
    internal static byte[] BuildDiagnostics(DiagnosticSnapshot snapshot, IEnumerable<DiagnosticLogEntry>? events = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var report = new
        {
            format = "PVZyeScanner.Diagnostics",
            schemaVersion = 1,
            createdAtUtc = DateTimeOffset.UtcNow.ToString("O"),
            applicationVersion = DiagnosticSanitizer.Version(snapshot.ApplicationVersion),
            runtimeVersion = Environment.Version.ToString(),
            operatingSystem = Environment.OSVersion.Platform + " " + Environment.OSVersion.Version,
            processArchitecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
            osArchitecture = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),
            webViewVersion = DiagnosticSanitizer.Version(snapshot.WebViewVersion),
            scannerRunning = snapshot.ScannerRunning,
            printerSelected = snapshot.PrinterSelected,
            browserConnected = snapshot.BrowserConnected,
            activeMarketplace = DiagnosticSanitizer.Marketplace(snapshot.ActiveMarketplace)
        };
        // At most the first 1000 entries are read, and the last 200 of those are kept. With 1500
        // entries, entries 801 to 1000 are reported. Null entries are dropped after that cut.
        var safeEvents = (events ?? [])
            .Take(1000)
            .TakeLast(200)
            .Where(static entry => entry is not null)
            .Select(static entry => new
            {
                atUtc = entry.AtUtc.ToUniversalTime().ToString("O"),
                area = DiagnosticSanitizer.Area(entry.Area),
                eventName = DiagnosticSanitizer.Event(entry.EventName),
                exceptionType = DiagnosticSanitizer.ExceptionType(entry.ExceptionType),
                hResult = entry.HResult.HasValue ? "0x" + ((uint)entry.HResult.Value).ToString("X8") : null
            })
            .ToArray();
        using var output = new MemoryStream();
        // leaveOpen is true and the archive is disposed before ToArray. Disposal writes the ZIP
        // central directory, so the bytes read afterwards form a complete archive.
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true, Encoding.UTF8))
        {
            AddZipText(zip, "diagnostics.json", JsonSerializer.Serialize(report, AppPreferencesStore.JsonOptions));
            AddZipText(zip, "events.json", JsonSerializer.Serialize(safeEvents, AppPreferencesStore.JsonOptions));
            AddZipText(zip, "README.txt",
                "PVZye Scanner — диагностический отчёт\r\n\r\n" +
                "Отчёт содержит версию программы, сведения о среде и состояния компонентов.\r\n" +
                "events.json содержит только обезличенные события текущего запуска, типы исключений и коды ошибок.\r\n" +
                "Тексты исключений, номера заказов, история, настройки, пути к файлам, учётные данные и лицензия не включаются.\r\n" +
                "Отчёт сохраняется локально; передайте его поддержке самостоятельно.\r\n");
        }
        return output.ToArray();
    }

    private static void AddZipText(ZipArchive zip, string name, string text)
    {
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        // Every entry gets the same fixed timestamp, so entry metadata carries no local time. The
        // creation time is recorded only in createdAtUtc.
        entry.LastWriteTime = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
        // UTF-8 is written without a byte order mark. Disposing the writer flushes the text and
        // closes the entry stream.
        using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
        writer.Write(text);
    }
}
