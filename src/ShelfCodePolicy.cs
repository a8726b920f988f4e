/*
 * Holds the per-marketplace rules for scanned shelf codes ("wildberries", "ozon", "yandex"). It
 * decides which code shapes are accepted, normalises Yandex scans and shortens numbered codes for
 * display. It also checks whether a shelf's number lies in a configured range. RangeRejection
 * builds on IsOzonPackingShelf and TryReadNumericShelfNumber and returns null when the code is
 * acceptable, or a message saying why not.
 */
using System.Text.RegularExpressions;

namespace PVZScannerBridge;

internal static class ShelfCodePolicy
{
    /// <summary>
    /// The length check rejects long input before the regex runs.
    /// </summary>
    internal static bool IsOzonNamedShelf(string? code) => code is not null && code.Length <= 18 &&
        Regex.IsMatch(code, @"\AOzon Полка-[0-9]{1,6}\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Accepts only a 36-character hyphenated GUID whose version character is '4' and whose variant
    /// character is 8, 9, a or b, which is the shape of a version-4 UUID.
    /// </summary>
    internal static bool TryParseOutboundId(string value, out Guid id)
    {
        id = default;
        return value.Length == 36 && value[14] is '4' && "89abAB".Contains(value[19]) &&
            Guid.TryParseExact(value, "D", out id);
    }

    internal static bool IsOutboundNumber(string source, string? code) => source is "ozon" && code is { Length: >= 1 and <= 6 } && code.All(char.IsAsciiDigit);

    /// <summary>
    /// A named Ozon shelf always counts. A bare Ozon number counts only when the caller's
    /// isOutboundNumber flag is set.
    /// </summary>
    internal static bool IsOzonPackingShelf(string source, string? code, bool isOutboundNumber) =>
        source is "ozon" && (IsOzonNamedShelf(code) || isOutboundNumber && IsOutboundNumber(source, code));

    /// <summary>
    /// An end of 0 means there is no upper bound. For example, with start 10 and end 0, "A12"
    /// passes and "5" gives "полка 5 вне диапазона от 10".
    /// </summary>
    internal static string? RangeRejection(string source, string? code, bool isOutboundNumber, bool enabled, int start, int end)
    {
        if (!enabled || IsOzonPackingShelf(source, code, isOutboundNumber)) return null;
        // The range itself is checked before the code is read.
        if (end is not 0 && end < start) return "неверный диапазон: конечная полка меньше начальной";
        if (!TryReadNumericShelfNumber(code!, out var number)) return "номер полки не распознан";
        return number >= start && (end is 0 || number <= end) ? null :
            $"полка {number} вне диапазона {(end is 0 ? $"от {start}" : $"{start}–{end}")}";
    }

    internal static bool IsValid(string source, string? code)
    {
        if (code is null) return false;
        // Wildberries codes are 1 to 4 digits.
        if (source is "wildberries") return Regex.IsMatch(code, @"\A[0-9]{1,4}\z", RegexOptions.CultureInvariant);
        if (source is not ("ozon" or "yandex")) return false;
        if (source is "ozon" && IsOzonNamedShelf(code)) return true;
        // Ozon and Yandex codes otherwise allow letters, digits, underscore and hyphen, up to 30
        // characters.
        return code.Length <= 30 && Regex.IsMatch(code, @"\A[\p{L}\p{N}_-]{1,30}\z", RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Returns "" for any rejected input. A DEFAULT_RETURN code keeps its last four digits:
    /// "DEFAULT_RETURN_0012345" becomes "2345". Other codes lose all whitespace and BOM characters
    /// and must pass the Yandex rule.
    /// </summary>
    internal static string NormalizeYandexShelf(string? value)
    {
        var code = value?.Trim() ?? "";
        if (code.Length is < 1 or > 160) return "";
        if (code.Contains("DEFAULT_RETURN", StringComparison.Ordinal))
        {
            // The prefix must start the code and be followed only by whitespace, BOM, underscore,
            // digits or hyphens.
            if (!Regex.IsMatch(code, @"\ADEFAULT_RETURN[\s\uFEFF_0-9-]*\z", RegexOptions.CultureInvariant)) return "";
            var digits = Regex.Replace(code, @"[^0-9]", "");
            return digits.Length < 4 ? "" : digits[^4..];
        }
        code = Regex.Replace(code, @"[\s\uFEFF]", "");
        return IsValid("yandex", code) ? code : "";
    }

    /// <summary>
    /// With includeSuffix false, "12-3" becomes "12"; any other shape is returned only trimmed.
    /// </summary>
    internal static string FormatDisplay(string code, bool includeSuffix)
    {
        code = code.Trim();
        return !includeSuffix && Regex.IsMatch(code, @"\A[0-9]+-[0-9]+\z", RegexOptions.CultureInvariant)
            ? code[..code.IndexOf('-')]
            : code;
    }

    internal static bool TryReadNumericShelfNumber(string code, out int shelfNumber)
    {
        shelfNumber = 0;
        if (IsOzonNamedShelf(code.Trim())) return false;
        // Reads the first digit run after an optional prefix of letters, underscores or hyphens
        // and ignores a "-digits" suffix, so "A12-3" gives 12. A run too large for int makes
        // TryParse return false.
        var match = Regex.Match(code.Trim(), @"\A[\p{L}_-]*(\d+)(?:-\d+)?\z", RegexOptions.CultureInvariant);
        return match.Success && int.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out shelfNumber);
    }
}
