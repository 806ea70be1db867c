using System.Diagnostics;
using System.Runtime.InteropServices;

namespace MeltaTix.App.Native;

/// <summary>One key as the low-level keyboard hook sees it.</summary>
internal readonly record struct HookKey(int Vk, bool Down, bool Injected);

/// <summary>
/// A low-level keyboard hook (WH_KEYBOARD_LL) shared by its subscribers: installed with the first
/// subscription and removed with the last. A subscriber returning true swallows the key. It must be
/// used from a thread with a message loop (the UI thread).
/// </summary>
internal static class KeyboardHookHost
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100, WM_SYSKEYDOWN = 0x0104;
    private const int LLKHF_INJECTED = 0x10;

    private static readonly List<Func<HookKey, bool>> Handlers = [];
    private static readonly HookProc Proc = OnKey; // kept alive for as long as the hook
    private static nint _hook;

    private delegate nint HookProc(int code, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct KbdLlHookStruct
    {
        public uint VkCode, ScanCode, Flags, Time;
        public nint ExtraInfo;
    }

    public static IDisposable Subscribe(Func<HookKey, bool> handler)
    {
        Handlers.Add(handler);
        if (_hook == 0)
        {
            using var module = Process.GetCurrentProcess().MainModule!;
            _hook = SetWindowsHookEx(WH_KEYBOARD_LL, Proc, GetModuleHandle(module.ModuleName), 0);
            if (_hook == 0) Rigel.Shared.Log.Warn($"The keyboard hook could not be installed (error {Marshal.GetLastWin32Error()})");
        }
        return new Subscription(handler);
    }

    private static nint OnKey(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            var data = Marshal.PtrToStructure<KbdLlHookStruct>(lParam);
            var key = new HookKey((int)data.VkCode, wParam is WM_KEYDOWN or WM_SYSKEYDOWN, (data.Flags & LLKHF_INJECTED) != 0);
            var swallow = false;
            foreach (var handler in Handlers.ToList()) swallow |= handler(key);
            if (swallow) return 1;
        }
        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    private sealed class Subscription(Func<HookKey, bool> handler) : IDisposable
    {
        public void Dispose()
        {
            Handlers.Remove(handler);
            if (Handlers.Count == 0 && _hook != 0)
            {
                UnhookWindowsHookEx(_hook);
                _hook = 0;
            }
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, HookProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? lpModuleName);
}
