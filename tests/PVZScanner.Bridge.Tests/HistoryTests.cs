/*
 * Operation history through the page's messages (AuroraWindow.HandleAsync): a query filtered by
 * period, result and code finds the skipped number among a scanner run's entries and counts today,
 * an export writes the chosen rows as CSV with formula-like text guarded, and clearing empties the
 * journal.
 */
using System.Net;
using PVZScannerBridge;
using static PVZScanner.Bridge.Tests.BridgeTests;
using static PVZScanner.Bridge.Tests.HostTests;
using static PVZScanner.Bridge.Tests.PrintingJobsTests;
using static PVZScanner.Bridge.Tests.TestSupport;

namespace PVZScanner.Bridge.Tests;

public class HistoryTests
{
    [Fact]
    public void QueryFindsTheSkippedNumberAndCountsToday() => WithHost(async window =>
    {
        StartMonitoring(window);
        using var http = new HttpClient();
        var code = UniqueShelf();
        Assert.Equal(HttpStatusCode.OK, await PostShelfAsync(http, code));
        Assert.Equal(HttpStatusCode.OK, await PostShelfAsync(http, code));
        await Until(() => Jobs(window).Length == 2 && Jobs(window).Any(Finished));

        var filter = new { period = "today", status = "skipped", search = code };
        var reply = Read((await SendAsync(window, new { type = "history.query", filter }))!);
        var row = Assert.Single(reply.GetProperty("rows").EnumerateArray());
        Assert.Equal((code, "skipped"), (row.GetProperty("code").GetString(), row.GetProperty("result").GetString()));
        var metrics = reply.GetProperty("metrics");
        Assert.True(metrics.GetProperty("success").GetInt32() >= 3, "two scans and one sent label");
        Assert.True(metrics.GetProperty("skipped").GetInt32() >= 1);
    });

    [Fact]
    public void ExportWritesTheRowsWithFormulasGuarded() => WithHost(async window =>
    {
        window.Bridge.History.Add(new JournalEntry(DateTimeOffset.Now, "skipped", "=SUM(A1)", "=1+1", "ozon"));
        var csv = Path.Combine(DataHome, "history-export.csv");
        window.ChooseFile = _ => csv;
        await SendAsync(window, new { type = "history.export", filter = new { period = "today", search = "=1+1" } });
        var lines = File.ReadAllLines(csv);
        Assert.Equal(2, lines.Length);
        Assert.Equal("Дата и время;Номер;Источник;Маркетплейс;Результат;Комментарий", lines[0]);
        Assert.EndsWith(";\"'=1+1\";\"Принтер\";\"ozon\";\"Пропущено\";\"'=SUM(A1)\"", lines[1]);
    });

    [Fact]
    public void ClearEmptiesTheJournal() => WithHost(async window =>
    {
        window.Bridge.History.Add(new JournalEntry(DateTimeOffset.Now, "sent", "Отправлено", "555-1", "ozon"));
        await SendAsync(window, new { type = "history.clear" });
        var reply = Read((await SendAsync(window, new { type = "history.query", filter = new { period = "all" } }))!);
        Assert.Empty(reply.GetProperty("rows").EnumerateArray());
        Assert.False(reply.GetProperty("hasData").GetBoolean());
    });
}
