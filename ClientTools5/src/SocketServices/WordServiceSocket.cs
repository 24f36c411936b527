/*
 * Opens a Word document from a web address on request and brings Word's window to the front. For
 * "editDocument" it logs progress through the supplied callback and starts WINWORD.exe with the
 * address. If that start throws, it falls back to the executable path registered under App Paths.
 * It then waits for the window to be ready, maximizes and focuses it, and replies true. Addresses
 * without an http or https scheme raise InvalidWordFileUrlException, and other commands raise
 * InvalidCommandException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WebSocketSharp;
using System.Windows.Forms;
using TwainDotNet;
using System.IO.Compression;
using System.Runtime.InteropServices;
using WebSocketSharp.Server;
using Microsoft.Win32;
using System.Threading;

namespace Bradetor.Didgah.ClientTools.SocketServices
{
    public class WordServiceSocket : TrackableWebSocketBehavior
    {
        /// <summary>
        /// Win32 ShowWindow command value that shows the window maximized.
        /// </summary>
        private const int SHOW_MAXIMIZED = 3;
        private Form _ParentForm;
        /// <summary>
        /// Receives each log line, wrapped in a one-item list per call.
        /// </summary>
        private Action<List<string>> _OnLogsUpdated;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        public WordServiceSocket(Form ParentForm, Action<List<string>> OnLogsUpdated)
        {
            this._ParentForm = ParentForm;
            this._OnLogsUpdated = OnLogsUpdated;
        }
        protected override void OnMessage(MessageWithResponseEventArgs e)
        {
            switch (e.Command)
            {
                case "editDocument":
                    {
                        _OnLogsUpdated(new List<string>() { "editDocument" });
                        // The action is built and then run at once on the same thread, so the
                        // reply is sent only after Word's window is up.
                        Action editDocumentAction = () =>
                        {
                            _OnLogsUpdated(new List<string>() { "openWordApplication" });
                            dynamic documentUrl;
                            try
                            {
                                documentUrl = e.CommandArgs.ToString();

                            }
                            catch (Exception ce)
                            {
                                _OnLogsUpdated(new List<string>() { "error: " + ce.Message });
                            }

                            // The whole address, path and query included, is lower-cased before
                            // the scheme check and before it is passed to Word.
                            documentUrl = e.CommandArgs.ToString().ToLower();

                            _OnLogsUpdated(new List<string>() { "documentUrl: " + documentUrl });
                            if (documentUrl.StartsWith("http://") || documentUrl.StartsWith("https://"))
                            {
                                System.Diagnostics.Process proc = new System.Diagnostics.Process();
                                proc.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Minimized;
                                proc.StartInfo.FileName = "WINWORD.exe";
                                // Double quotes are removed and the address is wrapped in quotes,
                                // so it reaches Word as one argument even when it contains spaces.
                                proc.StartInfo.Arguments = "\"" + documentUrl.Replace("\"", "") + "\"";

                                IntPtr mainWindowHandle;
                                try
                                {
                                    proc.Start();
                                    _OnLogsUpdated(new List<string>() { "start with WINWORD" });
                                }
                                catch
                                {
                                    try
                                    {
                                        // Reads the default value of the HKLM App Paths key for
                                        // winword.exe, which holds Word's full executable path.
                                        RegistryKey registryApp = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\winword.exe");
                                        string winwordPath = registryApp.GetValue("").ToString();

                                        System.Diagnostics.Process winwordPathProc = new System.Diagnostics.Process();
                                        winwordPathProc.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Minimized;
                                        winwordPathProc.StartInfo.FileName = winwordPath;
                                        winwordPathProc.StartInfo.Arguments = "\"" + documentUrl.Replace("\"", "") + "\"";
                                        _OnLogsUpdated(new List<string>() { winwordPath });
                                        winwordPathProc.Start();
                                        // The fallback process replaces proc, so the window wait
                                        // below watches the process that did start.
                                        proc = winwordPathProc;
                                        _OnLogsUpdated(new List<string>() { "start with winwordPath" });
                                    }
                                    catch (Exception ce)
                                    {
                                        MessageBox.Show(ce.Message);
                                    }
                                }

                                // Polls every 100 ms until the process has a main window.
                                while (proc.MainWindowHandle == IntPtr.Zero)
                                {
                                    Thread.Sleep(100);
                                }

                                // Keeps waiting, refreshing process data each time, while the
                                // title is empty or still contains "opening", so maximizing
                                // happens only after the title changes.
                                while (string.IsNullOrEmpty(proc.MainWindowTitle) || proc.MainWindowTitle.ToLower().Contains("opening"))
                                {
                                    Thread.Sleep(100);
                                    proc.Refresh();
                                }

                                mainWindowHandle = proc.MainWindowHandle;
                                ShowWindow(mainWindowHandle, SHOW_MAXIMIZED);
                                // Maximizes first, then brings the window to the foreground before
                                // the success reply.
                                SetForegroundWindow(mainWindowHandle);
                                e.SendResponse(true);
                            }
                            else
                            {
                                ThrowException(new InvalidWordFileUrlException());
                            }
                        };
                        editDocumentAction();
                        break;
                    }
                default:
                    ThrowException(new InvalidCommandException());
                    break;
            }

        }

    }
}
