/*
 * Immutable records for session, question and learner-event messages carrying schema and session
 * versions, plus action receipts, a safety exception, and a screen rectangle with point
 * hit-testing.
 */
namespace DesktopGuide.Core;

public sealed record SessionIntent(int SchemaVersion, int SessionVersion) : IVersioned;
public sealed record QuestionRequest(int SchemaVersion, int SessionVersion, string Text) : IVersioned;
public sealed record QuestionResponse(string Answer, string Provider);
public sealed record LearnerEvent(int SchemaVersion, Guid Id, int Sequence, long LocalEpoch, int SessionVersion, string Kind, Guid? ProposalId, string Outcome) : IVersioned;
public sealed record ActionReceipt(Guid ProposalId, string Outcome, long LocalEpoch);
public sealed class SafetyException(string message) : Exception(message);
public sealed record PhysicalRect(int Left, int Top, int Width, int Height)
{
    /// <summary>
    /// Bounds are half-open: with Left 0 and Width 10, x 0 through 9 is inside but x 10 is not.
    /// </summary>
    public bool Contains(int x, int y) => x >= Left && y >= Top && x < Left + Width && y < Top + Height;
}
