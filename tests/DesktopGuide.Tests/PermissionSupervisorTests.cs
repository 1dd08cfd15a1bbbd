using DesktopGuide.Core;

namespace DesktopGuide.Tests;

public class PermissionSupervisorTests
{
    private static (PermissionSupervisor Supervisor, ScreenFrame Frame, ActionProposal Proposal) Demonstrating(TimeProvider? clock = null, InteractionMode mode = InteractionMode.Demonstrate, bool demonstrate = true)
    {
        var frame = Fakes.Frame();
        var supervisor = new PermissionSupervisor(clock);
        supervisor.GrantFromLocalConsent(frame.Observation.ScopeId, mode, true, true, demonstrate);
        return (supervisor, frame, Fakes.Proposal(frame));
    }

    [Fact]
    public void AnApprovalIsConsumedOnceAndItsLeaseDispatches()
    {
        var (supervisor, frame, proposal) = Demonstrating();
        var capability = supervisor.ApproveFromLocalEvent(proposal, frame);
        var lease = supervisor.Consume(capability, proposal, frame, true);
        var dispatched = false;
        supervisor.ExecuteBatch(lease, frame, true, () => dispatched = true);
        Assert.True(dispatched);
        Assert.Throws<SafetyException>(() => supervisor.Consume(capability, proposal, frame, true));
        Assert.Throws<SafetyException>(() => supervisor.ApproveFromLocalEvent(proposal, frame));
    }

    [Theory]
    [InlineData("guided")]
    [InlineData("no demonstration")]
    [InlineData("risk")]
    [InlineData("confirmation")]
    [InlineData("other observation")]
    public void ApprovalNeedsDemonstrationRightsAndALowRiskCurrentProposal(string fault)
    {
        var (supervisor, frame, proposal) = Demonstrating(mode: fault == "guided" ? InteractionMode.Guided : InteractionMode.Demonstrate, demonstrate: fault != "no demonstration");
        proposal = fault switch
        {
            "risk" => proposal with { Risk = "medium" },
            "confirmation" => proposal with { ProviderConfirmationRequired = true },
            "other observation" => proposal with { SourceObservationId = Guid.NewGuid() },
            _ => proposal,
        };
        Assert.Throws<SafetyException>(() => supervisor.ApproveFromLocalEvent(proposal, frame));
    }

    [Theory]
    [InlineData("digest")]
    [InlineData("background")]
    [InlineData("expired")]
    [InlineData("other proposal")]
    public void ConsumeRefusesAChangedSituationAndStillSpendsTheApproval(string fault)
    {
        var clock = new ManualClock();
        var (supervisor, frame, proposal) = Demonstrating(clock);
        var capability = supervisor.ApproveFromLocalEvent(proposal, frame);
        if (fault == "expired") clock.Now += TimeSpan.FromSeconds(15);
        var current = fault == "digest" ? frame with { PixelDigest = "digest-2" } : frame;
        var offered = fault == "other proposal" ? Fakes.Proposal(frame) : proposal;
        Assert.Throws<SafetyException>(() => supervisor.Consume(capability, offered, current, fault != "background"));
        clock.Now -= TimeSpan.FromSeconds(15);
        Assert.Throws<SafetyException>(() => supervisor.Consume(capability, proposal, frame, true));
    }

    [Theory]
    [InlineData("revoke", false)]
    [InlineData("cancel", true)]
    [InlineData("regrant", true)]
    public void RevokeAndCancelVoidEveryApprovalAndLease(string how, bool observationKept)
    {
        var (supervisor, frame, proposal) = Demonstrating();
        var lease = supervisor.Consume(supervisor.ApproveFromLocalEvent(proposal, frame), proposal, frame, true);
        var pending = Fakes.Proposal(frame);
        var capability = supervisor.ApproveFromLocalEvent(pending, frame);
        var token = supervisor.Cancellation;
        if (how == "revoke") supervisor.Revoke();
        else if (how == "cancel") supervisor.CancelPendingInput();
        else supervisor.GrantFromLocalConsent(frame.Observation.ScopeId, InteractionMode.Demonstrate, true, true, true);
        Assert.True(token.IsCancellationRequested);
        Assert.Throws<SafetyException>(() => supervisor.Consume(capability, pending, frame, true));
        Assert.Throws<SafetyException>(() => supervisor.ExecuteBatch(lease, frame, true, () => Assert.Fail("dispatched")));
        Assert.Equal(observationKept, Record.Exception(() => supervisor.RequireObservation(frame.Observation.ScopeId)) is null);
    }

    [Theory]
    [InlineData(InteractionMode.Guided, true, true, true)]
    [InlineData(InteractionMode.Practice, true, true, false)]
    [InlineData(InteractionMode.Guided, false, true, false)]
    [InlineData(InteractionMode.Guided, true, false, false)]
    public void PointerGuidanceNeedsPointerRightsAForegroundWindowAndNoPractice(InteractionMode mode, bool point, bool foreground, bool allowed)
    {
        var frame = Fakes.Frame();
        var supervisor = new PermissionSupervisor();
        supervisor.GrantFromLocalConsent(frame.Observation.ScopeId, mode, true, point, false);
        var guided = false;
        var refused = Record.Exception(() => supervisor.GuideBatch(frame, foreground, () => guided = true));
        Assert.Equal(allowed, guided);
        Assert.Equal(allowed, refused is null);
    }

    private static (PermissionSupervisor, ScreenFrame) Autonomous(ManualClock clock)
    {
        var frame = Fakes.Frame();
        var supervisor = new PermissionSupervisor(clock);
        supervisor.GrantAutonomousTaskFromLocalConsent(frame.Observation.ScopeId, frame.Geometry.LocalTargetId, true);
        return (supervisor, frame);
    }

    [Fact]
    public void AnAutonomousTaskEndsAfterThirtyActions()
    {
        var (supervisor, frame) = Autonomous(new ManualClock());
        for (var i = 0; i < 30; i++)
        {
            var proposal = Fakes.Proposal(frame);
            supervisor.Consume(supervisor.ApproveAutonomousAction(proposal, frame), proposal, frame, true);
        }
        Assert.Equal(0, supervisor.AutonomousActionsRemaining);
        Assert.Throws<SafetyException>(() => supervisor.ApproveAutonomousAction(Fakes.Proposal(frame), frame));
    }

    [Fact]
    public void AnAutonomousTaskEndsAfterTenMinutes()
    {
        var clock = new ManualClock();
        var (supervisor, frame) = Autonomous(clock);
        var scope = frame.Observation.ScopeId;
        var target = frame.Geometry.LocalTargetId;
        clock.Now += TimeSpan.FromMinutes(10) - TimeSpan.FromSeconds(1);
        supervisor.RequireAutonomousTask(scope, target);
        clock.Now += TimeSpan.FromSeconds(1);
        Assert.Throws<SafetyException>(() => supervisor.RequireAutonomousTask(scope, target));
    }

    [Fact]
    public void AutonomousGrantWithoutConsentLeavesNoRights()
    {
        var (supervisor, frame) = Autonomous(new ManualClock());
        Assert.Throws<SafetyException>(() => supervisor.GrantAutonomousTaskFromLocalConsent(frame.Observation.ScopeId, frame.Geometry.LocalTargetId, false));
        Assert.Throws<SafetyException>(() => supervisor.RequireObservation(frame.Observation.ScopeId));
        Assert.Throws<SafetyException>(() => supervisor.ApproveAutonomousAction(Fakes.Proposal(frame), frame));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void OnlyAConsumedAppLaunchMovesTheTaskToANewWindow(bool openApp)
    {
        var (supervisor, frame) = Autonomous(new ManualClock());
        var proposal = Fakes.Proposal(frame, openApp ? new InputAction("open_app", Application: "whatsapp") : null);
        var lease = supervisor.Consume(supervisor.ApproveAutonomousAction(proposal, frame), proposal, frame, true);
        var (scope, target) = (Guid.NewGuid(), Guid.NewGuid());
        var refused = Record.Exception(() => supervisor.RebindAutonomousScope(lease, scope, target));
        Assert.Equal(openApp, refused is null);
        Assert.Equal(openApp, Record.Exception(() => supervisor.RequireAutonomousTask(scope, target)) is null);
    }
}
