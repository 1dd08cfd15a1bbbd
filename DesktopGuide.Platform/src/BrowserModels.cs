using DesktopGuide.Core;

namespace DesktopGuide.Platform;

/// <summary>One live control of a browser page, with its rectangle in screen pixels.</summary>
public sealed record BrowserControl(string Label, string Role, PhysicalRect Rectangle, bool Enabled, bool Offscreen, bool Password);

/// <summary>Control and Target are both null when no single control matched; Message says why.</summary>
public sealed record BrowserControlMatch(BrowserControl? Control, Target? Target, string Message);

public sealed record BrowserTargetResolution(BrowserTargetStatus Status, Target? Target, string Message)
{
    public static BrowserTargetResolution Unavailable { get; } = new(BrowserTargetStatus.NotAvailable, null, "");
}

/// <summary>The browser and address of an open_browser plan.</summary>
public sealed record BrowserLaunch(string Browser, string Address);
