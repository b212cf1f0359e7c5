using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SnapToolsWPF.utils;

/// <summary>
/// Low-level keyboard hook (WH_KEYBOARD_LL) that calls onKeyDown when its key goes down. The hook
/// is set and removed on the WPF dispatcher thread, whose message loop serves it.
/// </summary>
internal class KeyListener
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;

    private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string lpModuleName);

    private readonly Keys key;
    private readonly Action onKeyDown;
    // Held in a field so the delegate given to Windows is not collected.
    private readonly LowLevelKeyboardProc proc;
    private IntPtr hook = IntPtr.Zero;

    public KeyListener(Keys key, Action onKeyDown)
    {
        this.key = key;
        this.onKeyDown = onKeyDown;
        proc = HookCallback;
    }

    public void Add()
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            if (hook == IntPtr.Zero)
            {
                hook = SetWindowsHookEx(WH_KEYBOARD_LL, proc, GetModuleHandle(null), 0);
            }
        });
    }

    public void Remove()
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            if (hook != IntPtr.Zero)
            {
                UnhookWindowsHookEx(hook);
                hook = IntPtr.Zero;
            }
        });
    }

    private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        // The first field of KBDLLHOOKSTRUCT is the virtual-key code.
        if (nCode >= 0 && (wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN) && Marshal.ReadInt32(lParam) == (int)key)
        {
            onKeyDown();
        }
        return CallNextHookEx(hook, nCode, wParam, lParam);
    }
}
