/*
 * Bundles a capture source with its dispatch lease as one immutable record that compares by value.
 */
using DesktopGuide.Core;

namespace DesktopGuide.Platform;

public sealed record ApplicationHandoffResult(
    CaptureSource Source,
    DispatchLease Lease);
