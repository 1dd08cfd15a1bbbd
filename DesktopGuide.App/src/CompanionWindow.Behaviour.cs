using System.Diagnostics;
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using DesktopGuide.Core;

namespace DesktopGuide.App;

public sealed partial class CompanionWindow
{
    // Like the tree, these follow the data context by reflection; together with the requested
    // presentation they decide what is shown.
    private static readonly StyledProperty<bool> HasLessonProperty = AvaloniaProperty.Register<CompanionWindow, bool>("HasLesson");
    private static readonly StyledProperty<bool> ReducedMotionProperty = AvaloniaProperty.Register<CompanionWindow, bool>("ReducedMotion");
    private static readonly IEasing EaseOut = new CubicEaseOut();
    private readonly Stopwatch clock = new();
    private bool expanded;
    private bool docked;
    private IDisposable? motion;
    private TaskCompletionSource? settled;
    private PixelPoint? restingCorner;

    /// <summary>
    /// Raised before a lesson action that looks at the task window, so the window can be brought
    /// back in front of the learner first.
    /// </summary>
    public event Action? ReturnToTask;
    public event Action? PanelRequested;

    /// <summary>
    /// Completes when the current opening or closing animation ends; already complete when
    /// nothing animates.
    /// </summary>
    public Task WhenPresentationSettled => settled?.Task ?? Task.CompletedTask;

    static CompanionWindow()
    {
        // Clicks bubble up from the named buttons that no command binds.
        Button.ClickEvent.AddClassHandler<CompanionWindow>((window, args) => window.OnButtonClick(args));
    }

    /// <summary>
    /// Shows the expanded deck without taking focus; activating also brings the window forward
    /// for typing, as the hotkey and the tray do.
    /// </summary>
    public void Expand(bool activate)
    {
        Present(true, docked);
        Show();
        if (activate) Activate();
    }

    /// <summary>
    /// Closes the deck. Docking shows the launcher in place of the strip while no lesson runs.
    /// </summary>
    public void Collapse(bool dock) => Present(false, dock);

    /// <summary>
    /// Moves the companion to the corner of the target's working area farthest from it, when it
    /// covers the target; ClearTarget puts it back.
    /// </summary>
    public void AvoidTarget(PhysicalRect target)
    {
        var bounds = new PixelRect(target.Left, target.Top, target.Width, target.Height);
        var size = PixelSize.FromSize(new Size(Width, Height), DesktopScaling);
        if (!new PixelRect(Position, size).Intersects(bounds)) return;
        if ((Screens.ScreenFromPoint(bounds.Center) ?? Screens.Primary)?.WorkingArea is not { } area) return;
        restingCorner ??= Position + new PixelPoint(size.Width, size.Height);
        var left = bounds.Center.X > area.Center.X;
        var top = bounds.Center.Y > area.Center.Y;
        Position = new PixelPoint(left ? area.X + 16 : area.Right - size.Width - 16, top ? area.Y + 16 : area.Bottom - size.Height - 16);
    }

    public void ClearTarget()
    {
        // The corner is kept rather than the position, as the companion may have been resized.
        if (restingCorner is not { } corner) return;
        restingCorner = null;
        var size = PixelSize.FromSize(new Size(Width, Height), DesktopScaling);
        Position = new PixelPoint(corner.X - size.Width, corner.Y - size.Height);
    }

    protected override void OnOpened(EventArgs e)
    {
        // The companion opens in the bottom-right corner of the working area, and grows and
        // shrinks from there.
        if ((Screens.ScreenFromWindow(this) ?? Screens.Primary)?.WorkingArea is { } area)
        {
            var size = PixelSize.FromSize(new Size(Width, Height), DesktopScaling);
            Position = new PixelPoint(area.Right - size.Width - 16, area.Bottom - size.Height - 16);
        }
        base.OnOpened(e);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        this[!HasLessonProperty] = new ReflectionBinding("HasLesson");
        this[!ReducedMotionProperty] = new ReflectionBinding("ReducedMotion");
        // A new view model may bring a lesson, so the presentation is applied again.
        Present(expanded, docked);
        base.OnDataContextChanged(e);
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == HasLessonProperty) Present(expanded, docked);
    }

    private void OnButtonClick(RoutedEventArgs args)
    {
        var vm = DataContext as MainViewModel;
        switch ((args.Source as Control)?.Name)
        {
            case "ToggleButton":
                if (expanded) Collapse(false); else Expand(false);
                break;
            case "BlobVoiceButton":
                // The launcher shows no voice status, so the deck opens to show it.
                Expand(false);
                vm?.TogglePromptVoiceCommand.Execute(null);
                break;
            case "PromptBlobButton":
                vm?.TogglePromptVoiceCommand.Execute(null);
                break;
            case "BlobTypeButton":
                Expand(true);
                this.FindControl<TextBox>("PromptBox")!.Focus();
                break;
            case "FindTargetButton" or "CompactFindButton":
                ReturnToTask?.Invoke();
                vm?.FindTargetCommand.Execute(null);
                break;
            case "ShowWhereButton":
                ReturnToTask?.Invoke();
                vm?.ShowWhereCommand.Execute(null);
                break;
            case "CheckButton" or "CompactCheckButton":
                ReturnToTask?.Invoke();
                vm?.CheckScreenCommand.Execute(null);
                break;
            case "ResumeButton" or "CompactResumeButton":
                ReturnToTask?.Invoke();
                vm?.ResumeCommand.Execute(null);
                break;
            case "PanelButton":
                PanelRequested?.Invoke();
                break;
        }
    }

    /// <summary>
    /// Opening lays out the deck at once and brings the frame in; closing takes the frame out and
    /// then lays out the collapsed view. A later request replaces one still animating, and with
    /// reduced motion, or when the deck neither opens nor closes, the view changes at once.
    /// </summary>
    private void Present(bool expand, bool dock)
    {
        var opening = expand && !expanded;
        var closing = !expand && expanded;
        expanded = expand;
        docked = dock;
        motion?.Dispose();
        motion = null;
        settled?.TrySetResult();
        settled = null;
        var animate = (opening || closing) && !GetValue(ReducedMotionProperty);
        if (!animate || opening) Layout();
        if (!animate)
        {
            Animate(1, true);
            return;
        }
        settled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var done = settled;
        clock.Restart();
        Animate(0, opening);
        motion = DispatcherTimer.Run(() =>
        {
            var progress = Math.Min(1, clock.Elapsed.TotalMilliseconds / 140);
            if (progress >= 1 && !opening) Layout();
            Animate(progress, opening || progress >= 1);
            if (progress < 1) return true;
            motion = null;
            done.TrySetResult();
            return false;
        }, TimeSpan.FromMilliseconds(16), DispatcherPriority.Render);
    }

    /// <summary>
    /// Shows the parts of the requested presentation and sizes the window to it, keeping the
    /// bottom-right corner in place.
    /// </summary>
    private void Layout()
    {
        var lesson = GetValue(HasLessonProperty);
        var launcher = !expanded && !lesson && docked;
        this.FindControl<StackPanel>("BlobLauncher")!.IsVisible = launcher;
        this.FindControl<Border>("CompanionFrame")!.IsVisible = !launcher;
        this.FindControl<ScrollViewer>("ExpandedBody")!.IsVisible = expanded;
        this.FindControl<ScrollViewer>("CompactBody")!.IsVisible = !expanded && lesson;
        var (width, height) = expanded ? (380, 600) : lesson ? (340, 340) : launcher ? (164, 216) : (276, 72);
        if (IsVisible)
        {
            var scaling = DesktopScaling;
            Position = new PixelPoint(Position.X + (int)((Width - width) * scaling), Position.Y + (int)((Height - height) * scaling));
        }
        Width = width;
        Height = height;
        // Laid out at once, so a settled presentation is also one that renders as shown.
        UpdateLayout();
    }

    /// <summary>
    /// Scales and fades the frame from its bottom-right corner; progress 0 is the deck's closed
    /// end of the motion and 1 its open end, whichever way it runs.
    /// </summary>
    private void Animate(double progress, bool opening)
    {
        var frame = this.FindControl<Border>("CompanionFrame")!;
        var open = EaseOut.Ease(opening ? progress : 1 - progress);
        frame.Opacity = 0.2 + 0.8 * open;
        frame.RenderTransformOrigin = new RelativePoint(1, 1, RelativeUnit.Relative);
        frame.RenderTransform = open >= 1 ? null : new ScaleTransform(0.9 + 0.1 * open, 0.9 + 0.1 * open);
    }
}
