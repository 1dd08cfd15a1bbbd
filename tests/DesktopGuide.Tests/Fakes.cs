using System.Net;
using DesktopGuide.Core;
using DesktopGuide.Platform;

namespace DesktopGuide.Tests;

#pragma warning disable CS0067 // fake events the tests never raise

/// <summary>Frames, steps and responses that pass the local checks.</summary>
public static class Fakes
{
    /// <summary>
    /// Fresh ids on every call, so two sources never share a scope or target.
    /// </summary>
    public static CaptureSource Source(string label = "Desktop Guide Training Sandbox") => new(Guid.NewGuid(), Guid.NewGuid(), label, "window");

    /// <summary>
    /// The image is 1920x1080 over a 1920x1080 source at 96 dpi, and both bounds cover 0..1, so
    /// there is no padding and image points map one to one; 0.5, 0.5 lands on 960, 540.
    /// </summary>
    public static Geometry Geometry(CaptureSource source) => new(Guid.NewGuid(), source.ScopeId, new PhysicalRect(0, 0, 1920, 1080), 1920, 1080, 96, "monitor-1", source.TargetId, new Bounds(0, 0, 1, 1), new Bounds(0, 0, 1, 1));

    /// <summary>A 1x1 PNG, so a preview can decode it.</summary>
    public static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

    /// <summary>
    /// The observation takes its scope, geometry id and image size from the geometry and is marked
    /// privacy-filtered, so the frame passes Validate unless a test breaks one of these.
    /// </summary>
    public static ScreenFrame Frame(Geometry geometry, string digest = "digest-1") =>
        new(new Observation(Guid.NewGuid(), geometry.ScopeId, geometry.Id, geometry.ImageWidth, geometry.ImageHeight, true), geometry, Png, digest);

    public static ScreenFrame Frame() => Frame(Geometry(Source()));

    /// <summary>
    /// The target spans 0.4..0.6 across and 0.4..0.5 down; the default proposal clicks its centre
    /// at 0.5, 0.45.
    /// </summary>
    public static Target Target(ScreenFrame frame, string label = "Save") => new("rectangle", "normalized_source_image", frame.Geometry.Id, new Bounds(0.4, 0.4, 0.6, 0.5), label);

    /// <summary>
    /// noTarget forces a null target through the null-forgiving operator for steps such as
    /// open_app. The evidence cites this frame's observation and the postconditions are not empty;
    /// a response that breaks either gives no step.
    /// </summary>
    public static GuidanceStep Step(ScreenFrame frame, string action = "click", string instruction = "Click Save", Target? target = null, bool noTarget = false) =>
        new(Guid.NewGuid(), frame.Observation.Id, instruction, "It keeps your note.", noTarget ? null! : target ?? Target(frame), action,
            [new("visible_text", "Saved")], [], [new(frame.Observation.Id, "The button is visible")], []);

    public static ActionProposal Proposal(ScreenFrame frame, InputAction? action = null, string effect = "Keeps the note") =>
        new(Guid.NewGuid(), frame.Observation.Id, frame.Geometry.Id, action ?? new InputAction("click", 0.5, 0.45, "left"), effect, "low", false);

    public static VerificationResult Confirmed(ScreenFrame frame) => new("CONFIRMED", [new(frame.Observation.Id, "Saved is shown")], [], null);

    /// <summary>SessionId is left empty for FakeGuidanceApi to fill in.</summary>
    public static TurnResponse Response(TurnRequest request, ScreenFrame frame, GuidanceStep step, VerificationResult? verification = null, ActionProposal? proposal = null, bool completed = false) =>
        new(1, Guid.Empty, request.SessionVersion + 1, request.TurnId, frame.Observation.Id, "fake", step, verification!, proposal, completed);

    /// <summary>
    /// Polls up to 500 times at 10 ms, roughly five seconds, for work the controller does not
    /// await; the last assert reports the failure if the condition never became true.
    /// </summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 500 && !condition(); i++) await Task.Delay(10);
        Assert.True(condition());
    }
}

public sealed class ManualClock : TimeProvider
{
    /// <summary>
    /// A fixed start time keeps every read of the clock repeatable.
    /// </summary>
    public DateTimeOffset Now { get; set; } = new(2025, 1, 1, 12, 0, 0, TimeSpan.Zero);
    public override DateTimeOffset GetUtcNow() => Now;
}

/// <summary>One fixed geometry per source; the pixels change only when Digest does.</summary>
public sealed class FakeCapture : IScreenCapture
{
    /// <summary>
    /// Caches one geometry per scope, so repeated captures of a source report the same geometry id
    /// and the step and target checks keep matching.
    /// </summary>
    private readonly Dictionary<Guid, Geometry> geometries = [];
    public string Digest { get; set; } = "digest-1";
    public List<CaptureSource> Sources { get; } = [];
    public IReadOnlyList<CaptureSource> ListSources() => Sources;
    public Task<ScreenFrame> CaptureAsync(CaptureSource source, IReadOnlyList<Bounds> masks, CancellationToken _)
    {
        // A cancelled capture throws before any frame is built.
        _.ThrowIfCancellationRequested();
        // The lock covers captures that may overlap on different threads.
        lock (geometries)
        {
            if (!geometries.TryGetValue(source.ScopeId, out var geometry)) geometries[source.ScopeId] = geometry = Fakes.Geometry(source);
            // The masks handed in end up on the frame, so RequireUnmaskedPoint checks points
            // against them.
            return Task.FromResult(Fakes.Frame(geometry, Digest) with { PrivacyMasks = masks });
        }
    }
    public void Dispose() { }
}

public sealed class FakeTracker : IWindowTracker
{
    /// <summary>
    /// Every window counts as visible, current and unchanged, so only the guidance service and the
    /// digest drive a test.
    /// </summary>
    public bool IsForegroundAndVisible(CaptureSource s) => true;
    public bool IsCurrentGeometry(CaptureSource s, Geometry g) => true;
    public bool IsPointVisible(CaptureSource s, int x, int y) => true;
    /// <summary>
    /// false means no frame pair ever counts as a meaningful change.
    /// </summary>
    public bool HasMeaningfulChange(ScreenFrame a, ScreenFrame b) => false;
    public bool IsLocked => false;
}

public sealed class FakeActivity : IUserActivityObserver
{
    public event Action? Activity, Takeover, EmergencyStop, SessionUnavailable;
    public bool IsAssistantInputActive { get; set; }
    public void IgnoreWindow(nint h) { }
    public bool HotkeyRegistered => true;
    public bool TrackingAvailable => true;
    public bool ObservationEnabled { get; set; }
    public bool AutonomousControlActive { get; set; }
    public void Dispose() { }
}

public sealed class FakePointer : IPointerGuide
{
    public List<Target> Pointed { get; } = [];
    /// <summary>
    /// The lock covers pointing that may arrive from more than one thread.
    /// </summary>
    public Task PointAsync(ScreenFrame f, Target target, CaptureSource s, CancellationToken _) { lock (Pointed) Pointed.Add(target); return Task.CompletedTask; }
    public void Hide() { }
}

/// <summary>Consumes the capability, as a real executor must before it sends input.</summary>
public sealed class FakeExecutor(PermissionSupervisor permissions) : IInputExecutor
{
    public List<DispatchLease> Leases { get; } = [];
    public Task<ActionReceipt> ExecuteAsync(LocalCapability c, ActionProposal proposal, ScreenFrame frame, CaptureSource s, CancellationToken _)
    {
        // The lease is recorded so tests can tell which proposal was dispatched, and how often.
        Leases.Add(permissions.Consume(c, proposal, frame, true));
        // The receipt reports the supervisor's current Epoch.
        return Task.FromResult(new ActionReceipt(proposal.Id, "dispatched", permissions.Epoch));
    }
    public void ReleaseHeldControls() { }
}

public sealed class FakeHandoff(PermissionSupervisor permissions) : IApplicationHandoff
{
    /// <summary>
    /// The source the handoff opens; after a handoff the controller works on this source in place
    /// of the starting one.
    /// </summary>
    public CaptureSource Opened { get; } = Fakes.Source("WhatsApp");
    public IReadOnlyList<string> SupportedApplications => ["whatsapp"];
    /// <summary>
    /// Consumes the capability through the same supervisor as the executor, so opening an app also
    /// needs a valid capability.
    /// </summary>
    public Task<ApplicationHandoffResult> OpenAsync(LocalCapability c, ActionProposal p, ScreenFrame f, CaptureSource s, CancellationToken _) =>
        Task.FromResult(new ApplicationHandoffResult(Opened, permissions.Consume(c, p, f, true)));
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
    /// <summary>
    /// 1000 zero bytes, handed to transcription unchanged.
    /// </summary>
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
    public void Play(byte[] w) { }
    public void Dispose() { }
}

/// <summary>
/// The lesson service: the version advances one per accepted turn or intent. A turn answers from
/// Script when it holds an entry; otherwise a locate gets the same step and any other turn a new
/// click step, confirming the previous one except on resume.
/// </summary>
public sealed class FakeGuidanceApi : IGuidanceApiClient
{
    public Guid SessionId { get; } = Guid.NewGuid();
    /// <summary>
    /// Versions start at 1; each response must report the request's version plus one.
    /// </summary>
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
    public SessionCreate? Created { get; private set; }

    /// <summary>
    /// Built from the current Version, State and Pending, so reads after a turn or intent see its
    /// effect.
    /// </summary>
    private SessionView View() => new(1, SessionId, Guid.Empty, "goal", "guide", "en", "standard", Guid.Empty, Version, State, "sandbox", false, 0, DateTimeOffset.UtcNow, "fake", Pending);
    /// <summary>
    /// Echoes the requested scope so the session belongs to the chosen source.
    /// </summary>
    public Task<SessionView> CreateAsync(SessionCreate request, CancellationToken _) { Created = request; return Task.FromResult(View() with { ScopeId = request.ScopeId }); }
    public Task<SessionView> GetAsync(Guid s, CancellationToken _) => Task.FromResult(View());
    public Task<TurnResponse> TurnAsync(Guid session, TurnRequest request, ScreenFrame frame, CancellationToken _)
    {
        Turns.Add(request);
        // The turn is recorded before the failure is thrown, so Turns.Count includes failed
        // attempts. The default failure is a 503, which the controller retries; other exceptions
        // are not retried.
        if (FailingTurns > 0) { FailingTurns--; throw Failure; }
        // A script entry wins. Otherwise a locate echoes the previous step with the same id,
        // restamped with this observation and fresh evidence, and any other turn gets a new step,
        // confirmed only when a previous step exists and the turn is not a resume.
        var response = Script.TryDequeue(out var next) ? next(request, frame)
            : request is { EventKind: "locate", PreviousStep: { } same } ? Fakes.Response(request, frame, same with { SourceObservationId = frame.Observation.Id, Evidence = [new(frame.Observation.Id, "still visible")] })
            : Fakes.Response(request, frame, Fakes.Step(frame), request.PreviousStep is null || request.EventKind == "resume" ? null : Fakes.Confirmed(frame));
        (Version, Pending) = (response.SessionVersion, response.Step);
        // Responses built with an empty SessionId receive the session id of the call.
        return Task.FromResult(response.SessionId == Guid.Empty ? response with { SessionId = session } : response);
    }
    public Task<SessionView> IntentAsync(Guid s, string intent, int version, CancellationToken _)
    {
        // The lock is needed because intents such as pause and stop are sent without being
        // awaited; tests poll for them with Fakes.Until.
        lock (Intents) Intents.Add(intent);
        (Version, State) = (version + 1, intent == "stop" ? "STOPPED" : "ACTIVE");
        return Task.FromResult(View());
    }
    public Task<QuestionResponse> QuestionAsync(Guid s, int v, string text, CancellationToken _) => Task.FromResult(new QuestionResponse("Answer to " + text, "fake"));
    public Task EventAsync(Guid s, LearnerEvent e, CancellationToken _) { Events.Add(e); return Task.CompletedTask; }
    public Task<string> TranscribeAsync(byte[] w, CancellationToken _) => Task.FromResult(Transcript);
    public Task<byte[]> SynthesizeAsync(string t, CancellationToken _) => Task.FromResult(new byte[100]);
    public Task DeleteAsync(Guid s, CancellationToken _) => Task.CompletedTask;
}

public sealed class LessonRig : IDisposable
{
    public FakeCapture Capture { get; } = new();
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
        (Executor, Handoff) = (new(Permissions), new(Permissions));
        Controller = new(Capture, new FakeTracker(), Activity, Pointer, Executor, Api, Store, new FakeAudio(), new FakeSpeech(), Permissions, applicationHandoff: Handoff);
        // Holds the last proposal offered, for approval in demonstrate tests.
        Controller.ProposalChanged += p => Offered = p;
        // The lock is needed because notices can be raised from work the tests do not await.
        Controller.Notice += n => { lock (Notices) Notices.Add(n); };
    }

    public async Task StartAsync(InteractionMode mode = InteractionMode.Guided, string goal = "Save a note", bool demonstrate = false)
    {
        await Controller.PreviewAsync(Source);
        await Controller.StartAsync(Source, goal, "sandbox", mode, mode != InteractionMode.Autonomous, demonstrate, true, mode == InteractionMode.Autonomous);
    }

    public void Dispose() => Controller.Dispose();
}
