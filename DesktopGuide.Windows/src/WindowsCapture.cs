namespace DesktopGuide.Windows;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using DesktopGuide.Core;
using DesktopGuide.Platform;
using static Native;

/// <summary>
/// Captures one top-level window with PrintWindow, so windows overlapping it never enter the
/// image, and answers the tracker questions from the live window. The constructor does no native
/// work: dependency injection builds this class in preview runs on any system.
/// </summary>
public sealed class WindowsCapture : IScreenCapture, IWindowTracker
{
    private const int MaximumPng = 5_242_880;
    private static readonly Bounds Whole = new(0, 0, 1, 1);
    private readonly object gate = new();
    private readonly object surfaceGate = new();
    private readonly Dictionary<nint, CaptureSource> sources = [];
    private readonly Dictionary<Guid, nint> handles = [];
    private readonly Dictionary<Guid, Geometry> geometries = [];
    // The GDI surface PrintWindow draws into, kept between captures of the same size until
    // StopCapture or Dispose.
    private (nint Dc, nint Bitmap, nint Bits, int Width, int Height) surface;

    /// <summary>
    /// Visible, unowned, titled top-level windows that are neither cloaked nor tool windows (the
    /// Alt+Tab rule), in Z order, without the app's own windows and the desktop itself.
    /// </summary>
    public IReadOnlyList<CaptureSource> ListSources()
    {
        if (!OperatingSystem.IsWindows()) return [];
        var found = new List<CaptureSource>();
        EnumWindows((hwnd, _) =>
        {
            GetWindowThreadProcessId(hwnd, out var process);
            if (process != Environment.ProcessId && hwnd != GetShellWindow() && IsWindowVisible(hwnd) && !Cloaked(hwnd) && GetWindow(hwnd, GW_OWNER) == 0
                && ((uint)GetWindowLongPtrW(hwnd, GWL_EXSTYLE) & WS_EX_TOOLWINDOW) == 0 && Title(hwnd) is { Length: > 0 } title)
                found.Add(Register(hwnd, title));
            return true;
        }, 0);
        // Windows that have closed are forgotten, so their ids are never captured again.
        lock (gate)
        {
            foreach (var closed in sources.Keys.Where(hwnd => !IsWindow(hwnd)).ToArray())
            {
                handles.Remove(sources[closed].TargetId);
                geometries.Remove(sources[closed].TargetId);
                sources.Remove(closed);
            }
        }
        return found;
    }

    /// <summary>Restores the source's window and brings it to the front; true when it is there.</summary>
    public bool FocusSource(CaptureSource source)
    {
        if (!OperatingSystem.IsWindows()) return false;
        var hwnd = Handle(source);
        if (hwnd == 0) return false;
        if (IsIconic(hwnd)) ShowWindow(hwnd, SW_RESTORE);
        SetForegroundWindow(hwnd);
        return GetAncestor(GetForegroundWindow(), GA_ROOT) == hwnd;
    }

    /// <summary>
    /// The window in front. When the app itself is in front, the topmost listed window stands in,
    /// since that is the one the learner left to reach the app.
    /// </summary>
    public CaptureSource ForegroundSource()
    {
        var hwnd = GetAncestor(GetForegroundWindow(), GA_ROOT);
        GetWindowThreadProcessId(hwnd, out var process);
        if (hwnd == 0 || process == Environment.ProcessId)
            return ListSources().FirstOrDefault() ?? throw new SafetyException("No window is open to help with.");
        return Register(hwnd, Title(hwnd));
    }

    /// <summary>Makes one of the app's own windows a source, for the disposable input check.</summary>
    public CaptureSource RegisterOwnTestWindow(nint handle, string? title) => Register(handle, title ?? "");

    /// <summary>
    /// A window keeps its ids for as long as it lives; only the label follows its title.
    /// </summary>
    internal CaptureSource Register(nint hwnd, string title)
    {
        lock (gate)
        {
            if (sources.TryGetValue(hwnd, out var known))
            {
                if (known.Label == title) return known;
                known = known with { Label = title };
            }
            else
            {
                known = new CaptureSource(Guid.NewGuid(), Guid.NewGuid(), title, "window");
                handles[known.TargetId] = hwnd;
            }
            sources[hwnd] = known;
            return known;
        }
    }

    public async Task<ScreenFrame> CaptureAsync(CaptureSource source, IReadOnlyList<Bounds> masks, CancellationToken cancellation)
    {
        foreach (var mask in masks) mask.Validate();
        // PrintWindow may send the window a message, so it runs off the caller's thread; the
        // caller's own window stays free to answer it.
        var frame = await Task.Run(() => Grab(source, masks), cancellation);
        cancellation.ThrowIfCancellationRequested();
        return frame;
    }

    private ScreenFrame Grab(CaptureSource source, IReadOnlyList<Bounds> masks)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Window capture needs Windows.");
        var hwnd = Handle(source);
        if (hwnd == 0) throw new SafetyException("The chosen window has closed. Choose a window again.");
        if (IsIconic(hwnd)) throw new SafetyException("The chosen window is minimised. Restore it, then try again.");
        var (area, window) = Area(hwnd);
        int width = area.Width, height = area.Height, windowWidth = window.Right - window.Left;
        if (width < 2 || height < 2) throw new SafetyException("The chosen window has no visible area.");
        var pixels = new byte[width * height * 4];
        lock (surfaceGate)
        {
            EnsureSurface(windowWidth, window.Bottom - window.Top);
            if (!PrintWindow(hwnd, surface.Dc, PW_RENDERFULLCONTENT)) throw new SafetyException("Windows could not capture the chosen window.");
            // The surface holds the whole window rectangle; copy out the visible frame's rows.
            for (var row = 0; row < height; row++)
                Marshal.Copy(surface.Bits + ((row + area.Top - window.Top) * windowWidth + area.Left - window.Left) * 4, pixels, row * width * 4, width * 4);
        }
        // Masks are 0..1 over the image, which is the whole visible frame; covered pixels turn
        // black before anything is hashed or encoded. Edges round outwards.
        foreach (var mask in masks)
        {
            int left = (int)Math.Floor(mask.Left * (width - 1)), right = (int)Math.Ceiling(mask.Right * (width - 1));
            for (var row = (int)Math.Floor(mask.Top * (height - 1)); row <= (int)Math.Ceiling(mask.Bottom * (height - 1)); row++)
                Array.Clear(pixels, (row * width + left) * 4, (right - left + 1) * 4);
        }
        // PrintWindow leaves alpha undefined; opaque alpha keeps the digest to what is visible.
        for (var i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
        var digest = Convert.ToHexStringLower(SHA256.HashData(pixels));
        var (png, imageWidth, imageHeight) = Encode(pixels, width, height);
        var dpi = GetDpiForWindow(hwnd);
        var measured = new Geometry(Guid.Empty, source.ScopeId, area, imageWidth, imageHeight, dpi == 0 ? 96 : dpi, Monitor(hwnd), source.TargetId, Whole, Whole);
        Geometry geometry;
        // An unchanged window keeps its geometry id, so targets and approvals made on an earlier
        // image still match a fresh one with the same mapping.
        lock (gate)
        {
            geometry = geometries.TryGetValue(source.TargetId, out var last) && last with { Id = Guid.Empty } == measured ? last : measured with { Id = Guid.NewGuid() };
            geometries[source.TargetId] = geometry;
        }
        return new ScreenFrame(new Observation(Guid.NewGuid(), source.ScopeId, geometry.Id, imageWidth, imageHeight, true), geometry, png, digest)
        {
            PrivacyMasks = masks.ToArray()
        };
    }

    /// <summary>
    /// PNG of the pixels, scaled down by 0.7 each way (about half the pixels) until it fits the
    /// 5 MB cap; geometry maps through 0..1 coordinates, so a smaller image needs nothing else.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static (byte[] Png, int Width, int Height) Encode(byte[] pixels, int width, int height)
    {
        var pinned = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            using var bitmap = new Bitmap(width, height, width * 4, PixelFormat.Format32bppRgb, pinned.AddrOfPinnedObject());
            var png = Save(bitmap);
            var (scaledWidth, scaledHeight) = (width, height);
            while (png.Length > MaximumPng)
            {
                (scaledWidth, scaledHeight) = (Math.Max(2, (int)(scaledWidth * 0.7)), Math.Max(2, (int)(scaledHeight * 0.7)));
                using var smaller = new Bitmap(scaledWidth, scaledHeight, PixelFormat.Format32bppRgb);
                using (var graphics = Graphics.FromImage(smaller))
                {
                    graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    graphics.DrawImage(bitmap, 0, 0, scaledWidth, scaledHeight);
                }
                png = Save(smaller);
            }
            return (png, scaledWidth, scaledHeight);
        }
        finally { pinned.Free(); }
    }

    [SupportedOSPlatform("windows")]
    private static byte[] Save(Bitmap bitmap)
    {
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    private void EnsureSurface(int width, int height)
    {
        if (surface.Dc != 0 && surface.Width == width && surface.Height == height) return;
        ReleaseSurface();
        // A negative height makes the section top-down, so row 0 is the window's top row.
        var header = new BITMAPINFOHEADER { Size = 40, Width = width, Height = -height, Planes = 1, BitCount = 32 };
        var dc = CreateCompatibleDC(0);
        var bitmap = CreateDIBSection(dc, ref header, 0, out var bits, 0, 0);
        if (bitmap == 0)
        {
            DeleteDC(dc);
            throw new SafetyException("Windows could not allocate the capture image.");
        }
        SelectObject(dc, bitmap);
        surface = (dc, bitmap, bits, width, height);
    }

    private void ReleaseSurface()
    {
        if (surface.Dc == 0) return;
        // The bitmap can be deleted only once no device context holds it.
        DeleteDC(surface.Dc);
        DeleteObject(surface.Bitmap);
        surface = default;
    }

    public void StopCapture() { lock (surfaceGate) ReleaseSurface(); }

    public void Dispose()
    {
        StopCapture();
        lock (gate) { sources.Clear(); handles.Clear(); geometries.Clear(); }
    }

    public bool IsForegroundAndVisible(CaptureSource source)
    {
        if (!OperatingSystem.IsWindows()) return false;
        var hwnd = Handle(source);
        return hwnd != 0 && IsWindowVisible(hwnd) && !IsIconic(hwnd) && !Cloaked(hwnd) && GetAncestor(GetForegroundWindow(), GA_ROOT) == hwnd && !IsLocked;
    }

    public bool IsCurrentGeometry(CaptureSource source, Geometry geometry)
    {
        if (!OperatingSystem.IsWindows()) return false;
        var hwnd = Handle(source);
        return hwnd != 0 && geometry.LocalTargetId == source.TargetId && geometry.Source == Area(hwnd).Source && geometry.Dpi == GetDpiForWindow(hwnd);
    }

    /// <summary>True when the window hit at this screen pixel belongs to the source's window.</summary>
    public bool IsPointVisible(CaptureSource source, int x, int y)
    {
        if (!OperatingSystem.IsWindows()) return false;
        var hwnd = Handle(source);
        return hwnd != 0 && GetAncestor(WindowFromPoint(new POINT { X = x, Y = y }), GA_ROOT) == hwnd;
    }

    public bool HasMeaningfulChange(ScreenFrame before, ScreenFrame after) => before.Geometry != after.Geometry || before.PixelDigest != after.PixelDigest;

    /// <summary>
    /// The lock screen and the secure desktop either refuse to open as the input desktop or are
    /// not the "Default" desktop.
    /// </summary>
    public bool IsLocked
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            var desktop = OpenInputDesktop(0, false, DESKTOP_SWITCHDESKTOP);
            if (desktop == 0) return true;
            try
            {
                var name = new char[64];
                return !GetUserObjectInformationW(desktop, UOI_NAME, name, name.Length * 2, out _) || !new string(name).TrimEnd('\0').Equals("Default", StringComparison.OrdinalIgnoreCase);
            }
            finally { CloseDesktop(desktop); }
        }
    }

    private nint Handle(CaptureSource source)
    {
        lock (gate) return handles.TryGetValue(source.TargetId, out var hwnd) && IsWindow(hwnd) ? hwnd : 0;
    }

    /// <summary>The visible frame clipped to the window rectangle that PrintWindow draws.</summary>
    private static (PhysicalRect Source, RECT Window) Area(nint hwnd)
    {
        GetWindowRect(hwnd, out var window);
        var frame = Frame(hwnd);
        int left = Math.Max(frame.Left, window.Left), top = Math.Max(frame.Top, window.Top);
        return (new PhysicalRect(left, top, Math.Min(frame.Right, window.Right) - left, Math.Min(frame.Bottom, window.Bottom) - top), window);
    }
}
