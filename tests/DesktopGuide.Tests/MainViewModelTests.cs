using Avalonia.Headless;
using DesktopGuide.App;
using DesktopGuide.App.Services;
using DesktopGuide.Core;
using DesktopGuide.Platform;

namespace DesktopGuide.Tests;

/// <summary>
/// MainViewModel's flows through the real LessonController and VoicePromptRecorder, with the shared
/// fakes for the desktop and the lesson service. Everything runs on the headless Avalonia UI
/// thread, as in the app.
/// </summary>
public sealed class MainViewModelTests
{
    /// <summary>
    /// One headless session for the whole assembly, shared by every test here.
    /// </summary>
    static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(MainViewModelTests).Assembly);

    /// <summary>
    /// Runs the body on the headless UI thread and completes when the body does.
    /// </summary>
    static Task Ui(Func<Task> body) => Session.Dispatch(async () => { await body(); return true; }, CancellationToken.None);

    sealed record Rig(MainViewModel Vm, LessonRig Lesson, FakeAudio Microphone, Cloud Cloud) : IDisposable
    {
        public void Dispose() => Lesson.Dispose();
    }

    static Rig Build(bool signedIn = true)
    {
        var lesson = new LessonRig();
        lesson.Capture.Sources.Add(lesson.Source);
        // 44 zero bytes followed by three more. The voice test later sets only the 44 bytes and
        // expects the "No speech was recorded" status.
        var microphone = new FakeAudio { Clip = [.. new byte[44], 1, 2, 3] };
        var cloud = new Cloud { SignedIn = signedIn };
        // The surrounding spaces let the voice test show the transcript is trimmed before it
        // becomes the goal.
        lesson.Api.Transcript = " Open the display settings ";
        // The same Cloud fake fills four of the service slots.
        var vm = new MainViewModel(lesson.Controller, cloud, cloud, new PublicConfiguration(), cloud, cloud,
            new VoicePromptRecorder(microphone, lesson.Api), lesson.Store, lesson.Activity);
        return new Rig(vm, lesson, microphone, cloud);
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
        // The last setup command can return before the lesson reaches its first step, so wait for
        // AwaitingUserAction.
        await Fakes.Until(() => vm.LessonState == LessonState.AwaitingUserAction);
    }

    [Fact]
    public Task SetupStepsStartTheLessonOnThePreviewedWindow() => Ui(async () =>
    {
        using var rig = Build();
        var vm = rig.Vm;
        CaptureSource? starting = null;
        vm.GuideStarting += source => starting = source;
        // CanSubmitTask stays false through every setup step until consent is given.
        Assert.False(vm.CanSubmitTask);
        vm.Goal = "Save the report";
        await vm.ContinueSetupCommand.ExecuteAsync(null);
        Assert.Equal(1, vm.SetupStep);
        Assert.Equal(rig.Lesson.Source, Assert.Single(vm.Sources));
        Assert.False(vm.CanSubmitTask);
        vm.SelectedSource = vm.Sources[0];
        await vm.ContinueSetupCommand.ExecuteAsync(null);
        Assert.Equal(2, vm.SetupStep);
        Assert.True(vm.HasPreview);
        Assert.NotNull(vm.PreviewImage);
        // Nothing starts before observation consent.
        Assert.False(vm.CanSubmitTask);
        // Continuing without observation consent must not create a lesson.
        await vm.ContinueSetupCommand.ExecuteAsync(null);
        Assert.Null(rig.Lesson.Api.Created);
        vm.ObservationConsent = true;
        await vm.ContinueSetupCommand.ExecuteAsync(null);
        await Fakes.Until(() => vm.LessonState == LessonState.AwaitingUserAction);
        Assert.Equal(rig.Lesson.Source, starting);
        Assert.Equal("lesson", vm.ActiveView);
        Assert.True(vm.HasLesson);
        Assert.Equal("Click Save", vm.Instruction);
        Assert.Equal(GuideMarkerState.Visible, vm.GuideMarkerState);
        Assert.True(vm.CanInteract && vm.CanPoint && vm.CanFindTarget);
        // The lesson is created with the typed goal, mode "guide" and lesson id "task".
        Assert.Equal(("Save the report", "guide", "task"), (rig.Lesson.Api.Created!.Goal, rig.Lesson.Api.Created.Mode, rig.Lesson.Api.Created.LessonId));
    });

    [Theory]
    [InlineData("open_browser")]
    [InlineData("refuse")]
    public Task BrowserPlanDecidesTheNextStep(string decision) => Ui(async () =>
    {
        using var rig = Build();
        // One plan carries both a browser launch and a refusal message, so the same plan serves
        // both decisions.
        rig.Cloud.Plan = new BrowserPlanResponse(1, decision, "edge", "https://railway.com/new", "Banking tasks can't be guided.", "mock");
        rig.Vm.Goal = "Deploy on railway.com";
        await rig.Vm.ContinueSetupCommand.ExecuteAsync(null);
        Assert.Equal("Deploy on railway.com", rig.Cloud.PlannedGoal);
        if (decision == "open_browser")
        {
            // The opened page is selected and previewed, so review comes next.
            Assert.Equal(new BrowserLaunch("edge", "https://railway.com/new"), rig.Cloud.Launched);
            Assert.Equal(rig.Cloud.Browser, rig.Vm.SelectedSource);
            Assert.Equal(2, rig.Vm.SetupStep);
            Assert.True(rig.Vm.HasPreview);
        }
        else
        {
            // A refusal launches nothing, stays on the first setup step and shows the plan's
            // message.
            Assert.Null(rig.Cloud.Launched);
            Assert.Equal(0, rig.Vm.SetupStep);
            Assert.Equal("Banking tasks can't be guided.", rig.Vm.Notice);
        }
    });

    [Fact]
    public Task VoicePromptBecomesTheGoal() => Ui(async () =>
    {
        using var rig = Build();
        var vm = rig.Vm;
        // The first toggle starts recording. The second stops it and transcribes the clip.
        await vm.TogglePromptVoiceCommand.ExecuteAsync(null);
        Assert.True(vm.VoiceListening && rig.Microphone.Recording);
        Assert.Equal("Finish", vm.VoiceButtonLabel);
        await vm.TogglePromptVoiceCommand.ExecuteAsync(null);
        Assert.Equal("Open the display settings", vm.Goal);
        Assert.False(vm.VoiceListening || vm.VoiceTranscribing);
        // An empty clip leaves the goal alone and says why.
        rig.Microphone.Clip = new byte[44];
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
        // The pause intent reaches the lesson service after the command returns, hence the wait.
        await Fakes.Until(() => rig.Lesson.Api.Intents.Contains("pause"));
        // Without ResumeConsent the resume does nothing: the lesson stays paused and no "resume"
        // intent is sent.
        await vm.ResumeCommand.ExecuteAsync(null);
        Assert.True(vm.IsPaused);
        Assert.DoesNotContain("resume", rig.Lesson.Api.Intents);
        vm.ResumeConsent = true;
        await vm.ResumeCommand.ExecuteAsync(null);
        await Fakes.Until(() => vm.LessonState == LessonState.AwaitingUserAction);
        Assert.Contains("resume", rig.Lesson.Api.Intents);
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
        // The pause is queued before phone control is on. The first poll therefore reports the
        // state from before the pause and delivers the command.
        var pause = new RemoteCommand(Guid.NewGuid(), "pause", null, DateTimeOffset.UtcNow.AddMinutes(1));
        rig.Cloud.Commands.Enqueue(pause);
        vm.PhoneControl = true;
        await Fakes.Until(() => vm.IsPaused);
        Assert.Equal("AwaitingUserAction", rig.Cloud.Polls[0].Status.State);
        // The next poll, two seconds on, carries the acknowledgement.
        await Fakes.Until(() => rig.Cloud.Polls.Count > 1);
        Assert.Equal(new RemoteAcknowledgement(pause.Id, true, "Done: pause."), rig.Cloud.Polls[1].Acknowledgement);
        // Once paused, the status sent to the phone reports that the lesson can resume.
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
        // The account check fails after sign-in succeeds. The view model stays signed in but not
        // ready, and shows the exception's message.
        rig.Cloud.CheckFails = new SignInException("You're signed in, but lesson access was rejected.");
        await vm.SignInCommand.ExecuteAsync(null);
        Assert.True(vm.SignedIn);
        Assert.False(vm.IsServiceReady);
        Assert.Equal("You're signed in, but lesson access was rejected.", vm.Notice);
        // A network failure shows a fixed "Couldn't reach the lesson service." notice rather than
        // starting with the raw message.
        rig.Cloud.CheckFails = new HttpRequestException("down");
        await vm.CheckConnectionCommand.ExecuteAsync(null);
        Assert.StartsWith("Couldn't reach the lesson service.", vm.Notice);
        rig.Cloud.CheckFails = null;
        // Signing in again once the check passes makes the service ready and shows the task on the
        // first setup step.
        await vm.SignInCommand.ExecuteAsync(null);
        Assert.True(vm.IsServiceReady && vm.ShowTask && !vm.IsSigningIn);
        Assert.Equal(0, vm.SetupStep);
        await vm.SignOutCommand.ExecuteAsync(null);
        Assert.True(vm.ShowSignIn);
        Assert.False(vm.IsServiceReady);
    });

    /// <summary>The browser, its planner, the phone relay and sign-in in one.</summary>
    sealed class Cloud : IBrowserPlanner, IBrowserLauncher, IRemoteAgentClient, ILoginSession, IAccountConnection
    {
        public CaptureSource Browser { get; } = Fakes.Source("Railway · Edge");
        public BrowserLaunch? Launched;
        /// <summary>
        /// The default plan is "choose_window" with no browser or URL, so the other tests go
        /// through window selection.
        /// </summary>
        public BrowserPlanResponse Plan = new(1, "choose_window", null, null, null, "mock");
        public string? PlannedGoal;
        public Queue<RemoteCommand> Commands = new();
        public List<RemotePoll> Polls = [];
        public Exception? CheckFails;

        public Task<BrowserPlanResponse> PlanAsync(string goal, CancellationToken cancellation) { PlannedGoal = goal; return Task.FromResult(Plan); }
        public Task<CaptureSource> OpenAsync(BrowserLaunch plan, CancellationToken cancellation) { Launched = plan; return Task.FromResult(Browser); }

        public Task<RemoteLease> RegisterAsync(RemoteRegistration request, CancellationToken cancellation) => Task.FromResult(new RemoteLease(1, Guid.NewGuid(), "key", DateTimeOffset.UtcNow.AddHours(1)));
        public Task<RemotePollResponse> PollAsync(RemoteLease lease, RemotePoll request, CancellationToken cancellation)
        {
            Polls.Add(request);
            // Each poll records its request and hands out at most one queued command.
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
