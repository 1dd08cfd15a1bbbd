using DesktopGuide.Core;
using DesktopGuide.Platform;
using static DesktopGuide.Core.LessonState;

namespace DesktopGuide.Tests;

public class LessonControllerTests
{
    /// <summary>
    /// Script entries are queued before start, so the first one answers the start turn.
    /// </summary>
    private static async Task<LessonRig> Started(InteractionMode mode = InteractionMode.Guided, string goal = "Save a note", params Func<TurnRequest, ScreenFrame, TurnResponse>[] script)
    {
        var rig = new LessonRig();
        foreach (var turn in script) rig.Api.Script.Enqueue(turn);
        await rig.StartAsync(mode, goal, mode == InteractionMode.Demonstrate);
        return rig;
    }

    private static TurnResponse WithProposal(TurnRequest r, ScreenFrame f) => Fakes.Response(r, f, Fakes.Step(f), proposal: Fakes.Proposal(f));

    [Fact]
    public async Task StartShowsTheFirstStepAndPoints()
    {
        using var rig = await Started();
        Assert.Equal((AwaitingUserAction, GuideMarkerState.Visible), (rig.Controller.State, rig.Controller.MarkerState));
        Assert.Single(rig.Pointer.Pointed);
        var turn = Assert.Single(rig.Api.Turns);
        // The start turn has no previous step to confirm.
        Assert.Equal(("start", null), (turn.EventKind, turn.PreviousStep));
    }

    [Fact]
    public async Task VerifiedStepsAdvanceAndComplete()
    {
        using var rig = await Started();
        var first = rig.Api.Pending;
        await rig.Controller.ObserveTurnAsync("activity");
        // The activity turn sends the first step back as the previous one; its confirmation saves
        // one completed step for lesson "sandbox".
        Assert.Equal((AwaitingUserAction, first, ("sandbox", 1)), (rig.Controller.State, rig.Api.Turns[1].PreviousStep, rig.Store.Summary));
        rig.Api.Script.Enqueue((r, f) => Fakes.Response(r, f, Fakes.Step(f), Fakes.Confirmed(f), completed: true));
        await rig.Controller.ObserveTurnAsync("activity");
        Assert.Equal((Completed, ("sandbox", 2)), (rig.Controller.State, rig.Store.Summary));
        // Completing the lesson revokes observation of the scope.
        Assert.Throws<SafetyException>(() => rig.Permissions.RequireObservation(rig.Source.ScopeId));
    }

    [Theory]
    [InlineData("version")]
    [InlineData("observation")]
    [InlineData("evidence")]
    [InlineData("geometry")]
    [InlineData("postconditions")]
    [InlineData("completion")]
    public async Task AnInvalidResponseGivesNoStep(string fault)
    {
        // Each fault breaks one rule: a version other than request plus one, another observation,
        // evidence citing an old image, a target on another geometry, no postconditions, or
        // completion without a verification. All of them leave no step and no pointing.
        using var rig = await Started(script: (r, f) =>
        {
            var step = Fakes.Step(f);
            var good = Fakes.Response(r, f, step);
            return fault switch
            {
                "version" => good with { SessionVersion = r.SessionVersion + 2 },
                "observation" => good with { ObservationId = Guid.NewGuid() },
                "evidence" => good with { Step = step with { Evidence = [new(Guid.NewGuid(), "old image")] } },
                "geometry" => good with { Step = step with { Target = step.Target with { GeometryId = Guid.NewGuid() } } },
                "postconditions" => good with { Step = step with { Postconditions = [] } },
                _ => good with { Completed = true },
            };
        });
        Assert.Equal((WaitingForAdvancementInput, false), (rig.Controller.State, rig.Controller.HasCurrentInstruction));
        Assert.Empty(rig.Pointer.Pointed);
    }

    [Fact]
    public async Task LocatePointsAtTheSameStepAgain()
    {
        using var rig = await Started();
        var step = rig.Api.Pending!;
        await rig.Controller.ObserveTurnAsync("locate");
        // The locate reuses the same step id and points a second time.
        Assert.Equal((AwaitingUserAction, 2, step.Id), (rig.Controller.State, rig.Pointer.Pointed.Count, rig.Api.Pending!.Id));
    }

    [Fact]
    public async Task LocateRefusesAChangedStep()
    {
        using var rig = await Started();
        // A locate answered with a new step id is refused, so the step is not pointed at again.
        rig.Api.Script.Enqueue((r, f) => Fakes.Response(r, f, Fakes.Step(f)));
        await rig.Controller.ObserveTurnAsync("locate");
        Assert.Equal((WaitingForAdvancementInput, 1), (rig.Controller.State, rig.Pointer.Pointed.Count));
        Assert.Contains(rig.Notices, n => n.StartsWith("Target refresh"));
    }

    [Fact]
    public async Task AStepNotYetDoneIsPointedAtAgain()
    {
        using var rig = await Started();
        rig.Api.Script.Enqueue((r, f) => Fakes.Response(r, f, Fakes.Step(f), new("NOT_YET", [], [], "Click Save first.")));
        await rig.Controller.ObserveTurnAsync("activity");
        // A NOT_YET verdict makes the controller send a locate turn, so the pending step is
        // pointed at again and no progress is saved.
        Assert.Equal(["start", "activity", "locate"], rig.Api.Turns.Select(t => t.EventKind));
        Assert.Equal((AwaitingUserAction, 2, null), (rig.Controller.State, rig.Pointer.Pointed.Count, rig.Store.Summary));
    }

    [Fact]
    public async Task AskShowsTheAnswerAndKeepsTheStep()
    {
        using var rig = await Started();
        string? shown = null;
        rig.Controller.Presentation += (text, _, _) => shown = text;
        await rig.Controller.AskAsync("Where is Save?");
        Assert.Equal(("Answer to Where is Save?", AwaitingUserAction, true), (shown, rig.Controller.State, rig.Controller.HasCurrentInstruction));
    }

    [Fact]
    public async Task DemonstrateDispatchesTheApprovedActionOnce()
    {
        // The start turn's response carries a proposal, which the controller offers.
        using var rig = await Started(InteractionMode.Demonstrate, script: WithProposal);
        var offered = rig.Offered!;
        await rig.Controller.DemonstrateAsync(offered);
        // Approval dispatches the offered proposal under exactly one lease.
        Assert.Same(offered, Assert.Single(rig.Executor.Leases).Proposal);
        var sent = Assert.Single(rig.Api.Events);
        Assert.Equal(("dispatch", offered.Id, "dispatched"), (sent.Kind, sent.ProposalId, sent.Outcome));
        Assert.Equal(("demonstration_result", AwaitingUserAction), (rig.Api.Turns[^1].EventKind, rig.Controller.State));
    }

    [Fact]
    public async Task DemonstrateStopsWhenTheScreenChangedAfterApproval()
    {
        using var rig = await Started(InteractionMode.Demonstrate, script: WithProposal);
        // A new digest after the offer means the approved screen no longer matches, so nothing is
        // dispatched.
        rig.Capture.Digest = "digest-2";
        await rig.Controller.DemonstrateAsync(rig.Offered!);
        Assert.Empty(rig.Executor.Leases);
        Assert.Equal(AwaitingUserAction, rig.Controller.State);
        Assert.Contains(rig.Notices, n => n.StartsWith("Screen changed after approval"));
    }

    private static TurnResponse OpenWhatsApp(TurnRequest r, ScreenFrame f) =>
        Fakes.Response(r, f, Fakes.Step(f, "open_app", "Open WhatsApp", noTarget: true), proposal: Fakes.Proposal(f, new InputAction("open_app", Application: "whatsapp"), "Opens WhatsApp"));

    [Fact]
    public async Task AutonomousHandsOffToWhatsAppThenActsThere()
    {
        // Three scripted turns: start returns an open_app proposal, app_handoff a click in the new
        // app, autonomous_result completion.
        using var rig = await Started(InteractionMode.Autonomous, "Open WhatsApp and find Ana", OpenWhatsApp,
            (r, f) => Fakes.Response(r, f, Fakes.Step(f, "click", "Click Search", Fakes.Target(f, "Search")), Fakes.Confirmed(f), Fakes.Proposal(f, effect: "Focuses the search box")),
            (r, f) => Fakes.Response(r, f, Fakes.Step(f), Fakes.Confirmed(f), completed: true));
        Assert.Equal((Completed, rig.Handoff.Opened), (rig.Controller.State, rig.Controller.CurrentSource));
        Assert.Equal(["start", "app_handoff", "autonomous_result"], rig.Api.Turns.Select(t => t.EventKind));
        var handoff = rig.Api.Turns[1];
        // The handoff turn observes the opened app's scope and names the scope it came from.
        Assert.Equal((rig.Handoff.Opened.ScopeId, "whatsapp", rig.Source.ScopeId), (handoff.Observation.ScopeId, handoff.Task!.CurrentApplication, handoff.Task.HandoffFromScope));
        // The open_app capability is consumed by the handoff, so the executor leases only the
        // click; both still report a dispatch.
        Assert.Equal("click", Assert.Single(rig.Executor.Leases).Proposal.Action.Kind);
        Assert.Equal(2, rig.Api.Events.Count(e => e.Kind == "dispatch"));
    }

    [Fact]
    public async Task AutonomousRefusesAnAppTheGoalDoesNotName()
    {
        // The goal never names WhatsApp, so the handoff is refused and the lesson stays on its
        // first source.
        using var rig = await Started(InteractionMode.Autonomous, "Find the chat with Ana", OpenWhatsApp);
        Assert.Equal((LearnerTakeover, rig.Source), (rig.Controller.State, rig.Controller.CurrentSource));
        Assert.Contains(rig.Notices, n => n.StartsWith("The proposed app was not named"));
        // The pause intent is sent without being awaited, so it is polled for.
        await Fakes.Until(() => rig.Api.Intents.Contains("pause"));
    }

    [Fact]
    public async Task PauseAndResumeContinueFromTheServersStep()
    {
        using var rig = await Started();
        var pending = rig.Api.Pending;
        rig.Controller.PauseLocal();
        Assert.Equal(LearnerTakeover, rig.Controller.State);
        // Pausing revokes observation at once, before the pause intent reaches the service.
        Assert.Throws<SafetyException>(() => rig.Permissions.RequireObservation(rig.Source.ScopeId));
        await rig.Controller.ResumeAsync();
        Assert.Equal(["pause", "resume"], rig.Api.Intents);
        // The resume turn sends the service's pending step, which the fake does not confirm on
        // resume.
        Assert.Equal(("resume", pending), (rig.Api.Turns[^1].EventKind, rig.Api.Turns[^1].PreviousStep));
        Assert.Equal((AwaitingUserAction, 2), (rig.Controller.State, rig.Pointer.Pointed.Count));
    }

    [Fact]
    public async Task StopRevokesAndSendsTheStopIntent()
    {
        using var rig = await Started();
        rig.Controller.StopLocal();
        Assert.Equal((Closed, false), (rig.Controller.State, rig.Activity.ObservationEnabled));
        Assert.Throws<SafetyException>(() => rig.Permissions.RequireObservation(rig.Source.ScopeId));
        // The stop intent goes out in the background; once closed, the controller sends no further
        // turns.
        await Fakes.Until(() => rig.Api.State == "STOPPED");
        await rig.Controller.ObserveTurnAsync("activity");
        Assert.Single(rig.Api.Turns);
    }

    [Theory]
    [InlineData(true, AwaitingUserAction, 2)]
    [InlineData(false, Error, 1)]
    public async Task OnlyTransientFailuresAreRetried(bool transient, LessonState state, int turns)
    {
        using var rig = new LessonRig();
        rig.Api.FailingTurns = 1;
        if (!transient) rig.Api.Failure = new InvalidOperationException("bad");
        await rig.StartAsync();
        // One 503 is retried to success, with no resume intent and RetryAttempt back at 0; any
        // other exception ends in Error after a single turn.
        Assert.Equal((state, turns, transient, 0), (rig.Controller.State, rig.Api.Turns.Count, rig.Api.Intents.Contains("resume"), rig.Controller.RetryAttempt));
    }
}
