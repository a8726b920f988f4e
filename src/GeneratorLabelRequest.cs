/*
 * Turns a JSON generator request into an immutable record and validates it. Read runs its checks
 * in a fixed order: market, format, copies, data size, the Code 128 character set, the
 * market/kind/format template, and finally the paper size through Dimensions. The first check that
 * fails throws an ArgumentException whose message is meant for the user. The record also supplies
 * display titles for the market and kind, and a demo flag.
 */
namespace PVZScannerBridge;

internal sealed record GeneratorLabelRequest(
    string Market,
    string Kind,
    string Format,
    string Text,
    string Paper,
    bool Caption,
    int Copies
)
{
    internal (int widthMm, int heightMm) Dimensions => PaperDimensions(Paper);

    /// <summary>
    /// Matching is exact and case-sensitive. Any other string throws, "A4" included.
    /// </summary>
    internal static (int widthMm, int heightMm) PaperDimensions(string paper)
    {
        return paper switch
        {
            "30x20" => (30, 20),
            "40x30" => (40, 30),
            "40x40" => (40, 40),
            "43x25" => (43, 25),
            "50x30" => (50, 30),
            "58x30" => (58, 30),
            "58x40" => (58, 40),
            "60x40" => (60, 40),
            "75x50" => (75, 50),
            "75x120" => (75, 120),
            "100x50" => (100, 50),
            "A4 (210x297)" => (210, 297),
            _ => throw new ArgumentException("Выберите поддерживаемый формат этикетки."),
        };
    }

    internal static GeneratorLabelRequest Read(System.Text.Json.JsonElement root)
    {
        // Отсутствующее или нестроковое поле считается пустой строкой.
        static string ReadText(System.Text.Json.JsonElement e, string key) =>
            e.TryGetProperty(key, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
                ? v.GetString() ?? ""
                : "";

        var market = ReadText(root, "market");
        var kind = ReadText(root, "kind");
        var format = ReadText(root, "format");
        var text = ReadText(root, "text");
        var paper = ReadText(root, "paper");
        // Only a JSON true counts. A string such as "true", or a missing field, gives false.
        bool caption =
            root.TryGetProperty("caption", out var cap)
            && cap.ValueKind == System.Text.Json.JsonValueKind.True;
        // A missing field, a fraction, a string or an out-of-range number all become 0, which the
        // copies check then rejects.
        int copies =
            root.TryGetProperty("copies", out var c) && c.TryGetInt32(out var i) ? i : 0;
        if (market is not ("universal" or "ozon" or "wb" or "yandex"))
            throw new ArgumentException("Неизвестный режим генератора.");
        if (format is not ("barcode" or "qr"))
            throw new ArgumentException("Выберите Code 128 или QR.");
        if (copies is < 1 or > 20)
            throw new ArgumentException("Допустимо от 1 до 20 копий.");
        // The limit is counted in UTF-8 bytes. 256 ASCII characters pass, but only 128 Cyrillic
        // letters do, since each takes 2 bytes.
        if (string.IsNullOrEmpty(text) || System.Text.Encoding.UTF8.GetByteCount(text) > 256)
            throw new ArgumentException("Введите от 1 до 256 байт данных.");
        // Code 128 here allows 1–80 characters from space (0x20) to tilde (0x7E).
        if (
            format == "barcode"
            && (
                text.Length > 80
                || text.Any(ch => ch < ' ' || ch > '~')
            )
        )
            throw new ArgumentException(
                "Code 128 принимает до 80 печатных ASCII-символов. Для кириллицы выберите QR."
            );
        // Kind is checked only here. For "universal" the kind must equal the format.
        bool ok = (market, kind, format) switch
        {
            ("universal", "barcode", "barcode") => true,
            ("universal", "qr", "qr") => true,
            ("ozon", "product" or "order", "barcode") => true,
            ("wb", "product", "barcode") => true,
            ("wb", "box", "qr") => true,
            ("yandex", "order" or "cargo", "barcode") => true,
            _ => false,
        };
        if (!ok)
            throw new ArgumentException(
                "Выбранный тип кода не соответствует шаблону. Для произвольного QR выберите «Свой код»."
            );
        var request = new GeneratorLabelRequest(market, kind, format, text, paper, caption, copies);
        // Reading Dimensions throws for an unknown paper, so a paper error is reported only after
        // every other check passes.
        _ = request.Dimensions;
        return request;
    }

    /// <summary>
    /// "universal" and unknown markets give an empty title.
    /// </summary>
    internal string MarketTitle =>
        Market switch
        {
            "ozon" => "Ozon",
            "wb" => "Wildberries",
            "yandex" => "Яндекс Маркет",
            _ => "",
        };

    internal string KindTitle =>
        Kind switch
        {
            "product" => "Товар",
            "order" => "Заказ",
            "box" => "Короб",
            "cargo" => "Грузовое место",
            _ => "",
        };

    /// <summary>
    /// "DEMO" anywhere in the data, in any letter case, marks the request as a demo.
    /// </summary>
    internal bool IsDemo => Text.Contains("DEMO", StringComparison.OrdinalIgnoreCase);
}
