using DesktopGuide.Core;
using DesktopGuide.Platform;

namespace DesktopGuide.Tests;

public class BrowserTargetMatcherTests
{
    private static readonly ScreenFrame Frame = Fakes.Frame();

    private static BrowserControl Control(string label = "Save", int left = 100, bool enabled = true, bool offscreen = false, bool password = false, string role = "button") =>
        new(label, role, new PhysicalRect(left, 100, 200, 50), enabled, offscreen, password);

    private static GuidanceStep Step(string label, Bounds? bounds = null) =>
        Fakes.Step(Frame, target: Fakes.Target(Frame, label) with { Bounds = bounds ?? new Bounds(0.4, 0.4, 0.6, 0.5) });

    /// <summary>
    /// The second case shows that labels match after trimming, folding runs of whitespace and
    /// ignoring case.
    /// </summary>
    [Theory]
    [InlineData("Save", "Save")]
    [InlineData("Save\n   file", " save file ")]
    public void ALabelMatchesOneLiveControl(string controlLabel, string stepLabel)
    {
        var match = BrowserTargetMatcher.Match(Frame, Step(stepLabel), [Control("Cancel", 400), Control(controlLabel)], true);
        Assert.Equal(controlLabel, match.Control!.Label);
        // The right edge is the control's last pixel, 100 + 200 - 1 = 299; columns are divided by
        // 1919 and rows by 1079.
        Assert.Equal(new Bounds(100 / 1919.0, 100 / 1079.0, 299 / 1919.0, 149 / 1079.0), match.Target!.Bounds);
        Assert.Equal(Frame.Geometry.Id, match.Target.GeometryId);
    }

    [Fact]
    public void APointMatchesTheControlUnderIt()
    {
        // A zero-size box at (0.1, 0.115) lies inside Save's rectangle and left of Cancel at 400.
        var point = Step("", new Bounds(0.1, 0.115, 0.1, 0.115));
        var match = BrowserTargetMatcher.Match(Frame, point, [Control("Cancel", 400), Control()], true);
        Assert.Equal("Save", match.Target!.VisibleLabel);
        // With Cancel moved onto Save's rectangle, two controls lie under the point and neither is
        // chosen.
        Assert.Null(BrowserTargetMatcher.Match(Frame, point, [Control("Cancel"), Control()], true).Control);
    }

    [Theory]
    [InlineData("ambiguous")]
    [InlineData("incomplete")]
    [InlineData("disabled")]
    [InlineData("offscreen")]
    [InlineData("password")]
    [InlineData("not interactive")]
    [InlineData("masked")]
    [InlineData("outside the window")]
    public void NoCursorWithoutOneUsableControl(string fault)
    {
        BrowserControl[] controls = fault switch
        {
            "ambiguous" => [Control(), Control(left: 400)],
            "disabled" => [Control(enabled: false)],
            "offscreen" => [Control(offscreen: true)],
            "password" => [Control(password: true)],
            "not interactive" => [Control(role: "text")],
            "outside the window" => [Control(left: 1800)],
            _ => [Control()],
        };
        // The mask covers part of Save's rectangle.
        var frame = fault == "masked" ? Frame with { PrivacyMasks = [new Bounds(0.15, 0.1, 0.2, 0.2)] } : Frame;
        // For "incomplete" the last argument is false, so even one usable control gives no match.
        var match = BrowserTargetMatcher.Match(frame, Step("Save"), controls, fault != "incomplete");
        Assert.Null(match.Control);
        Assert.Null(match.Target);
    }

    [Fact]
    public void ImageBoundsAreTheInverseOfMap()
    {
        var geometry = GeometryTests.Cropped;
        // A rectangle at 500, 250 of 101 by 51 has its last pixel at (600, 300), which Map must
        // give back.
        var b = BrowserTargetMatcher.ImageBounds(Fakes.Frame(geometry), new PhysicalRect(500, 250, 101, 51))!;
        Assert.Equal(((500, 250), (600, 300)), (geometry.Map(b.Left, b.Top), geometry.Map(b.Right, b.Bottom)));
    }
}
