/*
 * Decides which of three marketplace sources may currently deliver shelf codes, and runs a
 * self-test of the OCR path, the region preview and that gate. MarketplaceIngress keeps one
 * immutable GateState. Writers build a new record under a lock and publish it with Volatile.Write,
 * while readers take a single Volatile.Read, so the running flag, source and ticket are always
 * seen together. A ticket is issued only while the gate is running with a source selected, and
 * every switch, stop or restart replaces it, so a ticket held by a caller stops being accepted.
 * The self-test drives these transitions and always writes a JSON report, whether or not it
 * passes.
 */
using System.Drawing;
using PVZScannerBridge.Marketplaces;

namespace PVZScannerBridge;

internal sealed class MarketplaceIngress
{
    private readonly object sync = new();
    /// <summary>
    /// An empty Source means every source is off; an empty Ticket means no session exists.
    /// </summary>
    private sealed record GateState(bool Running, string Source, string Ticket);
    /// <summary>
    /// The gate starts stopped, with a default source and no ticket.
    /// </summary>
    private GateState state = new(false, "ozon", "");

    private GateState Current => Volatile.Read(ref state);
    internal string ActiveSource => Current.Source;
    internal bool OzonEnabled => Current.Source == "ozon";
    internal bool YandexEnabled => Current.Source == "yandex";
    internal bool WildberriesEnabled => Current.Source == "wildberries";
    internal bool Running => Current.Running;
    /// <summary>
    /// Each session getter returns the ticket only for the active source and an empty string
    /// otherwise, so a caller cannot obtain another source's ticket.
    /// </summary>
    internal string OzonSession
    {
        get { var snapshot = Current; return snapshot.Source == "ozon" ? snapshot.Ticket : ""; }
    }
    internal string YandexSession
    {
        get { var snapshot = Current; return snapshot.Source == "yandex" ? snapshot.Ticket : ""; }
    }
    internal string WildberriesSession
    {
        get { var snapshot = Current; return snapshot.Source == "wildberries" ? snapshot.Ticket : ""; }
    }

    /// <summary>
    /// The "N" format gives 32 hex digits, which is the exact length IsCurrent requires.
    /// </summary>
    private static string Ticket(bool active) => active ? Guid.NewGuid().ToString("N") : "";

    /// <summary>
    /// Always issues a fresh ticket, even when already running, so a second Start invalidates the
    /// first ticket. With no source selected the ticket stays empty.
    /// </summary>
    internal void Start()
    {
        lock (sync)
        {
            var snapshot = Current;
            Volatile.Write(ref state, new GateState(true, snapshot.Source,
                Ticket(snapshot.Source.Length > 0)));
        }
    }

    internal void Stop()
    {
        lock (sync)
        {
            var snapshot = Current;
            // Stopping invalidates the current capture ownership.
            Volatile.Write(ref state, new GateState(false, snapshot.Source, ""));
        }
    }

    /// <summary>
    /// Returns the tickets revoked by the change; enabling one source replaces the previous one, so
    /// at most one source is ever active.
    /// </summary>
    internal string[] Enable(string source, bool enabled)
    {
        if (source != "ozon" && source != "yandex" && source != "wildberries")
            throw new ArgumentException("Неизвестный модуль.", nameof(source));
        lock (sync)
        {
            var previous = Current;
            // Example: with A active, Enable(B, true) gives B and returns A's old ticket.
            // Enable(A, false) gives an empty source and also returns A's ticket. Enable(B, false)
            // or Enable(A, true) leave A in place, so they return an empty array and keep the
            // ticket.
            var next = enabled ? source : previous.Source == source ? "" : previous.Source;
            if (next == previous.Source) return [];
            Volatile.Write(ref state, new GateState(
                previous.Running, next, Ticket(previous.Running && next.Length > 0)));
            // While the gate is stopped no ticket exists, so nothing is reported as revoked.
            return previous.Ticket.Length == 0 ? [] : [previous.Ticket];
        }
    }

    /// <summary>
    /// An empty or wrong-length ticket never matches. A stopped gate or an empty source also
    /// rejects everything, even if the strings happen to be equal.
    /// </summary>
    internal bool IsCurrent(string source, string ticket) {
        var snapshot = Current;
        return snapshot.Running && snapshot.Source.Length > 0 && source == snapshot.Source &&
            ticket.Length == 32 && ticket == snapshot.Ticket;
    }
    /// <summary>
    /// Same as IsCurrent but without the source check, so it tells whether a ticket is live for
    /// whichever source is active.
    /// </summary>
    internal bool IsCurrentAutomaticTicket(string ticket) {
        var snapshot = Current;
        return snapshot.Running && snapshot.Source.Length > 0 && ticket.Length == 32 &&
            ticket == snapshot.Ticket;
    }
    /// <summary>
    /// Code validation is delegated per source to ShelfCodePolicy and only reached for a live
    /// ticket.
    /// </summary>
    internal bool Accepts(string source, string ticket, string code) =>
        IsCurrent(source, ticket) && ShelfCodePolicy.IsValid(source, code);
}

/// <summary>
/// Returns 0 on success and 1 on failure, for use as a process exit code.
/// </summary>
internal static class MarketplaceSelfTest
{
    internal static async Task<int> RunAsync(string reportPath)
    {
        // A unique folder per run keeps concurrent runs from sharing files.
        var temp = Path.Combine(Path.GetTempPath(), "FendaNia-PublishedOcrTest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        var passed = false;
        var previewVerified = false;
        string? error = null;
        try
        {
            // The text is drawn in black on white, and the recognized code must equal it exactly.
            var image = Path.Combine(temp, "synthetic.png");
            using (var bitmap = new Bitmap(600, 260))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.White);
                    graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    using var font = new Font("Segoe UI", 64, FontStyle.Bold, GraphicsUnit.Pixel);
                    graphics.DrawString("1234", font, Brushes.Black, 35, 25);
                    bitmap.Save(image, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            var result = await WildberriesModule.RecognizeImagesAsync(image, image, temp, default);
            if (result.Code != "1234") throw new InvalidOperationException(result.Message);

            VerifySyntheticPreview();
            previewVerified = true;

            var gate = new MarketplaceIngress();
            gate.Start();
            // Right after Start, the default source must accept a code with its own session.
            if (!gate.Accepts("ozon", gate.OzonSession, "777-33"))
                throw new InvalidOperationException("Published OZON default failed.");
            // Each step switches from the previous source to a different one, so the six steps
            // cover every ordered pair of the three sources once.
            foreach (var source in new[] {
                "yandex", "wildberries", "ozon",
                "wildberries", "yandex", "ozon" })
            {
                var before = gate.ActiveSource;
                var oldTicket = SessionFor(gate, before);
                var revoked = gate.Enable(source, true);
                // A step passes only if exactly the old ticket was revoked, it is now rejected,
                // the new session is accepted and exactly one source reports enabled.
                if (gate.ActiveSource == source && revoked.Length == 1 &&
                    revoked[0] == oldTicket && !gate.IsCurrentAutomaticTicket(oldTicket) &&
                    !gate.Accepts(before, oldTicket, result.Code) &&
                    gate.Accepts(source, SessionFor(gate, source), result.Code) &&
                    new[] { gate.OzonEnabled, gate.YandexEnabled, gate.WildberriesEnabled }.Count(enabled => enabled) == 1)
                    continue;
                throw new InvalidOperationException("Published exclusive switch failed: " + before + " -> " + source);
            }
            // Disabling the active source must leave no source active and kill its ticket.
            var offSession = gate.OzonSession;
            gate.Enable("ozon", false);
            if (gate.ActiveSource.Length != 0 || gate.IsCurrentAutomaticTicket(offSession))
                throw new InvalidOperationException("Published all-off selection failed.");
            gate.Enable("wildberries", true);
            var session = gate.WildberriesSession;
            if (!gate.Accepts("wildberries", session, result.Code))
                throw new InvalidOperationException("Published OCR ingress failed.");
            gate.Stop();
            if (gate.Accepts("wildberries", session, result.Code))
                throw new InvalidOperationException("Published stop gate failed.");
            // Restarting issues a new ticket, so a session captured before Stop cannot be
            // replayed.
            gate.Start();
            if (gate.Accepts("wildberries", session, result.Code))
                throw new InvalidOperationException("Published stale replay guard failed.");
            passed = true;
        }
        catch (Exception ex) { error = ex.Message; }
        finally
        {
            // The folder is deleted only if its full path still starts with the expected prefix
            // under the temp directory.
            var fullTemp = Path.GetFullPath(temp);
            var allowedTemp = Path.Combine(Path.GetFullPath(Path.GetTempPath()), "FendaNia-PublishedOcrTest-");
            if (fullTemp.StartsWith(allowedTemp, StringComparison.OrdinalIgnoreCase)) Directory.Delete(fullTemp, true);
        }
        // The report is written after cleanup on every outcome. Most flags simply mirror passed,
        // and the counts and bounds are fixed values that match the checks above.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(reportPath))!);
        await File.WriteAllTextAsync(reportPath, System.Text.Json.JsonSerializer.Serialize(
            new { version = AppVersion.Display, passed, executable = Environment.ProcessPath,
                embedded_windows_ocr_script_executed = passed, actual_windows_ocr = passed,
                ozon_toggle_sessions_verified = passed, mutual_exclusion_verified = passed,
                directed_switch_cases = 6, selected_region_preview_verified = previewVerified,
                preview_maximum_width = 600, preview_maximum_height = 300,
                synthetic_image = true, real_screen_captured = false, physical_printing = false,
                captured_at_utc = DateTimeOffset.UtcNow, error }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        return passed ? 0 : 1;
    }

    /// <summary>
    /// A fake desktop is painted red with a lime selection. The capture callback fails on any other
    /// rectangle, counts reads and can be told to fail, which lets the test check bounds, caching
    /// and how failures are handled.
    /// </summary>
    private static void VerifySyntheticPreview()
    {
        using var desktop = new Bitmap(800, 400);
        var selected = new Rectangle(120, 80, 160, 70);
        using (var graphics = Graphics.FromImage(desktop))
        {
            graphics.Clear(Color.Red);
            graphics.FillRectangle(Brushes.Lime, selected);
        }
        var reads = 0;
        var fail = false;
        using var module = new WildberriesModule(() => new Rectangle(0, 0, 800, 400), rect =>
        {
            if (rect != selected) throw new InvalidOperationException("Preview requested pixels outside selection.");
            reads++;
            if (fail) throw new InvalidOperationException("Synthetic read failure.");
            return desktop.Clone(rect, desktop.PixelFormat);
        });
        // Before a region is set, a refresh must fail without reading any pixels.
        if (module.RefreshPreview() || reads != 0) throw new InvalidOperationException("Preview read without a region.");
        module.SetRegion(selected);
        if (!module.RefreshPreview() || reads != 1 || module.PreviewAt.Length != 8)
            throw new InvalidOperationException("Published diagnostic preview failed.");
        // The data-URI prefix is stripped before base64 decoding.
        var bytes = Convert.FromBase64String(module.PreviewDataUri["data:image/png;base64,".Length..]);
        using (var result = new MemoryStream(bytes))
        using (var preview = new Bitmap(result))
        {
            if (preview.Size != selected.Size) throw new InvalidOperationException("Preview enlarged selected pixels.");
            for (var y = 0; y < preview.Height; y++)
                for (var x = 0; x < preview.Width; x++)
                    if (preview.GetPixel(x, y).ToArgb() != Color.Lime.ToArgb())
                        throw new InvalidOperationException("Preview contains pixels outside selection.");
        }
        // After a failed read, the old preview must be cleared and the revision advanced, so no
        // stale image survives.
        var revision = module.PreviewRevision;
        fail = true;
        if (module.RefreshPreview() || module.PreviewDataUri.Length != 0 || module.PreviewAt.Length != 0 ||
            module.PreviewRevision <= revision)
            throw new InvalidOperationException("Preview retained stale pixels after failed refresh.");
        // A 1600x800 image must come out at 600x300, the preview bound recorded in the report.
        using var oversized = new Bitmap(1600, 800);
        using var bounded = new MemoryStream(WildberriesModule.CreatePreviewPng(oversized));
        using var clipped = new Bitmap(bounded);
        if (clipped.Size != new Size(600, 300)) throw new InvalidOperationException("Preview dimension bound failed.");
    }

    /// <summary>
    /// Any name other than the first two falls through to the third getter, including an empty
    /// source.
    /// </summary>
    private static string SessionFor(MarketplaceIngress gate, string source) =>
        source == "ozon" ? gate.OzonSession :
            source == "yandex" ? gate.YandexSession : gate.WildberriesSession;
}
