using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using DesktopGuide.App;
using DesktopGuide.Core;

// The assembly's one headless session runs the App, whose theme templates the companion's controls.
[assembly: AvaloniaTestApplication(typeof(DesktopGuide.App.App))]

namespace DesktopGuide.Tests;

public sealed class CompanionTests
{
    /// <summary>
    /// All tests share the assembly's one headless session, and each body runs through Dispatch on
    /// that session's UI thread, where the window and its controls are created and touched.
    /// </summary>
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(CompanionTests).Assembly);

    // The companion binds its view model by reflection; these two members decide its presentation.
    private sealed class Vm : INotifyPropertyChanged
    {
        private bool hasLesson;
        public bool HasLesson { get => hasLesson; set { hasLesson = value; PropertyChanged?.Invoke(this, new(nameof(HasLesson))); } }
        public bool ReducedMotion { get; init; }
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Lists the visible named parts in a fixed order, then the window size, so one string checks
    /// both; for example "CompanionFrame 276x72".
    /// </summary>
    private static string Shown(CompanionWindow window) =>
        string.Join(",", new[] { "BlobLauncher", "CompanionFrame", "CompactBody", "ExpandedBody" }.Where(name => window.FindControl<Control>(name)!.IsVisible))
        + $" {window.Width}x{window.Height}";

    [Fact]
    public Task PresentationsFollowTheRequestAndTheLesson() => Session.Dispatch(() =>
    {
        // With ReducedMotion set, this test reads each result straight after the call and never
        // awaits WhenPresentationSettled.
        var vm = new Vm { ReducedMotion = true };
        var window = new CompanionWindow { DataContext = vm };
        window.Show();
        Assert.Equal("CompanionFrame 276x72", Shown(window));
        window.Collapse(true);
        Assert.Equal("BlobLauncher 164x216", Shown(window));
        window.FindControl<Button>("ToggleButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.StartsWith("CompanionFrame,ExpandedBody ", Shown(window));
        window.Collapse(true);
        vm.HasLesson = true;
        // Only the part names are compared here; the lesson makes the height vary, so it is
        // checked separately as taller than the bare 72.
        Assert.Equal("CompanionFrame,CompactBody", Shown(window).Split(' ')[0]);
        Assert.True(window.Height > 72);
        window.Close();
    }, CancellationToken.None);

    [Fact]
    public Task OpeningAndClosingAnimateAndTheLastRequestWins() => Session.Dispatch(async () =>
    {
        var window = new CompanionWindow { DataContext = new Vm() };
        window.Expand(false);
        Assert.False(window.WhenPresentationSettled.IsCompleted);
        await window.WhenPresentationSettled;
        Assert.StartsWith("CompanionFrame,ExpandedBody ", Shown(window));
        window.Collapse(true);
        // Holds the closing transition's task, so the test can check that it still completes once
        // a later request supersedes it.
        var closing = window.WhenPresentationSettled;
        // Until the closing motion ends, the deck stays laid out.
        Assert.StartsWith("CompanionFrame,ExpandedBody ", Shown(window));
        window.Expand(false);
        window.Collapse(true);
        // A superseded transition's task completes rather than being left pending, so nothing
        // awaiting it hangs.
        Assert.True(closing.IsCompleted);
        await window.WhenPresentationSettled;
        Assert.Equal("BlobLauncher 164x216", Shown(window));
        window.Close();
        // Returning a value makes the async lambda a Func<Task<bool>>, so Dispatch awaits the
        // whole body instead of taking it as an async void Action.
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task AvoidingATargetMovesOffItAndClearingPutsItBack() => Session.Dispatch(() =>
    {
        var window = new CompanionWindow { DataContext = new Vm { ReducedMotion = true } };
        window.Show();
        window.Position = new PixelPoint(500, 400);
        var target = new PhysicalRect(600, 420, 80, 30);
        window.AvoidTarget(target);
        // Width and Height are device-independent units, so they are scaled by DesktopScaling into
        // pixels before being compared with the pixel target.
        var size = PixelSize.FromSize(new Size(window.Width, window.Height), window.DesktopScaling);
        Assert.False(new PixelRect(window.Position, size).Intersects(new PixelRect(600, 420, 80, 30)));
        window.ClearTarget();
        // Clearing the target puts back the exact position that was set before the avoid.
        Assert.Equal(new PixelPoint(500, 400), window.Position);
        window.Close();
    }, CancellationToken.None);
}
