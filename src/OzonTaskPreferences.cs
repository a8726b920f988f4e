/*
 * Holds the new-task sound alert settings as an immutable record, loads them from a small JSON
 * file and writes them back atomically. Load starts from the defaults and applies each stored
 * property through WithChange, so stored values and live edits pass the same checks. A stored tone
 * that FeedbackSoundWave does not accept falls back to "alice" instead of failing. Any other
 * unexpected key, wrong JSON kind or out-of-range value throws InvalidDataException.
 */
using System.IO;
using System.Text.Json;

namespace PVZScannerBridge;

// Персистентные настройки звукового сигнала появления новых задач на сборку.
internal sealed record OzonTaskPreferences(
    bool Enabled = false,
    string Tone = "alice",
    int Volume = 60,
    // Баннер Windows независим от Enabled: звуковой сигнал можно глушить отдельно.
    bool WindowsNotification = true,
    // Сколько раз проигрывать сигнал за одно событие; диапазон 1–5.
    int RepeatCount = 1)
{
    internal const int MaxRepeatCount = 5;

    /// <summary>
    /// Returns a copy with one setting changed and never modifies this record. The key must match
    /// exactly, including case, and the value must have the right JSON kind and range. For example,
    /// "volume": 101 and "volume": "60" both fall through to default and throw.
    /// </summary>
    internal OzonTaskPreferences WithChange(string key, JsonElement value)
    {
        switch (key)
        {
            case "enabled" when value.ValueKind is JsonValueKind.True or JsonValueKind.False:
                return this with { Enabled = value.GetBoolean() };
            case "windowsNotification" when value.ValueKind is JsonValueKind.True or JsonValueKind.False:
                return this with { WindowsNotification = value.GetBoolean() };
            case "tone" when value.ValueKind == JsonValueKind.String && FeedbackSoundWave.IsOzonTone(value.GetString()):
                return this with { Tone = value.GetString()! };
            // TryGetInt32 fails for fractions such as 60.5 and for numbers beyond int, so those
            // values throw as well.
            case "volume" when value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var volume)
                && volume is >= 0 and <= 100:
                return this with { Volume = volume };
            case "repeatCount" when value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var repeat)
                && repeat is >= 1 and <= MaxRepeatCount:
                return this with { RepeatCount = repeat };
            default:
                throw new InvalidDataException("Некорректное значение настройки оповещений Ozon.");
        }
    }

    internal static OzonTaskPreferences Load(string path)
    {
        if (!File.Exists(path))
        {
            return new OzonTaskPreferences();
        }
        // The read is bounded to 2048 bytes, and RequireOnly rejects any property outside the five
        // known names before any value is applied.
        using var document = StrictSettingsJson.Parse(StrictSettingsJson.ReadBoundedFile(path, 2048));
        StrictSettingsJson.RequireOnly(document.RootElement,
            ["enabled", "tone", "volume", "windowsNotification", "repeatCount"]);
        var preferences = new OzonTaskPreferences();
        foreach (var property in document.RootElement.EnumerateObject())
        {
            // An unknown tone string is replaced by the default so the whole load does not fail. A
            // tone that is not a string still goes to WithChange and throws.
            if (property.Name == "tone" && property.Value.ValueKind == JsonValueKind.String
                && !FeedbackSoundWave.IsOzonTone(property.Value.GetString()))
            {
                preferences = preferences with { Tone = "alice" };
                continue;
            }

            preferences = preferences.WithChange(property.Name, property.Value);
        }
        return preferences;
    }

    /// <summary>
    /// Serializes the whole record with the shared AppPreferencesStore options and writes it
    /// through WriteAtomic.
    /// </summary>
    internal void Save(string path) =>
        StrictSettingsJson.WriteAtomic(path, JsonSerializer.SerializeToUtf8Bytes(this, AppPreferencesStore.JsonOptions));
}
