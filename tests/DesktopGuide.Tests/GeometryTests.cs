using DesktopGuide.Core;

namespace DesktopGuide.Tests;

public class GeometryTests
{
    /// <summary>
    /// Coordinates at the 0 and 1 edges pass, scroll may go negative, and open_app accepts
    /// whatsapp.
    /// </summary>
    public static TheoryData<InputAction> Valid => new()
    {
        new("click", 0, 1, "left"),
        new("scroll", 0.5, 0.5, Ticks: -3),
        new("type", Text: "hello world"),
        new("key_chord", Chord: "Ctrl+S"),
        new("open_app", Application: "whatsapp"),
    };

    /// <summary>
    /// Each case breaks one rule: NaN or out-of-range coordinates, a right button, a field foreign
    /// to the kind, zero or four scroll ticks, a line break or 257 characters of text, an unlisted
    /// chord or app, or an unknown kind.
    /// </summary>
    public static TheoryData<InputAction> Invalid => new()
    {
        new("click", double.NaN, 0.5, "left"),
        new("click", 1.01, 0.5, "left"),
        new("click", 0.5, 0.5, "right"),
        new("click", 0.5, 0.5, "left", Application: "whatsapp"),
        new("scroll", 0.5, 0.5, Ticks: 0),
        new("scroll", 0.5, 0.5, Ticks: 4),
        new("type", Text: "line\nbreak"),
        new("type", Text: new string('a', 257)),
        new("key_chord", Chord: "Alt+F4"),
        new("open_app", Application: "notepad"),
        new("drag", 0.5, 0.5),
    };

    [Theory, MemberData(nameof(Valid))]
    public void ValidInputPasses(InputAction action) => action.Validate();

    [Theory, MemberData(nameof(Invalid))]
    public void InvalidInputIsRefused(InputAction action) => Assert.Throws<SafetyException>(action.Validate);

    /// <summary>
    /// The source rect 1001x501 at 100, 50 is imaged at 800x600, with content bounds 0.1..0.9 and
    /// inner bounds 0.2..0.6; the cases map 0.1, 0.5 and 0.9 across to 300, 500 and 700 and down to
    /// 150, 250 and 350.
    /// </summary>
    internal static readonly Geometry Cropped = new(Guid.NewGuid(), Guid.NewGuid(), new PhysicalRect(100, 50, 1001, 501), 800, 600, 96, "monitor-1", Guid.NewGuid(), new Bounds(0.1, 0.1, 0.9, 0.9), new Bounds(0.2, 0.2, 0.6, 0.6));

    [Theory]
    [InlineData(0.5, 0.5, 500, 250)]
    [InlineData(0.1, 0.1, 300, 150)]
    [InlineData(0.9, 0.9, 700, 350)]
    public void MapTurnsImagePointsIntoScreenPixels(double x, double y, int sx, int sy) => Assert.Equal((sx, sy), Cropped.Map(x, y));

    [Fact]
    public void MapRoundsHalfPixelsAwayFromZero() => Assert.Equal((960, 540), Fakes.Geometry(Fakes.Source()).Map(0.5, 0.5));

    [Theory]
    [InlineData("padding")]
    [InlineData("nan")]
    [InlineData("dpi")]
    [InlineData("empty source")]
    public void MapRefusesPaddingAndBrokenGeometry(string fault)
    {
        // A zero Dpi or a zero-width source each make mapping throw.
        var geometry = fault switch
        {
            "dpi" => Cropped with { Dpi = 0 },
            "empty source" => Cropped with { Source = new PhysicalRect(0, 0, 0, 10) },
            _ => Cropped,
        };
        // 0.05 lies outside the 0.1..0.9 content bounds, so it falls in padding.
        Assert.Throws<SafetyException>(() => geometry.Map(fault == "nan" ? double.NaN : fault == "padding" ? 0.05 : 0.5, 0.5));
    }

    [Theory]
    [InlineData("unfiltered")]
    [InlineData("geometry")]
    [InlineData("scope")]
    [InlineData("size")]
    [InlineData("empty image")]
    [InlineData("no digest")]
    public void FrameMustBeFilteredAndMatchItsGeometry(string fault)
    {
        var frame = Fakes.Frame();
        // The unbroken frame passes first, so each throw below comes only from the one fault.
        frame.Validate();
        var o = frame.Observation;
        frame = fault switch
        {
            "unfiltered" => frame with { Observation = o with { PrivacyFiltered = false } },
            "geometry" => frame with { Observation = o with { GeometryId = Guid.NewGuid() } },
            "scope" => frame with { Observation = o with { ScopeId = Guid.NewGuid() } },
            "size" => frame with { Observation = o with { ImageWidth = o.ImageWidth + 1 } },
            "empty image" => frame with { Png = [] },
            _ => frame with { PixelDigest = "" },
        };
        Assert.Throws<SafetyException>(frame.Validate);
    }

    [Theory]
    [InlineData(0.2, 0.3, true)]
    [InlineData(0.4, 0.4, true)]
    [InlineData(0.41, 0.3, false)]
    [InlineData(0.5, 0.5, false)]
    public void MaskedPointsAreRefused(double x, double y, bool masked)
    {
        // The mask covers 0.2..0.4 including its edges: 0.4, 0.4 is refused, 0.41 is not.
        var frame = Fakes.Frame() with { PrivacyMasks = [new Bounds(0.2, 0.2, 0.4, 0.4)] };
        Assert.Equal(masked, Record.Exception(() => frame.RequireUnmaskedPoint(x, y)) is SafetyException);
    }
}
