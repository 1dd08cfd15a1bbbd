/*
 * Computes the physical-pixel position of a marker window near a target point, kept on screen, and
 * the target's offset from that corner in unscaled units.
 */
using System;
using Avalonia;

namespace DesktopGuide.App;

public readonly record struct MarkerPlacement(PixelPoint Position, double AnchorX, double AnchorY)
{
    public static MarkerPlacement Calculate(PixelPoint target, PixelRect screen, double scaling)
    {
        scaling = Math.Clamp(scaling, 0.5, 8);
        var width = (int)Math.Ceiling(340 * scaling);
        var height = (int)Math.Ceiling(140 * scaling);
        var preferredX = target.X - (int)(28 * scaling);
        var useLeft = target.X + 310 * scaling > screen.Right;
        // The marker flips left when a rightward one would pass the screen's right edge.
        var x = useLeft ? target.X - (int)(312 * scaling) : preferredX;
        var y = target.Y - (int)(50 * scaling);
        x = Math.Clamp(x, screen.X, Math.Max(screen.X, screen.Right - width));
        y = Math.Clamp(y, screen.Y, Math.Max(screen.Y, screen.Bottom - height));
        // Example at scaling 1: target (100,200) on a 1920-wide screen gives position (72,150) and
        // anchor (28,50).
        return new MarkerPlacement(new PixelPoint(x, y), (target.X - x) / scaling, (target.Y - y) / scaling);
    }
}
