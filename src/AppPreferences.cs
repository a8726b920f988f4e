/*
 * Holds the user's on/off settings and window placement, reads them from a versioned JSON file
 * with strict validation, and writes them back atomically. AppPreferences is an immutable record
 * changed only through WithPreference copies. ReadFromUi applies a JSON object onto a base record
 * and rejects unknown keys, wrong value types and missing required fields.
 * AppPreferencesStore.Load reads a file of at most 16,384 bytes, falls back to defaults on any
 * listed read or format failure, and caches the window placement; Save writes schema version 1 and
 * refreshes that cache. WindowPlacement.RestoreBounds fits stored bounds onto one of the given
 * monitor working areas.
 */
using System.Drawing;
using System.IO;
using System.Text.Json;

namespace PVZScannerBridge;

/// <summary>Поддерживаемые настройки; unknown properties rejected by strict JSON validation.</summary>
internal sealed record AppPreferences
{
    /// <summary>Canonical DTO field names of preferences retained inside settings version 1.</summary>
    internal static readonly string[] JsonFieldNames =
    [
        "autoStartScanner",
        "startWithWindows",
        "startInTray",
        "closeToTray",
        "notifyErrors",
        "rememberWindow",
        "soundOnScan",
        "soundOnError",
    ];

    public bool AutoStartScanner { get; init; }
    public bool StartWithWindows { get; init; }
    public bool StartInTray { get; init; }
    public bool CloseToTray { get; init; }
    /// <summary>
    /// These defaults are what a missing file, a failed load, or an optional key absent from the
    /// input produce.
    /// </summary>
    public bool NotifyErrors { get; init; } = true;
    public bool RememberWindow { get; init; } = true;

    /// <summary>Короткий сигнал при успешном сканировании.</summary>
    public bool SoundOnScan { get; init; } = true;

    /// <summary>Звуковое предупреждение об ошибочном коде.</summary>
    public bool SoundOnError { get; init; } = true;

    public bool RememberLastMarketplace { get; init; } = true;

    public string LastMarketplace { get; init; } = "ozon";

    /// <summary>
    /// The marketplace the main window opens with on this launch.
    /// </summary>
    internal string MarketplaceAtStartup => RememberLastMarketplace ? LastMarketplace : "ozon";

    /// <summary>
    /// Returns a copy with one flag changed. lastMarketplace is not a flag, so ReadFromUi handles
    /// it before calling this; any unknown key throws InvalidDataException.
    /// </summary>
    internal AppPreferences WithPreference(string key, bool value)
    {
        return key switch
        {
            "autoStartScanner" => this with { AutoStartScanner = value },
            "startWithWindows" => this with { StartWithWindows = value },
            "startInTray" => this with { StartInTray = value },
            "closeToTray" => this with { CloseToTray = value },
            "notifyErrors" => this with { NotifyErrors = value },
            "rememberWindow" => this with { RememberWindow = value },
            "soundOnScan" => this with { SoundOnScan = value },
            "soundOnError" => this with { SoundOnError = value },
            "rememberLastMarketplace" => this with { RememberLastMarketplace = value },
            _ => throw new InvalidDataException("Неизвестная настройка приложения."),
        };
    }

    /// <summary>
    /// Применяет только известные UI-настройки; неизвестные поля отклоняются.
    /// </summary>
    internal static AppPreferences ReadFromUi(
        JsonElement data, AppPreferences? previous = null)
    {
        StrictSettingsJson.RequireObject(data, "настройки приложения");
        StrictSettingsJson.RequireUniqueProperties(data);
        // Although previous is the starting point, the check below still requires all eight listed
        // keys, so previous only supplies values for the two optional keys.
        var result = previous ?? new AppPreferences();
        foreach (var property in data.EnumerateObject())
        {
            if (property.Name == "lastMarketplace")
            {
                // Only the three exact lowercase strings pass; a differently cased value, a number
                // or null throws.
                if (property.Value.ValueKind != JsonValueKind.String || property.Value.GetString() is not
                    ("ozon" or "yandex" or "wildberries"))
                {
                    throw new InvalidDataException("Неизвестный маркетплейс в настройках приложения.");
                }
                result = result with { LastMarketplace = property.Value.GetString()! };
                continue;
            }
            // Every other key must be a JSON boolean; a string "true" or null is rejected before
            // WithPreference sees it.
            if (property.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                throw new InvalidDataException("Некорректное поле настроек приложения.");
            }
            result = result.WithPreference(property.Name, property.Value.GetBoolean());
        }
        // Runs after applying the input, so an unknown key fails with its own error first and a
        // missing key fails here; no partial result is ever returned.
        foreach (var required in JsonFieldNames)
        {
            if (!data.TryGetProperty(required, out _))
            {
                throw new InvalidDataException("В файле отсутствуют обязательные настройки приложения.");
            }
        }
        return result;
    }
}

/// <summary>Bounds validated against a complete virtual desktop and the actually intersected monitor.</summary>
internal sealed record WindowPlacement(
    int Left,
    int Top,
    int Width,
    int Height,
    bool Maximized = false)
{
    /// <summary>
    /// A range check only, with no reference to monitors; negative Left and Top are allowed for
    /// screens left of or above the origin.
    /// </summary>
    internal bool IsValid =>
        Left is >= -1_000_000 and <= 1_000_000 &&
        Top is >= -1_000_000 and <= 1_000_000 &&
        Width is >= 1 and <= 32_768 &&
        Height is >= 1 and <= 32_768;

    /// <summary>Возвращает восстановленный прямоугольник на мониторе с наибольшей площадью пересечения.</summary>
    internal Rectangle RestoreBounds(
        IEnumerable<Rectangle> workingAreas, Rectangle fallbackWorkingArea,
        Size? minimumSize = null)
    {
        // Empty areas are skipped and at most 64 are considered, which bounds the overlap loop.
        var areas = workingAreas
            .Where(area => area.Width > 0 && area.Height > 0)
            .Take(64)
            .ToArray();
        // Fallback order: the given area, then the first usable area, then a fixed 1320×760 at the
        // origin.
        var fallback = fallbackWorkingArea.Width > 0 && fallbackWorkingArea.Height > 0
            ? fallbackWorkingArea
            : areas.FirstOrDefault();
        if (fallback.Width <= 0 || fallback.Height <= 0)
        {
            fallback = new Rectangle(0, 0, 1320, 760);
        }
        if (!IsValid)
        {
            // Invalid stored bounds become a 1320×760 window centred on the fallback, shrunk if
            // the area is smaller.
            return Centered(fallback, new Size(1320, 760), minimumSize ?? new Size(900, 600));
        }

        var requested = new Rectangle(Left, Top, Width, Height);
        var selected = fallback;
        long bestOverlap = 0;
        // Picks the area with the strictly largest overlap; ties keep the earlier area, and zero
        // overlap everywhere leaves the fallback selected.
        foreach (var area in areas)
        {
            var overlap = Rectangle.Intersect(requested, area);
            var overlapArea = (long)Math.Max(0, overlap.Width) * Math.Max(0, overlap.Height);
            if (overlapArea > bestOverlap)
            {
                bestOverlap = overlapArea;
                selected = area;
            }
        }

        var minimum = minimumSize ?? new Size(900, 600);
        if (bestOverlap == 0)
        {
            // A window lying entirely off every area keeps its size but is centred on the fallback
            // and clamped to fit it.
            return Centered(selected, new Size(Width, Height), minimum);
        }
        // The lower bound is the minimum size capped at the area, so Clamp's minimum never exceeds
        // its maximum. Example: area 1920×1040, stored 2500×500, minimum 900×600 gives 1920×600.
        var restoredWidth = Math.Clamp(
            Width,
            Math.Min(Math.Max(1, minimum.Width), selected.Width),
            selected.Width);
        var restoredHeight = Math.Clamp(
            Height,
            Math.Min(Math.Max(1, minimum.Height), selected.Height),
            selected.Height);
        // Position is clamped so the whole window lies inside the area; for example, Left 1500
        // with width 800 in an area spanning 0..1920 becomes 1120.
        return new Rectangle(
            Math.Clamp(Left, selected.Left, selected.Right - restoredWidth),
            Math.Clamp(Top, selected.Top, selected.Bottom - restoredHeight),
            restoredWidth,
            restoredHeight);
    }

    /// <summary>
    /// Uses the same size clamping as RestoreBounds, then centres; for example, width 1320 in a
    /// 1920-wide area gives X = area.X + 300.
    /// </summary>
    private static Rectangle Centered(Rectangle area, Size desired, Size minimum)
    {
        var width = Math.Clamp(desired.Width, Math.Min(Math.Max(1, minimum.Width), area.Width), area.Width);
        var height = Math.Clamp(desired.Height, Math.Min(Math.Max(1, minimum.Height), area.Height), area.Height);
        return new Rectangle(
            area.X + (area.Width - width) / 2, area.Y + (area.Height - height) / 2, width, height);
    }
}

internal sealed class AppPreferencesStore
{
    /// <summary>
    /// Limit passed to ReadBoundedFile, capping how much the loader reads.
    /// </summary>
    private const int MaximumFileBytes = 16_384;
    private readonly string path;
    /// <summary>
    /// Tells LoadWindowPlacement and Save(preferences) whether the cached placement reflects the
    /// file; Load sets it even on failure, so a bad file is read only once.
    /// </summary>
    private bool loaded;
    private WindowPlacement? windowPlacement;

    internal string? LastLoadError { get; private set; }

    internal string FilePath => Path.GetFullPath(path);

    internal AppPreferencesStore(string? path = null)
    {
        this.path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PVZScannerBridge",
            "app-preferences.json");
    }

    internal AppPreferences Load()
    {
        // State is reset first, so a failed load keeps no placement from an earlier call.
        loaded = true;
        windowPlacement = null;
        LastLoadError = null;
        AppPreferences preferences;
        try
        {
            if (!File.Exists(path))
            {
                preferences = new AppPreferences();
            }
            else
            {
                using var document = StrictSettingsJson.Parse(
                    StrictSettingsJson.ReadBoundedFile(path, MaximumFileBytes));
                var root = document.RootElement;
                StrictSettingsJson.RequireObject(root, "настройки приложения");
                // Only these three top-level keys are allowed, and schemaVersion must be the
                // integer 1, so 1.5 or "1" fails.
                StrictSettingsJson.RequireOnly(root, "schemaVersion", "preferences", "window");
                if (!root.TryGetProperty("schemaVersion", out var version) ||
                    !version.TryGetInt32(out var schema) || schema != 1)
                {
                    throw new InvalidDataException("Неподдерживаемая версия настроек приложения.");
                }
                // GetProperty throws KeyNotFoundException when preferences is absent, and the
                // catch below turns that into defaults.
                preferences = AppPreferences.ReadFromUi(root.GetProperty("preferences"));
                // An absent or null window means no saved placement; an out-of-range placement is
                // dropped without discarding the preferences.
                if (root.TryGetProperty("window", out var window) &&
                    window.ValueKind != JsonValueKind.Null)
                {
                    StrictSettingsJson.RequireOnly(
                        window, "left", "top", "width", "height", "maximized");
                    // Binds through the positional constructor using camelCase names; maximized is
                    // optional and defaults to false.
                    windowPlacement = JsonSerializer.Deserialize<WindowPlacement>(window, JsonOptions);
                    if (windowPlacement is null || !windowPlacement.IsValid)
                    {
                        windowPlacement = null;
                    }
                }
            }
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or UnauthorizedAccessException or
            JsonException or InvalidOperationException or KeyNotFoundException or ArgumentException or OverflowException)
        {
            LastLoadError = "Не удалось прочитать настройки приложения. Используются безопасные значения по умолчанию.";
            windowPlacement = null;
            preferences = new AppPreferences();
        }
        return preferences;
    }

    /// <summary>
    /// The same options are used for reading and writing, so the camelCase names on disk match what
    /// Load expects.
    /// </summary>
    internal static JsonSerializerOptions JsonOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    internal WindowPlacement? LoadWindowPlacement()
    {
        if (!loaded)
        {
            Load();
        }
        return windowPlacement;
    }

    /// <summary>
    /// Loading first means saving only the preferences keeps the placement already on disk instead
    /// of dropping it.
    /// </summary>
    internal void Save(AppPreferences preferences)
    {
        if (!loaded)
        {
            Load();
        }
        Save(preferences, windowPlacement);
    }

    internal void Save(AppPreferences preferences, WindowPlacement? placement)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        if (placement is not null && !placement.IsValid)
        {
            throw new InvalidDataException("Некорректное положение окна.");
        }
        // Produces the keys schemaVersion, preferences and window; preferences also carry
        // rememberLastMarketplace and lastMarketplace, which ReadFromUi accepts.
        var serialized = JsonSerializer.SerializeToUtf8Bytes(
            new { schemaVersion = 1, preferences, window = placement }, JsonOptions);
        // The cache is updated only after WriteAtomic returns, so a failed write leaves the
        // earlier state in place.
        StrictSettingsJson.WriteAtomic(path, serialized);
        loaded = true;
        windowPlacement = placement;
        LastLoadError = null;
    }
}
