using DesktopGuide.Core;
using static DesktopGuide.Core.InteractionMode;

namespace DesktopGuide.Tests;

public class PermissionSupervisorTests
{
    private static readonly ScreenFrame Frame = Fakes.Frame();
    private static readonly Guid Scope = Frame.Observation.ScopeId;

    /// <summary>
    /// Autonomous mode takes the task grant bound to the frame's local target. Other modes take the
    /// consent grant with the given pointer and demonstration rights.
    /// </summary>
    private static PermissionSupervisor Granted(InteractionMode mode = Demonstrate, bool point = true, bool demonstrate = true, TimeProvider? clock = null)
    {
        var supervisor = new PermissionSupervisor(clock);
        if (mode == Autonomous) supervisor.GrantAutonomousTaskFromLocalConsent(Scope, Frame.Geometry.LocalTargetId, true);
        else supervisor.GrantFromLocalConsent(Scope, mode, true, point, demonstrate);
        return supervisor;
    }

    [Fact]
    public void AnApprovalIsConsumedOnceAndItsLeaseDispatches()
    {
        // An approval is used once. Consuming it gives a lease that dispatches. After that, both
        // the old approval and a new approval of the same proposal are refused.
        var (supervisor, proposal, dispatched) = (Granted(), Fakes.Proposal(Frame), false);
        var capability = supervisor.ApproveFromLocalEvent(proposal, Frame);
        supervisor.ExecuteBatch(supervisor.Consume(capability, proposal, Frame, true), Frame, true, () => dispatched = true);
        Assert.True(dispatched);
        Assert.Throws<SafetyException>(() => supervisor.Consume(capability, proposal, Frame, true));
        Assert.Throws<SafetyException>(() => supervisor.ApproveFromLocalEvent(proposal, Frame));
    }

    [Theory]
    [InlineData("guided")]
    [InlineData("no demonstration")]
    [InlineData("risk")]
    [InlineData("other observation")]
    public void ApprovalNeedsDemonstrationRightsAndALowRiskCurrentProposal(string fault)
    {
        // Each case breaks one precondition: Guided mode, no demonstration right, medium risk, or
        // a proposal from another observation.
        var supervisor = Granted(fault == "guided" ? Guided : Demonstrate, demonstrate: fault != "no demonstration");
        var proposal = Fakes.Proposal(Frame);
        proposal = fault switch
        {
            "risk" => proposal with { Risk = "medium" },
            "other observation" => proposal with { SourceObservationId = Guid.NewGuid() },
            _ => proposal,
        };
        Assert.Throws<SafetyException>(() => supervisor.ApproveFromLocalEvent(proposal, Frame));
    }

    [Theory]
    [InlineData("digest")]
    [InlineData("background")]
    [InlineData("expired")]
    [InlineData("other proposal")]
    public void ConsumeRefusesAChangedSituationAndStillSpendsTheApproval(string fault)
    {
        var clock = new ManualClock();
        var (supervisor, proposal) = (Granted(clock: clock), Fakes.Proposal(Frame));
        var capability = supervisor.ApproveFromLocalEvent(proposal, Frame);
        // Fifteen seconds is enough for the approval to expire.
        if (fault == "expired") clock.Now += TimeSpan.FromSeconds(15);
        // The "background" case passes false for the foreground flag.
        Assert.Throws<SafetyException>(() => supervisor.Consume(capability, fault == "other proposal" ? Fakes.Proposal(Frame) : proposal,
            fault == "digest" ? Frame with { PixelDigest = "digest-2" } : Frame, fault != "background"));
        // The clock is set back, so only the spent approval can explain the second refusal.
        clock.Now -= TimeSpan.FromSeconds(15);
        Assert.Throws<SafetyException>(() => supervisor.Consume(capability, proposal, Frame, true));
    }

    [Theory]
    [InlineData("revoke", false)]
    [InlineData("cancel", true)]
    [InlineData("regrant", true)]
    public void RevokeAndCancelVoidEveryApprovalAndLease(string how, bool observationKept)
    {
        // One proposal is already a lease and the other is only approved, so both kinds are
        // checked.
        var (supervisor, used, pending) = (Granted(), Fakes.Proposal(Frame), Fakes.Proposal(Frame));
        var lease = supervisor.Consume(supervisor.ApproveFromLocalEvent(used, Frame), used, Frame, true);
        var capability = supervisor.ApproveFromLocalEvent(pending, Frame);
        var token = supervisor.Cancellation;
        if (how == "revoke") supervisor.Revoke();
        else if (how == "cancel") supervisor.CancelPendingInput();
        else supervisor.GrantFromLocalConsent(Scope, Demonstrate, true, true, true);
        // All three ways cancel the token and void the approval and the lease. Only Revoke also
        // drops observation rights.
        Assert.True(token.IsCancellationRequested);
        Assert.Throws<SafetyException>(() => supervisor.Consume(capability, pending, Frame, true));
        Assert.Throws<SafetyException>(() => supervisor.ExecuteBatch(lease, Frame, true, () => Assert.Fail("dispatched")));
        Assert.Equal(observationKept, Record.Exception(() => supervisor.RequireObservation(Scope)) is null);
    }

    [Theory]
    [InlineData(Guided, true, true, true)]
    [InlineData(Practice, true, true, false)]
    [InlineData(Guided, false, true, false)]
    [InlineData(Guided, true, false, false)]
    public void PointerGuidanceNeedsPointerRightsAForegroundWindowAndNoPractice(InteractionMode mode, bool point, bool foreground, bool allowed)
    {
        var guided = false;
        // The action must run exactly when the call is allowed. Practice mode is refused even with
        // pointer rights.
        var refused = Record.Exception(() => Granted(mode, point, false).GuideBatch(Frame, foreground, () => guided = true));
        Assert.Equal((allowed, allowed), (guided, refused is null));
    }

    [Fact]
    public void AnAutonomousTaskEndsAfterThirtyActions()
    {
        var supervisor = Granted(Autonomous);
        // Thirty actions use the whole budget, so the next approval is refused.
        for (var i = 0; i < 30; i++)
        {
            var proposal = Fakes.Proposal(Frame);
            supervisor.Consume(supervisor.ApproveAutonomousAction(proposal, Frame), proposal, Frame, true);
        }
        Assert.Equal(0, supervisor.AutonomousActionsRemaining);
        Assert.Throws<SafetyException>(() => supervisor.ApproveAutonomousAction(Fakes.Proposal(Frame), Frame));
    }

    [Fact]
    public void AnAutonomousTaskEndsAfterTenMinutes()
    {
        var clock = new ManualClock();
        var supervisor = Granted(Autonomous, clock: clock);
        // At 599 seconds the task is still live. Reaching 600 seconds ends it.
        clock.Now += TimeSpan.FromSeconds(599);
        supervisor.RequireAutonomousTask(Scope, Frame.Geometry.LocalTargetId);
        clock.Now += TimeSpan.FromSeconds(1);
        Assert.Throws<SafetyException>(() => supervisor.RequireAutonomousTask(Scope, Frame.Geometry.LocalTargetId));
    }
}
