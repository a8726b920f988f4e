/*
 * Strict reading and atomic writing of the small JSON settings files. Parse refuses comments and
 * trailing commas, ReadBoundedFile refuses files over a size, and the Require methods refuse
 * anything but an object with unique, known property names. Every refusal is an
 * InvalidDataException (or the JsonException of Parse).
 */
using System.Text.Json;

namespace PVZScannerBridge;

internal static class StrictSettingsJson
{
    private static readonly JsonDocumentOptions Options = new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
        MaxDepth = 16
    };

    internal static JsonDocument Parse(byte[] bytes) => JsonDocument.Parse(bytes, Options);

    internal static byte[] ReadBoundedFile(string path, int maximumBytes)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > maximumBytes) throw new InvalidDataException("Файл настроек слишком большой.");
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    internal static void RequireObject(JsonElement element, string what)
    {
        if (element.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Некорректный формат: " + what + ".");
    }

    internal static void RequireUniqueProperties(JsonElement element)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
            if (!names.Add(property.Name)) throw new InvalidDataException("Повторяющееся поле в файле настроек.");
    }

    internal static void RequireOnly(JsonElement element, params string[] allowed)
    {
        RequireObject(element, "настройки");
        RequireUniqueProperties(element);
        foreach (var property in element.EnumerateObject())
            if (Array.IndexOf(allowed, property.Name) < 0) throw new InvalidDataException("Неизвестное поле в файле настроек.");
    }

    /// <summary>
    /// Writes a temporary file beside the target and moves it over the target, so a reader sees the
    /// old or the new file whole.
    /// </summary>
    internal static void WriteAtomic(string path, byte[] bytes)
    {
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        var temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, full, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
