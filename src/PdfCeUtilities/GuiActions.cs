/*
 * Shuts down running GUI processes of three fixed executable names. Each main window first gets a
 * private close message, and only processes still alive after two seconds are killed. Results are
 * only logged, because the action always returns Success.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Diagnostics;

namespace PdfCeUtilities
{
    public class GuiActions
    {
        private const uint WM_USER = 0x0400;
        /// <summary>
        /// 0x0400 + 3 = 0x0403, a private message in the WM_USER range that is sent to the GUI
        /// windows as the graceful close request.
        /// </summary>
        private const uint WM_USER_EXIT = WM_USER + 3;

        // imports to close the GUI gracefully
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern int SendMessage(IntPtr hWnd, int wMsg, IntPtr wParam, IntPtr lParam);

        [CustomAction]
        public static ActionResult CloseGuiProcesses(Session session)
        {
            session.Log("Closing GUI.");

            foreach (string processName in new string[] { "PDF_Compressor", "MaestroUI", "PremierCOMPRESSION" })
            {
                Process[] processes = Process.GetProcessesByName(processName);
                session.Log("Found {0} GUI processes '{1}'", processes.Length, processName);

                foreach (Process process in processes)
                {
                    // The handle is zero when the process has no main window. Such a process gets
                    // no message and goes straight to the Kill step.
                    IntPtr handle = process.MainWindowHandle;

                    if (handle != IntPtr.Zero)
                    {
                        session.Log("Sending close signal...");
                        // SendMessage blocks until the window has handled the message. The wait
                        // then gives the process up to 2000 ms to exit.
                        SendMessage(handle, (int)WM_USER_EXIT, IntPtr.Zero, IntPtr.Zero);
                        process.WaitForExit(2000);
                    }

                    if (!process.HasExited)
                    {
                        session.Log("Process {0} still running, trying to kill...", processName);
                        try
                        {
                            process.Kill();
                        }
                        catch
                        {
                            // ignore case: process has ended, or could not be killed, still try to continue this job..
                        }
                        // Kill is asynchronous, so the process gets another 2000 ms before
                        // HasExited is checked again for the log line.
                        process.WaitForExit(2000);
                    }

                    if (process.HasExited)
                    {
                        session.Log("Process {0} has exited.", processName);
                    }
                    else
                    {
                        session.Log("Process {0} still running. Giving up.", processName);
                    }
                }
            }

            return ActionResult.Success;
        }
    }
}
