using System.Net;
using DesktopGuide.Core;
using DesktopGuide.Platform;

namespace DesktopGuide.Tests;

#pragma warning disable CS0067 // fake events the tests never raise

/// <summary>Frames, steps and responses that pass the local checks, for the tests to build on.</summary>
public static class Fakes
{
    public static CaptureSource Source(string label = "Desktop Guide Training Sandbox", string kind = "window") => new(Guid.NewGuid(), Guid.NewGuid(), label, kind);

    public static Geometry Geometry(CaptureSource source) => new(Guid.NewGuid(), source.ScopeId, new PhysicalRect(0, 0, 1920, 1080), 1920, 1080, 96, "monitor-1", source.TargetId, new Bounds(0, 0, 1, 1), new Bounds(0, 0, 1, 1));

    public static ScreenFrame Frame(Geometry geometry, string digest = "digest-1") =>
        new(new Observation(Guid.NewGuid(), geometry.ScopeId, geometry.Id, geometry.ImageWidth, geometry.ImageHeight, true), geometry, [0x89, 0x50, 0x4E, 0x47], digest);

    public static ScreenFrame Frame() => Frame(Geometry(Source()));

    public static Target Target(ScreenFrame frame, string label = "Save") => new("rectangle", "normalized_source_image", frame.Geometry.Id, new Bounds(0.4, 0.4, 0.6, 0.5), label);

    public static GuidanceStep Step(ScreenFrame frame, string action = "click", string instruction = "Click Save", Target? target = null, bool noTarget = false) =>
        new(Guid.NewGuid(), frame.Observation.Id, instruction, "It keeps your note.", noTarget ? null! : target ?? Target(frame), action,
            [new Postcondition("visible_text", "Saved")], [], [new Evidence(frame.Observation.Id, "The button is visible")], []);

    public static ActionProposal Proposal(ScreenFrame frame, InputAction? action = null, string effect = "Keeps the note") =>
        new(Guid.NewGuid(), frame.Observation.Id, frame.Geometry.Id, action ?? new InputAction("click", 0.5, 0.45, "left"), effect, "low", false);

    public static VerificationResult Confirmed(ScreenFrame frame) => new("CONFIRMED", [new Evidence(frame.Observation.Id, "Saved is shown")], [], null);

    public static TurnResponse Response(Guid session, TurnRequest request, ScreenFrame frame, GuidanceStep step, VerificationResult? verification = null, ActionProposal? proposal = null, bool completed = false) =>
        new(1, session, request.SessionVersion + 1, request.TurnId, frame.Observation.Id, "fake", step, verification!, proposal, completed);

    /// <summary>Waits for a condition set by background work, five seconds at most.</summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 500 && !condition(); i++) await Task.Delay(10);
        Assert.True(condition());
    }
}

public sealed class ManualClock : TimeProvider
{
    public DateTimeOffset Now { get; set; } = new(2025, 1, 1, 12, 0, 0, TimeSpan.Zero);
    public override DateTimeOffset GetUtcNow() => Now;
}

public sealed class FakeCapture : IScreenCapture
{
    private readonly Dictionary<Guid, Geometry> geometries = [];
    public string Digest { get; set; } = "digest-1";
    public int Stops { get; private set; }
    public IReadOnlyList<CaptureSource> ListSources() => [];
    public Task<ScreenFrame> CaptureAsync(CaptureSource source, IReadOnlyList<Bounds> masks, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        lock (geometries)
        {
            if (!geometries.TryGetValue(source.ScopeId, out var geometry)) geometries[source.ScopeId] = geometry = Fakes.Geometry(source);
            return Task.FromResult(Fakes.Frame(geometry, Digest) with { PrivacyMasks = masks });
        }
    }
    public void StopCapture() => Stops++;
    public void Dispose() { }
}

public sealed class FakeTracker : IWindowTracker
{
    public bool Foreground { get; set; } = true;
    public bool IsForegroundAndVisible(CaptureSource source) => Foreground;
    public bool IsCurrentGeometry(CaptureSource source, Geometry geometry) => true;
    public bool IsPointVisible(CaptureSource source, int x, int y) => true;
    public bool HasMeaningfulChange(ScreenFrame before, ScreenFrame after) => false;
    public bool IsLocked => false;
}

public sealed class FakeActivity : IUserActivityObserver
{
    public event Action? Activity;
    public event Action? Takeover;
    public event Action? EmergencyStop;
    public event Action? SessionUnavailable;
    public bool IsAssistantInputActive { get; set; }
    public void IgnoreWindow(nint handle) { }
    public bool HotkeyRegistered => true;
    public bool TrackingAvailable => true;
    public bool ObservationEnabled { get; set; }
    public bool AutonomousControlActive { get; set; }
    public void Dispose() { }
}

public sealed class FakePointer : IPointerGuide
{
    public List<Target> Pointed { get; } = [];
    public Task PointAsync(ScreenFrame frame, Target target, CaptureSource source, CancellationToken cancellation) { lock (Pointed) Pointed.Add(target); return Task.CompletedTask; }
    public void Hide() { }
}

/// <summary>Consumes the capability as a real executor must before it sends input.</summary>
public sealed class FakeExecutor(PermissionSupervisor permissions) : IInputExecutor
{
    public List<DispatchLease> Leases { get; } = [];
    public Task<ActionReceipt> ExecuteAsync(LocalCapability capability, ActionProposal proposal, ScreenFrame frame, CaptureSource source, CancellationToken cancellation)
    {
        Leases.Add(permissions.Consume(capability, proposal, frame, true));
        return Task.FromResult(new ActionReceipt(proposal.Id, "dispatched", permissions.Epoch));
    }
    public void ReleaseHeldControls() { }
}

public sealed class FakeHandoff(PermissionSupervisor permissions) : IApplicationHandoff
{
    public CaptureSource Opened { get; } = Fakes.Source("WhatsApp");
    public IReadOnlyList<string> SupportedApplications => ["whatsapp"];
    public Task<ApplicationHandoffResult> OpenAsync(LocalCapability capability, ActionProposal proposal, ScreenFrame frame, CaptureSource source, CancellationToken cancellation) =>
        Task.FromResult(new ApplicationHandoffResult(Opened, permissions.Consume(capability, proposal, frame, true)));
}

public sealed class FakeStore : ILocalSessionStore
{
    public Guid DeviceId { get; } = Guid.NewGuid();
    public (string LessonId, int CompletedSteps)? Summary { get; private set; }
    public void SaveSummary(string lessonId, int completedSteps) => Summary = (lessonId, completedSteps);
    public (string LessonId, int CompletedSteps)? ReadSummary() => Summary;
    public void Clear() => Summary = null;
}

public sealed class FakeAudio : IAudioCapture
{
    public byte[] Clip { get; set; } = new byte[1000];
    public bool Recording { get; private set; }
    public void Start() => Recording = true;
    public Task<byte[]> StopAsync() { Recording = false; return Task.FromResult(Clip); }
    public void Cancel() => Recording = false;
    public void Dispose() { }
}

public sealed class FakeSpeech : ISpeechPlayback
{
    public void Stop() { }
    public void Play(byte[] wav) { }
    public void Dispose() { }
}

/// <summary>
/// The lesson service: versions advance one per accepted turn or intent; each turn answers from
/// Script when it holds an entry, otherwise with a new click step (confirming the previous one)
/// or, for a locate, the same step.
/// </summary>
public sealed class FakeGuidanceApi : IGuidanceApiClient
{
    public Guid SessionId { get; } = Guid.NewGuid();
    public int Version { get; private set; } = 1;
    public string State { get; private set; } = "ACTIVE";
    public GuidanceStep? Pending { get; private set; }
    public int FailingTurns { get; set; }
    public Exception Failure { get; set; } = new HttpRequestException("unavailable", null, HttpStatusCode.ServiceUnavailable);
    public string Transcript { get; set; } = "";
    public List<TurnRequest> Turns { get; } = [];
    public List<string> Intents { get; } = [];
    public List<LearnerEvent> Events { get; } = [];
    public Queue<Func<TurnRequest, ScreenFrame, TurnResponse>> Script { get; } = new();

    private SessionView View() => new(1, SessionId, Guid.Empty, "goal", "guide", "en", "standard", Guid.Empty, Version, State, "sandbox", false, 0, DateTimeOffset.UtcNow, "fake", Pending);
    public Task<SessionView> CreateAsync(SessionCreate request, CancellationToken cancellation) => Task.FromResult(View() with { ScopeId = request.ScopeId, Goal = request.Goal });
    public Task<SessionView> GetAsync(Guid session, CancellationToken cancellation) => Task.FromResult(View());
    public Task<TurnResponse> TurnAsync(Guid session, TurnRequest request, ScreenFrame frame, CancellationToken cancellation)
    {
        lock (Turns) Turns.Add(request);
        if (FailingTurns > 0) { FailingTurns--; throw Failure; }
        var response = Script.TryDequeue(out var next) ? next(request, frame)
            // A locate grounds the same step again on the new image.
            : request is { EventKind: "locate", PreviousStep: { } same } ? Fakes.Response(session, request, frame, same with { SourceObservationId = frame.Observation.Id, Evidence = [new(frame.Observation.Id, "still visible")] })
            : Fakes.Response(session, request, frame, Fakes.Step(frame), request.PreviousStep is null || request.EventKind == "resume" ? null : Fakes.Confirmed(frame));
        Version = response.SessionVersion;
        Pending = response.Step;
        return Task.FromResult(response);
    }
    public Task<SessionView> IntentAsync(Guid session, string intent, int version, CancellationToken cancellation)
    {
        lock (Intents) Intents.Add(intent);
        Version = version + 1;
        State = intent == "stop" ? "STOPPED" : intent == "pause" ? "PAUSED" : "ACTIVE";
        return Task.FromResult(View());
    }
    public Task<QuestionResponse> QuestionAsync(Guid session, int version, string text, CancellationToken cancellation) => Task.FromResult(new QuestionResponse("Answer to " + text, "fake"));
    public Task EventAsync(Guid session, LearnerEvent request, CancellationToken cancellation) { Events.Add(request); return Task.CompletedTask; }
    public Task<string> TranscribeAsync(byte[] wav, CancellationToken cancellation) => Task.FromResult(Transcript);
    public Task<byte[]> SynthesizeAsync(string text, CancellationToken cancellation) => Task.FromResult(new byte[100]);
    public Task DeleteAsync(Guid session, CancellationToken cancellation) => Task.CompletedTask;
}

/// <summary>A LessonController wired to the fakes above.</summary>
public sealed class LessonRig : IDisposable
{
    public FakeCapture Capture { get; } = new();
    public FakeTracker Tracker { get; } = new();
    public FakeActivity Activity { get; } = new();
    public FakePointer Pointer { get; } = new();
    public FakeGuidanceApi Api { get; } = new();
    public FakeStore Store { get; } = new();
    public PermissionSupervisor Permissions { get; } = new();
    public FakeExecutor Executor { get; }
    public FakeHandoff Handoff { get; }
    public LessonController Controller { get; }
    public CaptureSource Source { get; } = Fakes.Source();
    public ActionProposal? Offered { get; private set; }
    public List<string> Notices { get; } = [];

    public LessonRig()
    {
        Executor = new(Permissions);
        Handoff = new(Permissions);
        Controller = new(Capture, Tracker, Activity, Pointer, Executor, Api, Store, new FakeAudio(), new FakeSpeech(), Permissions, applicationHandoff: Handoff);
        Controller.ProposalChanged += p => Offered = p;
        Controller.Notice += n => { lock (Notices) Notices.Add(n); };
    }

    public async Task StartAsync(InteractionMode mode = InteractionMode.Guided, string goal = "Save a note", bool demonstrate = false)
    {
        await Controller.PreviewAsync(Source);
        await Controller.StartAsync(Source, goal, "sandbox", mode, mode != InteractionMode.Autonomous, demonstrate, true, mode == InteractionMode.Autonomous);
    }

    public void Dispose() => Controller.Dispose();
}
