/*
 * The page's messages through AuroraWindow's own dispatch (HandleAsync) to the parts the window
 * creates, as the program joins them.
 */
using System.Text.Json;
using PVZScannerBridge;
using static PVZScanner.Bridge.Tests.TestSupport;

namespace PVZScanner.Bridge.Tests;

public class HostTests
{
    internal static Task<object?> SendAsync(AuroraWindow window, object message) => window.HandleAsync(Json(message));

    [Fact]
    public void ConfigureMessageReachesTheBridge() => OnWindowThread(async () =>
    {
        using var window = new AuroraWindow(connectChrome: false);
        await SendAsync(window, new { type = "configure", key = "pvz", value = "ПВЗ Лесная 5" });
        Assert.Equal("ПВЗ Лесная 5", Read(window.Bridge.Snapshot()).GetProperty("pvz").GetString());
        var state = Read(window.State());
        Assert.Equal("ПВЗ Лесная 5", state.GetProperty("bridge").GetProperty("pvz").GetString());
        Assert.Equal("ozon", state.GetProperty("marketplace").GetString());
    });
}
