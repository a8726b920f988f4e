/*
 * Checks for, downloads and launches signed installer updates. All progress state lives in fields
 * that Snapshot turns into a plain object for display, and every step announces changes through
 * Changed. The expected order is CheckAsync, which fetches and RSA-verifies the manifest into
 * release; then DownloadAsync, which streams the installer into a .part file and checks it against
 * the signed size and SHA-256; then InstallVerifiedUpdate, which hashes again, backs up settings
 * and starts the file. The busy flag makes overlapping calls return without effect, and every
 * server address must pass EnsureAllowedUri.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using PVZScannerBridge.Updates;

namespace PVZScannerBridge;

internal sealed class UpdateClient : IDisposable
{
    private static readonly ReleaseChannel Channel = ReleaseChannel.ForProcess(RuntimeInformation.ProcessArchitecture);
    private static readonly Version CurrentVersion = Version.Parse(AppVersion.Display);
    private const string PublicKeyResource = "PVZScannerBridge.ReleasePublicKey.pem";
    /// <summary>
    /// These cap the bytes read for the manifest and for the installer; the installer cap also
    /// bounds the signed size that VerifyManifest accepts.
    /// </summary>
    private const long MaxManifestBytes = 64L * 1024;
    private const long MaxInstallerBytes = 700L * 1024 * 1024;
    private const int MaxNotes = 20;

    private readonly HttpClient client;
    private readonly string updatesDirectory;
    private readonly TimeSpan dataReadTimeout;
    private ReleasePayload? release;
    private string? downloadedFile;
    private bool busy;
    private bool downloading;
    private bool verifying;
    private int percent;
    private bool error;
    private string stage = "Готов к проверке";
    private string message = "Обновления проверяются на updates.example по защищённому соединению.";

    /// <summary>
    /// The handler follows no redirects, so any redirect ends as a non-200 error. It also does no
    /// decompression, so the byte counts compared with Content-Length and the signed size are raw
    /// bytes.
    /// </summary>
    public UpdateClient()
        : this(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = DecompressionMethods.None },
              Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PVZScannerBridge", "updates"),
              TimeSpan.FromSeconds(45))
    {
    }

    internal UpdateClient(HttpMessageHandler transport, string directory, TimeSpan readTimeout)
    {
        ArgumentNullException.ThrowIfNull(transport);
        // The read timeout must be above zero and at most ten minutes; the same value bounds every
        // single stream read in ReadChunkAsync.
        if (readTimeout <= TimeSpan.Zero || readTimeout > TimeSpan.FromMinutes(10))
            throw new ArgumentOutOfRangeException(nameof(readTimeout));
        client = new HttpClient(transport) { Timeout = TimeSpan.FromSeconds(45) };
        updatesDirectory = Path.GetFullPath(directory);
        dataReadTimeout = readTimeout;
    }

    public event Action? Changed;
    /// <summary>
    /// Handlers run synchronously on the thread performing the step, after every visible state
    /// change.
    /// </summary>
    private void Notify() => Changed?.Invoke();
    public void Dispose() => client.Dispose();

    public object Snapshot()
    {
        // While a check runs (busy but not downloading), the previous release is hidden so no
        // stale offer is shown; during a download it stays visible. An update is offered only when
        // its parsed version is strictly greater than the running one, for example 1.4.0 against
        // 1.3.9. downloadReady also needs the file to still be on disk.
        var current = busy && !downloading;
        var update = current || release is null || release.VersionParsed <= CurrentVersion ? null : release;
        return new
        {
            currentVersion = AppVersion.Display, stage, message, busy,
            downloading, verifying, percent, error,
            manifestVerified = !current && release is not null, updateAvailable = update is not null,
            downloadReady = update is not null && downloadedFile is not null && File.Exists(downloadedFile),
            newVersion = update?.Version ?? "", releaseDate = update?.PublishedUtc ?? "",
            bannerImage = update?.BannerImage, notes = update?.Notes ?? Array.Empty<string>()
        };
    }

    public async Task CheckAsync()
    {
        if (busy) return;
        busy = true; stage = "Проверка обновлений…";
        message = "Подключение к updates.example и проверка подписи релиза."; error = false; Notify();
        try
        {
            var parsed = VerifyManifest(await GetSmallFileAsync(new Uri(Channel.ManifestUrl), MaxManifestBytes));
            parsed.BannerImage = ReleaseBanner.ForDisplay(parsed.BannerWebp);
            // A cached download is kept only if the newly signed release names the same version
            // and hash; any change forces a new download.
            if (release is null || release.Version != parsed.Version || release.Sha256 != parsed.Sha256) downloadedFile = null;
            release = parsed;
            if (parsed.VersionParsed <= CurrentVersion)
            {
                stage = parsed.VersionParsed < CurrentVersion ? "Установленная версия новее" : "Последняя версия установлена";
                message = "На сервере нет версии новее установленной. Подпись проверена.";
            }
            else
            {
                stage = "Доступно обновление " + parsed.Version;
                var ready = downloadedFile is not null && File.Exists(downloadedFile);
                message = ready ? "Установщик уже загружен. Обновление готово к установке." : "Подлинность релиза подтверждена. Можно скачать установщик.";
            }
        }
        catch (Exception exception)
        {
            // Any failure, including a bad signature, clears the earlier release, so nothing stale
            // can be downloaded or installed afterwards.
            release = null; downloadedFile = null; error = true;
            stage = "Не удалось проверить обновления"; message = FriendlyError(exception);
        }
        finally { busy = false; Notify(); }
    }

    public async Task DownloadAsync()
    {
        // Does nothing unless a check produced a release newer than the running version.
        if (busy || release is null || release.VersionParsed <= CurrentVersion) return;
        busy = true; downloading = true; verifying = false; downloadedFile = null; error = false; percent = 0;
        stage = "Загрузка обновления…";
        message = "Скачиваем установщик с updates.example. После загрузки проверим контрольную сумму.";
        Notify();
        string? partial = null;
        try
        {
            Directory.CreateDirectory(updatesDirectory);
            var target = Path.Combine(updatesDirectory, Channel.InstallerName(release.Version));
            // A file already at the target name is reused only if its size and hash match the
            // release. The return still passes through finally, which resets the flags.
            if (File.Exists(target) && VerifyInstaller(target, release))
            {
                downloadedFile = target; percent = 100;
                stage = "Обновление загружено и проверено";
                message = "Контрольная сумма SHA-256 совпадает с подписанным релизом.";
                return;
            }
            // Data goes to a .part file, and the finally block deletes it unless it was verified
            // and moved. downloadedFile is set only after the moved file has passed verification.
            partial = target + ".part";
            using var response = await client.GetAsync(new Uri(release.InstallerUrl), HttpCompletionOption.ResponseHeadersRead);
            if (response.StatusCode != HttpStatusCode.OK)
                throw new InvalidOperationException("Сервер вернул HTTP " + (int)response.StatusCode + ".");
            // A Content-Length that disagrees with the signed size fails before any byte is
            // written. A missing header is allowed, and the running total check below covers it.
            if (response.Content.Headers.ContentLength is { } announced && announced != release.SizeBytes)
                throw new InvalidOperationException("Размер установщика на сервере отличается от подписанного релиза.");
            using var input = await response.Content.ReadAsStreamAsync();
            long total = 0;
            using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true))
            {
                var buffer = new byte[128 * 1024]; int read;
                while ((read = await ReadChunkAsync(input, buffer)) != 0)
                {
                    total += read;
                    // Stops as soon as more bytes arrive than were signed, instead of after the
                    // whole body.
                    if (total > release.SizeBytes || total > MaxInstallerBytes)
                        throw new InvalidOperationException("Получены лишние данные: размер установщика не совпадает.");
                    await output.WriteAsync(buffer.AsMemory(0, read));
                    // Progress is capped at 99, so 100 appears only after verification. For
                    // example, 50,000,000 of 200,000,000 bytes gives 25, and Changed fires only
                    // when the integer percent rises.
                    var currentPercent = (int)Math.Min(99, 100 * total / release.SizeBytes);
                    if (currentPercent > percent) { percent = currentPercent; Notify(); }
                }
            }
            // A stream that ends early, for example after 150,000,000 of 200,000,000 bytes, is
            // rejected here, because the loop only guards against too many bytes.
            if (total != release.SizeBytes)
                throw new InvalidOperationException("Скачивание прервано: получен неполный файл. Повторите загрузку.");
            verifying = true;
            stage = "Проверка файла обновления…";
            message = "Проверяем размер и контрольную сумму SHA-256 по подписанному релизу.";
            Notify();
            if (!VerifyInstaller(partial, release))
                throw new InvalidOperationException("Ошибка проверки SHA-256: файл повреждён или подменён.");
            // Any older file at the target name is overwritten. partial is cleared so the cleanup
            // in finally is skipped.
            File.Move(partial, target, true); partial = null;
            downloadedFile = target; percent = 100;
            stage = "Обновление загружено и проверено";
            message = "Можно установить после завершения текущей печати. Настройки сохранятся.";
        }
        catch (Exception exception)
        {
            error = true; downloadedFile = null;
            stage = "Ошибка загрузки"; message = FriendlyError(exception);
        }
        finally
        {
            if (partial is not null) { try { File.Delete(partial); } catch { } }
            verifying = false; downloading = false; busy = false; Notify();
        }
    }

    public bool InstallVerifiedUpdate()
    {
        if (busy || release is null || downloadedFile is null) return false;
        var installerStarted = false;
        try
        {
            // The file is hashed again because it may have changed on disk since the download.
            if (!VerifyInstaller(downloadedFile, release))
                throw new InvalidOperationException("Повторная проверка файла не пройдена. Скачайте обновление заново.");
            // This is set before the backup and the launch, so only a failed re-verification
            // clears downloadedFile; a failed backup or launch keeps the verified file for another
            // try.
            installerStarted = true;
            BackupLocalSettings();
            var process = Process.Start(new ProcessStartInfo(downloadedFile)
            {
                UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(downloadedFile) ?? updatesDirectory
            });
            if (process is null) throw new InvalidOperationException("Windows не запустила установщик.");
            stage = "Запущен установщик";
            message = "FendaNia Scanner закрывается. Следуйте инструкциям установщика.";
            error = false; Notify();
            return true;
        }
        catch (Exception exception)
        {
            if (!installerStarted) downloadedFile = null;
            stage = "Установка не запущена"; message = FriendlyError(exception); error = true; Notify();
            return false;
        }
    }

    private static string FriendlyError(Exception exception)
    {
        // Only GetSmallFileAsync throws an HttpRequestException carrying a status code, so the
        // not-published text applies to manifest 404s; installer HTTP errors arrive as
        // InvalidOperationException with their own message. A stalled read raises
        // TimeoutException, which is not an OperationCanceledException, so its own text is
        // returned.
        if (exception is HttpRequestException && exception.Data["StatusCode"] is HttpStatusCode.NotFound)
            return "Файл релиза ещё не опубликован по адресу " + Channel.ManifestUrl + ".";
        if (exception is HttpRequestException) return "Не удалось подключиться к серверу обновлений: " + exception.Message;
        if (exception is OperationCanceledException) return "Превышено время ожидания сервера обновлений. Повторите попытку.";
        return exception.Message;
    }

    private void BackupLocalSettings()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PVZScannerBridge");
        // The folder name has millisecond precision, so repeated installs get separate folders.
        // Missing files are skipped, and a copy that meets an existing file throws, which aborts
        // the launch.
        var folder = Path.Combine(root, "backups",
            "before-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(folder);
        foreach (var file in new[] { "settings.json", "print_queue.json", "shift_metrics.json" })
        {
            var source = Path.Combine(root, file);
            if (File.Exists(source)) File.Copy(source, Path.Combine(folder, file), false);
        }
    }

    private async Task<byte[]> GetSmallFileAsync(Uri uri, long limit)
    {
        EnsureAllowedUri(uri, manifest: true);
        using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
        if (response.StatusCode != HttpStatusCode.OK)
            throw new HttpRequestException("HTTP " + (int)response.StatusCode) { Data = { ["StatusCode"] = response.StatusCode } };
        if (response.Content.Headers.ContentLength is { } announced && announced > limit)
            throw new InvalidOperationException("Подписанный манифест слишком велик.");
        using var input = await response.Content.ReadAsStreamAsync();
        using var ms = new MemoryStream();
        var buffer = new byte[8192]; int read;
        while ((read = await ReadChunkAsync(input, buffer)) != 0)
        {
            // The running check covers responses with no Content-Length or a wrong one. For
            // example, with a 65,536-byte limit, a 65,537-byte body fails on its last chunk.
            if (ms.Length + read > limit) throw new InvalidOperationException("Манифест превышает допустимый размер.");
            ms.Write(buffer, 0, read);
        }
        return ms.ToArray();
    }

    private async Task<int> ReadChunkAsync(Stream input, Memory<byte> buffer)
    {
        // A fresh timeout for each read means the limit applies to silence between chunks, not to
        // the whole transfer. Only this timeout's own cancellation is turned into a
        // TimeoutException.
        using var timeout = new CancellationTokenSource(dataReadTimeout);
        try { return await input.ReadAsync(buffer, timeout.Token); }
        catch (OperationCanceledException ex) when (timeout.IsCancellationRequested)
        {
            throw new TimeoutException("Сервер обновлений перестал передавать данные. Проверьте соединение и повторите попытку.", ex);
        }
    }

    private static void EnsureAllowedUri(Uri uri, bool manifest)
    {
        // The address must be HTTPS to the fixed host on port 443, with no user info, query or
        // fragment. The manifest must sit at one exact path, while an installer may be any .exe
        // under /updates/releases/.
        if (uri.Scheme != Uri.UriSchemeHttps || uri.IdnHost != "updates.example" || !uri.IsDefaultPort ||
            uri.UserInfo.Length != 0 || uri.Fragment.Length != 0 || uri.Query.Length != 0)
            throw new InvalidOperationException("Недопустимый адрес сервера обновлений.");
        if (manifest ? uri.AbsolutePath != "/updates/" + Channel.ManifestRelativePath
                     : !uri.AbsolutePath.StartsWith("/updates/releases/", StringComparison.Ordinal) ||
                       !uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Недопустимый путь для файла обновления.");
    }

    private static ReleasePayload VerifyManifest(byte[] signedManifest)
    {
        using var document = JsonDocument.Parse(signedManifest);
        var root = document.RootElement;
        // The envelope carries base64 payload and signature strings; a missing property throws,
        // and malformed base64 throws FormatException.
        var payloadBytes = Convert.FromBase64String(root.GetProperty("payload").GetString() ?? "");
        var signature = Convert.FromBase64String(root.GetProperty("signature").GetString() ?? "");
        // A signature shorter than 256 bytes cannot come from an RSA key of 2048 bits or more, so
        // it is rejected before any key work.
        if (payloadBytes.Length <= 0 || payloadBytes.Length > 32 * 1024 || signature.Length < 256)
            throw new InvalidOperationException("Недопустимый формат подписанного релиза.");
        using var key = Assembly.GetExecutingAssembly().GetManifestResourceStream(PublicKeyResource)
            ?? throw new InvalidOperationException("В приложении отсутствует ключ проверки релизов.");
        using var reader = new StreamReader(key, Encoding.UTF8);
        var pem = reader.ReadToEnd();
        if (!pem.Contains("-----BEGIN PUBLIC KEY-----"))
            throw new InvalidOperationException("Ключ проверки релизов не настроен. Требуется новая сборка приложения.");
        using var rsa = RSA.Create();
        rsa.ImportFromPem(pem);
        // The signature is checked over the exact payload bytes before they are deserialized, so
        // every field used later comes from signed data.
        if (!rsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new CryptographicException("Цифровая подпись обновления недействительна. Установка запрещена.");
        var parsed = JsonSerializer.Deserialize<ReleasePayload>(payloadBytes);
        if (parsed is null || !Version.TryParse(parsed.Version, out var version) || version.Major < 1 || version.Minor < 0 || version.Build < 0 || version.Revision >= 0)
            throw new InvalidOperationException("Некорректная версия обновления.");
        parsed.VersionParsed = version;
        // Notes is tested for null despite its empty default, because an explicit JSON null
        // overrides that default.
        if (parsed.Sha256 is null || !Regex.IsMatch(parsed.Sha256, "^[a-fA-F0-9]{64}$") ||
            parsed.SizeBytes < 1024 || parsed.SizeBytes > MaxInstallerBytes ||
            parsed.Notes is null || parsed.Notes.Length > MaxNotes || parsed.Notes.Any(n => n.Length > 500))
            throw new InvalidOperationException("Некорректные поля подписанного релиза.");
        if (!Uri.TryCreate(parsed.InstallerUrl, UriKind.Absolute, out var installerUri))
            throw new InvalidOperationException("Не указан безопасный адрес установщика.");
        // The installer address must pass the same host and path rules before Channel.CheckPayload
        // receives the version, architecture and address.
        EnsureAllowedUri(installerUri, manifest: false);
        Channel.CheckPayload(parsed.Version, parsed.Architecture, parsed.InstallerUrl);
        return parsed;
    }

    private static bool VerifyInstaller(string file, ReleasePayload release)
    {
        using var input = File.OpenRead(file);
        // A size mismatch returns false without hashing. Convert.FromHexString accepts either
        // letter case, as the regex does, and the comparison takes the same time wherever the
        // bytes differ.
        if (input.Length != release.SizeBytes) return false;
        var hash = SHA256.HashData(input);
        var expected = Convert.FromHexString(release.Sha256);
        return CryptographicOperations.FixedTimeEquals(hash, expected);
    }

    /// <summary>
    /// The signed payload deserializes into these fields. BannerImage and VersionParsed are set
    /// after verification rather than read from JSON.
    /// </summary>
    private sealed class ReleasePayload
    {
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("architecture")] public string? Architecture { get; set; }
        [JsonPropertyName("publishedUtc")] public string PublishedUtc { get; set; } = "";
        [JsonPropertyName("notes")] public string[] Notes { get; set; } = Array.Empty<string>();
        [JsonPropertyName("bannerWebp")] public string? BannerWebp { get; set; }
        [JsonIgnore] public string? BannerImage { get; set; }
        [JsonPropertyName("installerUrl")] public string InstallerUrl { get; set; } = "";
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
        [JsonPropertyName("sizeBytes")] public long SizeBytes { get; set; }
        [JsonIgnore] public Version VersionParsed { get; set; } = new(0, 0, 0);
    }
}
