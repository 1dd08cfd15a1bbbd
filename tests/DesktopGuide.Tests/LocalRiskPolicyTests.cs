using DesktopGuide.Core;

namespace DesktopGuide.Tests;

public class LocalRiskPolicyTests
{
    /// <summary>
    /// Builds a context from the shared fakes and changes one thing per case name. Any other name,
    /// such as "click", gives the unchanged fake step and proposal, which must pass.
    /// </summary>
    private static GuidedActionContext Context(string change)
    {
        var frame = Fakes.Frame();
        var step = Fakes.Step(frame);
        var proposal = Fakes.Proposal(frame);
        return change switch
        {
            "edge" => new(step, proposal with { Action = new InputAction("click", 0.6, 0.5, "left") }),
            "scroll past a keyword" => new(step with { ExpectedUserAction = "scroll", Instruction = "Scroll down to Delete account" }, proposal with { Action = new InputAction("scroll", 0.5, 0.45, Ticks: 2) }),
            "clipboard" => new(step with { ExpectedUserAction = "key_chord" }, proposal with { Action = new InputAction("key_chord", Chord: "Ctrl+C") }),
            "risk" => new(step, proposal with { Risk = "medium" }),
            "uncertain" => new(step with { Uncertainty = ["two Save buttons"] }, proposal),
            "other kind" => new(step with { ExpectedUserAction = "type" }, proposal),
            "keyword" => new(step with { Instruction = "Click Sign in" }, proposal),
            "outside" => new(step, proposal with { Action = new InputAction("click", 0.7, 0.45, "left") }),
            "typing without target" => new(step with { ExpectedUserAction = "type", Target = null! }, proposal with { Action = new InputAction("type", Text: "hello") }),
            "app with target" => new(step with { ExpectedUserAction = "open_app" }, proposal with { Action = new InputAction("open_app", Application: "whatsapp") }),
            _ => new(step, proposal),
        };
    }

    /// <summary>
    /// Besides the plain fake, a click moved to x 0.6 passes. So does a scroll whose instruction
    /// names "Delete account".
    /// </summary>
    [Theory]
    [InlineData("click")]
    [InlineData("edge")]
    [InlineData("scroll past a keyword")]
    public void AutonomousActionPasses(string change) => LocalRiskPolicy.RequireAutonomousAction(Context(change));

    /// <summary>
    /// Each case changes one thing from a passing context. That one change alone must make the
    /// policy throw SafetyException.
    /// </summary>
    [Theory]
    [InlineData("clipboard")]
    [InlineData("risk")]
    [InlineData("uncertain")]
    [InlineData("other kind")]
    [InlineData("keyword")]
    [InlineData("outside")]
    [InlineData("typing without target")]
    [InlineData("app with target")]
    public void AutonomousActionIsRefused(string change) =>
        Assert.Throws<SafetyException>(() => LocalRiskPolicy.RequireAutonomousAction(Context(change)));

    /// <summary>
    /// The second row shows that a lowercase label with a prefix before the sandbox name still
    /// matches. The goal, the lesson and any open_app proposal can each refuse a demonstration that
    /// is inside the sandbox.
    /// </summary>
    [Theory]
    [InlineData("sandbox", "Desktop Guide Training Sandbox - Notes", "Save a note", false, true)]
    [InlineData("sandbox", "notes · desktop guide training sandbox", "Save a note", false, true)]
    [InlineData("email", "Desktop Guide Training Sandbox", "Save a note", false, false)]
    [InlineData("sandbox", "Notepad", "Save a note", false, false)]
    [InlineData("sandbox", "Desktop Guide Training Sandbox", "Change the password", false, false)]
    [InlineData("sandbox", "Desktop Guide Training Sandbox", "Run two commands", false, false)]
    [InlineData("sandbox", "Desktop Guide Training Sandbox", "Save a note", true, false)]
    public void DemonstrationStaysInTheSandbox(string lesson, string label, string goal, bool openApp, bool allowed)
    {
        var frame = Fakes.Frame();
        var proposal = Fakes.Proposal(frame, openApp ? new InputAction("open_app", Application: "whatsapp") : null);
        // Record.Exception lets one test cover both outcomes. A refusal must be a SafetyException,
        // not some other error.
        var refused = Record.Exception(() => LocalRiskPolicy.RequirePracticeDemonstration(lesson, goal, label, proposal));
        Assert.Equal(allowed, refused is null);
        if (!allowed) Assert.IsType<SafetyException>(refused);
    }
}
