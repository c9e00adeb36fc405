using System;
using System.Diagnostics;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Windows;

namespace Victoria
{
    #region SingleInstance C#
    /// <summary>
    /// SingleInstance has AlreadyRunning(), which indicates if there is a process of
    /// the same name already running and, if so, brings that process
    /// to the foreground.
    /// </summary>
    public sealed class SingleInstance
    {

        /// <summary>
        /// Indicates if for the given process, another instance is
        /// already running
        /// </summary>
        /// <returns>
        /// True or False indicating if the current process is already running
        /// </returns>
        public static bool AlreadyRunning()
        {
            bool alreadyRunning = false;

            try
            {
                Process currentProcess = Process.GetCurrentProcess();
                // Matching is by process name only, so any other program with the same executable
                // name counts as a running copy.
                var processes = Process.GetProcesses();
                foreach (Process process in processes)
                {
                    if (process.Id == currentProcess.Id)
                        continue;
                    if (process.ProcessName.Equals(currentProcess.ProcessName))
                    {
                        alreadyRunning = true;
                        IntPtr hWnd = process.MainWindowHandle;
                        // A minimized window is restored before being brought forward.
                        if (User32API.IsIconic(hWnd))
                            User32API.ShowWindow(hWnd, User32API.SW_RESTORE);
                        User32API.SetForegroundWindow(hWnd);
                        // Only the first matching process is brought forward.
                        break;
                    }
                }

            }
            catch
            {
                // An error has occured
            }
            return alreadyRunning;
        }
    }
    #endregion
}
