using DesktopGuide.Core;
using DesktopGuide.Platform;

namespace DesktopGuide.Tests;

public class VoicePromptRecorderTests
{
    /// <summary>
    /// A 44-byte clip, a blank transcript and a 1001-character transcript are all refused.
    /// </summary>
    [Theory]
    [InlineData(1000, "  Open my notes \n", 1, true)]
    [InlineData(44, "Open my notes", 1, false)]
    [InlineData(1000, "   ", 1, false)]
    [InlineData(1000, "a", 1001, false)]
    public async Task ASpokenTaskIsTranscribedAndTrimmed(int clipBytes, string piece, int repeat, bool accepted)
    {
        // Repeating one piece builds transcripts of a chosen length, here up to 1001 characters.
        var transcript = string.Concat(Enumerable.Repeat(piece, repeat));
        var recorder = new VoicePromptRecorder(new FakeAudio { Clip = new byte[clipBytes] }, new FakeGuidanceApi { Transcript = transcript });
        recorder.Start();
        if (accepted) Assert.Equal(transcript.Trim(), await recorder.FinishAsync(CancellationToken.None));
        else await Assert.ThrowsAsync<SafetyException>(() => recorder.FinishAsync(CancellationToken.None));
    }
}
