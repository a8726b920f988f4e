/*
 * Reads Wildberries shelf numbers off the screen. The user picks a screen region (clipped to the
 * screen); RefreshPreview reads only that region and keeps a small PNG preview of it for the page.
 * Recognition writes the module's embedded Windows OCR script (Windows.Media.Ocr) into a temp
 * folder and runs it with powershell.exe; the first 1–4 digit number it prints is the shelf code.
 * RecognizeRegionAsync does one whole pass over the live region for the host's timer.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace PVZScannerBridge.Marketplaces;

internal sealed class WildberriesModule : IDisposable
{
    private const int PreviewMaxWidth = 600;
    private const int PreviewMaxHeight = 300;
    private static readonly TimeSpan RecognitionTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Windows PowerShell 5.1 script: loads the WinRT OCR engine for the user's languages and
    /// prints the recognised text of -ProcessedImage, then of -Image, one line each.
    /// </summary>
    private const string OcrScript = """
        param([Parameter(Mandatory = $true)][string]$Image, [string]$ProcessedImage)
        $ErrorActionPreference = 'Stop'
        Add-Type -AssemblyName System.Runtime.WindowsRuntime
        $null = [Windows.Storage.StorageFile, Windows.Storage, ContentType = WindowsRuntime]
        $null = [Windows.Storage.Streams.IRandomAccessStream, Windows.Storage.Streams, ContentType = WindowsRuntime]
        $null = [Windows.Graphics.Imaging.BitmapDecoder, Windows.Graphics, ContentType = WindowsRuntime]
        $null = [Windows.Media.Ocr.OcrEngine, Windows.Foundation, ContentType = WindowsRuntime]
        $asTask = [System.WindowsRuntimeSystemExtensions].GetMethods() | Where-Object {
            $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and
            $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1' } | Select-Object -First 1
        function Await($operation, [Type]$type) {
            $task = $asTask.MakeGenericMethod($type).Invoke($null, @($operation))
            $null = $task.Wait(-1)
            $task.Result
        }
        $engine = [Windows.Media.Ocr.OcrEngine]::TryCreateFromUserProfileLanguages()
        if ($null -eq $engine) { throw 'Windows OCR engine is not available.' }
        foreach ($path in @($ProcessedImage, $Image) | Where-Object { $_ } | Select-Object -Unique) {
            $file = Await ([Windows.Storage.StorageFile]::GetFileFromPathAsync([IO.Path]::GetFullPath($path))) ([Windows.Storage.StorageFile])
            $stream = Await ($file.OpenAsync([Windows.Storage.FileAccessMode]::Read)) ([Windows.Storage.Streams.IRandomAccessStream])
            try {
                $decoder = Await ([Windows.Graphics.Imaging.BitmapDecoder]::CreateAsync($stream)) ([Windows.Graphics.Imaging.BitmapDecoder])
                $bitmap = Await ($decoder.GetSoftwareBitmapAsync()) ([Windows.Graphics.Imaging.SoftwareBitmap])
                Write-Output (Await ($engine.RecognizeAsync($bitmap)) ([Windows.Media.Ocr.OcrResult])).Text
            } finally { $stream.Dispose() }
        }
        """;

    private readonly Func<Rectangle> screenBounds;
    private readonly Func<Rectangle, Bitmap> capture;

    internal WildberriesModule() : this(() => SystemInformation.VirtualScreen, CaptureScreen) { }

    /// <summary>
    /// capture is called only with the chosen region and must return a new bitmap of its size.
    /// </summary>
    internal WildberriesModule(Func<Rectangle> screenBounds, Func<Rectangle, Bitmap> capture)
    {
        this.screenBounds = screenBounds;
        this.capture = capture;
    }

    /// <summary>
    /// The chosen region in screen coordinates, always inside the screen, or null.
    /// </summary>
    internal Rectangle? Region { get; private set; }
    internal string PreviewDataUri { get; private set; } = "";
    internal string PreviewAt { get; private set; } = "";
    /// <summary>
    /// Advances on every refresh that had a region, successful or not, so the page can tell a new
    /// preview (or a cleared one) from the old.
    /// </summary>
    internal long PreviewRevision { get; private set; }

    /// <summary>
    /// Clips the region to the screen; a region that falls off the screen means no region.
    /// </summary>
    internal void SetRegion(Rectangle region)
    {
        var clipped = Rectangle.Intersect(region, screenBounds());
        Region = clipped.Width > 0 && clipped.Height > 0 ? clipped : null;
    }

    /// <summary>
    /// Reads the region once. Without a region nothing is read and false is returned. A failed
    /// read clears the preview, so no stale image survives.
    /// </summary>
    internal bool RefreshPreview()
    {
        if (Region is not { } region) return false;
        PreviewRevision++;
        try
        {
            using var bitmap = capture(region);
            PreviewDataUri = "data:image/png;base64," + Convert.ToBase64String(CreatePreviewPng(bitmap));
            PreviewAt = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            return true;
        }
        catch (Exception)
        {
            PreviewDataUri = "";
            PreviewAt = "";
            return false;
        }
    }

    /// <summary>
    /// PNG of at most 600×300 keeping the aspect ratio; a smaller image keeps its exact pixels.
    /// </summary>
    internal static byte[] CreatePreviewPng(Bitmap source)
    {
        using var stream = new MemoryStream();
        var scale = Math.Min(1.0, Math.Min((double)PreviewMaxWidth / source.Width, (double)PreviewMaxHeight / source.Height));
        if (scale >= 1.0)
        {
            source.Save(stream, ImageFormat.Png);
            return stream.ToArray();
        }
        var width = Math.Max(1, Math.Min(PreviewMaxWidth, (int)Math.Round(source.Width * scale)));
        var height = Math.Max(1, Math.Min(PreviewMaxHeight, (int)Math.Round(source.Height * scale)));
        using var scaled = new Bitmap(width, height);
        using (var graphics = Graphics.FromImage(scaled))
        {
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.DrawImage(source, new Rectangle(0, 0, width, height));
        }
        scaled.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    /// <summary>
    /// One recognition pass over the live region: captures it once, saves it and a processed copy
    /// into a fresh temp folder, recognises them and deletes the folder. Null without a region.
    /// </summary>
    internal async Task<RecognitionResult?> RecognizeRegionAsync(CancellationToken cancellationToken)
    {
        if (Region is not { } region) return null;
        var folder = Path.Combine(Path.GetTempPath(), "PVZScannerBridge-WbOcr-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            var image = Path.Combine(folder, "region.png");
            var processed = Path.Combine(folder, "processed.png");
            using (var bitmap = capture(region))
            {
                bitmap.Save(image, ImageFormat.Png);
                using var copy = Preprocess(bitmap);
                copy.Save(processed, ImageFormat.Png);
            }
            return await RecognizeImagesAsync(image, processed, folder, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Runs the embedded OCR script from tempFolder with a 20 s limit. Errors come back as a
    /// result with an empty Code; cancellation kills the script and throws
    /// OperationCanceledException.
    /// </summary>
    internal static async Task<RecognitionResult> RecognizeImagesAsync(string image, string processedImage, string tempFolder, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string output, errors;
        int exitCode;
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            Directory.CreateDirectory(tempFolder);
            var script = Path.Combine(tempFolder, "wildberries-ocr.ps1");
            File.WriteAllText(script, OcrScript, new UTF8Encoding(true));
            var info = new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = tempFolder
            };
            foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", script,
                "-Image", Path.GetFullPath(image), "-ProcessedImage", Path.GetFullPath(processedImage) })
                info.ArgumentList.Add(argument);
            using var process = Process.Start(info) ?? throw new InvalidOperationException("powershell.exe не запустился.");
            limit.CancelAfter(RecognitionTimeout);
            using (limit.Token.Register(() => { try { process.Kill(); } catch (Exception) { } }))
            {
                var outputTask = process.StandardOutput.ReadToEndAsync();
                var errorTask = process.StandardError.ReadToEndAsync();
                output = await outputTask.ConfigureAwait(false);
                errors = await errorTask.ConfigureAwait(false);
                process.WaitForExit();
                exitCode = process.ExitCode;
            }
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            return new("", "Не удалось запустить powershell.exe: " + ex.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new("", "Ошибка распознавания: " + ex.Message);
        }
        cancellationToken.ThrowIfCancellationRequested();
        if (limit.IsCancellationRequested)
            return new("", $"Распознавание не уложилось в {RecognitionTimeout.TotalSeconds:0} с.");
        if (exitCode != 0)
            return new("", "Ошибка Windows OCR: " + (errors.Trim() is { Length: > 0 } text ? text : "код " + exitCode));
        var match = Regex.Match(output, @"(?<![0-9])[0-9]{1,4}(?![0-9])", RegexOptions.CultureInvariant);
        return match.Success && ShelfCodePolicy.IsValid("wildberries", match.Value)
            ? new(match.Value, "Распознан номер " + match.Value)
            : new("", "Номер не распознан");
    }

    public void Dispose()
    {
        Region = null;
        PreviewDataUri = "";
        PreviewAt = "";
    }

    private static Bitmap CaptureScreen(Rectangle region)
    {
        var bitmap = new Bitmap(region.Width, region.Height);
        try
        {
            using var graphics = Graphics.FromImage(bitmap);
            graphics.CopyFromScreen(region.Location, Point.Empty, region.Size);
            return bitmap;
        }
        catch
        {
            bitmap.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Grayscale, twice the size and with doubled contrast around mid-grey, which OCR reads better.
    /// </summary>
    private static Bitmap Preprocess(Bitmap source)
    {
        const float contrast = 2f;
        float[] gray = [0.299f * contrast, 0.587f * contrast, 0.114f * contrast];
        var offset = 0.5f * (1 - contrast);
        using var attributes = new ImageAttributes();
        attributes.SetColorMatrix(new ColorMatrix([
            [gray[0], gray[0], gray[0], 0, 0],
            [gray[1], gray[1], gray[1], 0, 0],
            [gray[2], gray[2], gray[2], 0, 0],
            [0, 0, 0, 1, 0],
            [offset, offset, offset, 0, 1]]));
        var result = new Bitmap(source.Width * 2, source.Height * 2);
        using var graphics = Graphics.FromImage(result);
        graphics.Clear(Color.White);
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.DrawImage(source, new Rectangle(0, 0, result.Width, result.Height),
            0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
        return result;
    }

    internal sealed record RecognitionResult(string Code, string Message);
}
