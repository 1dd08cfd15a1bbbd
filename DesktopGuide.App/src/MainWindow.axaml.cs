/*
 * Sets up the main window and makes SourceList show each item as a text block, capped in width,
 * bound to the item's Label property.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Threading;

namespace DesktopGuide.App;

public sealed partial class MainWindow : Window
{
    private static readonly FuncDataTemplate<object> LabelTemplate = new((_, _) =>
    {
        var label = new TextBlock { MaxWidth = 550 };
        // Bound by reflection, so any item type with a Label property works.
        label.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));
        return label;
    });

    public MainWindow()
    {
        InitializeComponent();
        SourceList.ItemTemplate = LabelTemplate;
    }
}
