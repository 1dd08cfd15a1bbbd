/*
 * Runs an end-to-end check of automated clicking against its own topmost window, which holds one
 * button. The window is registered as a capture scope, and a real click is sent through the input
 * executor while the product's cursor overlay is shown. Cursor events from the executor are posted
 * to the UI thread and drawn only while their epoch matches the permission epoch. The check
 * records whether the target point stays visible and whether the capture pixels change while the
 * overlay is up. If the first click is not dispatched, it retries once with a fresh frame, then
 * writes a JSON report that also sets the exit code.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using DesktopGuide.Core;
using DesktopGuide.Windows;

namespace DesktopGuide.App;

internal static class InputOverlayCheck
{
    public static void Start(Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Counts how many times the button handler runs; the check passes only at exactly 1, so a
        // doubled click also fails.
        var clicked = 0;
        var label = new TextBlock { Text = "Disposable meeting creation test", FontSize = 24, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        var button = new Button
        {
            Content = "New meeting",
            Width = 240,
            Height = 72,
            Background = Brushes.DarkGreen,
            Foreground = Brushes.White,
            FontSize = 22
        };
        // Pins the hover background to the normal color, so the button looks the same when the
        // pointer is over it.
        button.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.DarkGreen) }
        });
        var overlay = new OverlayWindow();
        var window = new Window
        {
            Title = "Desktop Guide Training Sandbox - overlay click",
            Width = 760,
            Height = 460,
            Background = Brushes.White,
            Content = new StackPanel
            {
                Spacing = 50,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                Children = { label, button }
            },
            Topmost = true,
            WindowStartupLocation = WindowStartupLocation.CenterScreen
        };
        desktop.MainWindow = window;
        button.Click += (_, _) =>
        {
            clicked++;
            label.Text = "Meeting created in disposable test";
        };
        // The check starts from Opened because it needs the window's platform handle and the
        // button's screen position.
        window.Opened += async (_, _) =>
        {
            using var capture = new WindowsCapture();
            using var activity = new WindowsActivity();
            var permissions = new PermissionSupervisor();
            var input = new WindowsInputExecutor(permissions, capture, activity, capture);
            // Each of these activity events revokes the grant, which ends the autonomous task.
            activity.Takeover += permissions.Revoke;
            activity.EmergencyStop += permissions.Revoke;
            activity.SessionUnavailable += permissions.Revoke;
            var report = new Dictionary<string, object?>
            {
                ["scope"] = "own disposable Avalonia window; real product cursor overlay; no model",
                ["clicks"] = 0
            };
            input.CursorChanged += (x, y, phase, epoch) => Dispatcher.UIThread.Post(() =>
            {
                // Ignores cursor updates raised under a different permission epoch, so stale
                // positions are not drawn.
                if (epoch != permissions.Epoch) return;
                if (phase == "moving") overlay.ShowTravel((x, y));
                else overlay.ShowTarget((x, y), "Creating a disposable meeting", "agent_click", false);
            });
            input.CursorHidden += _ => Dispatcher.UIThread.Post(overlay.Hide);
            try
            {
                // These waits give the window time to show and take the foreground before it is
                // registered and captured.
                await Task.Delay(500);
                window.Activate();
                await Task.Delay(200);
                var scope = capture.RegisterOwnTestWindow(window.TryGetPlatformHandle()!.Handle, window.Title);
                permissions.GrantAutonomousTaskFromLocalConsent(scope.ScopeId, scope.TargetId, true);
                activity.ObservationEnabled = true;
                activity.AutonomousControlActive = true;
                var frame = await capture.CaptureAsync(scope, [], permissions.Cancellation);
                var point = button.PointToScreen(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2));
                // Maps the screen pixel to a 0..1 fraction of the captured source, dividing by
                // width minus one so the last pixel maps to 1; for example, Left 100, Width 801
                // and X 500 give 400/800 = 0.5.
                var x = (double)(point.X - frame.Geometry.Source.Left) / (frame.Geometry.Source.Width - 1);
                var y = (double)(point.Y - frame.Geometry.Source.Top) / (frame.Geometry.Source.Height - 1);
                // Shows the overlay at the target first, so the visibility probe and the second
                // capture are taken with it on screen.
                overlay.ShowTravel((point.X, point.Y));
                await Task.Delay(150);
                report["point_visible_with_overlay"] = capture.IsPointVisible(scope, point.X, point.Y);
                var overlayFrame = await capture.CaptureAsync(scope, [], permissions.Cancellation);
                // A changed digest means the overlay shows up in the captured pixels.
                report["capture_changed_with_overlay"] = overlayFrame.PixelDigest != frame.PixelDigest;
                // Hides the overlay before the real click; the executor then redraws it through
                // the cursor events.
                overlay.Hide();
                await Task.Delay(100);
                var proposal = new ActionProposal(
                    Guid.NewGuid(), frame.Observation.Id, frame.Geometry.Id,
                    new InputAction("click", x, y, "left"), "Create disposable meeting", "low", false
                );
                var receipt = await input.ExecuteAsync(permissions.ApproveAutonomousAction(proposal, frame),
                    proposal, frame, scope, permissions.Cancellation);
                report["first_deferral"] = input.LastDeferralReason ?? "none";
                // A single retry: a new capture, then a copy of the proposal with a new id and the
                // new frame's observation and geometry ids, which approval and execution receive
                // together with that frame.
                if (receipt.Outcome == "not_dispatched")
                {
                    overlay.Hide();
                    await Task.Delay(250);
                    frame = await capture.CaptureAsync(scope, [], permissions.Cancellation);
                    proposal = proposal with { Id = Guid.NewGuid(), SourceObservationId = frame.Observation.Id, GeometryId = frame.Geometry.Id };
                    receipt = await input.ExecuteAsync(permissions.ApproveAutonomousAction(proposal, frame),
                        proposal, frame, scope, permissions.Cancellation);
                }
                await Task.Delay(100);
                report["outcome"] = receipt.Outcome;
                report["clicks"] = clicked;
                report["last_deferral"] = input.LastDeferralReason ?? "none";
                // Passing needs both a dispatched receipt and exactly one handler call.
                report["result"] = receipt.Outcome == "dispatched" && clicked == 1 ? "passed" : "failed";
            }
            catch (Exception exception)
            {
                report["result"] = "failed";
                report["error"] = $"{exception.GetType().Name}: {exception.Message}";
            }
            finally
            {
                // Revokes before release and cleanup, and the report is written and the app shut
                // down whether the check passed, failed or threw.
                permissions.Revoke();
                input.ReleaseHeldControls();
                capture.StopCapture();
                overlay.Close();
                // The report path comes from the --report argument, or defaults to a file in the
                // temp folder.
                var path = UiCheck.Argument("--report", Path.Combine(Path.GetTempPath(), "desktop-guide-input-overlay.json"));
                await File.WriteAllTextAsync(path, JsonSerializer.Serialize(report));
                // Exit code 0 only when the result is "passed", otherwise 1.
                desktop.Shutdown(report["result"]!.Equals("passed") ? 0 : 1);
            }
        };
    }
}
