/*
 * Immutable request record holding the settings needed to start a session; LessonId may be null.
 */
namespace DesktopGuide.Core;

public sealed record SessionCreate(
    int SchemaVersion,
    Guid DeviceId,
    string Goal,
    string Mode,
    string Language,
    string DetailLevel,
    Guid ScopeId,
    bool SaveProgress,
    string? LessonId) : IVersioned;
