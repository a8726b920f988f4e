/*
 * Builds in-memory WAV data for scan feedback. CreateOzon takes one of two embedded voice
 * recordings, scales its 16-bit samples by a volume percentage, and repeats it with silent gaps.
 * Encode synthesizes a sequence of enveloped sine notes into a mono 16-bit PCM file.
 */
using System.Buffers.Binary;

namespace PVZScannerBridge;

internal static class FeedbackSoundWave
{
    private const int SampleRate = 44_100;
    private const double PeakAmplitude = 0.085d;
    internal const int OzonRepeatGapMs = 320;
    private const int WaveHeaderSize = 44;
    /// <summary>
    /// 44100 samples per second times 2 bytes per mono 16-bit sample.
    /// </summary>
    private const int ByteRate = 88_200;
    internal static bool IsOzonTone(string tone) => tone is "alice" or "victor";
    /// <summary>
    /// Each recording is read from the assembly on first use and then cached for the life of the
    /// process.
    /// </summary>
    private static readonly Lazy<byte[]> Alice = new(() => ReadVoice("alice"));
    private static readonly Lazy<byte[]> Victor = new(() => ReadVoice("victor"));

    /// <summary>
    /// With repeatCount 1 the gap term is zero and the output is one scaled copy. The header is
    /// reused from the recording, so its layout must be the canonical 44 bytes.
    /// </summary>
    internal static (byte[] Value, int Milliseconds) CreateOzon(string tone, int volume, int repeatCount)
    {
        var source = tone switch { "alice" => Alice.Value, "victor" => Victor.Value, _ => throw new ArgumentOutOfRangeException(nameof(tone)) };
        var data = source.AsSpan(WaveHeaderSize);
        // 320 * 88200 / 1000 = 28224 bytes of zeroed, silent samples between copies.
        var gap = OzonRepeatGapMs * ByteRate / 1000;
        var length = data.Length * repeatCount + gap * (repeatCount - 1);
        var value = new byte[WaveHeaderSize + length];
        source.AsSpan(0, WaveHeaderSize).CopyTo(value);
        // The RIFF size at offset 4 is the file length minus 8, and the data size at offset 40 is
        // the sample byte count.
        BinaryPrimitives.WriteInt32LittleEndian(value.AsSpan(4), value.Length - 8);
        BinaryPrimitives.WriteInt32LittleEndian(value.AsSpan(40), length);
        var target = value.AsSpan(WaveHeaderSize, data.Length);
        // Volume is a percentage: 50 halves each sample, for example 1000 becomes 500.
        for (var offset = 0; offset < data.Length; offset += 2)
            BinaryPrimitives.WriteInt16LittleEndian(target[offset..], (short)Math.Round(BinaryPrimitives.ReadInt16LittleEndian(data[offset..]) * (volume / 100d)));
        // Only the first copy is scaled; later copies duplicate it at stride data length plus gap.
        for (var repeat = 1; repeat < repeatCount; repeat++) target.CopyTo(value.AsSpan(WaveHeaderSize + repeat * (data.Length + gap)));
        // For 88200 data bytes repeated twice, length is 204624 bytes and the duration is
        // ceil(204624 * 1000 / 88200) = 2320 ms.
        return (value, (int)Math.Ceiling(length * 1000d / ByteRate));
    }

    private static byte[] ReadVoice(string name)
    {
        using var stream = typeof(FeedbackSoundWave).Assembly.GetManifestResourceStream("PVZScannerBridge.OzonVoices." + name + ".wav") ?? throw new InvalidOperationException("Missing Ozon voice recording: " + name);
        // The checked cast throws instead of wrapping if a resource exceeds int range.
        var value = new byte[checked((int)stream.Length)];
        stream.ReadExactly(value);
        return value;
    }

    internal static byte[] Encode((int Milliseconds, double Frequency)[] notes, double volume)
    {
        var samples = new List<short>(SampleRate * notes.Sum(note => note.Milliseconds) / 1_000);
        void Tone(int milliseconds, double frequency)
        {
            const int attack = 352; const int release = 529;
            var count = SampleRate * milliseconds / 1_000;
            for (var index = 0; index < count; index++)
            {
                // A linear ramp rises over the first 352 samples and falls over the last 529,
                // capped at 1. Index 0 and the final sample are silent.
                var envelope = Math.Min(1.0, Math.Min(index / (double)attack, (count - 1 - index) / (double)release));
                // The index restarts at zero for each note, so every note begins at phase zero.
                var value = Math.Sin(2 * Math.PI * frequency * index / SampleRate) * envelope * PeakAmplitude;
                // At volume 1 the peak sample is about 0.085 * 32767 ≈ 2785.
                samples.Add((short)Math.Round(value * volume * short.MaxValue));
            }
        }
        foreach (var note in notes) Tone(note.Milliseconds, note.Frequency);
        using var stream = new MemoryStream(WaveHeaderSize + samples.Count * 2);
        using var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII, leaveOpen: true);
        // The RIFF size is 36 header bytes after it plus the data. The format chunk declares PCM,
        // mono, 44100 Hz, 88200 bytes per second, a block align of 2 and 16 bits.
        writer.Write("RIFF".ToCharArray()); writer.Write(36 + samples.Count * 2); writer.Write("WAVEfmt ".ToCharArray());
        writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(SampleRate); writer.Write(ByteRate);
        writer.Write((short)2); writer.Write((short)16); writer.Write("data".ToCharArray()); writer.Write(samples.Count * 2);
        foreach (var sample in samples) writer.Write(sample);
        return stream.ToArray();
    }
}
