/*
 * Builds short WAV tones in memory and plays them asynchronously through SoundPlayer as scan
 * feedback, so a failing audio device only silences sound. The success and error waves are encoded
 * once per process into static byte arrays. Each instance wraps them in read-only streams and
 * preloads two players in the constructor, while the task tone is rebuilt lazily whenever its
 * tone, volume or repeat count changes. One lock guards all players, so plays, rebuilds and
 * Dispose never interleave, and after Dispose every play call returns false.
 */
using System.Media;

namespace PVZScannerBridge;

/// <summary>Короткие системно-независимые сигналы о сканировании и ошибке; вывод звуковой карты изолирован.</summary>
internal sealed class AppFeedbackSounds : IDisposable
{
    internal const int SuccessDurationMs = 80;
    internal const int ErrorDurationMs = 280;

    /// <summary>
    /// Margin added to the task tone's length before it is handed to beforePlay; for example, a 600
    /// ms melody reports 1050 ms.
    /// </summary>
    internal const int OwnPlaybackSuppressionMs = 450;

    private static readonly byte[] SuccessWave = CreateWave(false);
    private static readonly byte[] ErrorWave = CreateWave(true);
    private MemoryStream? successStream;
    private MemoryStream? errorStream;
    private SoundPlayer? successPlayer;
    private SoundPlayer? errorPlayer;

    private MemoryStream? ozonStream;
    private SoundPlayer? ozonPlayer;
    /// <summary>
    /// Key of the currently built task wave; a mismatch in any of its three parts forces a rebuild.
    /// </summary>
    private (string Tone, int Volume, int RepeatCount) loadedOzonTone;
    private int ozonDurationMs;
    private bool disposed;
    private readonly object sync = new();

    internal AppFeedbackSounds()
    {
        // On other platforms the success and error players stay null, so TryPlay always returns
        // false.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            successStream = new MemoryStream(SuccessWave, writable: false);
            errorStream = new MemoryStream(ErrorWave, writable: false);
            successPlayer = new SoundPlayer(successStream) { LoadTimeout = 1000 };
            errorPlayer = new SoundPlayer(errorStream) { LoadTimeout = 1000 };
            successPlayer.Load();
            errorPlayer.Load();
            // Load with a 1000 ms timeout can return unfinished; a half-loaded pair is dropped
            // entirely, so short signals are either fully available or off.
            if (!successPlayer.IsLoadCompleted || !errorPlayer.IsLoadCompleted)
            {
                ReleasePlayers();
            }
        }
        catch (Exception)
        {
            // Системный аудиосервис может быть недоступен; звук тогда отключается.
            ReleasePlayers();
        }
    }

    /// <summary>
    /// The error length matches the encoded wave, 110 + 70 + 100 = 280 ms.
    /// </summary>
    internal static int ToneDurationMs(bool error) => error ? ErrorDurationMs : SuccessDurationMs;

    /// <summary>Сохраняет выбранную Ozon-мелодию в памяти и проигрывает её асинхронно.</summary>
    internal bool TryPlayOzon(OzonTaskPreferences prefs, Action<int> beforePlay)
    {
        // Volume 0 means silence: no wave is built and beforePlay is not called.
        if (prefs.Volume == 0)
        {
            return false;
        }
        var requested = (prefs.Tone, prefs.Volume, prefs.RepeatCount);
        lock (sync)
        {
            if (disposed)
            {
                return false;
            }
            try
            {
                // Also rebuilds when no player exists or the previous load did not complete; the
                // old player is stopped and its stream released before being replaced.
                if (loadedOzonTone.Tone != requested.Tone ||
                    loadedOzonTone.Volume != requested.Volume ||
                    loadedOzonTone.RepeatCount != requested.RepeatCount ||
                    ozonPlayer == null || !ozonPlayer.IsLoadCompleted)
                {
                    ozonPlayer?.Stop();
                    ozonPlayer?.Dispose();
                    ozonStream?.Dispose();
                    var (wave, duration) = FeedbackSoundWave.CreateOzon(
                        prefs.Tone, prefs.Volume, prefs.RepeatCount);
                    ozonStream = new MemoryStream(wave, writable: false);
                    ozonPlayer = new SoundPlayer(ozonStream) { LoadTimeout = 1000 };
                    ozonPlayer.Load();
                    loadedOzonTone = requested;
                    ozonDurationMs = duration;
                }
                // Runs inside the lock and before Play, so the caller learns the tone length plus
                // margin before sound starts; an exception here yields false without playing.
                beforePlay(ozonDurationMs + OwnPlaybackSuppressionMs);
                ozonPlayer.Play();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>Проигрывает заранее загруженный короткий сигнал.</summary>
    internal bool TryPlay(bool error)
    {
        lock (sync)
        {
            if (disposed)
            {
                return false;
            }
            var player = error ? errorPlayer : successPlayer;
            // Players released after a constructor failure or by Dispose are null and fail this
            // pattern.
            if (player is not { IsLoadCompleted: true, Stream: not null })
            {
                return false;
            }
            try
            {
                player.Play();
                return true;
            }
            catch (Exception)
            {
                // Звук является дополнительной обратной связью и не должен ломать сканирование.
                return false;
            }
        }
    }

    public void Dispose()
    {
        lock (sync)
        {
            if (disposed)
            {
                return;
            }
            // Set before releasing, so callers waiting on the lock see it and return false;
            // repeated Dispose calls do nothing.
            disposed = true;
            ReleasePlayers();
        }
    }

    private void ReleasePlayers()
    {
        // Stop and Dispose are tried separately for each player, so one failure does not stop the
        // others or the streams from being released.
        foreach (var player in new[] { successPlayer, errorPlayer, ozonPlayer })
        {
            try
            {
                player?.Stop();
            }
            catch (Exception)
            {
                // Освобождение остаётся best-effort.
            }
            try
            {
                player?.Dispose();
            }
            catch (Exception)
            {
                // Освобождение остаётся best-effort.
            }
        }
        successPlayer = null;
        errorPlayer = null;
        successStream?.Dispose();
        errorStream?.Dispose();
        ozonStream?.Dispose();
        ozonPlayer = null;
        ozonStream = null;
        successStream = null;
        errorStream = null;
    }

    /// <summary>
    /// Error signal: a 110 ms tone, 70 ms of silence (frequency 0), then a lower 100 ms tone.
    /// Success is a single 80 ms tone.
    /// </summary>
    internal static byte[] CreateWave(bool error)
    {
        (int Milliseconds, double Frequency)[] segments = error
            ? [
                (110, 440.0),
                (70, 0.0),
                (100, 330.0)]
            : [(SuccessDurationMs, 880.0)];
        return FeedbackSoundWave.Encode(segments, volume: 1.0);
    }
}
