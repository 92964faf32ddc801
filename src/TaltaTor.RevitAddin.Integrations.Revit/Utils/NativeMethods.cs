/*
 * Win32 imports from user32 and kernel32 for restoring a minimized window and bringing it to the
 * foreground. Windows often refuses SetForegroundWindow unless the calling thread's input is
 * attached to the foreground window's thread, which is what the thread-id and AttachThreadInput
 * imports allow.
 */
using System;
using System.Runtime.InteropServices;

namespace TaltaTor.RevitAddin.Integrations.Revit.Utils
{
    internal static class NativeMethods
    {
        [DllImport("user32.dll")]
        internal static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        internal static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        internal static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        internal static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr lpdwProcessId);

        [DllImport("kernel32.dll")]
        internal static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        internal static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        [DllImport("user32.dll")]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        internal static extern bool BringWindowToTop(IntPtr hWnd);
    }
}
