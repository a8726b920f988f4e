/*
 * Describes one label print job as a mutable entry for System.Text.Json, with non-null string
 * defaults for its text fields.
 */
using System.Text.Json.Serialization;

namespace PVZScannerBridge;

internal sealed class PrintJobEntry
{
    /// <summary>
    /// Each new entry gets a GUID as 32 hex digits without dashes.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Code { get; set; } = "";
    /// <summary>
    /// Written to JSON only when true.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsOzonOutboundNumber { get; set; }
    public string Source { get; set; } = "Автоматически";
    public string Session { get; set; } = "";
    public string Status { get; set; } = "pending";
    public string Details { get; set; } = "";
    public string Printer { get; set; } = "";
    public string Marketplace { get; set; } = "";
    public string Paper { get; set; } = "";
    public string DisplayCode { get; set; } = "";
    public string ReprintDisplayCode { get; set; } = "";
    public bool? IsShelfRepeat { get; set; }
    /// <summary>
    /// Left out of the JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ShelfBatchPrint? ShelfBatch { get; set; }
    public string PreviewPng { get; set; } = "";
    /// <summary>
    /// Both timestamps use local time with no offset and default to the moment the entry is
    /// created.
    /// </summary>
    public string CreatedAt { get; set; } = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
    public string UpdatedAt { get; set; } = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
    public int? Attempts { get; set; }
}
