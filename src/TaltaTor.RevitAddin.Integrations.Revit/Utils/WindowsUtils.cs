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
                NativeMethods.ShowWindow(mainWindowHandle, 9);
            }

            IntPtr foregroundWindow = NativeMethods.GetForegroundWindow();
            uint foregroundProcessId = NativeMethods.GetWindowThreadProcessId(
                foregroundWindow, IntPtr.Zero);
            uint currentThreadId = NativeMethods.GetCurrentThreadId();

            if (foregroundProcessId != currentThreadId)
            {
                NativeMethods.AttachThreadInput(currentThreadId, foregroundProcessId, true);
                NativeMethods.SetForegroundWindow(mainWindowHandle);
                NativeMethods.AttachThreadInput(currentThreadId, foregroundProcessId, false);
            }
            else
            {
                NativeMethods.SetForegroundWindow(mainWindowHandle);
            }

            NativeMethods.BringWindowToTop(mainWindowHandle);
        }
    }
}
