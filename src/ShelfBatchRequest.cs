/*
 * Turns a JSON batch request into a checked list of shelf numbers, a paper name and a copy count
 * for label printing. The shelves come either from a "range" (start and end) or from a free-text
 * "list". Each number is parsed by ReadNumber and sent back as a plain decimal string. Bad input
 * of any kind throws ArgumentException with a user-facing message.
 */
using System.Globalization;
using System.Text.Json;

namespace PVZScannerBridge;

internal sealed record ShelfBatchRequest(string[] Numbers, string Paper, int Copies)
{
    internal const int MaxNumbers = 1000;
    /// <summary>
    /// Accepts only 1 to 6 ASCII digits, so the value is at most 999999 and cannot overflow int.
    /// Zero is rejected ("000" parses to 0), and leading zeros are dropped ("007" becomes 7).
    /// </summary>
    private static int ReadNumber(string input)
    {
        if (input.Length < 1 || input.Length > 6 ||
            input.Any(static c => !char.IsAsciiDigit(c)) ||
            !int.TryParse(input, NumberStyles.None, CultureInfo.InvariantCulture, out var number) || number < 1)
            throw new ArgumentException("Введите номера полок от 1 до 999 999.");
        return number;
    }
    internal static ShelfBatchRequest Read(JsonElement root)
    {
        // A missing or non-string property reads as "", which ReadNumber then rejects.
        string ReadText(string key) => root.TryGetProperty(key, out var value) && value.ValueKind is JsonValueKind.String ? value.GetString() ?? "" : "";
        var paper = ReadText("paper");
        // The returned dimensions are discarded; the call is made only for the paper name.
        GeneratorLabelRequest.PaperDimensions(paper);
        // The value must be a JSON number that fits in Int32 and lies in 1..20; a value such as
        // 2.5 fails TryGetInt32.
        if (!root.TryGetProperty("copies", out var copiesElement) || copiesElement.ValueKind is not JsonValueKind.Number || !copiesElement.TryGetInt32(out var copies) || copies is < 1 or > 20)
            throw new ArgumentException("Укажите от 1 до 20 копий на полку.");
        int[] numbers;
        switch (ReadText("mode"))
        {
            case "range":
                var start = ReadNumber(ReadText("start").Trim());
                var end = ReadNumber(ReadText("end").Trim());
                if (end < start) throw new ArgumentException("Конец диапазона должен быть не меньше начала.");
                // The range is inclusive, so 1..1000 gives 999 and passes as 1000 shelves, while
                // 1..1001 is rejected.
                if (end - start >= MaxNumbers) throw new ArgumentException("Выберите до 1 000 полок за раз.");
                numbers = Enumerable.Range(start, end - start + 1).ToArray();
                break;
            case "list":
                var list = ReadText("list");
                // The length cap bounds the work before splitting.
                if (list.Length > 12000) throw new ArgumentException("Список слишком длинный. Выберите до 1 000 полок за раз.");
                // Commas, semicolons and any whitespace all separate entries. Distinct keeps the
                // first occurrence in order, so "5, 05" yields a single 5, and the count limit
                // applies after this de-duplication.
                numbers = list.Replace(',', ' ').Replace(';', ' ')
                    .Split(null as char[], StringSplitOptions.RemoveEmptyEntries).Select(ReadNumber).Distinct().ToArray();
                if (numbers.Length == 0) throw new ArgumentException("Добавьте номера полок в список.");
                if (numbers.Length > MaxNumbers) throw new ArgumentException("Выберите до 1 000 полок за раз.");
                break;
            default: throw new ArgumentException("Выберите диапазон или список полок.");
        }
        return new(numbers.Select(n => n.ToString(CultureInfo.InvariantCulture)).ToArray(), paper, copies);
    }
}
