using DesktopGuide.Core;
using DesktopGuide.Platform;

namespace DesktopGuide.App;

/// <summary>
/// The desktop ports for preview and sign-in check runs. It never captures, sends input, records
/// or plays: those calls throw. Tracking is unavailable, no window is in front, there are no
/// windows to list, and nothing is stored; the device id lasts for this run only.
/// </summary>
internal sealed class PreviewEnvironment : IScreenCapture, IWindowTracker, IUserActivityObserver, IInputExecutor,
    ILocalSessionStore, IAudioCapture, ISpeechPlayback
{
    public IReadOnlyList<CaptureSource> ListSources() => [];
    public Task<ScreenFrame> CaptureAsync(CaptureSource source, IReadOnlyList<Bounds> masks, CancellationToken cancellation) => throw new SafetyException("UI preview cannot capture the screen.");

    public bool IsForegroundAndVisible(CaptureSource source) => false;
    public bool IsCurrentGeometry(CaptureSource source, Geometry geometry) => false;
    public bool IsPointVisible(CaptureSource source, int x, int y) => false;
    public bool HasMeaningfulChange(ScreenFrame before, ScreenFrame after) => false;
    public bool IsLocked => false;

    public event Action Activity { add { } remove { } }
    public event Action Takeover { add { } remove { } }
    public event Action EmergencyStop { add { } remove { } }
    public event Action SessionUnavailable { add { } remove { } }
    public bool IsAssistantInputActive { get; set; }
    public void IgnoreWindow(nint handle) { }
    public bool HotkeyRegistered => false;
    public bool TrackingAvailable => false;
    public bool ObservationEnabled { get; set; }

    public Task<ActionReceipt> ExecuteAsync(LocalCapability capability, ActionProposal proposal, ScreenFrame frame, CaptureSource source, CancellationToken cancellation) => throw new SafetyException("UI preview cannot send input.");
    public void ReleaseHeldControls() { }

    public Guid DeviceId { get; } = Guid.NewGuid();
    public void SaveSummary(string lessonId, int completedSteps) { }
    public (string LessonId, int CompletedSteps)? ReadSummary() => null;
    public void Clear() { }

    public bool Recording => false;
    public void Start() => throw new SafetyException("UI preview cannot record audio.");
    public Task<byte[]> StopAsync() => throw new SafetyException("UI preview cannot record audio.");
    public void Cancel() { }

    public void Stop() { }
    public void Play(byte[] wav) => throw new SafetyException("UI preview cannot play audio.");

    public void Dispose() { }
}
