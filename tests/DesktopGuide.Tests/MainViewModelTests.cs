using Avalonia.Headless;
using DesktopGuide.App;
using DesktopGuide.App.Services;
using DesktopGuide.Core;
using DesktopGuide.Platform;

namespace DesktopGuide.Tests;

/// <summary>
/// MainViewModel's flows through the real LessonController and VoicePromptRecorder, with fakes for
/// the desktop and the cloud. Everything runs on the headless Avalonia UI thread, as in the app.
/// </summary>
public sealed class MainViewModelTests
{
    static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(MainViewModelTests).Assembly);

    static Task Ui(Func<Task> body) => Session.Dispatch(async () => { await body(); return true; }, CancellationToken.None);

    static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 300 && !condition(); i++) await Task.Delay(10);
        Assert.True(condition());
    }

    sealed record Rig(MainViewModel Vm, LessonController Controller, Desk Desk, Cloud Cloud) : IDisposable
    {
        public void Dispose() => Controller.Dispose();
    }

    static Rig Build(bool signedIn = true)
    {
        var desk = new Desk();
        var cloud = new Cloud { SignedIn = signedIn };
        var controller = new LessonController(desk, desk, desk, desk, desk, cloud, desk, desk, desk, new PermissionSupervisor());
        var vm = new MainViewModel(controller, cloud, cloud, new PublicConfiguration(), cloud, desk,
            new VoicePromptRecorder(desk, cloud), desk, desk);
        return new Rig(vm, controller, desk, cloud);
    }

    /// <summary>Task, window list, preview and consent, then the first guided step.</summary>
    static async Task StartGuided(Rig rig)
    {
        var vm = rig.Vm;
        vm.Goal = "Save the report";
        await vm.ContinueSetupCommand.ExecuteAsync(null);
        vm.SelectedSource = vm.Sources.Single();
        await vm.ContinueSetupCommand.ExecuteAsync(null);
        vm.ObservationConsent = true;
        await vm.ContinueSetupCommand.ExecuteAsync(null);
        await Until(() => vm.LessonState == LessonState.AwaitingUserAction);
    }

    [Fact]
    public Task SetupStepsStartTheLessonOnThePreviewedWindow() => Ui(async () =>
    {
        using var rig = Build();
        var vm = rig.Vm;
        CaptureSource? starting = null;
        vm.GuideStarting += source => starting = source;
        Assert.False(vm.CanSubmitTask);
        vm.Goal = "Save the report";
        await vm.ContinueSetupCommand.ExecuteAsync(null);
        Assert.Equal(1, vm.SetupStep);
        Assert.Equal(rig.Desk.Window, Assert.Single(vm.Sources));
        Assert.False(vm.CanSubmitTask);
        vm.SelectedSource = vm.Sources[0];
        await vm.ContinueSetupCommand.ExecuteAsync(null);
        Assert.Equal(2, vm.SetupStep);
        Assert.True(vm.HasPreview);
        Assert.NotNull(vm.PreviewImage);
        // Nothing starts before observation consent.
        Assert.False(vm.CanSubmitTask);
        await vm.ContinueSetupCommand.ExecuteAsync(null);
        Assert.Null(rig.Cloud.Created);
        vm.ObservationConsent = true;
        await vm.ContinueSetupCommand.ExecuteAsync(null);
        await Until(() => vm.LessonState == LessonState.AwaitingUserAction);
        Assert.Equal(rig.Desk.Window, starting);
        Assert.Equal("lesson", vm.ActiveView);
        Assert.True(vm.HasLesson);
        Assert.Equal("Click Save", vm.Instruction);
        Assert.Equal(GuideMarkerState.Visible, vm.GuideMarkerState);
        Assert.True(vm.CanInteract && vm.CanPoint && vm.CanFindTarget);
        Assert.Equal(("Save the report", "guide", "task"), (rig.Cloud.Created!.Goal, rig.Cloud.Created.Mode, rig.Cloud.Created.LessonId));
    });

    [Theory]
    [InlineData("open_browser")]
    [InlineData("refuse")]
    public Task BrowserPlanDecidesTheNextStep(string decision) => Ui(async () =>
    {
        using var rig = Build();
        rig.Cloud.Plan = new BrowserPlanResponse(1, decision, "edge", "https://railway.com/new", "Banking tasks can't be guided.", "mock");
        rig.Vm.Goal = "Deploy on railway.com";
        await rig.Vm.ContinueSetupCommand.ExecuteAsync(null);
        Assert.Equal("Deploy on railway.com", rig.Cloud.PlannedGoal);
        if (decision == "open_browser")
        {
            // The opened page is selected and previewed, so review comes next.
            Assert.Equal(new BrowserLaunch("edge", "https://railway.com/new"), rig.Desk.Launched);
            Assert.Equal(rig.Desk.Browser, rig.Vm.SelectedSource);
            Assert.Equal(2, rig.Vm.SetupStep);
            Assert.True(rig.Vm.HasPreview);
        }
        else
        {
            Assert.Null(rig.Desk.Launched);
            Assert.Equal(0, rig.Vm.SetupStep);
            Assert.Equal("Banking tasks can't be guided.", rig.Vm.Notice);
        }
    });

    [Fact]
    public Task VoicePromptBecomesTheGoal() => Ui(async () =>
    {
        using var rig = Build();
        var vm = rig.Vm;
        await vm.TogglePromptVoiceCommand.ExecuteAsync(null);
        Assert.True(vm.VoiceListening && rig.Desk.Recording);
        Assert.Equal("Finish", vm.VoiceButtonLabel);
        await vm.TogglePromptVoiceCommand.ExecuteAsync(null);
        Assert.Equal("Open the display settings", vm.Goal);
        Assert.False(vm.VoiceListening || vm.VoiceTranscribing);
        // An empty clip leaves the goal alone and says why.
        rig.Desk.Clip = new byte[44];
        await vm.TogglePromptVoiceCommand.ExecuteAsync(null);
        await vm.TogglePromptVoiceCommand.ExecuteAsync(null);
        Assert.Equal("Open the display settings", vm.Goal);
        Assert.Equal("No speech was recorded. Try again or type your task.", vm.VoiceStatus);
    });

    [Fact]
    public Task PauseThenResumeOnlyWithConsent() => Ui(async () =>
    {
        using var rig = Build();
        var vm = rig.Vm;
        await StartGuided(rig);
        vm.PauseCommand.Execute(null);
        Assert.True(vm.IsPaused);
        Assert.False(vm.CanInteract);
        await Until(() => rig.Cloud.Intents.Contains("pause"));
        await vm.ResumeCommand.ExecuteAsync(null);
        Assert.True(vm.IsPaused);
        Assert.DoesNotContain("resume", rig.Cloud.Intents);
        vm.ResumeConsent = true;
        await vm.ResumeCommand.ExecuteAsync(null);
        await Until(() => vm.LessonState == LessonState.AwaitingUserAction);
        Assert.Contains("resume", rig.Cloud.Intents);
        // Consent covers one resume.
        Assert.False(vm.ResumeConsent);
    });

    [Fact]
    public Task PhoneCommandActsOnTheLesson() => Ui(async () =>
    {
        using var rig = Build();
        var vm = rig.Vm;
        await StartGuided(rig);
        vm.AttachRemote(rig.Cloud, "http://127.0.0.1:5080");
        var pause = new RemoteCommand(Guid.NewGuid(), "pause", null, DateTimeOffset.UtcNow.AddMinutes(1));
        rig.Cloud.Commands.Enqueue(pause);
        vm.PhoneControl = true;
        await Until(() => vm.IsPaused);
        Assert.Equal("AwaitingUserAction", rig.Cloud.Polls[0].Status.State);
        // The next poll, two seconds on, carries the acknowledgement.
        await Until(() => rig.Cloud.Polls.Count > 1);
        Assert.Equal(new RemoteAcknowledgement(pause.Id, true, "Done: pause."), rig.Cloud.Polls[1].Acknowledgement);
        Assert.True(rig.Cloud.Polls[1].Status.CanResume);
        vm.PhoneControl = false;
        Assert.Equal("Phone control is off.", vm.PhoneStatus);
    });

    [Fact]
    public Task SignInChecksTheAccountAndSignOutReturnsToSignIn() => Ui(async () =>
    {
        using var rig = Build(signedIn: false);
        var vm = rig.Vm;
        Assert.True(vm.ShowSignIn);
        Assert.False(vm.ShowTask);
        rig.Cloud.CheckFails = new SignInException("You're signed in, but lesson access was rejected.");
        await vm.SignInCommand.ExecuteAsync(null);
        Assert.True(vm.SignedIn);
        Assert.False(vm.IsServiceReady);
        Assert.Equal("You're signed in, but lesson access was rejected.", vm.Notice);
        rig.Cloud.CheckFails = new HttpRequestException("down");
        await vm.CheckConnectionCommand.ExecuteAsync(null);
        Assert.StartsWith("Couldn't reach the lesson service.", vm.Notice);
        rig.Cloud.CheckFails = null;
        await vm.SignInCommand.ExecuteAsync(null);
        Assert.True(vm.IsServiceReady && vm.ShowTask && !vm.IsSigningIn);
        Assert.Equal(0, vm.SetupStep);
        await vm.SignOutCommand.ExecuteAsync(null);
        Assert.True(vm.ShowSignIn);
        Assert.False(vm.IsServiceReady);
    });

    static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

    /// <summary>The desktop: one window always in front, a steady screen, and a microphone.</summary>
    sealed class Desk : IScreenCapture, IWindowTracker, IUserActivityObserver, IPointerGuide, IInputExecutor,
        ILocalSessionStore, IAudioCapture, ISpeechPlayback, IBrowserLauncher
    {
        public CaptureSource Window { get; } = new(Guid.NewGuid(), Guid.NewGuid(), "Report editor", "window");
        public CaptureSource Browser { get; } = new(Guid.NewGuid(), Guid.NewGuid(), "Railway · Edge", "window");
        public BrowserLaunch? Launched;
        public byte[] Clip = [.. new byte[44], 1, 2, 3];
        public IReadOnlyList<CaptureSource> ListSources() => [Window];
        public Task<ScreenFrame> CaptureAsync(CaptureSource source, IReadOnlyList<Bounds> masks, CancellationToken cancellation)
        {
            var geometry = new Geometry(Guid.NewGuid(), source.ScopeId, new PhysicalRect(0, 0, 100, 100), 1, 1, 96, "m", source.TargetId, new Bounds(0, 0, 1, 1), new Bounds(0, 0, 1, 1));
            return Task.FromResult(new ScreenFrame(new Observation(Guid.NewGuid(), source.ScopeId, geometry.Id, 1, 1, true), geometry, Png, "same"));
        }
        public Task<CaptureSource> OpenAsync(BrowserLaunch plan, CancellationToken cancellation) { Launched = plan; return Task.FromResult(Browser); }
        public bool IsForegroundAndVisible(CaptureSource source) => true;
        public bool IsCurrentGeometry(CaptureSource source, Geometry geometry) => true;
        public bool IsPointVisible(CaptureSource source, int x, int y) => true;
        public bool HasMeaningfulChange(ScreenFrame before, ScreenFrame after) => false;
        public bool IsGuidanceTargetCurrent(ScreenFrame before, ScreenFrame after, Target target) => true;
        public bool IsLocked => false;
        public event Action Activity { add { } remove { } }
        public event Action Takeover { add { } remove { } }
        public event Action EmergencyStop { add { } remove { } }
        public event Action SessionUnavailable { add { } remove { } }
        public bool IsAssistantInputActive { get; set; }
        public void IgnoreWindow(nint handle) { }
        public bool HotkeyRegistered => true;
        public bool TrackingAvailable => true;
        public bool ObservationEnabled { get; set; }
        public Task PointAsync(ScreenFrame frame, Target target, CaptureSource source, CancellationToken cancellation) => Task.CompletedTask;
        public void Hide() { }
        public Task<ActionReceipt> ExecuteAsync(LocalCapability capability, ActionProposal proposal, ScreenFrame frame, CaptureSource source, CancellationToken cancellation) => throw new SafetyException("no input in these tests");
        public void ReleaseHeldControls() { }
        public Guid DeviceId { get; } = Guid.NewGuid();
        public void SaveSummary(string lessonId, int completedSteps) { }
        public (string LessonId, int CompletedSteps)? ReadSummary() => null;
        public void Clear() { }
        public bool Recording { get; private set; }
        public void Start() => Recording = true;
        public Task<byte[]> StopAsync() { Recording = false; return Task.FromResult(Clip); }
        public void Cancel() => Recording = false;
        public void Stop() { }
        public void Play(byte[] wav) { }
        public void Dispose() { }
    }

    /// <summary>The lesson service, browser planner, phone relay and sign-in in one.</summary>
    sealed class Cloud : IGuidanceApiClient, IBrowserPlanner, IRemoteAgentClient, ILoginSession, IAccountConnection
    {
        public SessionCreate? Created;
        SessionView? view;
        public List<string> Intents = [];
        public BrowserPlanResponse Plan = new(1, "choose_window", null, null, null, "mock");
        public string? PlannedGoal;
        public Queue<RemoteCommand> Commands = new();
        public List<RemotePoll> Polls = [];
        public Exception? CheckFails;

        public Task<SessionView> CreateAsync(SessionCreate request, CancellationToken cancellation)
        {
            Created = request;
            view = new SessionView(1, Guid.NewGuid(), request.DeviceId, request.Goal, request.Mode, "en", request.DetailLevel,
                request.ScopeId, 0, "ACTIVE", request.LessonId, request.SaveProgress, 0, DateTimeOffset.UtcNow, "mock", null);
            return Task.FromResult(view);
        }
        public Task<SessionView> GetAsync(Guid session, CancellationToken cancellation) => Task.FromResult(view!);
        public Task<SessionView> IntentAsync(Guid session, string intent, int version, CancellationToken cancellation)
        {
            Intents.Add(intent);
            return Task.FromResult(view = view! with { SessionVersion = version + 1 });
        }
        public Task<TurnResponse> TurnAsync(Guid session, TurnRequest request, ScreenFrame frame, CancellationToken cancellation)
        {
            var seen = frame.Observation.Id;
            var step = new GuidanceStep(Guid.NewGuid(), seen, "Click Save", "Saves the report.",
                new Target("rectangle", "normalized_source_image", frame.Geometry.Id, new Bounds(.1, .1, .2, .2), "Save"), "click",
                [new Postcondition("visible", "Saved")], [], [new Evidence(seen, "Save button")], []);
            view = view! with { SessionVersion = request.SessionVersion + 1 };
            return Task.FromResult(new TurnResponse(1, session, request.SessionVersion + 1, request.TurnId, seen, "mock", step, null!, null, false));
        }
        public Task<QuestionResponse> QuestionAsync(Guid session, int version, string text, CancellationToken cancellation) => Task.FromResult(new QuestionResponse("Top right.", "mock"));
        public Task EventAsync(Guid session, LearnerEvent request, CancellationToken cancellation) => Task.CompletedTask;
        public Task<string> TranscribeAsync(byte[] wav, CancellationToken cancellation) => Task.FromResult(" Open the display settings ");
        public Task<byte[]> SynthesizeAsync(string text, CancellationToken cancellation) => Task.FromResult(Array.Empty<byte>());
        public Task DeleteAsync(Guid session, CancellationToken cancellation) => Task.CompletedTask;
        public Task<BrowserPlanResponse> PlanAsync(string goal, CancellationToken cancellation) { PlannedGoal = goal; return Task.FromResult(Plan); }

        public Task<RemoteLease> RegisterAsync(RemoteRegistration request, CancellationToken cancellation) => Task.FromResult(new RemoteLease(1, Guid.NewGuid(), "key", DateTimeOffset.UtcNow.AddHours(1)));
        public Task<RemotePollResponse> PollAsync(RemoteLease lease, RemotePoll request, CancellationToken cancellation)
        {
            Polls.Add(request);
            return Task.FromResult(new RemotePollResponse(1, Commands.TryDequeue(out var command) ? command : null));
        }
        public Task DisconnectAsync(RemoteLease lease, CancellationToken cancellation) => Task.CompletedTask;

        public bool SignedIn { get; set; }
        public bool IsMock => false;
        public string? AccountName => SignedIn ? "learner" : null;
        public bool RememberMe { get; set; }
        public event Action? Changed;
        public Task SignInAsync(CancellationToken cancellation) { SignedIn = true; Changed?.Invoke(); return Task.CompletedTask; }
        public Task SignOutAsync() { SignedIn = false; Changed?.Invoke(); return Task.CompletedTask; }
        public Task<string?> GetAccessAsync(CancellationToken cancellation) => Task.FromResult<string?>(null);
        public Task CheckAsync(CancellationToken cancellation) => CheckFails is null ? Task.CompletedTask : Task.FromException(CheckFails);
    }
}
