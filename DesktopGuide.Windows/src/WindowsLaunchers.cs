namespace DesktopGuide.Windows;
using System.ComponentModel;
using System.Diagnostics;
using DesktopGuide.Core;
using DesktopGuide.Platform;
using static Native;

/// <summary>
/// Opens the planned address in the planned browser and returns the browser's window once it is
/// in front. The constructor does no native work.
/// </summary>
public sealed class WindowsBrowserLauncher : IBrowserLauncher
{
    // The planned browser names and the programs that open them; any other name, such as
    // "default", opens the address in the learner's default browser.
    private static readonly Dictionary<string, string> Programs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["edge"] = "msedge", ["microsoft edge"] = "msedge", ["msedge"] = "msedge",
        ["chrome"] = "chrome", ["google chrome"] = "chrome", ["firefox"] = "firefox", ["mozilla firefox"] = "firefox",
    };
    private readonly WindowsCapture capture;

    public WindowsBrowserLauncher(WindowsCapture capture) => this.capture = capture;

    public async Task<CaptureSource> OpenAsync(BrowserLaunch plan, CancellationToken cancellation)
    {
        // Only web addresses are opened: any other scheme could start a program or open a file.
        if (!Uri.TryCreate(plan.Address, UriKind.Absolute, out var address) || address.Scheme is not ("http" or "https"))
            throw new SafetyException("The planned address is not a web page.");
        var named = Programs.TryGetValue(plan.Browser.Trim(), out var program);
        var before = GetAncestor(GetForegroundWindow(), GA_ROOT);
        try
        {
            // AbsoluteUri is escaped, so it holds no space or quote that could add arguments.
            using var _ = Process.Start(named
                ? new ProcessStartInfo(program + ".exe", "--new-window " + address.AbsoluteUri) { UseShellExecute = true }
                : new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Win32Exception) { throw new SafetyException($"{plan.Browser} could not be opened. Open it yourself, then choose its window."); }
        var hwnd = await Front.WaitAsync(hwnd => !named || Front.ProcessName(hwnd).Equals(program, StringComparison.OrdinalIgnoreCase), before, cancellation);
        return capture.Register(hwnd, Title(hwnd));
    }
}

/// <summary>
/// Opens WhatsApp for an approved "open_app" action and returns its window with the lease that
/// approval became. The constructor does no native work.
/// </summary>
public sealed class WindowsApplicationHandoff : IApplicationHandoff
{
    private readonly PermissionSupervisor permissions;
    private readonly WindowsCapture capture;

    public WindowsApplicationHandoff(PermissionSupervisor permissions, WindowsCapture capture)
    {
        this.permissions = permissions; this.capture = capture;
    }

    public IReadOnlyList<string> SupportedApplications { get; } = ["whatsapp"];

    public async Task<ApplicationHandoffResult> OpenAsync(LocalCapability capability, ActionProposal proposal, ScreenFrame frame, CaptureSource source, CancellationToken cancellation)
    {
        if (proposal.Action is not { Kind: "open_app", Application: "whatsapp" }) throw new SafetyException("Only WhatsApp can be opened.");
        var lease = permissions.Consume(capability, proposal, frame, capture.IsForegroundAndVisible(source));
        var before = GetAncestor(GetForegroundWindow(), GA_ROOT);
        try
        {
            // The launch runs inside the batch, so a revoke after approval still prevents it.
            // "whatsapp://" is the protocol the WhatsApp desktop app registers for itself.
            permissions.ExecuteBatch(lease, frame, capture.IsForegroundAndVisible(source),
                () => Process.Start(new ProcessStartInfo("whatsapp://") { UseShellExecute = true })?.Dispose());
        }
        catch (Win32Exception) { throw new SafetyException("WhatsApp could not be opened. Install or open it yourself, then resume."); }
        var hwnd = await Front.WaitAsync(hwnd => Title(hwnd).Contains("WhatsApp", StringComparison.OrdinalIgnoreCase), before, cancellation);
        return new ApplicationHandoffResult(capture.Register(hwnd, Title(hwnd)), lease);
    }
}

internal static class Front
{
    /// <summary>
    /// Polls every 200 ms for up to 20 seconds until a new window of another process that matches
    /// is in front.
    /// </summary>
    public static async Task<nint> WaitAsync(Func<nint, bool> matches, nint before, CancellationToken cancellation)
    {
        var waited = Stopwatch.StartNew();
        while (waited.Elapsed < TimeSpan.FromSeconds(20))
        {
            var hwnd = GetAncestor(GetForegroundWindow(), GA_ROOT);
            GetWindowThreadProcessId(hwnd, out var process);
            if (hwnd != 0 && hwnd != before && process != Environment.ProcessId && IsWindowVisible(hwnd) && matches(hwnd)) return hwnd;
            await Task.Delay(200, cancellation);
        }
        throw new SafetyException("The new window did not come to the front. Bring it forward yourself, then choose it.");
    }

    public static string ProcessName(nint hwnd)
    {
        GetWindowThreadProcessId(hwnd, out var process);
        try { using var found = Process.GetProcessById((int)process); return found.ProcessName; }
        catch (ArgumentException) { return ""; }
    }
}
