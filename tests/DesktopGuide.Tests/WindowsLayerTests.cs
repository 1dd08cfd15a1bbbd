using System.Buffers.Binary;
using System.Text;
using DesktopGuide.Core;
using DesktopGuide.Windows;

namespace DesktopGuide.Tests;

public class WindowsLayerTests
{
    [Fact]
    public void LocalStoreKeepsDeviceIdAndForgetsOnlyProgress()
    {
        var folder = Path.Combine(Path.GetTempPath(), "dg-store-" + Guid.NewGuid().ToString("N"));
        try
        {
            var store = new WindowsLocalStore(folder);
            Assert.Null(store.ReadSummary());
            store.SaveSummary("sandbox", 3);
            var reopened = new WindowsLocalStore(folder);
            Assert.Equal(store.DeviceId, reopened.DeviceId);
            Assert.NotEqual(Guid.Empty, reopened.DeviceId);
            Assert.Equal(("sandbox", 3), reopened.ReadSummary());
            // Clear drops only the progress; the device id still survives a fresh open.
            reopened.Clear();
            Assert.Null(reopened.ReadSummary());
            Assert.Equal(store.DeviceId, new WindowsLocalStore(folder).DeviceId);
            // A corrupt progress file reads as no summary rather than throwing.
            File.WriteAllText(Path.Combine(folder, "progress.json"), "{not json");
            Assert.Null(reopened.ReadSummary());
        }
        finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
    }

    [Fact]
    public void ChordsPressInOrderAndReleaseInReverse()
    {
        // Every mapped chord is one InputAction allows.
        foreach (var chord in Synthetic.Chords.Keys) new InputAction("key_chord", Chord: chord).Validate();
        // Flag bit 2 marks key-up, so each press lists as (virtual-key, released).
        var keys = Synthetic.Chord("Ctrl+A").Select(i => (i.Data.Key.Vk, Up: (i.Data.Key.Flags & 2) != 0));
        // 0x11 and 0x41 are the Ctrl and A virtual-key codes: pressed in order, released in
        // reverse.
        Assert.Equal([(0x11, false), (0x41, false), (0x41, true), (0x11, true)], keys.Select(k => ((int)k.Vk, k.Up)));
        // Flag bit 1 marks an extended key, which arrow keys need.
        Assert.All(Synthetic.Chord("Left"), i => Assert.Equal(1u, i.Data.Key.Flags & 1));
        // A chord outside the map is refused.
        Assert.Throws<SafetyException>(() => Synthetic.Chord("Alt+F4"));
    }

    [Fact]
    public void WavHeaderDescribesSixteenKilohertzMonoPcm()
    {
        var wav = WindowsAudioCapture.Wav([1, 2, 3, 4]);
        // 44 header bytes plus 4 samples give 48.
        Assert.Equal(48, wav.Length);
        Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
        // The RIFF size excludes its first 8 bytes: 48 - 8 = 40.
        Assert.Equal(40, BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(4)));
        Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(wav, 8, 8));
        Assert.Equal(16_000, BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(24)));
        // Byte rate is 16000 Hz × 1 channel × 2 bytes = 32000.
        Assert.Equal(32_000, BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(28)));
        Assert.Equal("data", Encoding.ASCII.GetString(wav, 36, 4));
        Assert.Equal(4, BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(40)));
        Assert.Equal([1, 2, 3, 4], wav[44..]);
    }
}
