namespace DesktopGuide.Windows;
using DesktopGuide.Platform;
using System.Runtime.Versioning;
using NAudio.Wave;

/// <summary>
/// Records the default microphone as 16 kHz 16-bit mono and returns it as WAV. Recording stops by
/// itself after 30 seconds; the clip keeps what was heard until then.
/// </summary>
public sealed class WindowsAudioCapture : IAudioCapture
{
    private const int Rate = 16_000, MaximumBytes = Rate * 2 * 30;
    private readonly object gate = new();
    private WaveIn? device;
    private MemoryStream pcm = new();
    private Task stopped = Task.CompletedTask;

    public bool Recording { get { lock (gate) return device is not null; } }

    public void Start()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Recording needs Windows.");
        lock (gate) if (device is null) Open();
    }

    [SupportedOSPlatform("windows")]
    private void Open()
    {
        var recorder = new WaveIn { WaveFormat = new WaveFormat(Rate, 16, 1), BufferMilliseconds = 100 };
        var buffer = new MemoryStream();
        var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        recorder.DataAvailable += (_, e) =>
        {
            lock (buffer)
            {
                buffer.Write(e.Buffer, 0, (int)Math.Min(e.BytesRecorded, MaximumBytes - buffer.Length));
                if (buffer.Length >= MaximumBytes) recorder.StopRecording();
            }
        };
        recorder.RecordingStopped += (_, _) =>
        {
            recorder.Dispose();
            finished.TrySetResult();
        };
        recorder.StartRecording();
        (device, pcm, stopped) = (recorder, buffer, finished.Task);
    }

    /// <summary>Stops recording and returns the clip; with nothing recorded, a bare 44-byte header.</summary>
    public async Task<byte[]> StopAsync()
    {
        WaveIn? recorder;
        lock (gate) { recorder = device; device = null; }
        if (recorder is null) return Wav([]);
        if (OperatingSystem.IsWindows() && !stopped.IsCompleted) recorder.StopRecording();
        await stopped;
        lock (pcm) return Wav(pcm.ToArray());
    }

    public void Cancel()
    {
        WaveIn? recorder;
        lock (gate) { recorder = device; device = null; }
        if (OperatingSystem.IsWindows() && recorder is not null && !stopped.IsCompleted) recorder.StopRecording();
    }

    public void Dispose() => Cancel();

    /// <summary>A canonical 44-byte PCM WAV header (16-bit mono at the given rate) followed by the samples.</summary>
    internal static byte[] Wav(byte[] samples, int rate = Rate)
    {
        var wav = new byte[44 + samples.Length];
        using var writer = new BinaryWriter(new MemoryStream(wav));
        writer.Write("RIFF"u8); writer.Write(36 + samples.Length); writer.Write("WAVEfmt "u8);
        // Chunk size 16, format 1 (PCM), one channel, rate, bytes per second, block align 2, 16 bits.
        writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(rate); writer.Write(rate * 2); writer.Write((short)2); writer.Write((short)16);
        writer.Write("data"u8); writer.Write(samples.Length); writer.Write(samples);
        return wav;
    }
}

/// <summary>Plays one WAV clip at a time on the default output; a new clip or Stop ends the last one.</summary>
public sealed class WindowsSpeechPlayback : ISpeechPlayback
{
    private readonly object gate = new();
    private WaveOut? output;

    public void Play(byte[] wav)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Playback needs Windows.");
        Stop();
        Open(wav);
    }

    [SupportedOSPlatform("windows")]
    private void Open(byte[] wav)
    {
        var reader = new WaveFileReader(new MemoryStream(wav));
        var player = new WaveOut();
        player.Init(reader);
        player.PlaybackStopped += (_, _) =>
        {
            lock (gate) if (output == player) output = null;
            player.Dispose();
            reader.Dispose();
        };
        lock (gate) output = player;
        player.Play();
    }

    public void Stop()
    {
        WaveOut? player;
        lock (gate) { player = output; output = null; }
        if (OperatingSystem.IsWindows()) player?.Stop();
    }

    public void Dispose() => Stop();
}
