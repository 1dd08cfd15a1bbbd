using DesktopGuide.Core;

namespace DesktopGuide.Platform;

/// <summary>
/// Disposing releases the capture session; StopCapture only pauses it, and the next CaptureAsync
/// rebuilds it.
/// </summary>
public interface IScreenCapture : IDisposable
{
    IReadOnlyList<CaptureSource> ListSources();
    /// <summary>
    /// Masks are regions to exclude from the captured frame.
    /// </summary>
    Task<ScreenFrame> CaptureAsync(
        CaptureSource source,
        IReadOnlyList<Bounds> masks,
        CancellationToken cancellation);
    /// <summary>
    /// Pause and tear down the live capture session, if there is one.
    /// The next capture rebuilds the session. Default: nothing to stop.
    /// </summary>
    void StopCapture() { }
}

public interface IWindowTracker
{
    bool IsForegroundAndVisible(CaptureSource source);
    bool IsCurrentGeometry(CaptureSource source, Geometry geometry);

    // Whether the given point inside the captured target is visible.
    bool IsPointVisible(CaptureSource source, int x, int y);
    // Returns whether anything visible changed between the two captures.
    bool HasMeaningfulChange(ScreenFrame before, ScreenFrame after);
    bool IsGuidanceTargetCurrent(
        ScreenFrame before,
        ScreenFrame after,
        Target target)
    {
        // Default check: the target counts as current only when geometry and pixel digest are both
        // unchanged, so any repaint of the captured area invalidates it, even far from the target.
        return before.Geometry == after.Geometry
            && before.PixelDigest == after.PixelDigest;
    }
    bool IsActionTargetCurrent(
        ScreenFrame before,
        ScreenFrame after,
        InputAction action)
    {
        // Same default rule as for guidance targets; the action itself is not consulted, so
        // implementers that ignore it keep this strictest check.
        return before.Geometry == after.Geometry
            && before.PixelDigest == after.PixelDigest;
    }
    bool IsLocked { get; }
}

public interface IUserActivityObserver : IDisposable
{
    event Action Activity;
    /// <summary>
    /// Raised when the user reclaims control; subscribers should stop acting rather than just pause
    /// observation.
    /// </summary>
    event Action Takeover;
    event Action EmergencyStop;
    // The desktop session stopped being usable (screen lock, desktop or secure
    // desktop switch, remote disconnect, sleep/resume).
    event Action SessionUnavailable;
    /// <summary>
    /// Set while the assistant's own input is in flight, so synthetic events can be told apart from
    /// real user activity or takeover.
    /// </summary>
    bool IsAssistantInputActive { get; set; }
    void IgnoreWindow(nint handle);
    bool HotkeyRegistered { get; }
    bool TrackingAvailable { get; }
    bool ObservationEnabled { get; set; }

    // Whether the assistant may act without per-step confirmation.
    // Default: never active; setting it does nothing.
    bool AutonomousControlActive { get => false; set { } }
}

/// <summary>
/// The click-through pointer overlay. <see cref="PointAsync"/> moves the
/// pointer to a target. <see cref="SetHint"/> (glow + instruction) and
/// <see cref="ShowVisualAsync"/> (a glow with no instruction text) convey a
/// position as pure display and let the human act.
/// </summary>
public interface IPointerGuide
{
    /// <summary>
    /// Raised when the overlay stops being visible. Default: nothing to report.
    /// </summary>
    event Action? VisibilityLost { add { } remove { } }
    Task PointAsync(
        ScreenFrame frame,
        Target target,
        CaptureSource source,
        CancellationToken cancellation);
    void Hide();
    /// <summary>
    /// Shows a "look here" hint with the instruction and the expected action.
    /// Default: no-op.
    /// </summary>
    void SetHint(string instruction, string expectedAction) { }

    /// <summary>
    /// The visual-only hand-off: a glow over the target with no instruction
    /// text and no expected-action line. Default: no-op.
    /// </summary>
    Task ShowVisualAsync(
        ScreenFrame frame,
        Target target,
        CaptureSource source,
        CancellationToken cancellation) => Task.CompletedTask;
}

public interface IInputExecutor
{
    /// <summary>
    /// The frame and source let the executor confirm the target before sending input.
    /// </summary>
    Task<ActionReceipt> ExecuteAsync(
        LocalCapability capability,
        ActionProposal proposal,
        ScreenFrame frame,
        CaptureSource source,
        CancellationToken cancellation);
    /// <summary>
    /// Release, on the current thread, control state this executor may be
    /// holding.
    /// </summary>
    void ReleaseHeldControls();
    /// <summary>
    /// Reason the last control request was deferred. Default: none.
    /// </summary>
    string? LastDeferralReason => null;
}
