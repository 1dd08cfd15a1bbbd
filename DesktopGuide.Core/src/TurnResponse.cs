/*
 * Immutable record describing one turn of a session: the guidance step, its verification, an
 * optional action proposal and whether the session completed.
 */
using System.Text.Json.Serialization;

namespace DesktopGuide.Core;

/// <summary>
/// TimingsMs defaults to null, and System.Text.Json then omits it from serialized output.
/// </summary>
public sealed record TurnResponse(
    int SchemaVersion,
    Guid SessionId,
    int SessionVersion,
    Guid TurnId,
    Guid ObservationId,
    string Provider,
    GuidanceStep Step,
    VerificationResult Verification,
    ActionProposal? ActionProposal,
    bool Completed,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Dictionary<string, int>? TimingsMs = null) : IVersioned;
