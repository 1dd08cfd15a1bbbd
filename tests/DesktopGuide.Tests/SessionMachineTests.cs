using DesktopGuide.Core;
using static DesktopGuide.Core.LessonState;

namespace DesktopGuide.Tests;

public class SessionMachineTests
{
    [Fact]
    public void ALessonWalksItsPathAndReportsEachMove()
    {
        // The path includes resuming from Paused through Preparing, Verifying back to
        // GuidanceWithheld, and Completed to Closed.
        LessonState[] path = [Preparing, Observing, FirstObservation, GuidanceWithheld, AwaitingUserAction, Pointing, AwaitingUserAction,
            ActionProposed, ActionExecuting, Verifying, GuidanceWithheld, AwaitingUserAction, AnsweringQuestion, AwaitingUserAction,
            Paused, Preparing, Observing, Verifying, Completed, Closed];
        var machine = new SessionMachine();
        var seen = new List<LessonState>();
        machine.Changed += seen.Add;
        foreach (var state in path) machine.Transition(state);
        Assert.Equal(path, seen);
    }

    [Theory]
    [InlineData(Observing)]
    [InlineData(WaitingForAdvancementInput, Preparing, Observing, FirstObservation, GuidanceWithheld, AwaitingUserAction, ActionProposed, ActionExecuting)]
    [InlineData(AwaitingUserAction, Preparing, Observing)]
    [InlineData(Preparing, Preparing, Observing, Verifying, Completed)]
    [InlineData(Preparing, Closed)]
    public void MovesNoLessonMakesAreRefused(LessonState refused, params LessonState[] path)
    {
        var machine = new SessionMachine();
        foreach (var state in path) machine.Transition(state);
        Assert.Throws<InvalidOperationException>(() => machine.Transition(refused));
        // A refused move leaves the state unchanged. With an empty path that is the default
        // LessonState.
        Assert.Equal(path.LastOrDefault(), machine.State);
    }

    [Fact]
    public void AMoveToTheCurrentStateChangesNothing()
    {
        var machine = new SessionMachine();
        machine.Transition(Preparing);
        var changes = 0;
        machine.Changed += _ => changes++;
        // Moving to the current state raises no Changed event.
        machine.Transition(Preparing);
        Assert.Equal((Preparing, 0), (machine.State, changes));
    }
}
