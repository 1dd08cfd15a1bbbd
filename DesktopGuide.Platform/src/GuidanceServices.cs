/*
 * Declares the service contracts around a guidance session: microphone capture and WAV playback,
 * spoken prompt recording, the guidance API for sessions, turns, speech and events, a local store
 * for the device id and lesson progress, and the phone-control lease API. VoicePromptRecorder
 * combines IAudioCapture with TranscribeAsync, and RemoteControlBridge drives IRemoteAgentClient.
 */
namespace DesktopGuide.Platform;
using DesktopGuide.Core;

public interface IAudioCapture : IDisposable
{
    bool Recording { get; }

    void Start();
    /// <summary>
    /// Returns the recorded bytes, which VoicePromptRecorder treats as a WAV clip and rejects at 44
    /// bytes or fewer.
    /// </summary>
    Task<byte[]> StopAsync();
    void Cancel();
}

public interface ISpeechPlayback : IDisposable
{
    /// <summary>Stops playback.</summary>
    void Stop();

    /// <summary>Plays one WAV clip.</summary>
    void Play(byte[] wav);
}

public interface IVoicePromptRecorder
{
    void Start();
    Task<string> FinishAsync(CancellationToken cancellation);
    void Cancel();
}

public interface IGuidanceApiClient
{
    Task<SessionView> CreateAsync(SessionCreate request, CancellationToken cancellation);
    Task<SessionView> GetAsync(Guid session, CancellationToken cancellation);
    Task<TurnResponse> TurnAsync(Guid session, TurnRequest request, ScreenFrame frame, CancellationToken cancellation);
    Task<SessionView> IntentAsync(Guid session, string intent, int version, CancellationToken cancellation);
    Task<QuestionResponse> QuestionAsync(Guid session, int version, string text, CancellationToken cancellation);
    Task EventAsync(Guid session, LearnerEvent request, CancellationToken cancellation);
    Task<string> TranscribeAsync(byte[] wav, CancellationToken cancellation);
    Task<byte[]> SynthesizeAsync(string text, CancellationToken cancellation);
    Task DeleteAsync(Guid session, CancellationToken cancellation);
}

public interface ILocalSessionStore
{
    Guid DeviceId { get; }
    void SaveSummary(string lessonId, int completedSteps);
    (string LessonId, int CompletedSteps)? ReadSummary();
    void Clear();
}

/// <summary>Outbound device-registry API for phone control.</summary>
public interface IRemoteAgentClient
{
    /// <summary>
    /// RemoteControlBridge registers once, polls with the returned lease until the run ends, then
    /// calls DisconnectAsync with that same lease.
    /// </summary>
    Task<RemoteLease> RegisterAsync(RemoteRegistration request, CancellationToken cancellation);
    Task<RemotePollResponse> PollAsync(RemoteLease lease, RemotePoll request, CancellationToken cancellation);
    Task DisconnectAsync(RemoteLease lease, CancellationToken cancellation);
}
