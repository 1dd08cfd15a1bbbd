/*
 * Declares the contracts the guidance flow uses to plan and open a browser task, resolve a step's
 * target in a captured browser frame, hand an action off to a local application and hear a
 * companion hotkey, plus the status values those exchanges report. Only shapes are defined here,
 * with no behaviour.
 */
using DesktopGuide.Core;

namespace DesktopGuide.Platform;

public interface IBrowserPlanner
{
    Task<BrowserPlanResponse> PlanAsync(string goal, CancellationToken cancellation);
}

public interface IBrowserLauncher
{
    Task<CaptureSource> OpenAsync(BrowserLaunch plan, CancellationToken cancellation);
}

public enum BrowserTargetStatus
{
    /// <summary>
    /// Zero makes NotAvailable the value of a BrowserTargetStatus that was never set.
    /// </summary>
    NotAvailable = 0,
    Matched = 1,
    Rejected = 2,
}

public enum GuideMarkerState
{
    Off = 0,
    Locating = 1,
    Visible = 2,
    MissingTarget = 3,
    ScreenChanged = 4,
    FocusRequired = 5,
    WaitingForPage = 6,
    BrowserTargetUnconfirmed = 7,
    AwaitingAdvancementInput = 8,
}

public interface IBrowserTargetResolver
{
    Task<BrowserTargetResolution> ResolveAsync(
        CaptureSource source,
        ScreenFrame frame,
        GuidanceStep step,
        CancellationToken cancellation);
}

public interface IApplicationHandoff
{
    IReadOnlyList<string> SupportedApplications { get; }

    Task<ApplicationHandoffResult> OpenAsync(
        LocalCapability capability,
        ActionProposal proposal,
        ScreenFrame frame,
        CaptureSource source,
        CancellationToken cancellation);
}

public interface ICompanionHotkey
{
    event Action Invoked;
    bool CompanionHotkeyRegistered { get; }
}
