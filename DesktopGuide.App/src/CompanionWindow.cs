/*
 * Builds the app's borderless, always-on-top companion window entirely in code: window flags, a
 * set of high-contrast style overrides, and a control tree whose text, visibility, enabled state
 * and commands come from reflection bindings resolved by property name against the window's data
 * context at runtime. Two local helpers run while the tree is built: one names controls and
 * registers them in a shared NameScope, the other binds a property to a dynamic resource. The tree
 * overlays a small launcher stack and a framed panel in one grid cell. The panel has a fixed
 * header row and two bodies, compact and expanded, that share one row and both start hidden. The
 * scope is attached and completed only after the whole tree exists.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Avalonia.Threading;

namespace DesktopGuide.App;

public sealed partial class CompanionWindow : Window
{
    /// <summary>
    /// Everything is built here, so every control, style and registered name exists as soon as the
    /// window does. The expanded body holds two stacks switched by HasLesson. With no lesson,
    /// "!HasLesson" shows task setup: a voice prompt, the Goal text box, the Guided/Autonomous
    /// switch, a consent box visible only in autonomous mode, the start buttons and a disclosure
    /// expander. With a lesson, HasLesson shows the step view: status, instruction, explanation,
    /// action buttons, pause controls and a question box. The compact body shows only
    /// CompactInstruction, status lines and a short action row.
    /// </summary>
    public CompanionWindow()
    {
        // This one scope collects every name that Named registers, and the Named closure captures
        // it. It stays detached from the window until the end, so names can be added in whatever
        // order the nested initializers run. Each name in the tree is used once. That matters
        // because the scope rejects a second, different control registered under a name it already
        // holds.
        var names = new NameScope();

        // Sets a control's Name and records it in the shared scope, then hands back the same
        // instance typed as T. Because it returns the control, it can wrap a control inline inside
        // a collection initializer without breaking the expression. The generic return keeps the
        // concrete type: Named(new Button{...}, "X") is still a Button, so it fits wherever the
        // bare control would.
        T Named<T>(T control, string name) where T : Control
        {
            // Name and scope key are set from the same string, so the control's own Name always
            // matches the key it can be found under.
            control.Name = name;
            // At this point the control is reachable only through the local scope object. Lookups
            // that start from the window do not find it until the scope is attached to the window
            // at the end of the constructor.
            names.Register(name, control);
            // Returning the argument, a reference to the same object, is what lets Named sit
            // inside an initializer. The caller's tree holds exactly the instance that was
            // registered, not a copy.
            return control;
        }

        // Binds one property of a control to a resource looked up by key, and returns the same
        // control so calls can nest. WithResource(WithResource(border, BackgroundProperty,
        // "ModeSurface"), BorderBrushProperty, "ModeBorder") gives one border two resource
        // bindings in a single expression, which is how the launcher pill and exit border get
        // their colors.
        T WithResource<T>(T control, AvaloniaProperty property, string key) where T : Control
        {
            // GetResourceObservable looks the key up from the control outward through its parents
            // and the application resources. It pushes the current value and pushes again whenever
            // the resource changes, for example after a theme variant switch. Bind applies it at
            // local-value priority, the default for this overload, so a style setter on the same
            // property of the same control would not replace it.
            control.Bind(property, control.GetResourceObservable(key));
            // Returns the same instance, so the nested WithResource calls all act on one border.
            return control;
        }

        Title = "Desktop Guide companion";
        // Fixed initial size in device-independent units, 276 wide by 72 tall. With resizing
        // turned off two lines below, the user cannot change it by dragging an edge.
        Width = 276;
        Height = 72;
        // Resizing is off, so any change in size has to come from code that sets Width or Height.
        CanResize = false;
        // Kept out of the taskbar, so the window is reached through its own surface rather than
        // the taskbar's window list.
        ShowInTaskbar = false;
        // Topmost keeps the window above ordinary windows, so it stays in view while the user
        // works in other applications.
        Topmost = true;
        // The window appears without taking keyboard focus. Showing it does not pull input away
        // from the window the user was typing in.
        ShowActivated = false;
        // With no system title bar or frame, the rounded CompanionFrame border and its shadow are
        // the only visible outline of the panel.
        WindowDecorations = WindowDecorations.None;
        // A transparent background is needed together with the hint on the next line; otherwise
        // the areas outside the rounded frame and around the launcher would be painted rather than
        // showing the desktop behind.
        Background = Brushes.Transparent;
        // The hint is a preference list. The platform uses the first level in it that it supports,
        // so the look of the transparent corners depends on what the system can provide.
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        // Sets the window-wide font family, which every TextBlock inherits. The instruction and
        // heading blocks in the bodies override it with their own family.
        FontFamily = new FontFamily("Bahnschrift");
        // Base size 14 is inherited too. Most labels here override it with 11, 12 or 13, and the
        // instruction texts go up to 18, 23 or 25.
        FontSize = 14;
        // BindClass adds the "highcontrast" class to the window while the bound HighContrast value
        // is true and removes it when it is false. Every high-contrast rule below starts its
        // selector with Window.highcontrast, so this one class switch turns the whole override set
        // on or off at once, with no per-control logic.
        this.BindClass("highcontrast", new ReflectionBinding("HighContrast"), null);

        // Base look of the frame border. Its background and border brush come from dynamic
        // resources and follow resource changes without rebuilding anything. The rule matches the
        // name CompanionFrame, which Named assigns further down, so renaming that control detaches
        // it from this rule and from its high-contrast counterpart.
        Styles.Add(new Style(x => x.OfType<Border>().Name("CompanionFrame"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("ModeSurface")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("ModeBorder"))
            }
        });
        // While the class is present, the window requests the Dark theme variant, so
        // variant-dependent resources and the built-in control themes resolve their dark entries.
        // When the class is removed, the setter no longer applies and the window goes back to
        // whatever variant it would otherwise inherit.
        Styles.Add(new Style(x => x.OfType<Window>().Class("highcontrast"))
        {
            Setters =
            {
                new Setter(TopLevel.RequestedThemeVariantProperty, ThemeVariant.Dark)
            }
        });
        // High-contrast version of the frame rule. Both rules set the same two properties at style
        // priority, and later styles win, so while the class is on this one applies: the
        // background becomes ModeDark and the border turns solid white. Once the class is removed,
        // only the earlier rule matches and the ModeSurface and ModeBorder brushes return.
        Styles.Add(new Style(x => x.OfType<Window>().Class("highcontrast").Descendant().OfType<Border>().Name("CompanionFrame"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("ModeDark")),
                new Setter(Border.BorderBrushProperty, Brushes.White)
            }
        });
        // Forces white text on every TextBlock under the window in high contrast. Descendant
        // matches at any depth, so text nested inside button content, checkbox content and the
        // launcher pill is covered as well.
        Styles.Add(new Style(x => x.OfType<Window>().Class("highcontrast").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Brushes.White)
            }
        });
        // In high contrast, TextBox gets the dark surface resource with a white foreground and
        // border. This covers both text boxes: the Goal prompt in task setup and the Question box
        // in the step view.
        Styles.Add(new Style(x => x.OfType<Window>().Class("highcontrast").Descendant().OfType<TextBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("ModeDarkSurface")),
                new Setter(TemplatedControl.ForegroundProperty, Brushes.White),
                new Setter(TemplatedControl.BorderBrushProperty, Brushes.White)
            }
        });
        // Applies the same three setters to every Button, including the stop, exit and action
        // buttons. A button that sets Background or BorderBrush directly keeps those values,
        // because a local value outranks a style setter; the blob buttons set both to transparent,
        // so they stay transparent in high contrast.
        Styles.Add(new Style(x => x.OfType<Window>().Class("highcontrast").Descendant().OfType<Button>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("ModeDarkSurface")),
                new Setter(TemplatedControl.ForegroundProperty, Brushes.White),
                new Setter(TemplatedControl.BorderBrushProperty, Brushes.White)
            }
        });
        // Notice borders are matched by their "notice" class rather than by name because there are
        // two of them, one in each body. Both switch to the dark surface and white edge together.
        Styles.Add(new Style(x => x.OfType<Window>().Class("highcontrast").Descendant().OfType<Border>().Class("notice"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("ModeDarkSurface")),
                new Setter(Border.BorderBrushProperty, Brushes.White)
            }
        });
        // In high contrast, checkbox labels turn white. The mode ToggleSwitch is not a CheckBox,
        // so this rule does not match it.
        Styles.Add(new Style(x => x.OfType<Window>().Class("highcontrast").Descendant().OfType<CheckBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, Brushes.White)
            }
        });

        // The root grid has a single cell, so its two children overlap: the launcher stack and the
        // framed panel. The launcher is pinned to the bottom-right at 164 by 216 and holds the
        // large voice blob button, a mode pill with a Type button, and an exit button. The panel
        // fills the cell inside a 6-unit margin. Neither child's visibility is bound in this
        // constructor; both carry registered names, BlobLauncher and CompanionFrame, through which
        // code can reach them.
        Content = new Grid
        {
            Children =
            {
                Named(new StackPanel
                {
                    Width = 164,
                    Height = 216,
                    Spacing = 0,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    Children =
                    {
                        Named(new Button
                        {
                            Classes = { "blob" },
                            Padding = new Thickness(0),
                            Background = Brushes.Transparent,
                            BorderBrush = Brushes.Transparent,
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                            [ToolTip.TipProperty] = "Click to record up to 30 seconds. Finish sends the clip to Gemini via AWS.",
                            [AutomationProperties.NameProperty] = "Start listening for a spoken task",
                            Content = new AgentBlob
                            {
                                Width = 138, Height = 130,
                                [!AgentBlob.AutonomousProperty] = new ReflectionBinding("IsAutonomous"),
                                [!AgentBlob.ListeningProperty] = new ReflectionBinding("VoiceListening"),
                                [!AgentBlob.BusyProperty] = new ReflectionBinding("IsThinking"),
                                [!AgentBlob.ReducedMotionProperty] = new ReflectionBinding("ReducedMotion")
                            }
                        }, "BlobVoiceButton"),
                        WithResource(WithResource(new Border
                        {
                            BorderThickness = new Thickness(1),
                            CornerRadius = new CornerRadius(14),
                            Padding = new Thickness(10, 5, 10, 5),
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                            Child = new StackPanel
                            {
                                Orientation = Avalonia.Layout.Orientation.Horizontal,
                                Spacing = 4,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The pill shows the bound ModeLabel beside the Type
                                        // button. The border that closes this pill gets its
                                        // brushes from the two nested WithResource calls,
                                        // ModeSurface for the background and ModeBorder for the
                                        // edge. The Type button has no command bound in this
                                        // constructor; it is registered as BlobTypeButton, and
                                        // that name is the handle other code can use to reach it.
                                        [!TextBlock.TextProperty] = new ReflectionBinding("ModeLabel"),
                                        Classes = { "accent" },
                                        FontSize = 11,
                                        FontWeight = FontWeight.SemiBold,
                                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                                    },
                                    Named(new Button
                                    {
                                        Content = "Type",
                                        Classes = { "quiet" },
                                        MinHeight = 24,
                                        Padding = new Thickness(8, 2, 8, 2),
                                        FontSize = 11,
                                        [AutomationProperties.NameProperty] = "Type a task instead of speaking"
                                    }, "BlobTypeButton")
                                }
                            }
                        }, Border.BackgroundProperty, "ModeSurface"), Border.BorderBrushProperty, "ModeBorder"),
                        WithResource(WithResource(new Border
                        {
                            BorderThickness = new Thickness(1),
                            CornerRadius = new CornerRadius(12),
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                            Margin = new Thickness(0, 6, 0, 0),
                            Child = new Button
                            {
                                Content = "Exit app",
                                [!Button.CommandProperty] = new ReflectionBinding("ExitAppCommand"),
                                Classes = { "quiet" },
                                FontSize = 12,
                                MinHeight = 28,
                                Padding = new Thickness(12, 4, 12, 4),
                                [ToolTip.TipProperty] = "Stop the task and completely quit Desktop Guide",
                                [AutomationProperties.NameProperty] = "Exit Desktop Guide completely"
                            }
                        }, Border.BackgroundProperty, "ModeSurface"), Border.BorderBrushProperty, "ModeBorder")
                    }
                }, "BlobLauncher"),
                Named(new Border
                {
                    Margin = new Thickness(6, 6, 6, 6),
                    CornerRadius = new CornerRadius(19),
                    BorderThickness = new Thickness(1),
                    BoxShadow = BoxShadows.Parse("0 3 16 0 #24000000"),
                    Child = new Grid
                    {
                        RowDefinitions = new RowDefinitions("58,*"),
                        Children =
                        {
                            new Grid
                            {
                                // In the header, the toggle takes the star column and stretches,
                                // while stop and exit take Auto columns sized to their own
                                // content. A long CompanionStatus is therefore cut with an
                                // ellipsis at 170 units inside the toggle instead of pushing the
                                // two buttons out. The header sits in row 0 of a "58,*" grid, so
                                // it is always 58 units tall and both bodies share the remaining
                                // row.
                                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                                Margin = new Thickness(6, 0, 6, 0),
                                Children =
                                {
                                    Named(new Button
                                    {
                                        Classes = { "quiet" },
                                        Padding = new Thickness(10, 4, 10, 4),
                                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                                        HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                                        [AutomationProperties.NameProperty] = "Open or collapse Desktop Guide",
                                        Content = new StackPanel
                                        {
                                            Orientation = Avalonia.Layout.Orientation.Horizontal,
                                            Spacing = 11,
                                            Children =
                                            {
                                                new AgentBlob
                                                {
                                                    // The header blob binds the same four flags as the
                                                    // launcher blob, IsAutonomous, VoiceListening,
                                                    // IsThinking and ReducedMotion, so the two show the
                                                    // same state at different sizes. The prompt blob in
                                                    // task setup differs: it binds Busy to
                                                    // VoiceTranscribing instead of IsThinking, and its
                                                    // button is disabled while transcription runs.
                                                    Width = 38, Height = 40,
                                                    [!AgentBlob.AutonomousProperty] = new ReflectionBinding("IsAutonomous"),
                                                    [!AgentBlob.ListeningProperty] = new ReflectionBinding("VoiceListening"),
                                                    [!AgentBlob.BusyProperty] = new ReflectionBinding("IsThinking"),
                                                    [!AgentBlob.ReducedMotionProperty] = new ReflectionBinding("ReducedMotion")
                                                },
                                                new StackPanel
                                                {
                                                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                                                    Spacing = 2,
                                                    Children =
                                                    {
                                                        new TextBlock { Text = "Desktop Guide", FontWeight = FontWeight.SemiBold, FontSize = 13 },
                                                        new TextBlock { [!TextBlock.TextProperty] = new ReflectionBinding("CompanionStatus"), FontSize = 11, Classes = { "muted" }, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = Avalonia.Media.TextWrapping.NoWrap, MaxWidth = 170 }
                                                    }
                                                }
                                            }
                                        }
                                    }, "ToggleButton"),
                                    new Button
                                    {
                                        [Grid.ColumnProperty] = 1,
                                        Content = "■",
                                        Classes = { "danger" },
                                        [!Button.CommandProperty] = new ReflectionBinding("StopCommand"),
                                        Width = 36,
                                        MinHeight = 34,
                                        Padding = new Thickness(4),
                                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                                        [ToolTip.TipProperty] = "Stop and end observation",
                                        [AutomationProperties.NameProperty] = "Stop and end observation"
                                    },
                                    new Button
                                    {
                                        [Grid.ColumnProperty] = 2,
                                        Content = "Exit",
                                        Classes = { "quiet" },
                                        [!Button.CommandProperty] = new ReflectionBinding("ExitAppCommand"),
                                        Margin = new Thickness(4, 0, 0, 0),
                                        MinHeight = 34,
                                        Padding = new Thickness(8, 4, 8, 4),
                                        FontSize = 12,
                                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                                        [ToolTip.TipProperty] = "Stop the task and completely quit Desktop Guide",
                                        [AutomationProperties.NameProperty] = "Exit Desktop Guide completely"
                                    }
                                }
                            },
                            Named(new ScrollViewer
                            {
                                [Grid.RowProperty] = 1,
                                IsVisible = false,
                                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                Content = new StackPanel
                                {
                                    Margin = new Thickness(20, 0, 20, 16),
                                    Spacing = 10,
                                    Children =
                                    {
                                        WithResource(new Border { Height = 1 }, Border.BackgroundProperty, "ModeBorder"),
                                        WithResource(new ProgressBar
                                        {
                                            [!Visual.IsVisibleProperty] = new ReflectionBinding("IsThinking"),
                                            [!ProgressBar.IsIndeterminateProperty] = new ReflectionBinding("!ReducedMotion"),
                                            Value = 55,
                                            Height = 3
                                        }, TemplatedControl.ForegroundProperty, "ModeAccent"),
                                        new TextBlock { [!TextBlock.TextProperty] = new ReflectionBinding("CompactInstruction"), FontSize = 18, FontFamily = new FontFamily("Georgia"), LineHeight = 24 },
                                        new TextBlock { [!TextBlock.TextProperty] = new ReflectionBinding("MarkerStatus"), FontSize = 12, Classes = { "accent" }, [!Visual.IsVisibleProperty] = new ReflectionBinding("HasLesson") },
                                        new Border
                                        {
                                            Classes = { "notice" },
                                            Padding = new Thickness(10),
                                            [!Visual.IsVisibleProperty] = new ReflectionBinding("HasNotice"),
                                            Child = new TextBlock { [!TextBlock.TextProperty] = new ReflectionBinding("Notice"), FontSize = 12 }
                                        },
                                        new WrapPanel
                                        {
                                            [!Visual.IsVisibleProperty] = new ReflectionBinding("HasLesson"),
                                            Children =
                                            {
                                                Named(new Button
                                                {
                                                    Content = "Find click target",
                                                    Classes = { "primary" },
                                                    [!Visual.IsVisibleProperty] = new ReflectionBinding("!IsAutonomous"),
                                                    [!InputElement.IsEnabledProperty] = new ReflectionBinding("CanFindTarget"),
                                                    Margin = new Thickness(0, 0, 8, 8),
                                                    Padding = new Thickness(12, 8, 12, 8)
                                                }, "CompactFindButton"),
                                                Named(new Button
                                                {
                                                    Content = "Check screen",
                                                    [!Visual.IsVisibleProperty] = new ReflectionBinding("!IsAutonomous"),
                                                    [!InputElement.IsEnabledProperty] = new ReflectionBinding("CanInteract"),
                                                    Margin = new Thickness(0, 0, 0, 8),
                                                    Padding = new Thickness(12, 8, 12, 8)
                                                }, "CompactCheckButton"),
                                                new Button
                                                {
                                                    Content = "Pause agent",
                                                    [!Button.CommandProperty] = new ReflectionBinding("PauseCommand"),
                                                    [!Visual.IsVisibleProperty] = new ReflectionBinding("IsAutonomous"),
                                                    [!InputElement.IsEnabledProperty] = new ReflectionBinding("!IsPaused")
                                                }
                                            }
                                        },
                                        new StackPanel
                                        {
                                            [!StackPanel.IsVisibleProperty] = new ReflectionBinding("IsPaused"),
                                            Spacing = 8,
                                            Children =
                                            {
                                                new CheckBox
                                                {
                                                    // Compact pause area, shown only while IsPaused. A
                                                    // CheckBox's IsChecked binds two-way by default, so
                                                    // ticking the box writes ResumeConsent, and the
                                                    // Resume button's IsEnabled reads that same
                                                    // property. The button stays disabled until consent
                                                    // is given. The step view repeats this pair bound to
                                                    // the same property, so ticking it in one body shows
                                                    // it ticked in the other.
                                                    [!ToggleButton.IsCheckedProperty] = new ReflectionBinding("ResumeConsent"),
                                                    FontSize = 12,
                                                    Content = new TextBlock { [!TextBlock.TextProperty] = new ReflectionBinding("ResumeConsentLabel"), TextWrapping = Avalonia.Media.TextWrapping.Wrap }
                                                },
                                                Named(new Button
                                                {
                                                    Content = "Resume task",
                                                    Classes = { "primary" },
                                                    [!InputElement.IsEnabledProperty] = new ReflectionBinding("ResumeConsent")
                                                }, "CompactResumeButton")
                                            }
                                        }
                                    }
                                }
                            }, "CompactBody"),
                            Named(new ScrollViewer
                            {
                                [Grid.RowProperty] = 1,
                                IsVisible = false,
                                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                Content = new StackPanel
                                {
                                    Margin = new Thickness(20, 4, 20, 18),
                                    Spacing = 10,
                                    Children =
                                    {
                                        WithResource(new Border { Height = 1 }, Border.BackgroundProperty, "ModeBorder"),
                                        new StackPanel
                                        {
                                            [!StackPanel.IsVisibleProperty] = new ReflectionBinding("!HasLesson"),
                                            Spacing = 10,
                                            Children =
                                            {
                                                new TextBlock { Text = "Your next move.", FontFamily = new FontFamily("Georgia"), FontSize = 25, LineHeight = 29 },
                                                new TextBlock { [!TextBlock.TextProperty] = new ReflectionBinding("PreparedWindowLabel"), FontSize = 12, Classes = { "muted" }, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis },
                                                new Grid
                                                {
                                                    ColumnDefinitions = new ColumnDefinitions("76,*"),
                                                    Children =
                                                    {
                                                        Named(new Button
                                                        {
                                                            Classes = { "blob" },
                                                            Padding = new Thickness(0),
                                                            Background = Brushes.Transparent,
                                                            BorderBrush = Brushes.Transparent,
                                                            [AutomationProperties.NameProperty] = "Start or finish voice prompt",
                                                            [!Button.IsEnabledProperty] = new ReflectionBinding("!VoiceTranscribing"),
                                                            Content = new AgentBlob
                                                            {
                                                                Width = 72, Height = 76,
                                                                [!AgentBlob.AutonomousProperty] = new ReflectionBinding("IsAutonomous"),
                                                                [!AgentBlob.ListeningProperty] = new ReflectionBinding("VoiceListening"),
                                                                [!AgentBlob.BusyProperty] = new ReflectionBinding("VoiceTranscribing"),
                                                                [!AgentBlob.ReducedMotionProperty] = new ReflectionBinding("ReducedMotion")
                                                            }
                                                        }, "PromptBlobButton"),
                                                        new StackPanel
                                                        {
                                                            [Grid.ColumnProperty] = 1,
                                                            Spacing = 6,
                                                            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                                                            Children =
                                                            {
                                                                new TextBlock { [!TextBlock.TextProperty] = new ReflectionBinding("VoiceStatus"), FontSize = 12, Classes = { "accent" } },
                                                                new Button
                                                                {
                                                                    [!Button.ContentProperty] = new ReflectionBinding("VoiceButtonLabel"),
                                                                    [!Button.CommandProperty] = new ReflectionBinding("TogglePromptVoiceCommand"),
                                                                    [!Button.IsEnabledProperty] = new ReflectionBinding("!VoiceTranscribing"),
                                                                    Padding = new Thickness(10, 6),
                                                                    MinHeight = 30,
                                                                    FontSize = 12,
                                                                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
                                                                }
                                                            }
                                                        }
                                                    }
                                                },
                                                new Button
                                                {
                                                    Content = "Cancel voice · type instead",
                                                    [!Button.CommandProperty] = new ReflectionBinding("CancelVoicePromptCommand"),
                                                    [!Visual.IsVisibleProperty] = new ReflectionBinding("VoiceListening"),
                                                    Classes = { "quiet" },
                                                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                                                    Padding = new Thickness(0, 4, 0, 4)
                                                },
                                                Named(new TextBox
                                                {
                                                    [!TextBox.TextProperty] = new ReflectionBinding("Goal"),
                                                    AcceptsReturn = true,
                                                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                                    MinHeight = 80,
                                                    MaxHeight = 120,
                                                    PlaceholderText = "Or type what you want to do…",
                                                    [AutomationProperties.NameProperty] = "What would you like help with?"
                                                }, "PromptBox"),
                                                new Grid
                                                {
                                                    ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
                                                    Children =
                                                    {
                                                        new TextBlock { Text = "Guided", Classes = { "accent" }, FontWeight = FontWeight.SemiBold, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
                                                        new ToggleSwitch
                                                        {
                                                            [Grid.ColumnProperty] = 1,
                                                            [!ToggleButton.IsCheckedProperty] = new ReflectionBinding("AutonomousModeSelected"),
                                                            [!InputElement.IsEnabledProperty] = new ReflectionBinding("CanChooseMode"),
                                                            OnContent = "",
                                                            OffContent = "",
                                                            [AutomationProperties.NameProperty] = "Autonomous mode: off is Guided, on is Autonomous"
                                                        },
                                                        new TextBlock { Text = "Autonomous", Classes = { "accent" }, FontWeight = FontWeight.SemiBold, [Grid.ColumnProperty] = 2, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right }
                                                    }
                                                },
                                                new TextBlock { [!TextBlock.TextProperty] = new ReflectionBinding("TaskModeDescription"), FontSize = 12, Classes = { "muted" } },
                                                new CheckBox
                                                {
                                                    [!ToggleButton.IsCheckedProperty] = new ReflectionBinding("AutonomousConsent"),
                                                    [!Visual.IsVisibleProperty] = new ReflectionBinding("IsAutonomous"),
                                                    [!InputElement.IsEnabledProperty] = new ReflectionBinding("!IsBusy"),
                                                    Content = new TextBlock { Text = "Allow control of this window and WhatsApp if named in my task", TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12 }
                                                },
                                                new Button
                                                {
                                                    Classes = { "primary" },
                                                    [!Button.ContentProperty] = new ReflectionBinding("CurrentWindowLabel"),
                                                    [!Button.CommandProperty] = new ReflectionBinding("HelpCurrentWindowCommand"),
                                                    [!Visual.IsVisibleProperty] = new ReflectionBinding("HasPreparedWindow"),
                                                    [!InputElement.IsEnabledProperty] = new ReflectionBinding("CanSubmitTask"),
                                                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                                                    HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center
                                                },
                                                new Button
                                                {
                                                    [!Button.ContentProperty] = new ReflectionBinding("ContinueLabel"),
                                                    Classes = { "primary" },
                                                    [!Button.CommandProperty] = new ReflectionBinding("ContinueSetupCommand"),
                                                    [!InputElement.IsEnabledProperty] = new ReflectionBinding("CanSubmitTask"),
                                                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                                                    HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center
                                                },
                                                new Expander
                                                {
                                                    Header = "Voice, privacy & task limits",
                                                    FontSize = 11,
                                                    Content = new StackPanel
                                                    {
                                                        Spacing = 6,
                                                        Children =
                                                        {
                                                            new TextBlock { Text = "Voice clips go to Gemini via AWS for transcription. Review the text before starting.", Classes = { "muted" }, FontSize = 11 },
                                                            new TextBlock { [!TextBlock.TextProperty] = new ReflectionBinding("TaskDisclosure"), Classes = { "muted" }, FontSize = 11, LineHeight = 16 }
                                                        }
                                                    }
                                                }
                                            }
                                        },
                                        new StackPanel
                                        {
                                            [!StackPanel.IsVisibleProperty] = new ReflectionBinding("HasLesson"),
                                            Spacing = 12,
                                            Children =
                                            {
                                                new ProgressBar
                                                {
                                                    // Shown only while IsThinking is true. The
                                                    // "!ReducedMotion" path negates the value. With
                                                    // ReducedMotion false, the bar animates as
                                                    // indeterminate; with it true, the animation stops
                                                    // and the fixed Value of 55 on the default 0–100
                                                    // range shows as a still, partly filled bar. The
                                                    // compact body's bar uses the same two bindings but
                                                    // also takes its foreground from the ModeAccent
                                                    // resource, which this one does not.
                                                    [!Visual.IsVisibleProperty] = new ReflectionBinding("IsThinking"),
                                                    [!ProgressBar.IsIndeterminateProperty] = new ReflectionBinding("!ReducedMotion"),
                                                    Value = 55,
                                                    Height = 3
                                                },
                                                new TextBlock { [!TextBlock.TextProperty] = new ReflectionBinding("Status"), Classes = { "accent" }, FontSize = 12, FontWeight = FontWeight.SemiBold },
                                                new TextBlock { [!TextBlock.TextProperty] = new ReflectionBinding("Instruction"), FontFamily = new FontFamily("Georgia"), FontSize = 23, LineHeight = 29 },
                                                new TextBlock { [!TextBlock.TextProperty] = new ReflectionBinding("Explanation"), Classes = { "muted" }, FontSize = 13, LineHeight = 19 },
                                                new TextBlock { [!TextBlock.TextProperty] = new ReflectionBinding("SourceSummary"), Classes = { "muted" }, FontSize = 11, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis },
                                                new TextBlock { [!TextBlock.TextProperty] = new ReflectionBinding("MarkerStatus"), Classes = { "accent" }, FontSize = 12 },
                                                new WrapPanel
                                                {
                                                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                                                    Children =
                                                    {
                                                        Named(new Button { Content = "Find click target", Classes = { "primary" }, [!InputElement.IsEnabledProperty] = new ReflectionBinding("CanFindTarget"), Margin = new Thickness(0,0,8,8) }, "FindTargetButton"),
                                                        Named(new Button { Content = "Show me where", [!InputElement.IsEnabledProperty] = new ReflectionBinding("CanPoint"), Margin = new Thickness(0,0,8,8) }, "ShowWhereButton"),
                                                        Named(new Button { Content = "Check screen", [!InputElement.IsEnabledProperty] = new ReflectionBinding("CanInteract"), Margin = new Thickness(0,0,0,8) }, "CheckButton"),
                                                        new Button { Content = "Pause", [!Button.CommandProperty] = new ReflectionBinding("PauseCommand"), [!Visual.IsVisibleProperty] = new ReflectionBinding("!IsPaused"), Margin = new Thickness(0,0,8,0) },
                                                        new Button { Content = "New task", [!Button.CommandProperty] = new ReflectionBinding("NewLessonCommand") }
                                                    }
                                                },
                                                new StackPanel
                                                {
                                                    [!StackPanel.IsVisibleProperty] = new ReflectionBinding("IsPaused"),
                                                    Spacing = 8,
                                                    Children =
                                                    {
                                                        new CheckBox
                                                        {
                                                            // The block around this checkbox shows while
                                                            // IsPaused is true, and the Pause button in the
                                                            // action row above is hidden by "!IsPaused", so for
                                                            // a boolean IsPaused exactly one of the two is
                                                            // visible at a time. This Resume button is
                                                            // registered as ResumeButton rather than reusing
                                                            // CompactResumeButton, because the scope cannot hold
                                                            // one name for two controls.
                                                            [!ToggleButton.IsCheckedProperty] = new ReflectionBinding("ResumeConsent"),
                                                            FontSize = 12,
                                                            Content = new TextBlock { [!TextBlock.TextProperty] = new ReflectionBinding("ResumeConsentLabel"), TextWrapping = Avalonia.Media.TextWrapping.Wrap }
                                                        },
                                                        Named(new Button
                                                        {
                                                            Content = "Resume task",
                                                            Classes = { "primary" },
                                                            [!InputElement.IsEnabledProperty] = new ReflectionBinding("ResumeConsent")
                                                        }, "ResumeButton")
                                                    }
                                                },
                                                new TextBox
                                                {
                                                    [!TextBox.TextProperty] = new ReflectionBinding("Question"),
                                                    PlaceholderText = "Ask about this step…",
                                                    [!InputElement.IsEnabledProperty] = new ReflectionBinding("CanInteract"),
                                                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                                    [AutomationProperties.NameProperty] = "Ask about this step"
                                                },
                                                new WrapPanel
                                                {
                                                    Children =
                                                    {
                                                        new Button { Content = "Ask", [!Button.CommandProperty] = new ReflectionBinding("AskCommand"), [!InputElement.IsEnabledProperty] = new ReflectionBinding("CanInteract"), Margin = new Thickness(0,0,8,0) },
                                                        new Button { [!Button.ContentProperty] = new ReflectionBinding("RecordLabel"), [!Button.CommandProperty] = new ReflectionBinding("PushToTalkCommand"), [!InputElement.IsEnabledProperty] = new ReflectionBinding("CanInteract") }
                                                    }
                                                },
                                                new TextBlock { [!TextBlock.TextProperty] = new ReflectionBinding("ObservationSummary"), FontSize = 11, Classes = { "accent" } }
                                            }
                                        },
                                        new Border
                                        {
                                            Classes = { "notice" },
                                            Padding = new Thickness(11),
                                            [!Visual.IsVisibleProperty] = new ReflectionBinding("HasNotice"),
                                            Child = new TextBlock { [!TextBlock.TextProperty] = new ReflectionBinding("Notice"), FontSize = 12 }
                                        },
                                        Named(new Button
                                        {
                                            Content = "Account & preferences",
                                            Classes = { "quiet" },
                                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                                            Padding = new Thickness(0, 6, 0, 6)
                                        }, "PanelButton"),
                                        new TextBlock { [!TextBlock.TextProperty] = new ReflectionBinding("CompanionHotkeyStatus"), FontSize = 11, Classes = { "muted" } }
                                    }
                                }
                            }, "ExpandedBody")
                        }
                    }
                }, "CompanionFrame")
            }
        };

        // Attaching the scope makes it the window's name scope. Name lookups starting from this
        // window or its descendants, such as finding PromptBox or ExpandedBody, then resolve to
        // the instances registered above. This runs after Content is assigned, so every Named call
        // has already happened.
        NameScope.SetNameScope(this, names);
        // Complete marks the scope as finished, and registrations after that are refused. A
        // control added to this tree later cannot be given a name in this scope.
        names.Complete();
    }

}
