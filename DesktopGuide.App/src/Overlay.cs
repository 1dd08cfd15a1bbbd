/*
 * Draws a click-through guide on top of other windows: either a pulsing ring and cursor at a
 * target point with an optional callout, or a tinted outline around a target rectangle.
 * OverlayWindow owns one GuidanceMarker and moves itself to the screen containing the target. It
 * hands the marker an anchor inside the marker's 340×140 canvas, and a 40 ms timer drives the
 * pulse from a stopwatch while the window is visible. HighlightWindow instead sizes itself around
 * a physical-pixel rectangle. Both windows pass their native handle to
 * WindowStyles.ConfigureOverlay once opened.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using DesktopGuide.Core;
using DesktopGuide.Windows;
using Geometry = Avalonia.Media.Geometry;
using Path = Avalonia.Controls.Shapes.Path;

namespace DesktopGuide.App;

public sealed class GuidanceMarker : Canvas
{
    private readonly Border ripple;
    private readonly Border ring;
    private readonly Border bubble;
    private readonly Path cursor;
    private readonly TextBlock action;
    private readonly TextBlock comment;
    /// <summary>
    /// Position of the cursor tip in canvas units; SetTarget updates it and Animate places the
    /// cursor there on every frame.
    /// </summary>
    private double anchorX = 28;
    private double anchorY = 50;

    public GuidanceMarker()
    {
        Width = 340;
        Height = 140;
        IsHitTestVisible = false;
        ripple = new Border { Width = 48, Height = 48, CornerRadius = new(24), BorderThickness = new(2), BorderBrush = Brush.Parse("#3984FF"), RenderTransformOrigin = RelativePoint.Center };
        ring = new Border { Width = 38, Height = 38, CornerRadius = new(19), BorderThickness = new(2.5), BorderBrush = Brush.Parse("#3984FF"), Background = Brush.Parse("#293984FF"), BoxShadow = BoxShadows.Parse("0 0 0 1 #E6FFFFFF"), RenderTransformOrigin = RelativePoint.Center };
        cursor = new Path { Data = Geometry.Parse("M 0,0 L 1,30 L 9,23 L 16,39 L 23,35 L 16,22 L 30,21 Z"), Fill = Brush.Parse("#151A23"), Stroke = Brushes.White, StrokeThickness = 2.5, Width = 34, Height = 43 };
        action = new TextBlock { FontFamily = "Bahnschrift", FontWeight = FontWeight.SemiBold, FontSize = 16, Foreground = Brushes.White };
        comment = new TextBlock { FontFamily = "Bahnschrift", FontSize = 13, Foreground = Brush.Parse("#DFE6F2"), TextWrapping = TextWrapping.Wrap, MaxLines = 3 };
        bubble = new Border
        {
            Width = 246,
            MinHeight = 80,
            CornerRadius = new(12),
            Padding = new(15, 12),
            Background = Brush.Parse("#18202D"),
            BorderBrush = Brush.Parse("#6A9FFF"),
            BorderThickness = new(1),
            BoxShadow = BoxShadows.Parse("0 4 14 0 #380A1322"),
            Child = new StackPanel { Spacing = 6, Children = { action, comment } }
        };
        Children.Add(ripple);
        Children.Add(ring);
        Children.Add(cursor);
        Children.Add(bubble);
        // The constructor leaves the marker in guided mode, pointing at a default spot with a
        // still frame, so it draws sensibly before any target arrives.
        SetMode(false);
        SetTarget(28, 50, "Open Settings to change your workspace.", "click");
        Animate(0, true);
    }

    public void SetMode(bool autonomous)
    {
        var stroke = ring.BorderBrush = bubble.BorderBrush = Brush.Parse(autonomous ? "#EF5270" : "#48CA83");
        ripple.BorderBrush = stroke;
        ring.Background = Brush.Parse(autonomous ? "#29EF5270" : "#2948CA83");
        cursor.Fill = bubble.Background = stroke = Brush.Parse(autonomous ? "#491524" : "#123F2A");
        comment.Foreground = Brush.Parse(autonomous ? "#FFE4EA" : "#DDF7E8");
    }

    /// <summary>
    /// x and y are canvas coordinates inside the 340×140 marker, not screen pixels; OverlayWindow
    /// supplies them from MarkerPlacement. Unknown action kinds fall back to a generic label.
    /// </summary>
    public void SetTarget(double x, double y, string instruction, string expectedAction, bool showCallout = true)
    {
        anchorX = x;
        anchorY = y;
        bubble.IsVisible = showCallout;
        action.Text = expectedAction switch
        {
            "agent_click" => "Agent clicking",
            "agent_scroll" => "Agent scrolling",
            "agent_type" => "Agent typing",
            "click" => "Click here",
            "type" => "Type here",
            "scroll" => "Scroll here",
            "key_chord" => "Use your keyboard",
            _ => "Look here"
        };
        // Long instructions are cut to 177 characters plus an ellipsis, 178 in all, and the text
        // block further limits them to three wrapped lines.
        comment.Text = instruction.Length <= 180 ? instruction : instruction[..177] + "…";
        Canvas.SetLeft(ripple, x - 24);
        Canvas.SetTop(ripple, y - 24);
        Canvas.SetLeft(ring, x - 19);
        Canvas.SetTop(ring, y - 19);
        // The 246-wide bubble goes right of an anchor on the left side and left of it otherwise,
        // then is clamped to stay inside the 340-wide canvas: x = 28 gives 73, x = 200 gives −85,
        // clamped to 2, and the right limit 92 leaves 246 + 92 = 338.
        Canvas.SetLeft(bubble, Math.Clamp(x < 170 ? x + 45 : x - 285, 2, 92));
        // The bubble's top lines up with the ripple's top, clamped to 2..54 so its 80-unit minimum
        // height ends by 134, inside the 140-unit canvas.
        Canvas.SetTop(bubble, Math.Clamp(y - 24, 2, 54));
        Animate(0, true);
    }

    /// <summary>
    /// pulse runs from 0 to just under 1 over each 1.6-second cycle; the ripple grows from 0.8 to
    /// 1.15 scale while fading from 0.85 opacity to 0. With reduced motion every value is fixed,
    /// giving a still frame.
    /// </summary>
    public void Animate(double seconds, bool reducedMotion)
    {
        var pulse = reducedMotion ? 0 : seconds % 1.6 / 1.6;
        var scale = reducedMotion ? 1 : 0.8 + 0.35 * pulse;
        ripple.RenderTransform = new ScaleTransform(scale, scale);
        ripple.Opacity = reducedMotion ? 0.5 : 0.85 * (1 - pulse);
        // The ring dips to 0.9 scale at the start of each cycle and recovers by pulse 0.2, about
        // 0.32 s, like a press: at pulse 0.1 the scale is 1 − 0.1 × 0.5² = 0.975.
        var click = reducedMotion ? 1 : 1 - 0.1 * Math.Pow(Math.Max(0, 1 - pulse * 5), 2);
        ring.RenderTransform = new ScaleTransform(click, click);
        Canvas.SetLeft(cursor, anchorX);
        Canvas.SetTop(cursor, anchorY);
    }
}

public sealed class OverlayWindow : Window
{
    private readonly GuidanceMarker marker = new();
    private readonly System.Diagnostics.Stopwatch clock = new();
    private readonly DispatcherTimer animation;
    private bool reducedMotion;

    public OverlayWindow()
    {
        Width = 340;
        Height = 140;
        CanResize = false;
        ShowInTaskbar = false;
        Topmost = true;
        WindowDecorations = WindowDecorations.None;
        Background = Brushes.Transparent;
        ShowActivated = false;
        IsHitTestVisible = false;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        Content = marker;
        animation = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
        // Ticks while hidden do nothing; the handler below also stops the timer and stopwatch
        // whenever the window becomes hidden.
        animation.Tick += (_, _) => { if (IsVisible) marker.Animate(clock.Elapsed.TotalSeconds, reducedMotion); };
        Opened += (_, _) => { if (TryGetPlatformHandle() is { } handle) WindowStyles.ConfigureOverlay(handle.Handle); };
        PropertyChanged += (_, args) => { if (ReferenceEquals(args.Property, IsVisibleProperty) && !IsVisible) { animation.Stop(); clock.Stop(); } };
        Closed += (_, _) => animation.Stop();
    }

    public void SetMode(bool autonomous) => marker.SetMode(autonomous);

    /// <summary>
    /// Restarting the clock after Show starts each target's pulse at the beginning of its cycle;
    /// with reduced motion the timer stays off and one still frame is drawn.
    /// </summary>
    public void ShowTarget((int X, int Y) point, string instruction, string expectedAction, bool reducedMotion)
    {
        this.reducedMotion = reducedMotion;
        Place(point, instruction, expectedAction, showCallout: true);
        Show();
        clock.Restart();
        if (reducedMotion) { animation.Stop(); marker.Animate(0, true); }
        else animation.Start();
    }

    /// <summary>
    /// Travel frames show only cursor and ring, without callout or animation, and leave the clock
    /// as it is.
    /// </summary>
    public void ShowTravel((int X, int Y) point)
    {
        Place(point, "", "click", showCallout: false);
        animation.Stop();
        marker.Animate(0, true);
        Show();
    }

    private void Place((int X, int Y) point, string instruction, string expectedAction, bool showCallout)
    {
        var anchor = new PixelPoint(point.X, point.Y);
        var screen = Screens.ScreenFromPoint(anchor);
        // Without a matching screen, the placement falls back to a 1000-pixel square around the
        // point and a scaling of 1.
        var placement = MarkerPlacement.Calculate(anchor, screen?.WorkingArea ?? new PixelRect(point.X - 500, point.Y - 500, 1000, 1000), screen?.Scaling ?? 1);
        Position = placement.Position;
        marker.SetTarget(placement.AnchorX, placement.AnchorY, instruction, expectedAction, showCallout);
    }
}

public sealed class HighlightWindow : Window
{
    private readonly Border outline = CreateOutline();

    public HighlightWindow()
    {
        CanResize = false;
        ShowInTaskbar = false;
        Topmost = true;
        WindowDecorations = WindowDecorations.None;
        Background = Brushes.Transparent;
        ShowActivated = false;
        // Like the marker, the outline must never take clicks meant for the target it frames.
        IsHitTestVisible = false;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        Content = outline;
        SetMode(false);
        Opened += (_, _) => { if (TryGetPlatformHandle() is { } handle) WindowStyles.ConfigureOverlay(handle.Handle); };
    }

    public static Border CreateOutline() => new() { BorderThickness = new(3), CornerRadius = new(8), BoxShadow = BoxShadows.Parse("0 0 0 1 #E6FFFFFF") };

    public static void ApplyMode(Border outline, bool autonomous)
    {
        // The same stroke colours as the marker, so outline and cursor read as one guide.
        outline.BorderBrush = Brush.Parse(autonomous ? "#EF5270" : "#48CA83");
        outline.Background = Brush.Parse(autonomous ? "#14EF5270" : "#1448CA83");
    }

    public void SetMode(bool autonomous) => ApplyMode(outline, autonomous);

    public void ShowTarget(PhysicalRect target)
    {
        // The target is in physical pixels; the window is sized in units of its screen's scaling,
        // with a 6-unit margin so the outline sits just outside the target's edge.
        var scaling = Screens.ScreenFromPoint(new PixelPoint(target.Left, target.Top))?.Scaling ?? 1;
        // At scaling 1.25 the margin is ceil(7.5) = 8 pixels, so a 100-pixel-wide target gives a
        // window (100 + 16) / 1.25 = 92.8 units wide.
        var margin = (int)Math.Ceiling(6 * scaling);
        Position = new PixelPoint(target.Left - margin, target.Top - margin);
        Width = (target.Width + 2 * margin) / scaling;
        Height = (target.Height + 2 * margin) / scaling;
        Show();
    }
}
