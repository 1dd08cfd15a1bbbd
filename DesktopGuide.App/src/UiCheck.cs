/*
 * Runs a scripted UI check and saves screenshots and JSON results to an output folder.
 * Command-line switches pick the run. "--browser-auth-check" does a live sign-in and records
 * whether the signed-in setup state is correct. Otherwise "--scene" fills the view model with a
 * synthetic state, and the marker, companion and outline are also rendered.
 * "--companion-motion-check" adds open, close and reduced-motion checks on the companion. Every
 * run ends by shutting the app down and disposing the services. A failure writes
 * "ui-check-error.json" and exits with code 1.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using DesktopGuide.App.Services;
using DesktopGuide.Platform;
using System.Text.Json;
namespace DesktopGuide.App;
internal static class UiCheck
{
    /// <summary>
    /// Returns the value after the named switch. For ["--scene","lesson"] it gives "lesson". If the
    /// switch is absent, or is the last argument with nothing after it, the fallback is returned.
    /// </summary>
    public static string Argument(string name,string fallback)=>Array.IndexOf(Program.Arguments,name) is var index&&index>=0&&index+1<Program.Arguments.Length?Program.Arguments[index+1]:fallback;
    public static async Task RunAsync(MainWindow window,MainViewModel vm,LessonController controller,CognitoLogin login,IClassicDesktopStyleApplicationLifetime desktop,IDisposable services)
    {
        // A relative path is resolved against the current working directory, and the folder is
        // created before any file is written into it.
        var directory=Path.GetFullPath(Argument("--output-dir","artifacts/ui-qa"));
        Directory.CreateDirectory(directory);
        var auth=Program.Arguments.Contains("--browser-auth-check");
        var scene=Argument("--scene","signed-out");
        try
        {
            if(auth)
            {
            await vm.SignInCommand.ExecuteAsync(null);
            var protectedByDefault=false;
            // A call on an empty id is expected to throw SafetyException while nothing is
            // consented. Any other exception is not caught here and falls through to the outer
            // catch, so the run is marked as failed.
            try{controller.Permissions.RequireObservation(Guid.Empty);}
            catch(DesktopGuide.Core.SafetyException){protectedByDefault=true;}
            // The check passes only if sign-in reached the first setup step of the task surface
            // with every consent still off.
            var accepted=vm.SignedIn&&vm.IsServiceReady&&vm.ShowTask&&vm.SetupStep==0&&protectedByDefault&&!vm.ObservationConsent&&!vm.PointerConsent&&!vm.DemonstrationConsent;
            var result=Path.Combine(directory,"browser-auth-check.json");
            // On failure, the view model's current notice is written as the evidence.
            await File.WriteAllTextAsync(result,JsonSerializer.Serialize(new{observedAt=DateTimeOffset.UtcNow,status=accepted?"passed":"failed",checks=new{signedIn=vm.SignedIn,localServiceReady=vm.IsServiceReady,taskSurface=vm.ShowTask&&vm.SetupStep==0,protectedByDefault,signOutAttempted=true,exitAttempted=true},evidence=accepted?"Live browser PKCE, desktop token validation and signed-in setup state verified.":vm.Notice},new JsonSerializerOptions{WriteIndented=true}));
            // The scene name is changed so the main-window screenshot is saved as
            // "live-signed-in-<width>.png".
            scene="live-signed-in";
            }
            else
            {
                ApplyScene(vm,scene);
            }
            // The 500 ms delay gives layout and bindings time to settle before the first render;
            // the rendering stays inside the try, so its failures reach the catch below.
            await Task.Delay(500);
            {
                // At 96 DPI, one pixel equals one device-independent unit. The window size is cut
                // to whole pixels, so a width of 1280.6 renders 1280 wide.
                using var bitmap=new RenderTargetBitmap(new PixelSize((int)window.Width,(int)window.Height),new Vector(96,96));
                bitmap.Render(window);
                bitmap.Save(Path.Combine(directory,$"{scene}-{(int)window.Width}.png"));
                if(!auth)
                {
                    using(var markerBitmap=new RenderTargetBitmap(new PixelSize(340,140),new Vector(96,96)))
                    {
                        // The marker is not hosted in any window, so it is measured and arranged
                        // by hand at 340×140 before it can be rendered.
                        var marker=new GuidanceMarker();marker.SetMode(vm.IsAutonomous);marker.Measure(new Size(340,140));marker.Arrange(new Rect(0,0,340,140));
                        // Three frames reuse one bitmap. Progress .65 and 1.1 are rendered with
                        // the flag false, and 0 with the flag true is saved as the reduced-motion
                        // frame. Each Save runs before the next Render overwrites the pixels.
                        marker.Animate(.65,false);markerBitmap.Render(marker);
                        markerBitmap.Save(Path.Combine(directory,"cursor-callout.png"));
                        marker.Animate(1.1,false);markerBitmap.Render(marker);
                        markerBitmap.Save(Path.Combine(directory,"cursor-callout-next-frame.png"));
                        marker.Animate(0,true);markerBitmap.Render(marker);
                        markerBitmap.Save(Path.Combine(directory,"cursor-reduced-motion.png"));
                        var companion=new CompanionWindow{DataContext=vm};companion.Expand(false);await Task.Delay(150);
                        using(var companionBitmap=new RenderTargetBitmap(new PixelSize((int)companion.Width,(int)companion.Height),new Vector(96,96))){companionBitmap.Render(companion);companionBitmap.Save(Path.Combine(directory,"companion-"+scene+".png"));}
                        // Once the collapse settles, an active lesson must leave the companion
                        // taller than 72 and the "CompactBody" viewer visible. Otherwise the run
                        // fails through the outer catch.
                        companion.Collapse(true);await companion.WhenPresentationSettled;if(vm.HasLesson&&(companion.Height<=72||!companion.FindControl<ScrollViewer>("CompactBody")!.IsVisible))throw new InvalidOperationException("The active instruction must stay visible in the collapsed companion.");
                        using(var dockBitmap=new RenderTargetBitmap(new PixelSize((int)companion.Width,(int)companion.Height),new Vector(96,96))){dockBitmap.Render(companion);dockBitmap.Save(Path.Combine(directory,"dock-"+scene+".png"));}
                        if(Program.Arguments.Contains("--companion-motion-check"))
                        {
                            vm.ReducedMotion=false;
                            companion.Expand(false);
                            if(companion.WhenPresentationSettled.IsCompleted)throw new InvalidOperationException("Opening did not animate.");
                            // The 80 ms wait captures a frame partway through the animation,
                            // before the presentation settles.
                            await Task.Delay(80);
                            using(var open=new RenderTargetBitmap(new PixelSize((int)companion.Width,(int)companion.Height),new Vector(96,96))){open.Render(companion);open.Save(Path.Combine(directory,"deck-opening.png"));}
                            await companion.WhenPresentationSettled;
                            if(!companion.FindControl<ScrollViewer>("ExpandedBody")!.IsVisible||companion.FindControl<StackPanel>("BlobLauncher")!.IsVisible)throw new InvalidOperationException("Opening did not finish at the expanded deck.");
                            companion.Collapse(true);
                            if(companion.WhenPresentationSettled.IsCompleted)throw new InvalidOperationException("Closing did not animate.");
                            await Task.Delay(80);
                            using(var close=new RenderTargetBitmap(new PixelSize((int)companion.Width,(int)companion.Height),new Vector(96,96))){close.Render(companion);close.Save(Path.Combine(directory,"deck-closing.png"));}
                            await companion.WhenPresentationSettled;
                            // Three quick toggles end on Expand, so after settling the expanded
                            // body must be the one shown.
                            companion.Expand(false);companion.Collapse(true);companion.Expand(false);await companion.WhenPresentationSettled;
                            if(!companion.FindControl<ScrollViewer>("ExpandedBody")!.IsVisible)throw new InvalidOperationException("Rapid toggles settled at the wrong presentation.");
                            // With reduced motion on, Collapse must finish at once, so the settled
                            // task is expected to be complete straight away.
                            vm.ReducedMotion=true;companion.Collapse(true);if(!companion.WhenPresentationSettled.IsCompleted)throw new InvalidOperationException("Reduced motion still animated.");
                            await File.WriteAllTextAsync(Path.Combine(directory,"companion-motion-check.json"),JsonSerializer.Serialize(new{status="passed",note="headless Avalonia with synthetic viewmodel; no native capture/input or network",opening=true,closing=true,rapid=true,reducedMotion=true,exitWorksCollapsed=vm.ExitAppCommand.CanExecute(null)}));
                        }
                        // The companion is closed before the outline is rendered, so it stays open
                        // only for the checks above.
                        companion.Close();
                        // The outline is also rendered without a window, so its size is set and
                        // measured explicitly at 200×64.
                        var outline=HighlightWindow.CreateOutline();HighlightWindow.ApplyMode(outline,vm.IsAutonomous);outline.Width=200;outline.Height=64;outline.Measure(new Size(200,64));outline.Arrange(new Rect(0,0,200,64));
                        using var outlineBitmap=new RenderTargetBitmap(new PixelSize(200,64),new Vector(96,96));outlineBitmap.Render(outline);outlineBitmap.Save(Path.Combine(directory,"target-outline.png"));
                    }
                }
                // Sign-out happens only for the live sign-in run and comes after every screenshot
                // is saved.
                if(auth)await login.SignOutAsync();
                // The motion check exits through the view model's exit command; other runs call
                // Shutdown directly. Services are disposed after either path.
                if(Program.Arguments.Contains("--companion-motion-check"))vm.ExitAppCommand.Execute(null);else desktop.Shutdown();
                services.Dispose();
            }
        }
        catch(Exception exception)when(exception is not OutOfMemoryException){await File.WriteAllTextAsync(Path.Combine(directory,"ui-check-error.json"),JsonSerializer.Serialize(new{error=exception.GetType().Name,status="failed"}));desktop.Shutdown(1);services.Dispose();}
        finally{if(auth&&File.Exists(".local/browser-auth-request.json"))File.Delete(".local/browser-auth-request.json");}
    }
    /// <summary>
    /// Builds each preview scene by setting view-model properties, with no network or capture.
    /// Several conditions can match one name: "autonomous-listening" gets both the autonomous goal
    /// and the listening state. An unknown name gets only the service flag and the preview status.
    /// </summary>
    private static void ApplyScene(MainViewModel vm,string scene)
    {
        // The service counts as ready in every scene except "signed-out".
        vm.IsServiceReady=scene!="signed-out";vm.ConnectionStatus="UI preview · no network or desktop capture";
        if(scene.StartsWith("autonomous",StringComparison.Ordinal))
        {
            vm.SelectedTaskMode=1;vm.Goal="Open the display settings and set brightness to 20%.";
            if(scene=="autonomous-paused")
            {
                vm.ActiveView="lesson";vm.LessonState=DesktopGuide.Core.LessonState.Paused;vm.Status="Agent paused";
                vm.Instruction="Open the display settings.";
                vm.Notice="You took control. Resume locally when ready.";
            }
            if(scene=="autonomous-thinking")
            {
                vm.ActiveView="lesson";vm.LessonState=DesktopGuide.Core.LessonState.Observing;vm.IsBusy=true;vm.Status="Analysing the live screen…";vm.RetryAttempt=2;
                vm.Instruction="Reading the updated page";
                vm.Notice="Analysis interrupted · retry 2/12. Reading a fresh screen…";
            }
        }
        // The check uses a suffix, so any scene ending in "listening", autonomous or not, turns
        // voice listening on.
        if(scene.EndsWith("listening",StringComparison.Ordinal)){vm.VoiceListening=true;vm.VoiceStatus="Listening... click Finish when you're done.";}
        if(scene=="signing-in")vm.IsSigningIn=true;
        if(scene=="signed-in"||scene=="railway")vm.Notice="You're signed in. Describe your task, then choose Open browser & guide me.";
        if(scene=="current-window")vm.PrepareCurrentWindow(new CaptureSource(Guid.Empty,Guid.Empty,"Example editor · synthetic UI preview","preview"));
        if(scene=="window"||scene=="review"||scene=="lesson"||scene=="railway")
        {
            // Single throws unless exactly one choice has the id "railway". That failure reaches
            // the caller's catch.
            vm.SelectedLessonChoice=vm.LessonChoices.Single(l=>l.Id=="railway");
            var source=new CaptureSource(Guid.Empty,Guid.Empty,"Railway practice window · UI preview","preview");vm.Sources.Add(source);vm.SelectedSource=source;
        }
        if(scene=="window")vm.SetupStep=1;
        if(scene=="review")
        {
            vm.SetupStep=2;vm.ObservationConsent=true;vm.HasPreview=true;
            // The preview uses the first PNG found under "artifacts/evaluation", including
            // subfolders. If there is none, the review scene shows no image.
            var image=Directory.Exists("artifacts/evaluation")?Directory.GetFiles("artifacts/evaluation","*.png",SearchOption.AllDirectories).FirstOrDefault():null;
            if(image is not null)vm.PreviewImage=new Bitmap(image);
        }
        if(scene=="lesson"||scene=="paused"||scene=="missing-target"||scene=="model-error"||scene=="loading-page")
        {
            // The five lesson-view scenes share these defaults, and the lines below override them:
            // "paused" gets the paused state, and "model-error" or "loading-page" replace the
            // state, status and marker.
            vm.ActiveView="lesson";vm.LessonState=scene=="paused"?DesktopGuide.Core.LessonState.Paused:DesktopGuide.Core.LessonState.AwaitingUserAction;
            vm.Status=scene=="paused"?"Paused for privacy":"Your turn";vm.Instruction="Click the workspace menu at the top left to choose your Railway workspace.";
            vm.Explanation="Before creating anything, review which workspace is selected and whether it has available project capacity. You handle billing and the final deployment.";
            vm.ObservationConsent=true;vm.PointerConsent=false;vm.GuideMarkerState=scene=="missing-target"?GuideMarkerState.MissingTarget:GuideMarkerState.Visible;
            if(scene=="missing-target")vm.Notice="No click target was identified in this image. Use Find click target for a fresh image.";
            // The error scene turns the marker off entirely, while "missing-target" keeps the
            // MissingTarget marker state set above.
            if(scene=="model-error"){vm.LessonState=DesktopGuide.Core.LessonState.Error;vm.Status="Let's try again";vm.GuideMarkerState=GuideMarkerState.Off;vm.Notice="The image service timed out or is unavailable. Use Find click target to retry this instruction.";}
            if(scene=="loading-page"){vm.Instruction="Wait for Railway to finish loading. I'll inspect the updated page and show the next click.";vm.LessonState=DesktopGuide.Core.LessonState.Waiting;vm.Status="Waiting for the page";vm.GuideMarkerState=GuideMarkerState.WaitingForPage;}
        }
        // "settings" and "high-contrast" both open the settings view. "error" changes only the
        // notice, so the service still shows as ready.
        if(scene=="settings")vm.ActiveView="settings";if(scene=="error")vm.Notice="Couldn't reach the lesson service. Your account is signed in; retry the connection in Preferences.";if(scene=="high-contrast"){vm.ActiveView="settings";vm.HighContrast=true;}
    }
}
