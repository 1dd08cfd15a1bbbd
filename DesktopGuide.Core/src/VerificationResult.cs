namespace DesktopGuide.Core;

/// <summary>
/// Status is CONFIRMED, NOT_YET, DIFFERENT_STATE or UNCERTAIN; RecoverySuggestion may be null.
/// </summary>
public sealed record VerificationResult(
    string Status,
    Evidence[] Evidence,
    Postcondition[] UnmetPostconditions,
    string? RecoverySuggestion);
