/*
 * Starts the Avalonia desktop app, running it headless with Skia rendering when --render-preview
 * or --browser-auth-check is given. It also defines preview versions of the login, connection and
 * browser services, whose cloud and browser operations throw SafetyException.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using DesktopGuide.App.Services;
using DesktopGuide.Core;
using DesktopGuide.Platform;
using DesktopGuide.Windows;

namespace DesktopGuide.App;

internal static class Program
{
    public static string[] Arguments { get; private set; } = [];

    [STAThread]
    public static void Main(string[] args)
    {
        // Arguments must be stored before BuildAvaloniaApp runs, since that method picks the
        // backend from it.
        Arguments = args;
        // DPI awareness is enabled only for windowed runs; both headless modes skip it.
        if (!args.Contains("--render-preview") && !args.Contains("--browser-auth-check")) WindowStyles.EnableDpiAwareness();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure<App>();
        return Arguments.Contains("--render-preview") || Arguments.Contains("--browser-auth-check")
            ? builder.UseHeadless(new() { UseHeadlessDrawing = false }).UseSkia()
            : builder.UsePlatformDetect();
    }
}

/// <summary>
/// Reports a fixed sign-in state taken from its constructor; subscribing to Changed has no effect,
/// since the state never changes, and signing out completes at once.
/// </summary>
internal sealed class PreviewLogin(bool signedIn, bool mock) : ILoginSession
{
    public bool SignedIn => signedIn;
    public bool IsMock => mock;
    public string? AccountName => signedIn ? "Pilot account · UI preview" : null;
    public bool RememberMe { get; set; }
    public event Action? Changed { add { } remove { } }
    public Task SignInAsync(CancellationToken cancellation) => throw new SafetyException("Render preview cannot sign in.");
    public Task SignOutAsync() => Task.CompletedTask;
    public Task<string> GetAccessAsync(CancellationToken cancellation) => throw new SafetyException("Render preview cannot call the cloud.");
}

internal sealed class PreviewConnection : IAccountConnection
{
    public Task CheckAsync(CancellationToken cancellation) => throw new SafetyException("Render preview cannot call the cloud.");
}

internal sealed class PreviewBrowserLauncher : IBrowserLauncher
{
    public Task<CaptureSource> OpenAsync(BrowserLaunch plan, CancellationToken cancellation) => throw new SafetyException("UI preview cannot open or observe a browser.");
}
