/*
 * Records a spoken task with the microphone and turns it into text through the guidance API,
 * refusing empty recordings and empty or over-long transcripts.
 */
namespace DesktopGuide.Platform;
using DesktopGuide.Core;

public sealed class VoicePromptRecorder : IVoicePromptRecorder
{
    private readonly IAudioCapture microphone;
    private readonly IGuidanceApiClient api;

    public VoicePromptRecorder(IAudioCapture microphone, IGuidanceApiClient api)
    {
        this.microphone = microphone; this.api = api;
    }

    public void Start() => microphone.Start();
    public void Cancel() => microphone.Cancel();

    public async Task<string> FinishAsync(CancellationToken cancellation)
    {
        // WaitAsync lets cancellation end the wait for StopAsync without cancelling the capture
        // itself.
        var wav = await microphone.StopAsync().WaitAsync(cancellation);
        cancellation.ThrowIfCancellationRequested();
        if (wav.Length <= 44)
        {
            throw new SafetyException("No speech was recorded. Try again or type your task.");
        }

        var text = (await api.TranscribeAsync(wav, cancellation)).Trim(); cancellation.ThrowIfCancellationRequested();
        // Trim runs first, so a whitespace-only result fails, and a transcript of 1001 characters
        // is refused.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 1000)
        {
            throw new SafetyException("Please use a short spoken task, or type it below.");
        }

        return text;
    }
}
