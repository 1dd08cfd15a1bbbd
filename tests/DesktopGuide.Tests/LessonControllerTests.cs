using DesktopGuide.Core;
using DesktopGuide.Platform;

namespace DesktopGuide.Tests;

public class LessonControllerTests
{
    [Fact]
    public async Task StartShowsTheFirstStepAndPoints()
    {
        using var rig = new LessonRig();
        await rig.StartAsync();
        Assert.Equal(LessonState.AwaitingUserAction, rig.Controller.State);
        Assert.Equal(GuideMarkerState.Visible, rig.Controller.MarkerState);
        Assert.Single(rig.Pointer.Pointed);
        var turn = Assert.Single(rig.Api.Turns);
        Assert.Equal(("start", null), (turn.EventKind, turn.PreviousStep));
    }

    [Fact]
    public async Task VerifiedStepsAdvanceAndComplete()
    {
        using var rig = new LessonRig();
        await rig.StartAsync();
        var first = rig.Api.Pending;
        await rig.Controller.ObserveTurnAsync("activity");
        Assert.Equal(LessonState.AwaitingUserAction, rig.Controller.State);
        Assert.Equal(first, rig.Api.Turns[1].PreviousStep);
        Assert.Equal(("sandbox", 1), rig.Store.Summary);

        rig.Api.Script.Enqueue((r, f) => Fakes.Response(rig.Api.SessionId, r, f, Fakes.Step(f), Fakes.Confirmed(f), completed: true));
        await rig.Controller.ObserveTurnAsync("activity");
        Assert.Equal(LessonState.Completed, rig.Controller.State);
        Assert.Equal(("sandbox", 2), rig.Store.Summary);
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
        using var rig = new LessonRig();
        rig.Api.Script.Enqueue((r, f) =>
        {
            var step = Fakes.Step(f);
            var good = Fakes.Response(rig.Api.SessionId, r, f, step);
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
        await rig.StartAsync();
        Assert.Equal(LessonState.WaitingForAdvancementInput, rig.Controller.State);
        Assert.False(rig.Controller.HasCurrentInstruction);
        Assert.Empty(rig.Pointer.Pointed);
    }

    [Fact]
    public async Task LocatePointsAtTheSameStepAgain()
    {
        using var rig = new LessonRig();
        await rig.StartAsync();
        var step = rig.Api.Pending!;
        await rig.Controller.ObserveTurnAsync("locate");
        Assert.Equal(LessonState.AwaitingUserAction, rig.Controller.State);
        Assert.Equal(2, rig.Pointer.Pointed.Count);
        Assert.Equal(step.Id, rig.Api.Pending!.Id);
        Assert.Equal(0, rig.Store.Summary?.CompletedSteps ?? 0);
    }

    [Fact]
    public async Task LocateRefusesAChangedStep()
    {
        using var rig = new LessonRig();
        await rig.StartAsync();
        rig.Api.Script.Enqueue((r, f) => Fakes.Response(rig.Api.SessionId, r, f, Fakes.Step(f)));
        await rig.Controller.ObserveTurnAsync("locate");
        Assert.Equal(LessonState.WaitingForAdvancementInput, rig.Controller.State);
        Assert.Contains(rig.Notices, n => n.StartsWith("Target refresh"));
        Assert.Single(rig.Pointer.Pointed);
    }

    [Fact]
    public async Task AskShowsTheAnswerAndKeepsTheStep()
    {
        using var rig = new LessonRig();
        await rig.StartAsync();
        string? shown = null;
        rig.Controller.Presentation += (text, _, _) => shown = text;
        await rig.Controller.AskAsync("Where is Save?");
        Assert.Equal("Answer to Where is Save?", shown);
        Assert.Equal(LessonState.AwaitingUserAction, rig.Controller.State);
        Assert.True(rig.Controller.HasCurrentInstruction);
    }

    [Fact]
    public async Task DemonstrateDispatchesTheApprovedActionOnce()
    {
        using var rig = new LessonRig();
        rig.Api.Script.Enqueue((r, f) => Fakes.Response(rig.Api.SessionId, r, f, Fakes.Step(f), proposal: Fakes.Proposal(f)));
        await rig.StartAsync(InteractionMode.Demonstrate, demonstrate: true);
        var offered = rig.Offered!;
        await rig.Controller.DemonstrateAsync(offered);
        Assert.Same(offered, Assert.Single(rig.Executor.Leases).Proposal);
        Assert.Equal(("dispatch", offered.Id, "dispatched"), (rig.Api.Events[0].Kind, rig.Api.Events[0].ProposalId, rig.Api.Events[0].Outcome));
        Assert.Equal("demonstration_result", rig.Api.Turns[^1].EventKind);
        Assert.Equal(LessonState.AwaitingUserAction, rig.Controller.State);
    }

    [Fact]
    public async Task DemonstrateStopsWhenTheScreenChangedAfterApproval()
    {
        using var rig = new LessonRig();
        rig.Api.Script.Enqueue((r, f) => Fakes.Response(rig.Api.SessionId, r, f, Fakes.Step(f), proposal: Fakes.Proposal(f)));
        await rig.StartAsync(InteractionMode.Demonstrate, demonstrate: true);
        rig.Capture.Digest = "digest-2";
        await rig.Controller.DemonstrateAsync(rig.Offered!);
        Assert.Empty(rig.Executor.Leases);
        Assert.Equal(LessonState.AwaitingUserAction, rig.Controller.State);
        Assert.Contains(rig.Notices, n => n.StartsWith("Screen changed after approval"));
    }

    private static TurnResponse OpenWhatsApp(LessonRig rig, TurnRequest r, ScreenFrame f) =>
        Fakes.Response(rig.Api.SessionId, r, f, Fakes.Step(f, "open_app", "Open WhatsApp", noTarget: true),
            proposal: Fakes.Proposal(f, new InputAction("open_app", Application: "whatsapp"), "Opens WhatsApp"));

    [Fact]
    public async Task AutonomousHandsOffToWhatsAppThenActsThere()
    {
        using var rig = new LessonRig();
        var api = rig.Api;
        api.Script.Enqueue((r, f) => OpenWhatsApp(rig, r, f));
        api.Script.Enqueue((r, f) => Fakes.Response(api.SessionId, r, f, Fakes.Step(f, "click", "Click Search", Fakes.Target(f, "Search")), Fakes.Confirmed(f), Fakes.Proposal(f, effect: "Focuses the search box")));
        api.Script.Enqueue((r, f) => Fakes.Response(api.SessionId, r, f, Fakes.Step(f), Fakes.Confirmed(f), completed: true));
        await rig.StartAsync(InteractionMode.Autonomous, "Open WhatsApp and find Ana");

        Assert.Equal(LessonState.Completed, rig.Controller.State);
        Assert.Equal(["start", "app_handoff", "autonomous_result"], api.Turns.Select(t => t.EventKind));
        var handoff = api.Turns[1];
        Assert.Equal((rig.Handoff.Opened.ScopeId, "whatsapp", rig.Source.ScopeId), (handoff.Observation.ScopeId, handoff.Task!.CurrentApplication, handoff.Task.HandoffFromScope));
        Assert.Equal("click", Assert.Single(rig.Executor.Leases).Proposal.Action.Kind);
        Assert.Equal(2, api.Events.Count(e => e.Kind == "dispatch"));
        Assert.Equal(rig.Handoff.Opened, rig.Controller.CurrentSource);
    }

    [Fact]
    public async Task AutonomousRefusesAnAppTheGoalDoesNotName()
    {
        using var rig = new LessonRig();
        rig.Api.Script.Enqueue((r, f) => OpenWhatsApp(rig, r, f));
        await rig.StartAsync(InteractionMode.Autonomous, "Find the chat with Ana");
        Assert.Equal(LessonState.LearnerTakeover, rig.Controller.State);
        Assert.Contains(rig.Notices, n => n.StartsWith("The proposed app was not named"));
        Assert.Equal(rig.Source, rig.Controller.CurrentSource);
        await Fakes.Until(() => rig.Api.Intents.Contains("pause"));
    }

    [Fact]
    public async Task PauseAndResumeContinueFromTheServersStep()
    {
        using var rig = new LessonRig();
        await rig.StartAsync();
        var pending = rig.Api.Pending;
        rig.Controller.PauseLocal();
        Assert.Equal(LessonState.LearnerTakeover, rig.Controller.State);
        Assert.Throws<SafetyException>(() => rig.Permissions.RequireObservation(rig.Source.ScopeId));
        await rig.Controller.ResumeAsync();
        Assert.Equal(["pause", "resume"], rig.Api.Intents);
        Assert.Equal(("resume", pending), (rig.Api.Turns[^1].EventKind, rig.Api.Turns[^1].PreviousStep));
        Assert.Equal(LessonState.AwaitingUserAction, rig.Controller.State);
        Assert.Equal(2, rig.Pointer.Pointed.Count);
    }

    [Fact]
    public async Task StopRevokesAndSendsTheStopIntent()
    {
        using var rig = new LessonRig();
        await rig.StartAsync();
        rig.Controller.StopLocal();
        Assert.Equal(LessonState.Closed, rig.Controller.State);
        Assert.False(rig.Activity.ObservationEnabled);
        Assert.Throws<SafetyException>(() => rig.Permissions.RequireObservation(rig.Source.ScopeId));
        await Fakes.Until(() => rig.Api.State == "STOPPED");
        await rig.Controller.ObserveTurnAsync("activity");
        Assert.Single(rig.Api.Turns);
    }

    [Theory]
    [InlineData(true, LessonState.AwaitingUserAction, 2)]
    [InlineData(false, LessonState.Error, 1)]
    public async Task OnlyTransientFailuresAreRetried(bool transient, LessonState state, int turns)
    {
        using var rig = new LessonRig();
        rig.Api.FailingTurns = 1;
        if (!transient) rig.Api.Failure = new InvalidOperationException("bad");
        await rig.StartAsync();
        Assert.Equal(state, rig.Controller.State);
        Assert.Equal(turns, rig.Api.Turns.Count);
        Assert.Equal(transient, rig.Api.Intents.Contains("resume"));
        Assert.Equal(0, rig.Controller.RetryAttempt);
    }
}
