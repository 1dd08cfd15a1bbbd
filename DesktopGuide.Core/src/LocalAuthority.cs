/*
 * Gates proposed desktop actions before they run. RequireAutonomousAction checks a guided step
 * against its proposal, and RequirePracticeDemonstration checks sandbox demonstrations. Both
 * refuse by throwing SafetyException rather than returning a result. LocalCapability and
 * DispatchLease have internal constructors, and all of their members except DispatchLease.Proposal
 * are internal, so only this assembly can create them or read those values.
 */
namespace DesktopGuide.Core;

public static class LocalRiskPolicy
{
    /// <summary>
    /// Matched as case-insensitive substrings, so words like "deleted" or "undeploy" also trigger
    /// refusal.
    /// </summary>
    private static readonly string[] ManualContexts =
    {
        "password", "secret", "mfa", "captcha", "payment", "billing", "delete", "deploy", "publish",
        "permission", "administrator", "terminal", "command", "production"
    };

    public static void RequireAutonomousAction(GuidedActionContext context)
    {
        var step = context.Step;
        var proposal = context.Proposal;
        // Here validation comes before the policy checks, unlike the practice path below, where it
        // comes last.
        proposal.Action.Validate();
        if (proposal.Action.Chord == "Ctrl+C")
            throw new SafetyException("Clipboard access stays manual in autonomous mode.");
        // Autonomy needs every condition: risk exactly "low", no provider confirmation, a step
        // that is not manual, no uncertainty, at least one evidence item, and an expected action
        // equal to the proposal's kind.
        if (proposal.Risk != "low" || proposal.ProviderConfirmationRequired ||
            step.ExpectedUserAction == "manual" || step.Uncertainty.Length > 0 || step.Evidence.Length == 0 ||
            step.ExpectedUserAction != proposal.Action.Kind)
            throw new SafetyException("This step needs your input or confirmation. Complete it manually, then resume.");
        // A null Target contributes an empty label, so the scan still runs on the instruction and
        // effect.
        var text = step.Instruction + " " + proposal.Effect + " " + step.Target?.VisibleLabel;
        // Scrolls skip this scan; word boundaries mean "pay" matches "pay now" but not "payroll".
        if (proposal.Action.Kind != "scroll" && System.Text.RegularExpressions.Regex.IsMatch(text,
            "\\b(password|passcode|otp|captcha|mfa|log\\s*in|sign\\s*in|payment|pay|purchase|buy|checkout|billing|delete|erase|format|deploy|publish|install|download|administrator|elevat\\w*|permission|terminal|powershell|command|shell|transfer|send|submit\\s+(order|booking)|confirm\\s+(booking|purchase|payment)|book\\s+now)\\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            throw new SafetyException("This action needs you: login, security, payments and external commitments stay manual.");
        if (proposal.Action.Kind is "click" or "scroll")
        {
            // Bounds are inclusive: with Left 10 and Right 50, X values of 10 and 50 pass, while
            // 51 fails.
            var bounds = step.Target?.Bounds ?? throw new SafetyException("The action has no current visual target.");
            if (proposal.Action.X < bounds.Left || proposal.Action.X > bounds.Right ||
                proposal.Action.Y < bounds.Top || proposal.Action.Y > bounds.Bottom)
                throw new SafetyException("Action coordinates do not match the current visual target.");
        }
        if (proposal.Action.Kind == "type" && step.Target is null)
            throw new SafetyException("Typing requires a visibly identified, focused input field.");
        if (proposal.Action.Kind == "open_app" && step.Target is not null)
            throw new SafetyException("Application handoff cannot contain screen coordinates.");
    }

    public static void RequirePracticeDemonstration(string lessonId, string goal, string sourceLabel, ActionProposal proposal)
    {
        if (proposal.Action.Kind == "open_app")
            throw new SafetyException("Practice demonstrations cannot change applications.");
        // The lesson id must equal "sandbox" exactly, while the label check ignores case.
        if (lessonId != "sandbox" || !sourceLabel.Contains("Desktop Guide Training Sandbox", StringComparison.OrdinalIgnoreCase))
            throw new SafetyException("Pilot demonstrations are restricted to the disposable training sandbox. Complete other applications manually.");
        var context = goal + " " + proposal.Effect + " " + proposal.Action.Text;
        if (ManualContexts.Any(word => context.Contains(word, StringComparison.OrdinalIgnoreCase)))
            throw new SafetyException("This action may affect a sensitive or external operation. Keep it manual.");
        proposal.Action.Validate();
    }
}

/// <summary>
/// Holds only a nonce; outside code can hold an instance but cannot construct one or read the
/// nonce.
/// </summary>
public sealed class LocalCapability
{
    internal LocalCapability(Guid nonce)
    {
        Nonce = nonce;
    }

    internal Guid Nonce { get; }
}

/// <summary>
/// Ties a proposal to an epoch, a scope id, a target id and an expiry.
/// </summary>
public sealed class DispatchLease
{
    internal DispatchLease(ActionProposal proposal, long epoch, Guid scope, Guid target, DateTimeOffset expires)
    {
        Proposal = proposal;
        Epoch = epoch;
        Scope = scope;
        Target = target;
        Expires = expires;
    }

    public ActionProposal Proposal { get; }
    internal long Epoch { get; }
    internal Guid Scope { get; }
    internal Guid Target { get; }
    internal DateTimeOffset Expires { get; }
}
