/*
 * Recolours the running application for one of two modes by replacing a fixed set of named brushes
 * and the system accent colours in the application's resources; it does nothing when no
 * application is running.
 */
using Avalonia;
using Avalonia.Media;

namespace DesktopGuide.App;

public static class ModeTheme
{
    public static void Apply(bool autonomous)
    {
        if (Avalonia.Application.Current is not { } app) return;
        var values = autonomous
            ? new[] { "#FFF0F2", "#541724", "#FFF8F9", "#F7DCE2", "#E6B8C3", "#BB2343", "#815664", "#FFE1E5", "#DBA6B3", "#D43454", "#260A12", "#37121D" }
            : new[] { "#EDF8F0", "#153D29", "#F8FFF9", "#DDEFE2", "#BCD8C5", "#167247", "#526F5D", "#E3F2DD", "#B9D3AC", "#218957", "#0B2115", "#152F20" };
        var names = new[] { "ModeBackground", "ModeForeground", "ModeSurface", "ModeSecondary", "ModeBorder", "ModeAccent", "ModeMuted", "ModeNotice", "ModeNoticeBorder", "ModeHover", "ModeDark", "ModeDarkSurface" };
        // The two arrays are paired by position, so names[i] takes values[i]; both must keep
        // twelve entries in the same order.
        for (var index = 0; index < names.Length; index++) app.Resources[names[index]] = Brush.Parse(values[index]);
        app.Resources["SystemAccentColor"] = Color.Parse(values[5]);
        app.Resources["SystemAccentColorDark1"] = Color.Parse(values[5]);
        app.Resources["SystemAccentColorLight1"] = Color.Parse(values[9]);
    }
}
