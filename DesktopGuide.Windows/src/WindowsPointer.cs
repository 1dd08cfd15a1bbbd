namespace DesktopGuide.Windows;
using DesktopGuide.Core;
using DesktopGuide.Platform;

/// <summary>
/// Moves the system cursor to a guidance target and tells the app's overlay where to draw. Every
/// cursor step is sent inside PermissionSupervisor.GuideBatch, so a revoke stops the flight. The
/// constructor does no native work.
/// </summary>
public sealed class WindowsPointer : IPointerGuide
{
    private readonly PermissionSupervisor permissions;
    private readonly IWindowTracker tracker;
    private readonly IUserActivityObserver activity;

    public WindowsPointer(PermissionSupervisor permissions, IWindowTracker tracker, IUserActivityObserver activity)
    {
        this.permissions = permissions; this.tracker = tracker; this.activity = activity;
    }

    /// <summary>Awaited with the target's screen rectangle before anything is shown.</summary>
    public Func<PhysicalRect, CancellationToken, Task>? PrepareTargetAsync { get; set; }
    /// <summary>Each point of the cursor's flight, in screen pixels.</summary>
    public event Action<(int X, int Y)>? TravelShown;
    /// <summary>The target's centre in screen pixels, once the cursor (if any) is there.</summary>
    public event Action<(int X, int Y)>? TargetShown;
    public event Action? TargetHidden;
    public string Instruction { get; private set; } = "";
    public string ExpectedAction { get; private set; } = "";
    public PhysicalRect? TargetBounds { get; private set; }
    public bool ReducedMotion { get; set; }

    public async Task PointAsync(ScreenFrame frame, Target target, CaptureSource source, CancellationToken cancellation)
    {
        var end = await PrepareAsync(frame, target, cancellation);
        Synthetic.CursorPosition(out var start);
        // Twelve steps of 15 ms make a flight of under 0.2 s; reduced motion jumps straight there.
        var steps = ReducedMotion ? 1 : 12;
        activity.IsAssistantInputActive = true;
        try
        {
            for (var step = 1; step <= steps; step++)
            {
                cancellation.ThrowIfCancellationRequested();
                var point = (X: start.X + (end.X - start.X) * step / steps, Y: start.Y + (end.Y - start.Y) * step / steps);
                permissions.GuideBatch(frame, tracker.IsForegroundAndVisible(source), () => Synthetic.Send([Synthetic.MoveTo(point.X, point.Y)]));
                if (step == steps) break;
                TravelShown?.Invoke(point);
                await Task.Delay(15, cancellation);
            }
        }
        finally
        {
            // The hooks see injected moves a moment after SendInput returns.
            await Task.Delay(50, CancellationToken.None);
            activity.IsAssistantInputActive = false;
        }
        TargetShown?.Invoke(end);
    }

    public async Task ShowVisualAsync(ScreenFrame frame, Target target, CaptureSource source, CancellationToken cancellation)
    {
        var centre = await PrepareAsync(frame, target, cancellation);
        TargetShown?.Invoke(centre);
    }

    public void SetHint(string instruction, string expectedAction)
    {
        Instruction = instruction;
        ExpectedAction = expectedAction;
    }

    public void Hide()
    {
        TargetBounds = null;
        TargetHidden?.Invoke();
    }

    /// <summary>
    /// Maps the target's corners and centre to screen pixels, keeps the rectangle and lets the app
    /// make room for it.
    /// </summary>
    private async Task<(int X, int Y)> PrepareAsync(ScreenFrame frame, Target target, CancellationToken cancellation)
    {
        target.Validate(frame.Geometry.Id);
        var (left, top) = frame.Geometry.Map(target.Bounds.Left, target.Bounds.Top);
        var (right, bottom) = frame.Geometry.Map(target.Bounds.Right, target.Bounds.Bottom);
        var centre = frame.Geometry.Map(target.Bounds.Center.X, target.Bounds.Center.Y);
        var bounds = new PhysicalRect(left, top, right - left + 1, bottom - top + 1);
        TargetBounds = bounds;
        if (PrepareTargetAsync is { } prepare) await prepare(bounds, cancellation);
        cancellation.ThrowIfCancellationRequested();
        return centre;
    }
}
