/*
 * Shows a small topmost dialog that describes one proposed action and calls the supplied approve
 * callback only when the user clicks the approve button. On opening, the native window handle is
 * passed to WindowStyles.ConfigureApproval.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using DesktopGuide.Core;
using DesktopGuide.Windows;

namespace DesktopGuide.App;

public sealed class ApprovalWindow : Window
{
    public ApprovalWindow(ActionProposal proposal, Func<Task> approve)
    {
        Width = 410;
        SizeToContent = SizeToContent.Height;
        MaxHeight = 650;
        // ShowActivated is false, so showing the dialog does not activate it.
        Topmost = true; CanResize = false; ShowInTaskbar = false; Title = "Approve one action"; ShowActivated = false;
        FontFamily = new("Bahnschrift");
        var allow = new Button { Content = "Approve this exact action once", HorizontalAlignment = HorizontalAlignment.Stretch }; allow.Classes.Add("primary");
        var cancel = new Button { Content = "Keep it manual", HorizontalAlignment = HorizontalAlignment.Stretch };
        // Disabling the button first stops a second click from starting another approval, and the
        // window closes before approve is awaited.
        allow.Click += async (_, _) => { allow.IsEnabled = false; Close(); await approve(); };
        cancel.Click += (_, _) => Close();
        Content = new StackPanel { Margin = new Thickness(24), Spacing = 16, Children =
        {
            new TextBlock { Text = "One action only.", FontFamily = new("Georgia"), FontSize = 28 },
            new TextBlock { Text = $"{proposal.Action.Kind}: {proposal.Effect}", TextWrapping = TextWrapping.Wrap },
            new TextBlock { Text = proposal.Action.Kind == "type" ? $"Exact text: {proposal.Action.Text}" : proposal.Action.Kind == "key_chord" ? $"Exact keys: {proposal.Action.Chord}" : $"Point: {proposal.Action.X:F3}, {proposal.Action.Y:F3}; scroll ticks: {proposal.Action.Ticks}", TextWrapping = TextWrapping.Wrap },
            new TextBlock { Text = "Focus the selected application first. Screen changes invalidate approval.", TextWrapping = TextWrapping.Wrap },
            allow, cancel
        }};
        // Styles are applied in Opened; if no platform handle is available, nothing is configured.
        Opened += (_, _) => { if (TryGetPlatformHandle()?.Handle is { } handle) WindowStyles.ConfigureApproval(handle); };
    }
}
