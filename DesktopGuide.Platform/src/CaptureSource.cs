/*
 * Immutable capture descriptor holding scope and target ids plus a label and kind, compared by
 * value.
 */
using System;

namespace DesktopGuide.Platform;

public sealed record CaptureSource(
    Guid ScopeId,
    Guid TargetId,
    string Label,
    string Kind);
