namespace DesktopGuide.Core;

/// <summary>
/// One observation turn; PreviousStep is null on the first turn and Task is set only in autonomous
/// sessions.
/// </summary>
public sealed record TurnRequest(
    int SchemaVersion,
    Guid TurnId,
    int SessionVersion,
    Observation Observation,
    string EventKind,
    GuidanceStep? PreviousStep,
    TaskContext? Task) : IVersioned;

/// <summary>HandoffFromScope is set only on the turn right after an application handoff.</summary>
public sealed record TaskContext(
    string CurrentApplication,
    string[] AllowedApplications,
    Guid? HandoffFromScope);
