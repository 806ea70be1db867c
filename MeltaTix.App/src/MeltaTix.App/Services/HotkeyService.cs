using System.Runtime.InteropServices;
using System.Windows.Interop;
using MeltaTix.Core.Settings;
using MeltaTix.App.Native;
using Rigel.Shared;

namespace MeltaTix.App.Services;

/// <summary>Registers a global hotkey and raises an event when it fires.</summary>
internal sealed class HotkeyService : IDisposable
{
    private const int HotkeyId = 0x5241; // 'RA'
    private const int VkSnapshot = 0x2C;
    private readonly HwndSource _window;
    private bool _registered;
    private IDisposable? _hook;
    private volatile bool _printDown;

    public HotkeyService()
    {
        _window = new HwndSource(new HwndSourceParameters("MeltaTixHotkey") { Width = 0, Height = 0, WindowStyle = 0 });
        _window.AddHook(WndProc);
    }

    public event Action? Pressed;

    /// <summary>The registered shortcut, or null if none is held.</summary>
    public HotkeyBinding? Current { get; private set; }

    /// <summary>True when Print Screen is being taken by watching keys instead of RegisterHotKey.</summary>
    public bool UsingHook => _hook is not null;

    /// <returns>The error message, or null on success.</returns>
    public string? Register(HotkeyBinding binding)
    {
        // Clearing first means a failed or invalid binding leaves no earlier shortcut or hook
        // active, and the same id can be registered again.
        Unregister();
        if (!binding.IsValid)
            return "The shortcut needs at least one of Ctrl, Alt, Shift or Win (only Print Screen, Pause, Scroll Lock and F13–F24 work alone).";

        // MOD_NOREPEAT stops a held shortcut from sending repeated WM_HOTKEY messages.
        uint modifiers = NativeMethods.MOD_NOREPEAT;
        if (binding.Modifiers.HasFlag(HotkeyModifiers.Ctrl)) modifiers |= NativeMethods.MOD_CONTROL;
        if (binding.Modifiers.HasFlag(HotkeyModifiers.Alt)) modifiers |= NativeMethods.MOD_ALT;
        if (binding.Modifiers.HasFlag(HotkeyModifiers.Shift)) modifiers |= NativeMethods.MOD_SHIFT;
        if (binding.Modifiers.HasFlag(HotkeyModifiers.Win)) modifiers |= NativeMethods.MOD_WIN;

        if (!NativeMethods.RegisterHotKey(_window.Handle, HotkeyId, modifiers, (uint)binding.Key))
        {
            // Read right after the failed call, before logging can change the last error.
            int error = Marshal.GetLastWin32Error();
            Log.Warn($"RegisterHotKey failed for {binding} (error {error})");
            // Lightshot and some keyboard tools keep Print Screen for themselves but let a
            // low-level hook see it; taking it that way beats telling someone to uninstall.
            if (binding == HotkeyBinding.Default && InstallPrintScreenHook())
            {
                Current = binding;
                Log.Info("Print Screen is owned by another app; using the keyboard hook instead");
                return null;
            }
            return binding.Key == VkSnapshot
                ? "Print Screen is used by another app. Close Lightshot (or turn off its Print Screen key), and in Windows Settings → Accessibility → Keyboard turn off \"Use the Print screen key to open screen capture\". OneDrive and Dropbox can also take it."
                : $"{binding} is already used by Windows or another app. Choose a different shortcut.";
        }
        _registered = true;
        Current = binding;
        Log.Info($"Hotkey registered: {binding}");
        return null;
    }

    public void Unregister()
    {
        // Disposed whether or not _registered is set, because the hook fallback never sets it.
        _hook?.Dispose();
        _hook = null;
        if (!_registered) return;
        NativeMethods.UnregisterHotKey(_window.Handle, HotkeyId);
        _registered = false;
    }

    public void Dispose()
    {
        Unregister();
        _window.Dispose();
    }

    private bool InstallPrintScreenHook()
    {
        _hook = KeyboardHookHost.Subscribe(OnKey);
        return true;
    }

    /// <summary>Print Screen alone, with nothing held. The key is swallowed so Windows and other
    /// snip tools don't act on it too; the capture itself is raised once per press.</summary>
    private bool OnKey(HookKey key)
    {
        // Returning false lets the key through, so injected presses and combinations with
        // modifiers stay with Windows and other apps.
        if (key.Vk != VkSnapshot || key.Injected || AnyModifierDown())
            return false;

        if (key.Down)
        {
            // Holding Print Screen repeats key-down events; this flag raises Pressed once per
            // press until the key-up clears it.
            if (!_printDown)
            {
                _printDown = true;
                // Posted to the window's dispatcher so handlers run on its thread and the hook
                // callback never waits for them.
                _window.Dispatcher.BeginInvoke(() => Pressed?.Invoke());
            }
        }
        else
        {
            _printDown = false;
        }
        return true;
    }

    private static bool AnyModifierDown() =>
        NativeMethods.IsDown(NativeMethods.VK_CONTROL) || NativeMethods.IsDown(NativeMethods.VK_MENU)
            || NativeMethods.IsDown(NativeMethods.VK_SHIFT)
            || NativeMethods.IsDown(NativeMethods.VK_LWIN) || NativeMethods.IsDown(NativeMethods.VK_RWIN);

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == NativeMethods.WM_HOTKEY && wParam.ToInt32() == HotkeyId)
        {
            handled = true;
            Pressed?.Invoke();
        }
        return 0;
    }
}
