namespace DesktopGuide.Windows;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using DesktopGuide.Platform;
using static Native;

/// <summary>
/// Low-level mouse and keyboard hooks, two hotkeys and session notifications, all on one thread
/// with its own message loop. Ctrl+Alt+X is the emergency stop and Ctrl+Alt+G opens the companion.
/// Off Windows nothing starts: tracking and both hotkeys report unavailable.
/// </summary>
public sealed class WindowsActivity : IUserActivityObserver, ICompanionHotkey
{
    private const int StopHotkey = 1, CompanionHotkey = 2;
    // WTS_CONSOLE_DISCONNECT, WTS_REMOTE_DISCONNECT and WTS_SESSION_LOCK; PBT_APMSUSPEND is 4.
    private static readonly nint[] UnavailableSessionChanges = [2, 4, 7];
    private readonly ConcurrentDictionary<nint, byte> ignored = new();
    private readonly Thread? thread;
    private uint threadId;
    // The delegates stay referenced here for as long as Windows may call them.
    private readonly HookProc mouseProc, keyboardProc;
    private readonly WndProc windowProc;
    private readonly WinEventProc desktopProc;
    private nint mouseHook, keyboardHook;
    // Touched only on the hook thread.
    private long lastChecked;
    private volatile bool assistant, observation, autonomous, tracking, hotkey, companionHotkey;

    public event Action? Activity;
    public event Action? Takeover;
    public event Action? EmergencyStop;
    public event Action? SessionUnavailable;
    public event Action? Invoked;

    public WindowsActivity()
    {
        mouseProc = MouseHook;
        keyboardProc = KeyboardHook;
        windowProc = WindowMessage;
        desktopProc = (_, _, _, _, _, _, _) => Raise(SessionUnavailable);
        if (!OperatingSystem.IsWindows()) return;
        // Not disposed: a thread that starts late may still set it after the wait below gives up.
        var ready = new ManualResetEventSlim();
        thread = new Thread(() => Run(ready)) { IsBackground = true, Name = "Desktop Guide input hooks" };
        thread.Start();
        // The flags are read right after construction, so wait until the thread has set them.
        ready.Wait(TimeSpan.FromSeconds(5));
    }

    public bool IsAssistantInputActive { get => assistant; set => assistant = value; }
    public bool ObservationEnabled { get => observation; set => observation = value; }
    public bool AutonomousControlActive { get => autonomous; set => autonomous = value; }
    public bool TrackingAvailable => tracking;
    public bool HotkeyRegistered => hotkey;
    public bool CompanionHotkeyRegistered => companionHotkey;

    public void IgnoreWindow(nint handle) => ignored[handle] = 0;

    private void Run(ManualResetEventSlim ready)
    {
        threadId = GetCurrentThreadId();
        var module = GetModuleHandleW(null);
        var className = "DesktopGuideActivity" + Guid.NewGuid().ToString("N");
        var windowClass = new WNDCLASSEX { Size = (uint)Marshal.SizeOf<WNDCLASSEX>(), WndProc = Marshal.GetFunctionPointerForDelegate(windowProc), Instance = module, ClassName = className };
        RegisterClassExW(ref windowClass);
        // A hidden top-level window rather than a message-only one, because only top-level
        // windows receive the suspend broadcast.
        var window = CreateWindowExW(0, className, "", 0, 0, 0, 0, 0, 0, 0, module, 0);
        mouseHook = SetWindowsHookExW(WH_MOUSE_LL, mouseProc, module, 0);
        keyboardHook = SetWindowsHookExW(WH_KEYBOARD_LL, keyboardProc, module, 0);
        tracking = mouseHook != 0 && keyboardHook != 0;
        hotkey = RegisterHotKey(window, StopHotkey, MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, 'X');
        companionHotkey = RegisterHotKey(window, CompanionHotkey, MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, 'G');
        // 0 is NOTIFY_FOR_THIS_SESSION.
        WTSRegisterSessionNotification(window, 0);
        var desktopHook = SetWinEventHook(EVENT_SYSTEM_DESKTOPSWITCH, EVENT_SYSTEM_DESKTOPSWITCH, 0, desktopProc, 0, 0, WINEVENT_OUTOFCONTEXT);
        ready.Set();
        while (GetMessageW(out var message, 0, 0, 0) > 0)
        {
            TranslateMessage(ref message);
            DispatchMessageW(ref message);
        }
        tracking = hotkey = companionHotkey = false;
        UnhookWinEvent(desktopHook);
        WTSUnRegisterSessionNotification(window);
        UnregisterHotKey(window, StopHotkey);
        UnregisterHotKey(window, CompanionHotkey);
        UnhookWindowsHookEx(mouseHook);
        UnhookWindowsHookEx(keyboardHook);
        DestroyWindow(window);
        UnregisterClassW(className, module);
    }

    private nint WindowMessage(nint hwnd, uint message, nint wParam, nint lParam)
    {
        if (message == WM_HOTKEY) Raise(wParam == StopHotkey ? EmergencyStop : Invoked);
        else if ((message == WM_WTSSESSION_CHANGE && UnavailableSessionChanges.Contains(wParam)) || (message == WM_POWERBROADCAST && wParam == 4))
            Raise(SessionUnavailable);
        return DefWindowProcW(hwnd, message, wParam, lParam);
    }

    private nint MouseHook(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            var data = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
            if (!Assistant(data.Flags & LLMHF_INJECTED)) Learner(() => GetAncestor(WindowFromPoint(data.Point), GA_ROOT));
        }
        return CallNextHookEx(mouseHook, code, wParam, lParam);
    }

    private nint KeyboardHook(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            var data = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            // Keys go to the window in front, so typing into the app's own panels is ignored.
            if (!Assistant(data.Flags & LLKHF_INJECTED)) Learner(() => GetAncestor(GetForegroundWindow(), GA_ROOT));
        }
        return CallNextHookEx(keyboardHook, code, wParam, lParam);
    }

    /// <summary>
    /// Input is the assistant's only when Windows marks it injected while the assistant says its
    /// own input is in flight; the learner's hardware input is never injected.
    /// </summary>
    private bool Assistant(uint injected) => injected != 0 && assistant;

    /// <summary>
    /// Learner input over a window other than the ignored ones is a takeover while autonomous
    /// control is active and activity while observing. Input is looked at no more than once per
    /// 100 ms, so mouse moves neither slow the hook nor flood subscribers.
    /// </summary>
    private void Learner(Func<nint> window)
    {
        var now = Environment.TickCount64;
        if ((!autonomous && !observation) || now - lastChecked < 100) return;
        lastChecked = now;
        if (ignored.ContainsKey(window())) return;
        Raise(autonomous ? Takeover : Activity);
    }

    /// <summary>
    /// Hook callbacks must return quickly, so subscribers run on the thread pool.
    /// </summary>
    private static void Raise(Action? handler)
    {
        if (handler is not null) ThreadPool.QueueUserWorkItem(_ => handler());
    }

    public void Dispose()
    {
        if (thread is null || !thread.IsAlive) return;
        PostThreadMessageW(threadId, WM_QUIT, 0, 0);
        thread.Join(TimeSpan.FromSeconds(2));
    }
}
