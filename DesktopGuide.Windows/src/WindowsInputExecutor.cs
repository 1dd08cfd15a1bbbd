namespace DesktopGuide.Windows;
using System.Runtime.InteropServices;
using DesktopGuide.Core;
using DesktopGuide.Platform;
using static Native;

/// <summary>
/// Performs one approved action through SendInput after rechecking the target on a fresh
/// capture. Outcomes: "dispatched", "not_dispatched" (nothing was sent; LastDeferralReason says
/// why) and "unknown" (Windows took only part of the input).
/// </summary>
public sealed class WindowsInputExecutor : IInputExecutor
{
    private readonly PermissionSupervisor permissions;
    private readonly IScreenCapture capture;
    private readonly IUserActivityObserver activity;
    private readonly IWindowTracker tracker;

    public WindowsInputExecutor(PermissionSupervisor permissions, IScreenCapture capture, IUserActivityObserver activity, IWindowTracker tracker)
    {
        this.permissions = permissions; this.capture = capture; this.activity = activity; this.tracker = tracker;
    }

    /// <summary>Awaited before the fresh capture, so the app can take its guide marker down.</summary>
    public Func<CancellationToken, Task>? ClearCursorAsync { get; set; }
    /// <summary>The assistant's cursor in screen pixels: phase "moving" on its way, then the action kind; last the epoch.</summary>
    public event Action<int, int, string, long>? CursorChanged;
    public event Action<long>? CursorHidden;
    public bool ReducedMotion { get; set; }
    public string? LastDeferralReason { get; private set; }

    public async Task<ActionReceipt> ExecuteAsync(LocalCapability capability, ActionProposal proposal, ScreenFrame frame, CaptureSource source, CancellationToken cancellation)
    {
        LastDeferralReason = null;
        var epoch = permissions.Epoch;
        // The capability is spent here whatever follows, so it cannot be replayed.
        var lease = permissions.Consume(capability, proposal, frame, tracker.IsForegroundAndVisible(source));
        var action = proposal.Action;
        if (action.Kind == "open_app") throw new SafetyException("Opening an application goes through the application hand-off.");
        var dispatched = false;
        try
        {
            if (ClearCursorAsync is { } clear) await clear(cancellation);
            var current = await capture.CaptureAsync(source, frame.PrivacyMasks, cancellation);
            if (!tracker.IsActionTargetCurrent(frame, current, action)) return Deferred(proposal, epoch, "The window changed after the action was approved.");
            INPUT[] inputs;
            if (action.Kind is "click" or "scroll")
            {
                current.RequireUnmaskedPoint(action.X!.Value, action.Y!.Value);
                var (x, y) = current.Geometry.Map(action.X.Value, action.Y.Value);
                await TravelAsync(x, y, action.Kind, epoch, cancellation);
                if (!tracker.IsPointVisible(source, x, y)) return Deferred(proposal, epoch, "Another window covers the target point.");
                // Positive ticks turn the wheel away from the learner (up), as Windows counts them.
                inputs = action.Kind == "click"
                    ? [Synthetic.MoveTo(x, y), Synthetic.Mouse(MOUSEEVENTF_LEFTDOWN), Synthetic.Mouse(MOUSEEVENTF_LEFTUP)]
                    : [Synthetic.MoveTo(x, y), Synthetic.Mouse(MOUSEEVENTF_WHEEL, (uint)(action.Ticks!.Value * 120))];
            }
            else inputs = action.Kind == "type" ? Synthetic.Text(action.Text!) : Synthetic.Chord(action.Chord!);
            uint sent = 0;
            activity.IsAssistantInputActive = true;
            try
            {
                permissions.ExecuteBatch(lease, current, tracker.IsForegroundAndVisible(source), () => sent = Synthetic.Send(inputs));
                // The hooks see injected input a moment after SendInput returns.
                await Task.Delay(50, CancellationToken.None);
            }
            finally { activity.IsAssistantInputActive = false; }
            if (sent == 0) return Deferred(proposal, epoch, "Windows refused the input.");
            dispatched = true;
            return new ActionReceipt(proposal.Id, sent == inputs.Length ? "dispatched" : "unknown", epoch);
        }
        finally
        {
            if (!dispatched) CursorHidden?.Invoke(epoch);
        }
    }

    private ActionReceipt Deferred(ActionProposal proposal, long epoch, string reason)
    {
        LastDeferralReason = reason;
        return new ActionReceipt(proposal.Id, "not_dispatched", epoch);
    }

    /// <summary>
    /// Shows the assistant's cursor travelling from the system cursor to the target, then resting
    /// on it with the action's phase; reduced motion shows only the resting cursor.
    /// </summary>
    private async Task TravelAsync(int x, int y, string phase, long epoch, CancellationToken cancellation)
    {
        Synthetic.CursorPosition(out var start);
        for (var step = 1; !ReducedMotion && step < 10; step++)
        {
            CursorChanged?.Invoke(start.X + (x - start.X) * step / 10, start.Y + (y - start.Y) * step / 10, "moving", epoch);
            await Task.Delay(20, cancellation);
        }
        CursorChanged?.Invoke(x, y, phase, epoch);
    }

    public void ReleaseHeldControls()
    {
        var held = Synthetic.Held();
        if (held.Length == 0) return;
        activity.IsAssistantInputActive = true;
        try { Synthetic.Send(held); }
        finally { activity.IsAssistantInputActive = false; }
    }
}

/// <summary>SendInput events, and the keys or buttons left down when Windows took only part of a batch.</summary>
internal static class Synthetic
{
    private static readonly Dictionary<(uint Type, ushort Key, ushort Scan, uint Button), INPUT> held = [];

    /// <summary>Virtual keys for each chord InputAction allows; arrows, Home and End are extended keys.</summary>
    internal static readonly IReadOnlyDictionary<string, (ushort Key, bool Extended)[]> Chords = new Dictionary<string, (ushort, bool)[]>
    {
        ["Ctrl+A"] = [(0x11, false), (0x41, false)],
        ["Ctrl+C"] = [(0x11, false), (0x43, false)],
        ["Ctrl+S"] = [(0x11, false), (0x53, false)],
        ["Escape"] = [(0x1B, false)],
        ["Tab"] = [(0x09, false)],
        ["Enter"] = [(0x0D, false)],
        ["Backspace"] = [(0x08, false)],
        ["End"] = [(0x23, true)],
        ["Home"] = [(0x24, true)],
        ["Left"] = [(0x25, true)],
        ["Up"] = [(0x26, true)],
        ["Right"] = [(0x27, true)],
        ["Down"] = [(0x28, true)],
    };

    /// <summary>Presses the chord's keys in order and releases them in reverse.</summary>
    internal static INPUT[] Chord(string chord)
    {
        var keys = Chords.TryGetValue(chord, out var found) ? found : throw new SafetyException("Unsupported key chord");
        return [.. keys.Select(k => Key(k.Key, 0, k.Extended ? KEYEVENTF_EXTENDEDKEY : 0)),
            .. keys.Reverse().Select(k => Key(k.Key, 0, KEYEVENTF_KEYUP | (k.Extended ? KEYEVENTF_EXTENDEDKEY : 0)))];
    }

    /// <summary>Each UTF-16 unit as a Unicode key press, so the keyboard layout plays no part.</summary>
    internal static INPUT[] Text(string text) =>
        [.. text.SelectMany(c => new[] { Key(0, c, KEYEVENTF_UNICODE), Key(0, c, KEYEVENTF_UNICODE | KEYEVENTF_KEYUP) })];

    internal static INPUT Key(ushort key, ushort scan, uint flags) =>
        new() { Type = INPUT_KEYBOARD, Data = new InputUnion { Key = new KEYBDINPUT { Vk = key, Scan = scan, Flags = flags } } };

    internal static INPUT Mouse(uint flags, uint data = 0, int x = 0, int y = 0) =>
        new() { Type = INPUT_MOUSE, Data = new InputUnion { Mouse = new MOUSEINPUT { Dx = x, Dy = y, MouseData = data, Flags = flags } } };

    /// <summary>
    /// An absolute move to a screen pixel. Absolute coordinates run 0..65535 across the virtual
    /// desktop, which spans every monitor and may start left of or above zero.
    /// </summary>
    internal static INPUT MoveTo(int x, int y)
    {
        int left = GetSystemMetrics(SM_XVIRTUALSCREEN), top = GetSystemMetrics(SM_YVIRTUALSCREEN);
        int width = Math.Max(2, GetSystemMetrics(SM_CXVIRTUALSCREEN)), height = Math.Max(2, GetSystemMetrics(SM_CYVIRTUALSCREEN));
        return Mouse(MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE | MOUSEEVENTF_VIRTUALDESK, 0,
            (int)Math.Round((x - left) * 65535.0 / (width - 1)), (int)Math.Round((y - top) * 65535.0 / (height - 1)));
    }

    public static void CursorPosition(out POINT point) => GetCursorPos(out point);

    /// <summary>Sends the events and remembers which presses Windows took without their release.</summary>
    internal static uint Send(INPUT[] inputs)
    {
        var sent = SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
        lock (held)
        {
            foreach (var input in inputs.Take((int)sent))
            {
                if (input.Type == INPUT_KEYBOARD)
                {
                    var key = (INPUT_KEYBOARD, input.Data.Key.Vk, input.Data.Key.Scan, 0u);
                    if ((input.Data.Key.Flags & KEYEVENTF_KEYUP) != 0) held.Remove(key);
                    else held[key] = Key(input.Data.Key.Vk, input.Data.Key.Scan, input.Data.Key.Flags | KEYEVENTF_KEYUP);
                }
                else if ((input.Data.Mouse.Flags & MOUSEEVENTF_LEFTDOWN) != 0) held[(INPUT_MOUSE, 0, 0, MOUSEEVENTF_LEFTUP)] = Mouse(MOUSEEVENTF_LEFTUP);
                else if ((input.Data.Mouse.Flags & MOUSEEVENTF_LEFTUP) != 0) held.Remove((INPUT_MOUSE, 0, 0, MOUSEEVENTF_LEFTUP));
            }
        }
        return sent;
    }

    /// <summary>The releases for everything still held, forgetting them.</summary>
    internal static INPUT[] Held()
    {
        lock (held)
        {
            var releases = held.Values.ToArray();
            held.Clear();
            return releases;
        }
    }
}
