namespace DesktopGuide.Core;

/// <summary>
/// Describes one uploaded image; ScreenFrame.Validate ties it to its geometry by id, scope and size.
/// </summary>
public sealed record Observation(
    Guid Id,
    Guid ScopeId,
    Guid GeometryId,
    int ImageWidth,
    int ImageHeight,
    bool PrivacyFiltered);
