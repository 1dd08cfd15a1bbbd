namespace DesktopGuide.Core;

public enum InteractionMode
{
    Guided,
    Demonstrate,
    Practice,
    Autonomous,
}

/// <summary>
/// The order is fixed: LessonController compares ranges, such as Paused through Completed.
/// </summary>
public enum LessonState
{
    Off,
    Preparing,
    Observing,
    FirstObservation,
    Verifying,
    GuidanceWithheld,
    AwaitingUserAction,
    Pointing,
    Waiting,
    WaitingForAdvancementInput,
    ActionProposed,
    ActionExecuting,
    AutonomousActing,
    AnsweringQuestion,
    Paused,
    LearnerTakeover,
    Error,
    Closed,
    Completed,
}

/// <summary>
/// The lesson's states and the moves between them. A move that no lesson makes is refused; a move
/// to the current state changes nothing.
/// </summary>
public sealed class SessionMachine
{
    public LessonState State { get; private set; } = LessonState.Off;
    public event Action<LessonState>? Changed;

    public void Transition(LessonState next)
    {
        if (next == State) return;
        if (!Allowed(State, next)) throw new InvalidOperationException($"A lesson cannot move from {State} to {next}.");
        State = next;
        Changed?.Invoke(next);
    }

    private static bool Allowed(LessonState from, LessonState to)
    {
        // Every active state can be interrupted or sent back to observe.
        if (from is >= LessonState.Preparing and <= LessonState.AnsweringQuestion
            && to is LessonState.Observing or LessonState.Paused or LessonState.LearnerTakeover or LessonState.Error or LessonState.Closed)
            return true;
        return from switch
        {
            LessonState.Off => to is LessonState.Preparing or LessonState.Closed,
            LessonState.Observing => to is LessonState.FirstObservation or LessonState.Verifying,
            LessonState.FirstObservation or LessonState.Verifying => to is LessonState.GuidanceWithheld or LessonState.Waiting or LessonState.WaitingForAdvancementInput or LessonState.Completed,
            LessonState.GuidanceWithheld => to is LessonState.AwaitingUserAction or LessonState.Waiting,
            LessonState.AwaitingUserAction => to is LessonState.Pointing or LessonState.ActionProposed or LessonState.AnsweringQuestion or LessonState.AutonomousActing,
            LessonState.Pointing => to is LessonState.AwaitingUserAction,
            LessonState.ActionProposed => to is LessonState.ActionExecuting or LessonState.AwaitingUserAction,
            LessonState.ActionExecuting or LessonState.AutonomousActing => to is LessonState.Verifying,
            LessonState.WaitingForAdvancementInput => to is LessonState.AnsweringQuestion,
            LessonState.AnsweringQuestion => to is LessonState.AwaitingUserAction,
            LessonState.Paused or LessonState.LearnerTakeover or LessonState.Error => to is LessonState.Preparing or LessonState.Closed,
            LessonState.Completed => to is LessonState.Closed,
            _ => false,
        };
    }
}
