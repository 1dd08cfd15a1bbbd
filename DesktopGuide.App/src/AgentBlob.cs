using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace DesktopGuide.App;

public sealed class AgentBlob : Control
{
    public static readonly StyledProperty<bool> AutonomousProperty =
        AvaloniaProperty.Register<AgentBlob, bool>(nameof(Autonomous));

    public static readonly StyledProperty<bool> ListeningProperty =
        AvaloniaProperty.Register<AgentBlob, bool>(nameof(Listening));

    public static readonly StyledProperty<bool> BusyProperty =
        AvaloniaProperty.Register<AgentBlob, bool>(nameof(Busy));

    public static readonly StyledProperty<bool> ReducedMotionProperty =
        AvaloniaProperty.Register<AgentBlob, bool>(nameof(ReducedMotion));

    /// <summary>
    /// A 42 ms interval gives about 24 frames per second.
    /// </summary>
    private readonly DispatcherTimer animation = new()
    {
        Interval = TimeSpan.FromMilliseconds(42)
    };

    private readonly Stopwatch clock = new();
    private double? previewTime;

    public bool Autonomous
    {
        get => GetValue(AutonomousProperty);
        set => SetValue(AutonomousProperty, value);
    }

    public bool Listening
    {
        get => GetValue(ListeningProperty);
        set => SetValue(ListeningProperty, value);
    }

    public bool Busy
    {
        get => GetValue(BusyProperty);
        set => SetValue(BusyProperty, value);
    }

    public bool ReducedMotion
    {
        get => GetValue(ReducedMotionProperty);
        set => SetValue(ReducedMotionProperty, value);
    }

    static AgentBlob()
    {
        AffectsRender<AgentBlob>(AutonomousProperty, ListeningProperty, BusyProperty, ReducedMotionProperty);
    }

    public AgentBlob()
    {
        // The control is purely decorative, so it must not intercept pointer input meant for
        // controls beneath it.
        IsHitTestVisible = false;
        animation.Tick += (_, _) =>
        {
            // Ticks only repaint while the control is visible and motion is allowed. The timer
            // keeps running, so toggling ReducedMotion off resumes animation without a restart.
            if (IsEffectivelyVisible && !ReducedMotion)
            {
                InvalidateVisual();
            }
        };
        AttachedToVisualTree += (_, _) =>
        {
            clock.Start();
            animation.Start();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            animation.Stop();
            clock.Stop();
        };
    }

    /// <summary>
    /// Pins the animation time for previews. Once it is set, the live clock is ignored for the
    /// lifetime of the control.
    /// </summary>
    internal void SetPreviewTime(double seconds)
    {
        previewTime = seconds;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        var diameter = Math.Min(Bounds.Width, Bounds.Height);
        if (diameter <= 0)
        {
            return;
        }

        // With ReducedMotion the scene is frozen at time 0. A preview time takes precedence over
        // the running clock, so snapshots are deterministic.
        var time = ReducedMotion ? 0 : previewTime ?? clock.Elapsed.TotalSeconds;
        var centerX = Bounds.Width / 2;
        var centerY = Bounds.Height * 0.46;
        var radius = diameter * 0.32;
        // Listening gives a faster, larger breathing pulse (8 rad/s, amplitude 0.05) than idle
        // (1.7 rad/s, amplitude 0.018).
        var energy = Listening ? 0.05 * Math.Sin(time * 8) : 0.018 * Math.Sin(time * 1.7);
        var accent = Autonomous ? Color.FromRgb(227, 33, 68) : Color.FromRgb(29, 176, 91);

        context.DrawEllipse(
            new SolidColorBrush(Color.FromArgb(20, accent.R, accent.G, accent.B)),
            null,
            new Rect(centerX - diameter * 0.31, centerY + diameter * 0.37, diameter * 0.62, diameter * 0.055));

        var glow = new RadialGradientBrush
        {
            GradientStops = new GradientStops
            {
                new GradientStop(Color.FromArgb(55, accent.R, accent.G, accent.B), 0),
                new GradientStop(Colors.Transparent, 1)
            }
        };
        context.DrawEllipse(glow, null, new Rect(centerX - radius * 1.65, centerY - radius * 1.65, radius * 3.3, radius * 3.3));

        if (Busy)
        {
            var arcRadius = radius * 1.35;
            context.DrawEllipse(null,
                new Pen(new SolidColorBrush(Color.FromArgb(55, accent.R, accent.G, accent.B), 1), 1.5),
                new Point(centerX, centerY), arcRadius, arcRadius);
            for (var index = 0; index < 3; index++)
            {
                // The three dots trail one another by 0.32 rad and shrink and fade with each
                // index. Under ReducedMotion they are parked at a fixed angle.
                var angle = (ReducedMotion ? -0.8 : time * 2.7) - index * 0.32;
                var dotSize = diameter * (0.025 - index * 0.004);
                context.DrawEllipse(
                    new SolidColorBrush(Color.FromArgb((byte)(255 - index * 65), accent.R, accent.G, accent.B), 1),
                    null,
                    new Point(centerX + Math.Cos(angle) * arcRadius, centerY + Math.Sin(angle) * arcRadius),
                    dotSize, dotSize);
            }
        }

        const int columns = 36;
        const int rows = 22;
        // The grid has one extra row and column so that the seam vertex at longitude 2π and both
        // poles exist. This gives 23 * 37 = 851 vertices.
        var vertices = new System.Numerics.Vector3[(rows + 1) * (columns + 1)];
        var lights = new double[vertices.Length];
        var points = new Point[vertices.Length];
        var rotation = System.Numerics.Matrix4x4.CreateRotationY((float)(time * (Busy ? 0.6 : 0.22)))
            * System.Numerics.Matrix4x4.CreateRotationZ(0.16f);
        var lightDirection = System.Numerics.Vector3.Normalize(new System.Numerics.Vector3(-0.4f, -0.55f, 0.8f));

        for (var row = 0; row <= rows; row++)
        {
            for (var column = 0; column <= columns; column++)
            {
                var latitude = Math.PI * row / rows;
                var longitude = 2 * Math.PI * column / columns;
                var normal = new System.Numerics.Vector3(
                    (float)(Math.Sin(latitude) * Math.Cos(longitude)),
                    (float)Math.Cos(latitude),
                    (float)(Math.Sin(latitude) * Math.Sin(longitude)));
                // Radial wobble around 1. The two terms reach about 0.09 and 0.075, and `energy`
                // adds a uniform pulse, so the radius stays roughly between 0.78 and 1.22.
                var displacement = 1 + 0.09 * Math.Sin(normal.X * 3.5 + time * 0.75)
                    * Math.Sin(normal.Y * 3 - time * 0.6)
                    + 0.075 * Math.Cos(normal.Z * 3.2 + time * 0.6) + energy;
                var rotated = System.Numerics.Vector3.Transform(normal * (float)displacement, rotation);
                var rotatedNormal = System.Numerics.Vector3.Normalize(System.Numerics.Vector3.Transform(normal, rotation));
                // Simple perspective with the eye at Z = 3.8. Since displaced points stay well
                // under that distance the denominator never reaches zero, and nearer points
                // (larger Z) are drawn larger.
                var perspective = 3.8 / (3.8 - rotated.Z);
                var index = row * (columns + 1) + column;
                vertices[index] = rotated;
                points[index] = new Point(
                    centerX + rotated.X * radius * perspective,
                    centerY - rotated.Y * radius * perspective);
                // Y is flipped because screen Y grows downward. The light direction (-0.4, -0.55,
                // 0.8) then reads as coming from the upper left and toward the viewer.
                var screenNormal = new System.Numerics.Vector3(rotatedNormal.X, -rotatedNormal.Y, rotatedNormal.Z);
                var diffuse = Math.Max(0f, System.Numerics.Vector3.Dot(screenNormal, lightDirection));
                var highlight = Math.Pow(Math.Max(0f, System.Numerics.Vector3.Dot(
                    screenNormal, System.Numerics.Vector3.Normalize(lightDirection + System.Numerics.Vector3.UnitZ))), 25);
                // Ambient 0.16 keeps unlit faces visible. With full diffuse plus full highlight
                // the sum can reach 1.53, and Shade turns the excess above 1 into a whitish
                // specular.
                lights[index] = 0.16 + 0.72 * diffuse + 0.65 * highlight;
            }
        }

        var faces = new List<Face>((rows * columns) * 2);
        for (var row = 0; row < rows; row++)
        {
            for (var column = 0; column < columns; column++)
            {
                var a = row * (columns + 1) + column;
                // `b` is the same column one row below, so each grid cell becomes two triangles:
                // (a, b, a+1) and (a+1, b, b+1).
                var b = a + columns + 1;
                AddFace(a, b, a + 1);
                AddFace(a + 1, b, b + 1);
            }
        }

        // Painter's algorithm: faces are drawn from the most negative Z to the most positive, so
        // faces nearer the viewer (larger Z, toward the light's +Z side) are painted last and
        // cover those behind.
        foreach (var face in faces.OrderBy(x => x.Depth))
        {
            // Light values up to 1 scale the accent channel. Anything above 1 adds toward white,
            // for example Light 1.2 gives channel + 0.2 * 190 = channel + 38, clamped to 255.
            byte Shade(byte channel) => (byte)Math.Clamp(
                channel * Math.Min(face.Light, 1) + Math.Max(0, face.Light - 1) * 190, 0, 255);
            var fill = new SolidColorBrush(Color.FromRgb(Shade(accent.R), Shade(accent.G), Shade(accent.B)), 1);
            var geometry = new StreamGeometry();
            using (var geometryContext = geometry.Open())
            {
                geometryContext.BeginFigure(face.A, true);
                geometryContext.LineTo(face.B, true);
                geometryContext.LineTo(face.C, true);
                geometryContext.EndFigure(true);
            }
            context.DrawGeometry(fill,
                new Pen(fill, 0.7, lineJoin: PenLineJoin.Miter),
                geometry);
        }

        if (Listening)
        {
            var waveY = centerY + diameter * 0.34;
            for (var index = 0; index < 5; index++)
            {
                // The five bars range from 0.035 to 0.095 of the diameter, each phase-shifted by
                // 0.9 rad. Under ReducedMotion they hold a fixed 0.06.
                var waveHeight = diameter * (ReducedMotion ? 0.06 : 0.035 + 0.06 * (0.5 + 0.5 * Math.Sin(time * 7 + index * 0.9)));
                context.DrawRectangle(new SolidColorBrush(accent, 1), null,
                    new Rect(centerX + (index - 2) * diameter * 0.064 - diameter * 0.015, waveY - waveHeight / 2,
                        diameter * 0.03, waveHeight), diameter * 0.015, diameter * 0.015);
            }
        }

        void AddFace(int a, int b, int c)
        {
            var depth = (vertices[a].Z + vertices[b].Z + vertices[c].Z) / 3;
            // Culls faces whose mean Z lies clearly on the far side. The threshold sits slightly
            // below zero so that rim faces still draw even when displacement pushes them a little
            // behind the silhouette.
            if (depth < -0.12)
            {
                return;
            }
            faces.Add(new Face(points[a], points[b], points[c], depth, (lights[a] + lights[b] + lights[c]) / 3));
        }
    }

    private readonly record struct Face(Point A, Point B, Point C, double Depth, double Light);
}
