using System.Net.Http;
using System.IO;
using System.Text.Json;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using DesktopGuide.App.Services;
using DesktopGuide.Core;
using DesktopGuide.Platform;
using DesktopGuide.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace DesktopGuide.App;

public sealed class App : Application
{
    /// <summary>
    /// Container built on the normal path and disposed on Exit; inside
    /// OnFrameworkInitializationCompleted a local named services shadows it, so the field is
    /// reached as this.services.
    /// </summary>
    ServiceProvider services = null!;
    /// <summary>
    /// Stays null until the tray icon is created near the end of startup; handlers registered
    /// earlier must check it before use.
    /// </summary>
    TrayIcon? tray;
    /// <summary>
    /// These three windows are assigned only on the non-preview path, so they stay null in preview
    /// and test-host runs.
    /// </summary>
    OverlayWindow overlay = null!;
    HighlightWindow highlight = null!;
    CompanionWindow companion = null!;
    public override void Initialize() => AvaloniaXamlLoader.Load(this);
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Each test path requires its consent flags, throws if they are missing, and returns
            // right after calling base, so none of the services below are registered.
            if (Program.Arguments.Contains("--overlay-test-host"))
            {
                if (!Program.Arguments.Contains("--disposable-session"))
                {
                    throw new InvalidOperationException("Overlay host is test-only.");
                }
                OverlayTestHost.Start(desktop);
                base.OnFrameworkInitializationCompleted();
                return;
            }
            if (Program.Arguments.Contains("--input-overlay-check"))
            {
                if (!Program.Arguments.Contains("--allow-real-input") || !Program.Arguments.Contains("--disposable-session"))
                {
                    throw new InvalidOperationException("Input overlay check requires disposable-session and real-input consent.");
                }
                InputOverlayCheck.Start(desktop);
                base.OnFrameworkInitializationCompleted();
                return;
            }
            // The value of --config is taken from the argument that follows it, so the flag must
            // be followed by a path; without the flag, null is passed to PublicConfiguration.Load.
            var configIndex = Array.IndexOf(Program.Arguments, "--config");
            var config = PublicConfiguration.Load(configIndex >= 0 ? Program.Arguments[configIndex + 1] : null);
            // With Microsoft.Extensions.DependencyInjection, resolving a service returns its last
            // registration, so the preview registrations further down replace these for the same
            // service types.
            var services = new ServiceCollection();
            services.AddSingleton(config);
            services.AddSingleton<PermissionSupervisor>();
            services.AddSingleton<WindowsCapture>();
            services.AddSingleton<IBrowserLauncher, WindowsBrowserLauncher>();
            services.AddSingleton<IApplicationHandoff, WindowsApplicationHandoff>();
            services.AddSingleton<IBrowserTargetResolver, NoBrowserTargetResolver>();
            // Both interfaces resolve to the single WindowsCapture instance, so screen capture and
            // window tracking share its state; the same pattern shares WindowsPointer,
            // CognitoLogin and GuidanceApiClient.
            services.AddSingleton<IScreenCapture>(s => s.GetRequiredService<WindowsCapture>());
            services.AddSingleton<IWindowTracker>(s => s.GetRequiredService<WindowsCapture>());
            services.AddSingleton<IUserActivityObserver, WindowsActivity>();
            services.AddSingleton<WindowsPointer>();
            services.AddSingleton<IPointerGuide>(s => s.GetRequiredService<WindowsPointer>());
            services.AddSingleton<IInputExecutor, WindowsInputExecutor>();
            services.AddSingleton<IAudioCapture, WindowsAudioCapture>();
            services.AddSingleton<ISpeechPlayback, WindowsSpeechPlayback>();
            services.AddSingleton<ILocalSessionStore, WindowsLocalStore>();
            services.AddSingleton<CognitoLogin>();
            services.AddSingleton<ILoginSession>(s => s.GetRequiredService<CognitoLogin>());
            services.AddSingleton<IAccountConnection, CloudConnection>();
            services.AddSingleton<GuidanceApiClient>();
            services.AddSingleton<IGuidanceApiClient>(s => s.GetRequiredService<GuidanceApiClient>());
            services.AddSingleton<IBrowserPlanner>(s => s.GetRequiredService<GuidanceApiClient>());
            services.AddSingleton<IVoicePromptRecorder, VoicePromptRecorder>();
            services.AddSingleton<LessonController>();
            services.AddSingleton<MainViewModel>();
            // A browser auth check always runs in preview mode as well, because login feeds into
            // preview.
            var login = Program.Arguments.Contains("--browser-auth-check");
            var preview = Program.Arguments.Contains("--render-preview") || login;
            PreviewEnvironment? previewEnvironment = null;
            if (preview)
            {
                previewEnvironment = new PreviewEnvironment();
                services.AddSingleton<IBrowserLauncher, PreviewBrowserLauncher>();
                services.AddSingleton<IBrowserTargetResolver, NoBrowserTargetResolver>();
                services.AddSingleton<IScreenCapture>(previewEnvironment);
                services.AddSingleton<IWindowTracker>(previewEnvironment);
                services.AddSingleton<IUserActivityObserver>(previewEnvironment);
                services.AddSingleton<IInputExecutor>(previewEnvironment);
                services.AddSingleton<ILocalSessionStore>(previewEnvironment);
                services.AddSingleton<IAudioCapture>(previewEnvironment);
                services.AddSingleton<ISpeechPlayback>(previewEnvironment);
                if (login)
                {
                    // Only the cognito auth mode is accepted here, since the check exercises the
                    // real login flow.
                    if (config.AuthMode != "cognito")
                    {
                        throw new InvalidOperationException("Browser auth check requires the live pilot configuration.");
                    }
                    // This factory replaces the earlier CognitoLogin registration, and
                    // ILoginSession still forwards to CognitoLogin, so both resolve to this
                    // instance. It uses a 15-second HTTP timeout and keeps its token file under
                    // .local. The URI callback writes the login address as {"url": ...} to
                    // .local/browser-auth-request.json. The account connection is not overridden
                    // in this branch.
                    services.AddSingleton(_ => new CognitoLogin(
                        config,
                        new HttpClient { Timeout = TimeSpan.FromSeconds(15) },
                        null,
                        Path.GetFullPath(".local/browser-auth-token.bin"),
                        uri =>
                        {
                            Directory.CreateDirectory(".local");
                            File.WriteAllText(
                                ".local/browser-auth-request.json",
                                JsonSerializer.Serialize(
                                    new
                                    {
                                        url = uri.AbsoluteUri
                                    }));
                        },
                        null));
                }
                else
                {
                    // The first argument is true whenever --scene is given with any value other
                    // than signed-out; with no --scene, the default signed-out makes it false. The
                    // second argument is true only for the mock auth mode.
                    services.AddSingleton<ILoginSession>(new PreviewLogin(
                        UiCheck.Argument("--scene", "signed-out") is not "signed-out",
                        config.AuthMode == "mock"));
                    services.AddSingleton<IAccountConnection, PreviewConnection>();
                }
            }

            // Singletons are created when they are first resolved, so MainViewModel and its
            // dependencies are built here.
            this.services = services.BuildServiceProvider();
            MainViewModel vm = this.services.GetRequiredService<MainViewModel>();
            // Only a non-preview run connects the view model to the remote guidance API at the
            // configured origin.
            if (!preview)
            {
                vm.AttachRemote(this.services.GetRequiredService<GuidanceApiClient>(), config.ApiOrigin);
            }
            // If no lesson choice has an Id equal to the --lesson value (default empty), the view
            // model's own selection is left unchanged.
            string requestedLesson = UiCheck.Argument("--lesson", "");
            var requestedChoice = vm.LessonChoices.FirstOrDefault(l => l.Id == requestedLesson);
            if (requestedChoice is not null)
            {
                vm.SelectedLessonChoice = requestedChoice;
            }
            var window = new MainWindow { DataContext = vm, Title = config.BrandName };
            // The width applies only in preview and is clamped: --width 2000 gives 1400 and
            // --width 300 gives 420. A value that does not parse leaves the window's own width.
            if (preview && int.TryParse(UiCheck.Argument("--width", "960"), out var width))
            {
                window.Width = Math.Clamp(width, 420, 1400);
            }
            desktop.MainWindow = window;
            // Captured by every close handler below; once it is true, windows really close instead
            // of hiding. The guard in ExitRequested makes repeated exit requests call Shutdown
            // only once.
            bool exiting = false;
            vm.ExitRequested += () =>
            {
                if (!exiting)
                {
                    exiting = true;
                    desktop.Shutdown();
                }
            };
            if (preview)
            {
                // Preview hands the whole session to UiCheck after the window opens and returns
                // before any overlay windows or hooks are created.
                window.Opened += async (_, _) => await UiCheck.RunAsync(
                    window,
                    vm,
                    this.services.GetRequiredService<LessonController>(),
                    this.services.GetRequiredService<CognitoLogin>(),
                    desktop,
                    this.services);
                base.OnFrameworkInitializationCompleted();
                return;
            }
            overlay = new OverlayWindow();
            highlight = new HighlightWindow();
            companion = new CompanionWindow { DataContext = vm };
            var pointer = this.services.GetRequiredService<WindowsPointer>();
            var controller = this.services.GetRequiredService<LessonController>();
            var capture = this.services.GetRequiredService<WindowsCapture>();
            var activity = this.services.GetRequiredService<IUserActivityObserver>();
            // The token is checked before dispatching and again on the UI thread, so a cancelled
            // preparation never moves the companion out of the target's way.
            pointer.PrepareTargetAsync = async (bounds, token) =>
            {
                token.ThrowIfCancellationRequested();
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (!token.IsCancellationRequested) companion.AvoidTarget(bounds);
                });
            };
            // Collapses the companion and hides the main panel so the task window is visible; if
            // the captured source cannot be brought to the front, the user is told to do it by
            // hand.
            void StartGuide(CaptureSource source)
            {
                companion.Collapse(false);
                window.Hide();
                if (!capture.FocusSource(source))
                {
                    vm.Notice = "Bring your task window to the front to see the guide marker.";
                }
            }
            vm.GuideStarting += StartGuide;
            // Returning to the task only restarts the guide when a source is selected and a lesson
            // is loaded.
            companion.ReturnToTask += () =>
            {
                var source = vm.SelectedSource;
                if (source is not null && vm.HasLesson) StartGuide(source);
            };
            companion.PanelRequested += () =>
            {
                vm.OpenSettingsCommand.Execute(null);
                window.Show();
                window.Activate();
            };
            // The companion's native handle is excluded from activity observation, so interacting
            // with it is not counted as user activity in the task; it is also asked to stay
            // visible in screen recordings.
            companion.Opened += (_, _) =>
            {
                var handle = companion.TryGetPlatformHandle()?.Handle;
                if (handle is not null)
                {
                    activity.IgnoreWindow(handle.Value);
                    if (!DesktopGuide.Windows.WindowStyles.ShowInRecordings(handle.Value))
                    {
                        vm.Notice = "Windows could not enable recording visibility for the companion. Reopen the app and try again.";
                    }
                }
            };
            // The hotkey is wired only when the activity observer also implements
            // ICompanionHotkey; the work is marshalled onto the UI thread. With no lesson and no
            // busy state, the current foreground window is prepared before the companion expands.
            if (activity is ICompanionHotkey companionHotkey)
            {
                companionHotkey.Invoked += () => Dispatcher.UIThread.Post(() =>
                {
                    if (!vm.HasLesson && !vm.IsBusy) vm.PrepareCurrentWindow(capture.ForegroundSource());
                    companion.Expand(true);
                });
            }
            // The permission epoch is read when the event is raised and compared again on the UI
            // thread, so a travel line queued before permissions changed is dropped. Travel is
            // also skipped under reduced motion.
            pointer.TravelShown += point =>
            {
                long epoch = controller.Permissions.Epoch;
                Dispatcher.UIThread.Post(() =>
                {
                    if (vm.ObservationConsent &&
                        controller.Mode is InteractionMode.Guided or InteractionMode.Demonstrate &&
                        !pointer.ReducedMotion &&
                        epoch == controller.Permissions.Epoch &&
                        controller.State is LessonState.Pointing or LessonState.AwaitingUserAction)
                    {
                        overlay.ShowTravel(point);
                    }
                });
            };
            // Instruction, action and bounds are copied when the event is raised, so a later
            // pointer update cannot mix its text into this post. Unlike travel, the target is
            // still shown under reduced motion; only the overlay is told about it.
            pointer.TargetShown += point =>
            {
                long epoch = controller.Permissions.Epoch;
                string instruction = pointer.Instruction;
                string action = pointer.ExpectedAction;
                var bounds = pointer.TargetBounds;
                Dispatcher.UIThread.Post(() =>
                {
                    if (vm.ObservationConsent &&
                        controller.Mode is InteractionMode.Guided or InteractionMode.Demonstrate &&
                        epoch == controller.Permissions.Epoch &&
                        controller.State is LessonState.Pointing or LessonState.AwaitingUserAction)
                    {
                        if (bounds is not null) highlight.ShowTarget(bounds);
                        overlay.ShowTarget(point, instruction, action, pointer.ReducedMotion);
                    }
                });
            };
            // Hiding is unconditional, with no epoch or state check, so a stale marker can always
            // be cleared.
            pointer.TargetHidden += () => Dispatcher.UIThread.Post(() =>
            {
                overlay.Hide();
                highlight.Hide();
                companion.ClearTarget();
            });
            // A proposal on offer in Demonstrate mode opens one approval window; a new or withdrawn
            // proposal closes it. A refused demonstration becomes a notice.
            ApprovalWindow? approval = null;
            controller.ProposalChanged += proposal => Dispatcher.UIThread.Post(() =>
            {
                approval?.Close();
                approval = null;
                if (proposal is null || controller.Mode != InteractionMode.Demonstrate) return;
                // The callback closes over this proposal, and a newer proposal closes this window
                // first, so each approval window only ever demonstrates the proposal it displays.
                approval = new ApprovalWindow(proposal, async () =>
                {
                    // Approving activates the approval window, so the chosen window comes back to
                    // the front before the demonstration checks it.
                    if (vm.SelectedSource is { } source) StartGuide(source);
                    // Only SafetyException is turned into a notice; other exceptions are not
                    // caught here.
                    try { await controller.DemonstrateAsync(proposal); }
                    catch (SafetyException exception) { vm.Notice = exception.Message; }
                });
                approval.Show();
            });
            // The cursor overlay hooks exist only when the input executor is the Windows
            // implementation; any other executor yields null from the cast and skips this block.
            var nativeInput = this.services.GetRequiredService<IInputExecutor>() as WindowsInputExecutor;
            if (nativeInput is not null)
            {
                // Generation counter shared by the cursor handlers: ClearCursorAsync and
                // CursorHidden increment it, and CursorChanged drops its post if it changed in
                // between. For example, a move captures 3, a hide raises it to 4 before the post
                // runs, and the move is ignored.
                long cursorGeneration = 0;
                nativeInput.ClearCursorAsync = async token =>
                {
                    // The increment comes before the cancellation check, so pending cursor posts
                    // are invalidated even when clearing is cancelled.
                    Interlocked.Increment(ref cursorGeneration);
                    token.ThrowIfCancellationRequested();
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        overlay.Hide();
                        highlight.Hide();
                    });
                    token.ThrowIfCancellationRequested();
                };
                // A moving phase draws a travel line; any other phase draws a target labelled
                // agent_ plus the phase name. Both are drawn only while the controller is acting,
                // executing or verifying under the same permission epoch.
                nativeInput.CursorChanged += (x, y, phase, epoch) =>
                {
                    long generation = Interlocked.Read(ref cursorGeneration);
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (generation != Interlocked.Read(ref cursorGeneration) ||
                            epoch != controller.Permissions.Epoch ||
                            controller.State is not (LessonState.AutonomousActing or LessonState.ActionExecuting or LessonState.Verifying))
                        {
                            return;
                        }
                        if (phase == "moving") overlay.ShowTravel((x, y));
                        else overlay.ShowTarget((x, y), "Checking the result after this action", "agent_" + phase, vm.ReducedMotion);
                    });
                };
                // A hide takes its own incremented generation and hides the overlay only if
                // nothing newer has run and the epoch still matches; the highlight window is not
                // touched here.
                nativeInput.CursorHidden += epoch =>
                {
                    long generation = Interlocked.Increment(ref cursorGeneration);
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (generation == Interlocked.Read(ref cursorGeneration) && epoch == controller.Permissions.Epoch)
                        {
                            overlay.Hide();
                        }
                    });
                };
                // Keeps the executor's reduced-motion setting in step with the view model's.
                vm.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(MainViewModel.ReducedMotion))
                    {
                        nativeInput.ReducedMotion = vm.ReducedMotion;
                    }
                };
            }
            // Switching autonomy recolours the overlay, the highlight and the tray icon. The null
            // check covers changes that arrive before the tray exists. When sign-in finishes
            // signed in and idle, the main panel is brought back to the front.
            vm.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(MainViewModel.ReducedMotion)) pointer.ReducedMotion = vm.ReducedMotion;
                if (args.PropertyName == nameof(MainViewModel.IsAutonomous))
                {
                    overlay.SetMode(vm.IsAutonomous);
                    highlight.SetMode(vm.IsAutonomous);
                    if (tray is not null)
                    {
                        tray.Icon = CreateTrayIcon(vm.IsAutonomous);
                        tray.ToolTipText = $"{config.BrandName} - {vm.ModeLabel} - Stop available";
                    }
                }
                if (args.PropertyName == nameof(MainViewModel.IsSigningIn) &&
                    !vm.IsSigningIn &&
                    vm.SignedIn &&
                    !vm.IsBusy)
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        window.Show();
                        window.Activate();
                    });
                }
            };
            // When the main panel opens, the companion appears, and the panel gets the same
            // activity exclusion and recording visibility as the companion.
            window.Opened += (_, _) =>
            {
                companion.Show();
                var handle = window.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
                if (handle != IntPtr.Zero)
                {
                    this.services.GetRequiredService<IUserActivityObserver>().IgnoreWindow(handle);
                    if (!DesktopGuide.Windows.WindowStyles.ShowInRecordings(handle))
                    {
                        vm.Notice = "Windows could not enable recording visibility for this panel. Reopen the app and try again.";
                    }
                }
            };
            var trayMenu = new NativeMenu();
            var stop = new NativeMenuItem("Stop lesson");
            stop.Click += (_, _) => vm.StopCommand.Execute(null);
            var panel = new NativeMenuItem("Open companion");
            panel.Click += (_, _) => companion.Expand(true);
            var account = new NativeMenuItem("Account & preferences");
            account.Click += (_, _) =>
            {
                vm.OpenSettingsCommand.Execute(null);
                window.Show();
                window.Activate();
            };
            var exit = new NativeMenuItem("Exit app");
            exit.Click += (_, _) => vm.ExitAppCommand.Execute(null);
            // Items are added in menu order, which differs from the order they were created.
            trayMenu.Items.Add(panel);
            trayMenu.Items.Add(account);
            trayMenu.Items.Add(stop);
            trayMenu.Items.Add(exit);
            tray = new TrayIcon
            {
                Icon = CreateTrayIcon(vm.IsAutonomous),
                ToolTipText = $"{config.BrandName} - {vm.ModeLabel} - Stop available",
                Menu = trayMenu,
                IsVisible = true
            };
            // Unless the app is exiting, closing the main panel only hides it, and closing the
            // companion only collapses it, so both can be reopened from the tray.
            window.Closing += (_, e) =>
            {
                if (!exiting)
                {
                    e.Cancel = true;
                    window.Hide();
                }
            };
            companion.Closing += (_, e) =>
            {
                if (!exiting)
                {
                    e.Cancel = true;
                    companion.Collapse(true);
                }
            };
            // Setting the flag on a shutdown request lets the window Closing handlers allow the
            // close instead of cancelling it.
            desktop.ShutdownRequested += (_, _) => exiting = true;
            // On exit the lesson is stopped first, then the windows are closed and the tray and
            // container disposed; the container disposes the disposable singletons it created.
            desktop.Exit += (_, _) =>
            {
                exiting = true;
                vm.StopCommand.Execute(null);
                overlay.Close();
                highlight.Close();
                companion.Close();
                tray.Dispose();
                this.services.Dispose();
            };
        }
        // This is also reached on the normal desktop path and for lifetimes that are not classic
        // desktop, where nothing above runs.
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Draws a 32x32 rounded square whose background colour depends on autonomy, with white text on
    /// top, and turns it into a window icon.
    /// </summary>
    internal static WindowIcon CreateTrayIcon(bool autonomous)
    {
        using var bitmap = new Avalonia.Media.Imaging.RenderTargetBitmap(
            new Avalonia.PixelSize(32, 32), new Avalonia.Vector(96, 96));
        var icon = new Border
        {
            Width = 32,
            Height = 32,
            Background = Avalonia.Media.Brush.Parse(autonomous ? "#BB2343" : "#167247"),
            CornerRadius = new Avalonia.CornerRadius(8),
            Child = new TextBlock
            {
                Text = "dg",
                FontFamily = "Georgia",
                FontSize = 21,
                Foreground = Avalonia.Media.Brushes.White,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            }
        };
        // Measure and Arrange give the Border a layout before rendering; without them it has no
        // size and nothing is drawn.
        icon.Measure(new Avalonia.Size(32, 32));
        icon.Arrange(new Avalonia.Rect(0, 0, 32, 32));
        bitmap.Render(icon);
        using var stream = new MemoryStream();
        bitmap.Save(stream, Avalonia.Media.Imaging.PngBitmapEncoderOptions.Default);
        // The stream is rewound after saving so WindowIcon reads the PNG from its start.
        stream.Position = 0;
        return new WindowIcon(stream);
    }
}
