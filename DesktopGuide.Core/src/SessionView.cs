/*
 * Immutable record of a session's current state, including its version, completed step count,
 * provider and an optional pending guidance step.
 */
namespace DesktopGuide.Core;

public sealed record SessionView(
    int SchemaVersion,
    Guid Id,
    Guid DeviceId,
    string Goal,
    string Mode,
    string Language,
    string DetailLevel,
    Guid ScopeId,
    int SessionVersion,
    string State,
    string? LessonId,
    bool SavedProgress,
    int CompletedSteps,
    DateTimeOffset CreatedAt,
    string Provider,
    GuidanceStep? PendingStep) : IVersioned;
