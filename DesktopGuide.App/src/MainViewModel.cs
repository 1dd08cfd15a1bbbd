using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DesktopGuide.App.Services;
using DesktopGuide.Core;
using DesktopGuide.Platform;

namespace DesktopGuide.App;

/// <summary>
/// The state behind the main window and the companion. Setup walks three steps (task, window,
/// review) before LessonController starts; afterwards the controller's events, which may arrive on
/// any thread, are copied here on the UI thread.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    private readonly LessonController controller;
    private readonly ILoginSession login;
    private readonly IAccountConnection connection;
    private readonly IBrowserPlanner planner;
    private readonly IBrowserLauncher launcher;
    private readonly IVoicePromptRecorder voice;
    private readonly ILocalSessionStore store;
    private readonly IUserActivityObserver activity;
    private RemoteControlBridge? remote;
    private string remoteOrigin = "";
    /// <summary>Set while the bridge reports its own state, so the toggle does not act on it.</summary>
    private bool remoteReporting;
    private CancellationTokenSource? voiceClip;
    private CaptureSource? preparedWindow;

    public event Action? ExitRequested;
    public event Action<CaptureSource>? GuideStarting;

    public MainViewModel(LessonController controller, ILoginSession login, IAccountConnection connection,
        PublicConfiguration config, IBrowserPlanner planner, IBrowserLauncher launcher, IVoicePromptRecorder voice,
        ILocalSessionStore store, IUserActivityObserver activity)
    {
        this.controller = controller;
        this.login = login;
        this.connection = connection;
        this.planner = planner;
        this.launcher = launcher;
        this.voice = voice;
        this.store = store;
        this.activity = activity;
        BrandName = config.BrandName;
        // LessonChoices is initialised before the constructor body runs, so index 0, "task", is
        // the starting choice.
        selectedLessonChoice = LessonChoices[0];
        // The backing fields are set directly so that OnRememberMeChanged does not write the value
        // straight back to the login session while it is being read.
        signedIn = login.SignedIn;
        rememberMe = login.RememberMe;
        login.Changed += () => OnUi(() => SignedIn = login.SignedIn);
        controller.StateChanged += state => OnUi(() => LessonState = state);
        controller.Presentation += (instruction, explanation, provider) => OnUi(() =>
        {
            Instruction = instruction;
            Explanation = explanation;
            // Without a selected window the label part is empty, e.g. " · " followed by the
            // provider.
            SourceSummary = (SelectedSource?.Label ?? "") + " · " + provider;
        });
        controller.Notice += text => OnUi(() => Notice = text);
        controller.Preview += frame => OnUi(() =>
        {
            // Each preview frame is decoded into a new bitmap from its PNG bytes.
            PreviewImage = new Bitmap(new MemoryStream(frame.Png));
            HasPreview = true;
        });
        controller.MarkerStateChanged += state => OnUi(() => GuideMarkerState = state);
        controller.RetryChanged += attempt => OnUi(() => RetryAttempt = attempt);
        // After an application hand-off the lesson follows another window.
        controller.TaskWindowChanged += source => OnUi(() => SelectedSource = source);
    }

    /// <summary>
    /// Runs inline on the UI thread, otherwise posts there. Controller events come from timers and
    /// awaited continuations alike.
    /// </summary>
    private static void OnUi(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess()) action();
        else Dispatcher.UIThread.Post(action);
    }

    /// <summary>
    /// Sign-in and lesson-access refusals keep their own message; anything else that fails here is
    /// the service being out of reach.
    /// </summary>
    private static string Friendly(Exception exception)
        => exception is SignInException or SafetyException
            ? exception.Message
            : "Couldn't reach the lesson service. Your account is signed in; retry the connection in Preferences.";

    public string BrandName { get; }

    // ---- Account ----

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowSignIn), nameof(ShowTask), nameof(ShowLesson), nameof(CanSubmitTask), nameof(CompanionStatus), nameof(AccountName))]
    private bool signedIn;
    [ObservableProperty] private bool isSigningIn;
    [ObservableProperty] private bool isServiceReady;
    [ObservableProperty] private string connectionStatus = "Lesson service not checked yet.";
    [ObservableProperty] private bool rememberMe;

    public string? AccountName => SignedIn ? login.AccountName : null;

    partial void OnRememberMeChanged(bool value) => login.RememberMe = value;

    partial void OnSignedInChanged(bool value)
    {
        // Readiness belongs to a signed-in account and is dropped on sign-out.
        if (!value) IsServiceReady = false;
    }

    [RelayCommand]
    private async Task SignInAsync()
    {
        IsSigningIn = true;
        Notice = "";
        try
        {
            await login.SignInAsync(CancellationToken.None);
            // The signed-in state is read back from the session rather than assumed.
            SignedIn = login.SignedIn;
            // The check reports its own failures, so the welcome notice only appears once the
            // service answers.
            await CheckConnectionAsync();
            if (IsServiceReady) Notice = "You're signed in. Describe your task, then choose Open browser & guide me.";
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Notice = exception is SignInException or SafetyException ? exception.Message : "Couldn't reach the sign-in service. Check your connection and try again.";
        }
        finally { IsSigningIn = false; }
    }

    [RelayCommand]
    private async Task CheckConnectionAsync()
    {
        try
        {
            await connection.CheckAsync(CancellationToken.None);
            IsServiceReady = true;
            ConnectionStatus = "Connected to the lesson service.";
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            IsServiceReady = false;
            ConnectionStatus = "Lesson service unavailable.";
            Notice = Friendly(exception);
        }
    }

    [RelayCommand]
    private async Task SignOutAsync()
    {
        // Sharing and phone control end before the session is signed out.
        controller.StopLocal();
        remote?.Disable();
        await login.SignOutAsync();
        SignedIn = login.SignedIn;
        IsServiceReady = false;
        ConnectionStatus = "Signed out.";
        ResetSetup();
    }

    // ---- Views ----

    /// <summary>"setup", "lesson" or "settings".</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowSignIn), nameof(ShowTask), nameof(ShowLesson), nameof(ShowSettings))]
    private string activeView = "setup";
    /// <summary>0 task, 1 window, 2 review.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsTaskStep), nameof(IsWindowStep), nameof(IsReviewStep), nameof(ContinueLabel), nameof(CanSubmitTask))]
    private int setupStep;

    /// <summary>
    /// Settings hides the sign-in panel even when signed out.
    /// </summary>
    public bool ShowSignIn => !SignedIn && ActiveView != "settings";
    public bool ShowTask => SignedIn && ActiveView == "setup";
    public bool ShowLesson => SignedIn && ActiveView == "lesson";
    public bool ShowSettings => ActiveView == "settings";
    public bool IsTaskStep => SetupStep == 0;
    public bool IsWindowStep => SetupStep == 1;
    public bool IsReviewStep => SetupStep == 2;

    [RelayCommand]
    private void OpenSettings() => ActiveView = "settings";

    [RelayCommand]
    private void CloseSettings() => ActiveView = HasLesson ? "lesson" : "setup";

    [RelayCommand]
    private void Back()
    {
        // Back stops at the task step.
        if (SetupStep > 0) SetupStep--;
    }

    // ---- Setup ----

    public IReadOnlyList<LessonChoice> LessonChoices { get; } =
    [
        new("task", "Your own task", "Describe what you want to do; the guide works in the window you choose.", ""),
        new("sandbox", "Training sandbox", "Practise in the disposable Desktop Guide Training Sandbox, where the guide may demonstrate a step.", "Complete the first exercise in the Desktop Guide Training Sandbox."),
        new("railway", "Deploy on Railway", "Choose a workspace and deploy a starter project; you handle billing and the final deployment.", "Deploy a starter project on Railway, starting by choosing the workspace."),
    ];
    public ObservableCollection<CaptureSource> Sources { get; } = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSubmitTask))]
    private string goal = "";
    [ObservableProperty] private LessonChoice selectedLessonChoice;
    /// <summary>0 Guided, 1 Autonomous.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsAutonomous), nameof(AutonomousModeSelected), nameof(ModeLabel), nameof(TaskModeDescription), nameof(ContinueLabel), nameof(ResumeConsentLabel), nameof(CanSubmitTask), nameof(CanPoint))]
    private int selectedTaskMode;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSubmitTask), nameof(ObservationSummary))]
    private CaptureSource? selectedSource;
    [ObservableProperty] private Bitmap? previewImage;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSubmitTask))]
    private bool hasPreview;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSubmitTask), nameof(ObservationSummary))]
    private bool observationConsent;
    [ObservableProperty] private bool pointerConsent;
    [ObservableProperty] private bool demonstrationConsent;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSubmitTask))]
    private bool autonomousConsent;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSubmitTask), nameof(CanChooseMode), nameof(IsThinking), nameof(CanInteract), nameof(CanFindTarget), nameof(CanPoint))]
    private bool isBusy;
    [ObservableProperty] private bool hasPreparedWindow;
    [ObservableProperty] private string preparedWindowLabel = "";
    [ObservableProperty] private string currentWindowLabel = "Help with this window";

    partial void OnSelectedLessonChoiceChanged(LessonChoice value)
    {
        // The "task" choice has no goal text, so picking it keeps what the learner typed.
        if (value.Goal.Length > 0) Goal = value.Goal;
    }

    partial void OnSelectedTaskModeChanged(int value) => ModeTheme.Apply(value == 1);

    partial void OnSelectedSourceChanged(CaptureSource? value)
    {
        // A preview belongs to one window; choosing another asks for a new one.
        if (!HasLesson && value != controller.CurrentSource)
        {
            HasPreview = false;
            PreviewImage = null;
        }
    }

    public bool IsAutonomous => SelectedTaskMode == 1;
    public bool AutonomousModeSelected
    {
        get => SelectedTaskMode == 1;
        // This lets a two-way toggle set the mode index: on is 1, off is 0.
        set => SelectedTaskMode = value ? 1 : 0;
    }
    public bool CanChooseMode => !HasLesson && !IsBusy;
    public string ModeLabel => IsAutonomous ? "Autonomous" : "Guided";
    public string TaskModeDescription => IsAutonomous
        ? "The agent carries out the task in the chosen window, one checked action at a time. Any input of yours takes over at once."
        : "The guide points at each step and you do the clicking. It acts for you only when you approve one exact action.";
    public string TaskDisclosure => "Only the window you choose is captured, and only after you review a local preview. "
        + "While the lesson runs, its screenshots go to the lesson service to find each step. Stop ends sharing at once.";
    public string ContinueLabel => SetupStep switch
    {
        0 => "Open browser & guide me",
        1 => "Preview this window",
        _ => IsAutonomous ? "Start task" : "Start guide",
    };
    private bool CanSetUp => SignedIn && !IsBusy && !HasLesson && !string.IsNullOrWhiteSpace(Goal);
    /// <summary>
    /// The review step needs a preview and observation consent; autonomous consent is needed only
    /// in autonomous mode.
    /// </summary>
    public bool CanSubmitTask => CanSetUp && SetupStep switch
    {
        0 => true,
        1 => SelectedSource is not null,
        _ => SelectedSource is not null && HasPreview && ObservationConsent && (!IsAutonomous || AutonomousConsent),
    };

    [RelayCommand]
    private async Task ContinueSetupAsync()
    {
        // The command is re-checked here, so it does nothing when the current step's rules are not
        // met.
        if (!CanSubmitTask) return;
        // The review step starts the lesson without setting IsBusy; the lesson state takes over
        // busy from there.
        if (SetupStep == 2)
        {
            await StartLessonAsync();
            return;
        }
        IsBusy = true;
        Notice = "";
        try
        {
            if (SetupStep == 1)
            {
                // CanSubmitTask guarantees a selected window on this step. The return still runs
                // the finally below.
                await PreviewSourceAsync(SelectedSource!);
                return;
            }
            var plan = await planner.PlanAsync(Goal.Trim(), CancellationToken.None);
            switch (plan.Decision)
            {
                case "open_browser":
                    // The page opened for the goal is the window the lesson follows.
                    var opened = await launcher.OpenAsync(new BrowserLaunch(plan.Browser!, plan.Address!), CancellationToken.None);
                    Sources.Clear();
                    Sources.Add(opened);
                    SelectedSource = opened;
                    // The opened page skips the window step and goes straight to review, because
                    // PreviewSourceAsync moves to step 2.
                    await PreviewSourceAsync(opened);
                    break;
                case "choose_window":
                    Sources.Clear();
                    foreach (var source in controller.Sources()) Sources.Add(source);
                    SetupStep = 1;
                    break;
                default:
                    // Any other decision stops setup here, with the planner's message or a general
                    // one.
                    Notice = plan.Message ?? "This task can't be guided.";
                    break;
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { Notice = Friendly(exception); }
        finally { IsBusy = IsWorking(LessonState); }
    }

    /// <summary>
    /// The local preview shows exactly what would be shared; nothing is uploaded. Review follows.
    /// </summary>
    private async Task PreviewSourceAsync(CaptureSource source)
    {
        // Every new preview clears all consents, so consent given for one window never applies to
        // another.
        ObservationConsent = PointerConsent = DemonstrationConsent = AutonomousConsent = false;
        await controller.PreviewAsync(source);
        SetupStep = 2;
    }

    private async Task StartLessonAsync()
    {
        var source = SelectedSource!;
        var mode = IsAutonomous ? InteractionMode.Autonomous
            : DemonstrationConsent ? InteractionMode.Demonstrate : InteractionMode.Guided;
        // Autonomous consent is given for one start only.
        var consent = IsAutonomous && AutonomousConsent;
        AutonomousConsent = false;
        Notice = "";
        Instruction = Explanation = "";
        SourceSummary = source.Label;
        // Listeners hear about the start before the view changes and before the controller is
        // awaited.
        GuideStarting?.Invoke(source);
        ActiveView = "lesson";
        try
        {
            // Progress is kept on this PC only when the learner asked to be remembered.
            await controller.StartAsync(source, Goal.Trim(), SelectedLessonChoice.Id, mode,
                PointerConsent && !IsAutonomous, DemonstrationConsent && !IsAutonomous, RememberMe, consent);
        }
        catch (SafetyException exception)
        {
            // Only a safety refusal sends the learner back to setup with its message.
            ActiveView = "setup";
            Notice = exception.Message;
        }
    }

    /// <summary>
    /// The companion hotkey offers help with the window in front; the lesson is not started until
    /// the learner asks for it.
    /// </summary>
    public void PrepareCurrentWindow(CaptureSource? source)
    {
        preparedWindow = source;
        HasPreparedWindow = source is not null;
        PreparedWindowLabel = source is null ? "" : "Window in front: " + source.Label;
        CurrentWindowLabel = source is null ? "Help with this window" : "Help with " + source.Label;
        if (source is null) Notice = "No window is in front to help with.";
    }

    [RelayCommand]
    private async Task HelpCurrentWindowAsync()
    {
        // Help needs a window prepared by the hotkey and the same conditions as any setup.
        if (preparedWindow is not { } source || !CanSetUp) return;
        IsBusy = true;
        Notice = "";
        try
        {
            Sources.Clear();
            Sources.Add(source);
            SelectedSource = source;
            // This brings the learner back from settings to setup, since a running lesson already
            // fails CanSetUp.
            ActiveView = "setup";
            await PreviewSourceAsync(source);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { Notice = Friendly(exception); }
        finally { IsBusy = IsWorking(LessonState); }
    }

    private void ResetSetup()
    {
        SetupStep = 0;
        Sources.Clear();
        SelectedSource = null;
        HasPreview = false;
        PreviewImage = null;
        // Resume consent is cleared here too, unlike in Stop.
        ObservationConsent = PointerConsent = DemonstrationConsent = AutonomousConsent = ResumeConsent = false;
        // Clearing the prepared window sets a "no window" notice, which the next line wipes.
        PrepareCurrentWindow(null);
        Notice = "";
        ActiveView = "setup";
    }

    // ---- Voice prompt ----

    [ObservableProperty, NotifyPropertyChangedFor(nameof(VoiceButtonLabel))]
    private bool voiceListening;
    [ObservableProperty] private bool voiceTranscribing;
    [ObservableProperty] private string voiceStatus = "";

    public string VoiceButtonLabel => VoiceListening ? "Finish" : "Speak your task";

    [RelayCommand]
    private async Task TogglePromptVoiceAsync()
    {
        if (!VoiceListening)
        {
            try { voice.Start(); }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                VoiceStatus = exception is SafetyException ? exception.Message : "The microphone is unavailable. Type your task instead.";
                return;
            }
            VoiceListening = true;
            VoiceStatus = "Listening... click Finish when you're done.";
            // Each clip gets its own token, so a timer left from an earlier clip cannot end a
            // newer one.
            var clip = voiceClip = new CancellationTokenSource();
            _ = StopClipAsync(clip.Token);
            return;
        }
        // The auto-finish timer is cancelled first, so it cannot fire a second Finish during
        // transcription.
        voiceClip?.Cancel();
        VoiceListening = false;
        VoiceTranscribing = true;
        VoiceStatus = "Transcribing...";
        try
        {
            // The transcript replaces whatever goal was typed.
            Goal = await voice.FinishAsync(CancellationToken.None);
            VoiceStatus = "Check your task, then continue.";
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            VoiceStatus = exception is SafetyException ? exception.Message : "Couldn't transcribe the clip. Try again or type your task.";
        }
        finally { VoiceTranscribing = false; }
    }

    /// <summary>A clip ends by itself after 30 seconds, as if Finish had been clicked.</summary>
    private async Task StopClipAsync(CancellationToken token)
    {
        // A cancelled delay means Finish or Cancel came first, and nothing more happens.
        try { await Task.Delay(TimeSpan.FromSeconds(30), token); }
        catch (OperationCanceledException) { return; }
        OnUi(() =>
        {
            // The check runs on the UI thread, so a clip finished by hand in the meantime is not
            // finished twice.
            if (VoiceListening) TogglePromptVoiceCommand.Execute(null);
        });
    }

    [RelayCommand]
    private void CancelVoicePrompt()
    {
        // The timer is stopped before the recorder, so the auto-finish never sees a cancelled clip
        // as still running.
        voiceClip?.Cancel();
        voice.Cancel();
        VoiceListening = false;
        VoiceStatus = "";
    }

    // ---- Lesson ----

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLesson), nameof(IsPaused), nameof(IsThinking), nameof(CanInteract), nameof(CanFindTarget), nameof(CanPoint), nameof(CanChooseMode), nameof(CanSubmitTask), nameof(ObservationSummary), nameof(CompanionStatus))]
    private LessonState lessonState;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CompactInstruction), nameof(CompanionStatus))]
    private string status = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CompactInstruction))]
    private string instruction = "";
    [ObservableProperty] private string explanation = "";
    [ObservableProperty] private string sourceSummary = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MarkerStatus), nameof(CanFindTarget), nameof(CanPoint))]
    private GuideMarkerState guideMarkerState;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CompanionStatus))]
    private int retryAttempt;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNotice))]
    private string notice = "";
    [ObservableProperty] private string question = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RecordLabel))]
    private bool recordingQuestion;
    [ObservableProperty] private bool resumeConsent;

    partial void OnLessonStateChanged(LessonState value)
    {
        IsBusy = IsWorking(value);
        Status = value switch
        {
            LessonState.Preparing or LessonState.Observing or LessonState.FirstObservation => "Reading the screen…",
            LessonState.Verifying => "Checking your step…",
            LessonState.GuidanceWithheld => "Preparing the next step…",
            LessonState.AwaitingUserAction or LessonState.Pointing => "Your turn",
            LessonState.Waiting => "Waiting for the page",
            LessonState.WaitingForAdvancementInput => "Let's try again",
            LessonState.ActionProposed or LessonState.ActionExecuting or LessonState.AutonomousActing => "Acting in your window…",
            LessonState.AnsweringQuestion => "Answering your question…",
            LessonState.Paused => "Paused for privacy",
            LessonState.LearnerTakeover => "Paused · you have control",
            LessonState.Error => "Let's try again",
            LessonState.Completed => "Lesson complete",
            LessonState.Closed => "Stopped",
            _ => "",
        };
        // A pause, takeover or error clears the resume box, so consent ticked before one stop
        // never carries over to the next resume.
        if (value is LessonState.Paused or LessonState.LearnerTakeover or LessonState.Error) ResumeConsent = false;
    }

    private static bool IsWorking(LessonState state) => state is LessonState.Preparing or LessonState.Observing
        or LessonState.FirstObservation or LessonState.Verifying or LessonState.GuidanceWithheld or LessonState.Pointing
        or LessonState.ActionProposed or LessonState.ActionExecuting or LessonState.AutonomousActing or LessonState.AnsweringQuestion;

    /// <summary>
    /// Completed and Error still count as a lesson, so the lesson view stays until it is stopped or
    /// a new lesson is begun.
    /// </summary>
    public bool HasLesson => LessonState is not (LessonState.Off or LessonState.Closed);
    public bool IsPaused => LessonState is LessonState.Paused or LessonState.LearnerTakeover or LessonState.Error;
    public bool IsThinking => IsBusy;
    public bool HasNotice => !string.IsNullOrEmpty(Notice);
    /// <summary>
    /// The or-pattern belongs to the is check, so this means not busy and in one of three states.
    /// </summary>
    public bool CanInteract => !IsBusy && LessonState is LessonState.AwaitingUserAction or LessonState.WaitingForAdvancementInput or LessonState.Waiting;
    public bool CanFindTarget => CanInteract && !IsAutonomous && controller.CanLocateCurrentTarget;
    public bool CanPoint => CanInteract && !IsAutonomous && LessonState == LessonState.AwaitingUserAction && controller.HasCurrentInstruction;
    /// <summary>
    /// Before the first instruction arrives, the compact view shows the status instead.
    /// </summary>
    public string CompactInstruction => Instruction.Length == 0 ? Status : Instruction;
    /// <summary>
    /// The summary names the window only while a lesson runs and is not paused; otherwise it
    /// reports that nothing is shared.
    /// </summary>
    public string ObservationSummary => HasLesson && !IsPaused && SelectedSource is { } source
        ? "Sharing only: " + source.Label
        : "Nothing is being shared.";
    public string MarkerStatus => GuideMarkerState switch
    {
        GuideMarkerState.Locating => "Finding the click target…",
        GuideMarkerState.Visible => "The marker shows where to act.",
        GuideMarkerState.MissingTarget => "No click target in this image.",
        GuideMarkerState.ScreenChanged => "The screen changed. Find the click target again.",
        GuideMarkerState.FocusRequired => "Bring your task window to the front to see the marker.",
        GuideMarkerState.WaitingForPage => "Waiting for the page to load.",
        GuideMarkerState.BrowserTargetUnconfirmed => "The page control could not be confirmed.",
        GuideMarkerState.AwaitingAdvancementInput => "Do the step, then Check screen.",
        _ => "",
    };
    public string CompanionStatus => !SignedIn ? "Signed out"
        : !HasLesson ? "Ready for a task"
        : RetryAttempt > 0 ? $"{Status} · retry {RetryAttempt}/{LessonController.MaximumRecoveryAttempts}"
        : Status;
    public string RecordLabel => RecordingQuestion ? "Finish & ask" : "Ask by voice";
    public string ResumeConsentLabel => IsAutonomous
        ? "I give fresh consent for the agent to control this window again."
        : "Share this window again and continue the lesson.";

    [RelayCommand]
    private Task FindTargetAsync() => controller.ObserveTurnAsync("locate");

    [RelayCommand]
    private Task ShowWhereAsync() => controller.ShowWhereAsync();

    [RelayCommand]
    private Task CheckScreenAsync() => controller.ObserveTurnAsync("check");

    [RelayCommand]
    private async Task AskAsync()
    {
        var text = Question.Trim();
        if (text.Length == 0) return;
        // The box is cleared before the question is sent, and a blank question is ignored.
        Question = "";
        await controller.AskAsync(text);
    }

    /// <summary>First press records, second press transcribes and asks.</summary>
    [RelayCommand]
    private async Task PushToTalkAsync()
    {
        try
        {
            if (!RecordingQuestion)
            {
                controller.BeginQuestionRecording();
                RecordingQuestion = true;
                return;
            }
            // The flag drops before the await, so the button reads "Ask by voice" again while the
            // question is sent.
            RecordingQuestion = false;
            await controller.EndQuestionRecordingAsync();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            RecordingQuestion = false;
            Notice = exception is SafetyException ? exception.Message : "Couldn't hear the question. Type it instead.";
        }
    }

    [RelayCommand]
    private void Pause() => controller.PauseLocal();

    [RelayCommand]
    private async Task ResumeAsync()
    {
        if (!ResumeConsent) return;
        // Consent covers this one resume.
        ResumeConsent = false;
        // The local resume passes consent as given, since the button only gets here with the box
        // ticked.
        await controller.ResumeAsync(autonomousConsent: true);
    }

    [RelayCommand]
    private void Stop()
    {
        controller.StopLocal();
        // Starting again asks for consent again.
        ObservationConsent = PointerConsent = DemonstrationConsent = false;
        // Stopping from the settings view leaves the learner there.
        if (ActiveView == "lesson") ActiveView = "setup";
    }

    [RelayCommand]
    private void NewLesson()
    {
        controller.StopLocal();
        // A new lesson also clears the goal, which Stop keeps.
        Instruction = Explanation = SourceSummary = "";
        Goal = "";
        ResetSetup();
    }

    [RelayCommand]
    private void ExitApp()
    {
        // The lesson and the phone bridge are stopped before listeners are told to exit.
        controller.StopLocal();
        remote?.Disable();
        ExitRequested?.Invoke();
    }

    // ---- Preferences ----

    [ObservableProperty] private bool highContrast;
    [ObservableProperty] private bool reducedMotion;
    public IReadOnlyList<string> DetailLevels { get; } = ["brief", "standard", "detailed"];

    public bool NarrationEnabled
    {
        get => controller.NarrationEnabled;
        // The value lives in the controller, so the change is raised here for bindings.
        set { controller.NarrationEnabled = value; OnPropertyChanged(); }
    }

    public string DetailLevel
    {
        get => controller.DetailLevel;
        set { controller.DetailLevel = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Only an activity observer that also implements ICompanionHotkey can report a hotkey.
    /// </summary>
    public string CompanionHotkeyStatus => activity is ICompanionHotkey hotkey
        ? hotkey.CompanionHotkeyRegistered ? "Companion hotkey ready." : "The companion hotkey is taken by another app."
        : "No companion hotkey in this run.";

    [RelayCommand]
    private async Task ForgetProgressAsync()
    {
        try { await controller.ForgetProgressAsync(); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { Notice = Friendly(exception); }
    }

    // ---- Phone control ----

    [ObservableProperty] private bool phoneControl;
    [ObservableProperty] private bool phoneAllowsAutonomous;
    [ObservableProperty] private string phoneStatus = "Phone control is off.";

    /// <summary>
    /// Builds the phone bridge. Commands from the phone act on the controller exactly as the local
    /// buttons do, and a start runs only what was set up and consented to on this PC.
    /// </summary>
    public void AttachRemote(IRemoteAgentClient api, string apiOrigin)
    {
        remoteOrigin = apiOrigin;
        remote = new RemoteControlBridge(api, store.DeviceId, ReadRemoteStatusAsync, HandleRemoteAsync,
            (on, message) => OnUi(() =>
            {
                // The flag is raised only around this assignment, because setting PhoneControl
                // runs OnPhoneControlChanged at once; without it the bridge's own report would
                // enable or disable the bridge again.
                remoteReporting = true;
                PhoneControl = on;
                remoteReporting = false;
                PhoneStatus = message;
            }));
    }

    partial void OnPhoneControlChanged(bool value)
    {
        // Reports from the bridge itself are not acted on.
        if (remoteReporting) return;
        if (remote is null)
        {
            PhoneStatus = "Phone control is not available in this run.";
            return;
        }
        // Enabling is not awaited; its outcome arrives through PhoneStatus.
        if (value) _ = EnablePhoneAsync(remote);
        else remote.Disable();
    }

    private async Task EnablePhoneAsync(RemoteControlBridge bridge)
    {
        PhoneStatus = "Connecting through " + remoteOrigin + "…";
        try { await bridge.EnableAsync(Environment.MachineName, PhoneAllowsAutonomous); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The same guard covers the rollback after a failed connect, so unticking the toggle
            // here does not call Disable on a bridge that never connected.
            remoteReporting = true;
            PhoneControl = false;
            remoteReporting = false;
            PhoneStatus = exception is SignInException or SafetyException ? exception.Message : "Phone control couldn't connect. Try again.";
        }
        // This runs after success and failure alike, so it appends to whatever message the catch
        // or the bridge's report left in PhoneStatus.
        if (bridge.Enabled)
            PhoneStatus += bridge.AllowsAutonomous ? " Autonomous phone tasks are allowed." : " Autonomous phone tasks are not allowed.";
    }

    /// <summary>
    /// On the UI thread the value is read inline; from any other thread the read is posted and
    /// awaited.
    /// </summary>
    private Task<T> OnUiAsync<T>(Func<T> read)
        => Dispatcher.UIThread.CheckAccess() ? Task.FromResult(read()) : Dispatcher.UIThread.InvokeAsync(read).GetTask();

    private Task<RemoteStatus> ReadRemoteStatusAsync(CancellationToken cancellation) => OnUiAsync(() => new RemoteStatus(
        LessonState.ToString(), IsAutonomous ? "autonomous" : "guided", IsBusy, Instruction, Notice, IsPaused, CanInteract));

    /// <summary>
    /// Remote commands run on the UI thread, against the same state the local buttons read.
    /// </summary>
    private Task<RemoteAcknowledgement> HandleRemoteAsync(RemoteCommand command, CancellationToken cancellation) => OnUiAsync(() =>
    {
        string? refused = null;
        switch (command.Kind)
        {
            case "start":
                // A phone start only runs what was already prepared and consented to on this PC:
                // review step reached, preview taken and every consent box ticked.
                if (HasLesson || SetupStep != 2 || !CanSubmitTask)
                    refused = "Choose and review a window on the PC before starting from the phone.";
                else if ((command.Mode == "autonomous") != IsAutonomous)
                    refused = $"The PC is set up for a {ModeLabel.ToLowerInvariant()} task.";
                else _ = StartLessonAsync();
                break;
            case "pause":
                controller.PauseLocal();
                break;
            case "resume":
                if (!IsPaused) refused = "Nothing is paused.";
                else if (IsAutonomous && remote?.AllowsAutonomous != true) refused = "Autonomous phone tasks are not allowed on this PC.";
                else _ = controller.ResumeAsync(IsAutonomous);
                break;
            case "stop":
                Stop();
                break;
            case "check":
                if (!CanInteract) refused = "The lesson can't check the screen right now.";
                else _ = controller.ObserveTurnAsync("check");
                break;
        }
        return new RemoteAcknowledgement(command.Id, refused is null, refused ?? "Done: " + command.Kind + ".");
    });
}
