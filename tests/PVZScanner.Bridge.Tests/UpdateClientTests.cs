/*
 * UpdateClient against the update server's stand-in (stubs/update-server/server.py): a newer signed
 * release is offered, downloaded and verified; a manifest signed by another key and an installer
 * that differs from the signed hash are both refused. The transport sends the client's
 * https://updates.example/... requests to the stand-in on 127.0.0.1, and every test uses its own
 * temporary updates folder.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using PVZScannerBridge;

namespace PVZScanner.Bridge.Tests;

/// <summary>
/// Each test starts its own update server process, points an UpdateClient at it through
/// LoopbackTransport with a 10-second timeout, and reads results from the client's Snapshot. xUnit
/// creates a new instance for every test, so each test gets a fresh folder, and Dispose removes it.
/// </summary>
public sealed class UpdateClientTests : IDisposable
{
    private readonly string directory = Path.Combine(Path.GetTempPath(), "pvz-update-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// A missing folder is ignored, so a test that never caused the folder to be created still ends
    /// cleanly; any other error from the delete propagates.
    /// </summary>
    public void Dispose()
    {
        try { Directory.Delete(directory, true); } catch (DirectoryNotFoundException) { }
    }

    /// <summary>
    /// The snapshot message is passed as the assertion text, so an unexpected error shows its
    /// reason. After the download, the file's SHA-256 must equal the sha256 field inside the signed
    /// manifest payload.
    /// </summary>
    [Fact]
    public async Task NewerSignedReleaseIsOfferedDownloadedAndVerified()
    {
        using var server = new StandInServer();
        using var client = new UpdateClient(new LoopbackTransport(server.Port), directory, TimeSpan.FromSeconds(10));
        await client.CheckAsync();
        var checkedState = Read(client);
        Assert.False(checkedState.GetProperty("error").GetBoolean(), checkedState.GetProperty("message").GetString());
        Assert.True(checkedState.GetProperty("updateAvailable").GetBoolean());
        Assert.Equal("9.9.9", checkedState.GetProperty("newVersion").GetString());

        await client.DownloadAsync();
        var state = Read(client);
        Assert.False(state.GetProperty("error").GetBoolean(), state.GetProperty("message").GetString());
        Assert.True(state.GetProperty("downloadReady").GetBoolean());
        Assert.Equal(100, state.GetProperty("percent").GetInt32());
        var file = Path.Combine(directory, "PVZyeScanner-Setup-9.9.9-x64.exe");
        using var sha = SHA256.Create();
        // BitConverter gives upper-case pairs joined by dashes, for example bytes AB 01 give
        // "AB-01". Removing the dashes and lowering the case gives "ab01", the form compared with
        // the signed value.
        Assert.Equal(await server.SignedSha256Async(), BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant());
    }

    /// <summary>
    /// A bad signature must leave no update offered and an empty newVersion, not only set the error
    /// flag.
    /// </summary>
    [Fact]
    public async Task ManifestSignedByAnotherKeyIsRefused()
    {
        using var server = new StandInServer("--foreign-key");
        using var client = new UpdateClient(new LoopbackTransport(server.Port), directory, TimeSpan.FromSeconds(10));
        await client.CheckAsync();
        var state = Read(client);
        Assert.True(state.GetProperty("error").GetBoolean());
        Assert.Equal("Цифровая подпись обновления недействительна. Установка запрещена.", state.GetProperty("message").GetString());
        Assert.False(state.GetProperty("updateAvailable").GetBoolean());
        Assert.Equal("", state.GetProperty("newVersion").GetString());
    }

    /// <summary>
    /// The manifest is valid, so the check offers the update; only the downloaded bytes mismatch.
    /// After the refusal, neither a finished .exe nor a partial .part file may remain in the
    /// updates folder.
    /// </summary>
    [Fact]
    public async Task InstallerDifferentFromSignedHashIsRefusedAndNotKept()
    {
        using var server = new StandInServer("--corrupt-installer");
        using var client = new UpdateClient(new LoopbackTransport(server.Port), directory, TimeSpan.FromSeconds(10));
        await client.CheckAsync();
        Assert.True(Read(client).GetProperty("updateAvailable").GetBoolean());
        await client.DownloadAsync();
        var state = Read(client);
        Assert.True(state.GetProperty("error").GetBoolean());
        Assert.Equal("Ошибка проверки SHA-256: файл повреждён или подменён.", state.GetProperty("message").GetString());
        Assert.False(state.GetProperty("downloadReady").GetBoolean());
        Assert.Empty(Directory.GetFiles(directory, "*.exe"));
        Assert.Empty(Directory.GetFiles(directory, "*.part"));
    }

    /// <summary>
    /// SerializeToElement&lt;object&gt; serialises the snapshot's runtime type, so all of its
    /// properties appear, whatever type Snapshot declares.
    /// </summary>
    private static JsonElement Read(UpdateClient client) => JsonSerializer.SerializeToElement<object>(client.Snapshot());

    /// <summary>
    /// Rewrites https://updates.example/... to http://127.0.0.1:port/... and follows no redirects.
    /// </summary>
    private sealed class LoopbackTransport : DelegatingHandler
    {
        private readonly int port;

        /// <summary>
        /// The inner handler follows no redirects and uses no proxy or cookies, so each request
        /// goes straight to loopback and any redirect response reaches the client as is.
        /// </summary>
        public LoopbackTransport(int port)
            : base(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false, UseCookies = false }) => this.port = port;

        /// <summary>
        /// Any host other than the expected one fails the test here. UriBuilder keeps the path and
        /// query and changes only the scheme, host and port.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var uri = request.RequestUri!;
            Assert.Equal("updates.example", uri.Host);
            request.RequestUri = new UriBuilder(uri) { Scheme = "http", Host = "127.0.0.1", Port = port }.Uri;
            return base.SendAsync(request, cancellationToken);
        }
    }

    /// <summary>
    /// A running stubs/update-server/server.py on a free loopback port; Dispose ends it.
    /// </summary>
    private sealed class StandInServer : IDisposable
    {
        private readonly Process process;

        public int Port { get; }

        /// <summary>
        /// Walks up from the test binaries to the folder holding stubs, and throws
        /// DirectoryNotFoundException at the filesystem root. It prefers /usr/bin/python3, else
        /// python3 from PATH. With --port 0 the script picks a free port and must print it as its
        /// first output line.
        /// </summary>
        public StandInServer(params string[] options)
        {
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(root.FullName, "stubs"))) root = root.Parent ?? throw new DirectoryNotFoundException("stubs");
            var script = Path.Combine(root.FullName, "stubs", "update-server", "server.py");
            var python = File.Exists("/usr/bin/python3") ? "/usr/bin/python3" : "python3";
            var start = new ProcessStartInfo(python, "\"" + script + "\" --port 0 " + string.Join(" ", options))
            {
                UseShellExecute = false, RedirectStandardOutput = true
            };
            process = Process.Start(start) ?? throw new InvalidOperationException("python3 did not start.");
            var line = process.StandardOutput.ReadLine();
            // The constructor is failing, so the caller's using never receives this object; the
            // process is ended here, or it would keep running.
            if (!int.TryParse(line, out var port))
            {
                Dispose();
                throw new InvalidOperationException("The update server stand-in printed no port: " + line);
            }
            Port = port;
        }

        /// <summary>
        /// The sha256 field of the payload the stand-in signed.
        /// </summary>
        public async Task<string> SignedSha256Async()
        {
            // Fetches the manifest directly over loopback with its own HttpClient, bypassing the
            // client under test, so the expected hash does not depend on that client.
            using var http = new HttpClient(new HttpClientHandler { UseProxy = false });
            var manifest = JsonDocument.Parse(await http.GetStringAsync("http://127.0.0.1:" + Port + "/updates/manifest-x64.json"));
            // The manifest's payload field is base64-encoded JSON, and sha256 is read from the
            // decoded document.
            var payload = Convert.FromBase64String(manifest.RootElement.GetProperty("payload").GetString()!);
            return JsonDocument.Parse(payload).RootElement.GetProperty("sha256").GetString()!;
        }

        public void Dispose()
        {
            // Kills the process only if it is still running and waits up to five seconds for it to
            // end. InvalidOperationException is swallowed so that disposing still completes when
            // the process cannot be queried.
            try { if (!process.HasExited) { process.Kill(); process.WaitForExit(5000); } } catch (InvalidOperationException) { }
            process.Dispose();
        }
    }
}
