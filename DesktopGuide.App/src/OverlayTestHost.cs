/*
 * Lets another process drive one overlay window over standard input and output. Each input line is
 * a JSON object whose "kind" picks hide, travel or target, with optional integer "x" and "y" that
 * default to 0. Each line is applied on the UI thread before "ready" is written back, so the
 * caller can wait for it.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace DesktopGuide.App;

internal static class OverlayTestHost
{
    public static void Start(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Explicit shutdown keeps the app alive with no main window; the finally block below ends
        // it after "quit", end of input, or an exception such as a line without "kind".
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var overlay = new OverlayWindow();
        overlay.SetMode(autonomous: true);
        _ = Task.Run(async () =>
        {
            try
            {
                while (await Console.In.ReadLineAsync() is { } line)
                {
                    using var message = JsonDocument.Parse(line);
                    var kind = message.RootElement.GetProperty("kind").GetString();
                    var x = message.RootElement.TryGetProperty("x", out var xElement) ? xElement.GetInt32() : 0;
                    var y = message.RootElement.TryGetProperty("y", out var yElement) ? yElement.GetInt32() : 0;
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        if (kind == "hide") overlay.Hide();
                        else if (kind == "travel") overlay.ShowTravel((x, y));
                        else if (kind == "target") overlay.ShowTarget((x, y), "Creating a disposable meeting", "agent_click", false);
                    });
                    Console.WriteLine("ready");
                    await Console.Out.FlushAsync();
                    if (kind == "quit") return;
                }
            }
            finally
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    overlay.Close();
                    desktop.Shutdown();
                });
            }
        });
    }
}
