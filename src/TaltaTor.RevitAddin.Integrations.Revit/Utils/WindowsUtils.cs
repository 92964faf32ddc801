/*
 * Brings the current process's main window to the foreground and restores it first if it is
 * minimized. Returns without doing anything when the process has no main window.
 */
using System;
using System.Diagnostics;

namespace TaltaTor.RevitAddin.Integrations.Revit.Utils
{
    internal static class WindowsUtils
    {
        internal static void FocusRevitWindow()
        {
            var process = Process.GetCurrentProcess();
            var mainWindowHandle = process.MainWindowHandle;

            if (mainWindowHandle == IntPtr.Zero)
            {
                // Revit main window not found.
                return;
            }

            if (NativeMethods.IsIconic(mainWindowHandle))
            {
                // 9 is the Win32 SW_RESTORE command, which undoes the minimize before focusing.
                NativeMethods.ShowWindow(mainWindowHandle, 9);
            }

            IntPtr foregroundWindow = NativeMethods.GetForegroundWindow();
            uint foregroundThreadId = NativeMethods.GetWindowThreadProcessId(
                foregroundWindow, IntPtr.Zero);
            uint currentThreadId = NativeMethods.GetCurrentThreadId();

            // Windows restricts foreground changes made from other threads, so input is attached
            // to the foreground window's thread for the SetForegroundWindow call and detached
            // right after.
            if (foregroundThreadId != currentThreadId)
            {
                NativeMethods.AttachThreadInput(currentThreadId, foregroundThreadId, true);
                NativeMethods.SetForegroundWindow(mainWindowHandle);
                NativeMethods.AttachThreadInput(currentThreadId, foregroundThreadId, false);
            }
            else
            {
                NativeMethods.SetForegroundWindow(mainWindowHandle);
            }

            NativeMethods.BringWindowToTop(mainWindowHandle);
        }
    }
}
