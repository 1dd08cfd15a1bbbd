using System.Text.RegularExpressions;
using DesktopGuide.Core;

namespace DesktopGuide.Platform;

public sealed class NoBrowserTargetResolver : IBrowserTargetResolver
{
    public Task<BrowserTargetResolution> ResolveAsync(CaptureSource source, ScreenFrame frame, GuidanceStep step, CancellationToken cancellation) => Task.FromResult(BrowserTargetResolution.Unavailable);
}

public static class BrowserTargetMatcher
{
    public static Bounds? ImageBounds(ScreenFrame frame, PhysicalRect rectangle)
    {
        var source = frame.Geometry.Source;
        // The rectangle needs at least two pixels each way, and both corners must lie inside the
        // source, so the Width - 1 divisors below are never zero.
        if (source.Width < 2 || source.Height < 2 || rectangle.Width < 2 || rectangle.Height < 2 || !source.Contains(rectangle.Left, rectangle.Top) || !source.Contains(rectangle.Left + rectangle.Width - 1, rectangle.Top + rectangle.Height - 1)) return null;
        var crop = frame.Geometry.CropBounds;
        var content = frame.Geometry.ContentBounds;
        if (crop.Right <= crop.Left || crop.Bottom <= crop.Top) return null;
        // Maps a source pixel to a 0..1 fraction over Width - 1, re-bases it into the crop
        // fraction, then scales it to content. For example, with source width 101, x = 50 gives
        // 0.5, crop 0.25..0.75 gives 0.5, and content 0..200 gives 100.
        double X(int x) => content.Left + ((x - source.Left) / (double)(source.Width - 1) - crop.Left) / (crop.Right - crop.Left) * (content.Right - content.Left);
        double Y(int y) => content.Top + ((y - source.Top) / (double)(source.Height - 1) - crop.Top) / (crop.Bottom - crop.Top) * (content.Bottom - content.Top);
        var b = new Bounds(X(rectangle.Left), Y(rectangle.Top), X(rectangle.Left + rectangle.Width - 1), Y(rectangle.Top + rectangle.Height - 1));
        // Overlap uses inclusive edges, so a control that merely touches a privacy mask is
        // rejected. A non-finite or out-of-content result is rejected as well.
        if (!new[] { b.Left, b.Top, b.Right, b.Bottom }.All(double.IsFinite) || b.Left < content.Left || b.Top < content.Top || b.Right > content.Right || b.Bottom > content.Bottom || frame.PrivacyMasks.Any(m => b.Left <= m.Right && b.Right >= m.Left && b.Top <= m.Bottom && b.Bottom >= m.Top)) return null;
        return b;
    }

    public static BrowserControlMatch Match(ScreenFrame frame, GuidanceStep step, IReadOnlyList<BrowserControl> controls, bool complete)
    {
        if (!complete) return new(null, null, "Browser inspection was incomplete. Check the screen again before pointing.");
        if (step.SourceObservationId != frame.Observation.Id || step.Target is null) return new(null, null, "The browser target needs a current image and a visible label.");
        step.Target.Validate(frame.Geometry.Id);
        var label = Normalize(step.Target.VisibleLabel);
        var b = step.Target.Bounds;
        // An empty label with zero-size bounds means the step names a point rather than a label.
        if (label.Length == 0 && b.Left == b.Right && b.Top == b.Bottom)
        {
            var point = frame.Geometry.Map(b.Left, b.Top);
            var contains = controls.Where(c => c.Enabled && !c.Offscreen && !c.Password && Compatible(step.ExpectedUserAction, c.Role) && c.Rectangle.Contains(point.Item1, point.Item2)).Select(c => (Control: c, Bounds: ImageBounds(frame, c.Rectangle))).Where(c => c.Bounds is not null).ToArray();
            // Zero controls or several overlapping controls both refuse a cursor, so no guess is
            // made between them.
            if (contains.Length != 1) return new(null, null, "The proposed point does not identify one visible browser control. No cursor is shown.");
            // The label is taken from the control, because the step gave none.
            return new(contains[0].Control, step.Target with { Bounds = contains[0].Bounds!, VisibleLabel = contains[0].Control.Label }, "Target checked against the browser control at the proposed point.");
        }
        // Labels longer than 256 characters after normalizing are refused rather than matched.
        if (label.Length > 256 || label.Length == 0) return new(null, null, "The image did not identify a usable control label.");
        var named = controls.Where(c => c.Enabled && !c.Offscreen && !c.Password && Compatible(step.ExpectedUserAction, c.Role) && string.Equals(Normalize(c.Label), label, StringComparison.OrdinalIgnoreCase)).Select(c => (Control: c, Bounds: ImageBounds(frame, c.Rectangle))).Where(c => c.Bounds is not null).ToArray();
        if (named.Length > 1) return new(null, null, "Several visible browser controls have this label. Ask for a more specific target; no cursor is shown.");
        if (named.Length == 0) return new(null, null, "The browser could not confirm an enabled, visible control with this label. Use Find click target to recheck.");
        var match = named[0];
        return new(match.Control, step.Target with { Bounds = match.Bounds! }, "Target checked against a live browser control.");
    }

    /// <summary>
    /// Collapses whitespace runs into one space so that line breaks and spacing in labels still
    /// compare equal.
    /// </summary>
    private static string Normalize(string label) => Regex.Replace(label.Normalize(), "\\s+", " ").Trim();
    /// <summary>
    /// Typing needs an edit or combobox role. Click and manual actions accept any of the listed
    /// interactive roles.
    /// </summary>
    private static bool Compatible(string action, string role) => (action == "type" && (role is "edit" or "combobox")) || ((action is "click" or "manual") && role is "button" or "link" or "edit" or "tab" or "menuitem" or "checkbox" or "combobox" or "listitem" or "treeitem" or "radio");
}
