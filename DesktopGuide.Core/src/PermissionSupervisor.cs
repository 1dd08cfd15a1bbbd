/*
 * Gates screen observation, pointer guidance and synthetic input behind locally granted
 * permissions, with all state guarded by one lock. Consent methods revoke earlier grants and then
 * set a mode. Approval methods check a proposal against a frame and store one short-lived nonce.
 * Consume redeems that nonce into a lease after rechecking the frame, epoch and foreground state,
 * and ExecuteBatch checks the lease before running the dispatch delegate. Revocation and
 * cancellation bump the epoch and replace the cancellation source, so earlier approvals and leases
 * fail.
 */
using System.Diagnostics.CodeAnalysis;

namespace DesktopGuide.Core;

public sealed class PermissionSupervisor
{
    readonly object gate = new();
    readonly TimeProvider clock;
    /// <summary>
    /// Holds at most one entry, because both approve methods clear it before adding; the key is the
    /// nonce handed out in LocalCapability.
    /// </summary>
    readonly Dictionary<Guid, (ActionProposal Proposal, ScreenFrame Frame, long Epoch, DateTimeOffset Expires)> approvals = [];
    /// <summary>
    /// Never cleared, not even by revocation, so a redeemed proposal id stays rejected for this
    /// instance's lifetime.
    /// </summary>
    readonly HashSet<Guid> consumedProposals = [];
    CancellationTokenSource lifetime = new();
    Guid scope;
    bool observation, pointer, demonstration, autonomous;
    Guid autonomousTarget;
    DateTimeOffset autonomousExpires;
    int autonomousActionsLeft;
    InteractionMode mode;
    /// <summary>
    /// Recorded in each approval and lease; any increment makes them fail their epoch comparison.
    /// </summary>
    long epoch;

    public PermissionSupervisor(TimeProvider? clock = null) => this.clock = clock ?? TimeProvider.System;
    public long Epoch { get { lock (gate) return epoch; } }
    public CancellationToken Cancellation { get { lock (gate) return lifetime.Token; } }
    public int AutonomousActionsRemaining { get { lock (gate) return autonomousActionsLeft; } }
    /// <summary>
    /// Revocation happens before the consent check, so even a refused request disarms everything.
    /// The resulting grant allows observation and autonomous input only, limited to 10 minutes and
    /// 30 actions.
    /// </summary>
    public void GrantAutonomousTaskFromLocalConsent(Guid scopeId, Guid targetId, bool consent) { lock (gate) { RevokeLocked(); if (!consent || scopeId == Guid.Empty || targetId == Guid.Empty) throw new SafetyException("Autonomous control needs fresh task consent."); scope = scopeId; autonomousTarget = targetId; mode = InteractionMode.Autonomous; observation = autonomous = true; autonomousExpires = clock.GetUtcNow().AddMinutes(10); autonomousActionsLeft = 30; } }
    public void RequireAutonomousTask(Guid scopeId, Guid targetId) { lock (gate) { if (!observation || !autonomous || mode != InteractionMode.Autonomous || scope != scopeId || autonomousTarget != targetId || autonomousActionsLeft <= 0 || autonomousExpires <= clock.GetUtcNow() || lifetime.IsCancellationRequested) throw new SafetyException("Autonomous task permission expired or reached its 30-action limit. Resume with fresh consent."); } }
    public void RebindAutonomousScope(DispatchLease lease, Guid newScope, Guid newTarget)
    {
        lock (gate)
        {
            // The lock is re-entrant, so this nested lock on the same gate succeeds.
            RequireAutonomousTask(lease.Scope, lease.Target);
            // Only a consumed open_app lease with the current epoch and an unexpired window can
            // move the task to a new window. The expiry and remaining action count carry over
            // unchanged.
            if (lease.Proposal.Action.Kind != "open_app" || !consumedProposals.Contains(lease.Proposal.Id) || epoch != lease.Epoch || lease.Expires <= clock.GetUtcNow() || newScope == Guid.Empty || newTarget == Guid.Empty)
                throw new SafetyException("Application handoff was cancelled or has no window");
            scope = newScope;
            autonomousTarget = newTarget;
            approvals.Clear();
        }
    }
    /// <summary>
    /// Expiry is 15 seconds, capped at the task expiry. If the task ends 8 seconds from now, the
    /// approval also ends in 8 seconds.
    /// </summary>
    public LocalCapability ApproveAutonomousAction(ActionProposal proposal, ScreenFrame frame) { lock (gate) { RequireAutonomousTask(frame.Observation.ScopeId, frame.Geometry.LocalTargetId); ValidateProposal(proposal, frame); if (consumedProposals.Contains(proposal.Id)) throw new SafetyException("Proposal replay rejected"); var nonce=Guid.NewGuid(); approvals.Clear(); var expires=clock.GetUtcNow().AddSeconds(15); approvals.Add(nonce,(proposal,frame,epoch,expires<autonomousExpires?expires:autonomousExpires)); return new(nonce); } }
    /// <summary>
    /// Demonstration input has no time limit here. Autonomous input also requires the task deadline
    /// to lie in the future.
    /// </summary>
    bool InputGranted() => (demonstration && mode == InteractionMode.Demonstrate) || (autonomous && mode == InteractionMode.Autonomous && autonomousExpires > clock.GetUtcNow());
    public void GrantFromLocalConsent(Guid scopeId, InteractionMode selectedMode, bool observe, bool point, bool demonstrate)
    {
        lock (gate)
        {
            // Selecting Autonomous here leaves the autonomous flag false, so InputGranted refuses
            // input in that mode.
            RevokeLocked();
            scope = scopeId; mode = selectedMode; observation = observe; pointer = point; demonstration = demonstrate;
        }
    }
    public void RequireObservation(Guid scopeId) { lock (gate) { if (!observation || scope != scopeId || lifetime.IsCancellationRequested) throw new SafetyException("Observation permission missing"); } }
    public void GuideBatch(ScreenFrame frame, bool foreground, Action dispatch)
    {
        lock (gate)
        {
            frame.Validate();
            // Practice mode never gets pointer guidance, even when the pointer permission is
            // granted.
            if (!observation || !pointer || scope != frame.Observation.ScopeId || mode == InteractionMode.Practice || !foreground || lifetime.IsCancellationRequested) throw new SafetyException("Pointer guidance is not permitted");
            // The delegate runs while the lock is held, so Revoke and CancelPendingInput from
            // other threads wait until it returns.
            dispatch();
        }
    }
    public LocalCapability ApproveFromLocalEvent(ActionProposal proposal, ScreenFrame frame)
    {
        lock (gate)
        {
            ValidateProposal(proposal, frame);
            if (!observation || !demonstration || mode != InteractionMode.Demonstrate || scope != frame.Observation.ScopeId || lifetime.IsCancellationRequested || consumedProposals.Contains(proposal.Id))
                throw new SafetyException("Demonstration permission missing or proposal already used");
            var nonce = Guid.NewGuid();
            approvals.Clear();
            approvals.Add(nonce, (proposal, frame, epoch, clock.GetUtcNow().AddSeconds(15)));
            return new(nonce);
        }
    }
    public DispatchLease Consume(LocalCapability capability, ActionProposal proposal, ScreenFrame current, bool foreground)
    {
        lock (gate)
        {
            // The nonce is removed before any other check, so a failed Consume still uses up the
            // approval.
            if (!approvals.Remove(capability.Nonce, out var record)) throw new SafetyException("Approval already consumed or revoked");
            ValidateProposal(proposal, current);
            // Geometry, pixel digest and observation id must equal the approved frame, so any
            // screen change after approval rejects the request.
            if (record.Proposal != proposal || record.Epoch != epoch || record.Expires <= clock.GetUtcNow() || record.Frame.Geometry != current.Geometry || record.Frame.PixelDigest != current.PixelDigest || record.Frame.Observation.Id != current.Observation.Id || !foreground || !InputGranted() || lifetime.IsCancellationRequested) throw new SafetyException("Approval no longer matches the current target");
            // Decrements one action per redeemed approval; after the thirtieth,
            // RequireAutonomousTask throws.
            if (mode == InteractionMode.Autonomous) { RequireAutonomousTask(current.Observation.ScopeId, current.Geometry.LocalTargetId); autonomousActionsLeft--; }
            if (!consumedProposals.Add(proposal.Id)) throw new SafetyException("Proposal replay rejected");
            // The lease keeps the approval's expiry, so execution must finish inside the original
            // approval window.
            return new(proposal, epoch, scope, current.Geometry.LocalTargetId, record.Expires);
        }
    }
    public void ExecuteBatch(DispatchLease lease, ScreenFrame current, bool foreground, Action dispatch)
    {
        lock (gate)
        {
            // Checked against the current state, so a revocation or a target change after Consume
            // disarms the lease.
            if (lease.Epoch != epoch || lease.Scope != scope || lease.Target != current.Geometry.LocalTargetId || lease.Expires <= clock.GetUtcNow() || !observation || !InputGranted() || !foreground || lifetime.IsCancellationRequested) throw new SafetyException("Execution disarmed");
            dispatch();
        }
    }
    public void Revoke() { lock (gate) RevokeLocked(); }
    /// <summary>
    /// Unlike Revoke, this keeps scope, observation, pointer and demonstration intact, so
    /// demonstration can continue with fresh approvals. The autonomous task ends.
    /// </summary>
    public void CancelPendingInput() { lock (gate) { lifetime.Cancel(); lifetime.Dispose(); lifetime = new(); epoch++; approvals.Clear(); autonomous = false; autonomousActionsLeft = 0; } }
    void RevokeLocked()
    {
        // Cancelling before disposal lets existing token holders observe cancellation; a fresh
        // source serves the next grant.
        lifetime.Cancel();
        lifetime.Dispose();
        lifetime = new();
        observation = pointer = demonstration = autonomous = false;
        autonomousActionsLeft=0;
        epoch++;
        approvals.Clear();
    }
    static void ValidateProposal(ActionProposal proposal, ScreenFrame frame)
    {
        frame.Validate(); proposal.Action.Validate();
        // Only proposals that are low risk, need no provider confirmation, state an effect and
        // cite this exact observation and geometry are accepted.
        if (proposal.SourceObservationId != frame.Observation.Id || proposal.GeometryId != frame.Geometry.Id || proposal.Risk != "low" || proposal.ProviderConfirmationRequired || string.IsNullOrWhiteSpace(proposal.Effect)) throw new SafetyException("Proposal requires manual handling or different evidence");
    }
}
