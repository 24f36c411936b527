using Bradetor.Didgah.ClientTools.SocketServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using WebSocketSharp.Server;

namespace Bradetor.Didgah.ClientTools
{
    /// <summary>
    /// The start: the per-user settings file, one main window that every socket gets as its parent,
    /// and the WebSocket server on localhost port 8181, which stops when the window closes.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            ConfigFileHelper.CreateConfigFile(Application.ExecutablePath);
            var mainForm = new Form { Text = "ClientTools5" };
            var server = StartServer(mainForm, CreateLog());
            mainForm.FormClosed += (sender, e) => server.Stop();
            Application.Run(mainForm);
        }

        /// <summary>
        /// Starts the server with its three services; it is secure (wss) when ConfigBasedCertificate
        /// is true, with the certificate file named relative to the program's folder.
        /// </summary>
        public static WebSocketServer StartServer(Form mainForm, Action<List<string>> log)
        {
            bool secure;
            bool.TryParse(ConfigFileHelper.GetValueFromConfig("ConfigBasedCertificate"), out secure);
            var server = new WebSocketServer((secure ? "wss" : "ws") + "://localhost:8181");
            if (secure)
            {
                server.SslConfiguration.ServerCertificate = new X509Certificate2(
                    Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), ConfigFileHelper.GetValueFromConfig("ConfigBasedCertificateFileName")),
                    ConfigFileHelper.GetValueFromConfig("ConfigBasedCertificatePassword"));
                server.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
            }
            server.AddWebSocketService("/ImageScanner", () => new ImageScannerSocket(mainForm, log));
            server.AddWebSocketService<VersionInfoSocket>("/VersionInfo");
            server.AddWebSocketService("/WordService", () => new WordServiceSocket(mainForm, log));
            server.Start();
            return server;
        }

        /// <summary>
        /// Appends the lines to ClientTools5.log when LoggingEnabled was true at start; the sockets
        /// call it from their own threads.
        /// </summary>
        private static Action<List<string>> CreateLog()
        {
            bool loggingEnabled;
            bool.TryParse(ConfigFileHelper.GetValueFromConfig("LoggingEnabled"), out loggingEnabled);
            var logPath = Path.Combine(ConfigFileHelper.GetTempDirectory(), "ClientTools5.log");
            var sync = new object();
            return lines =>
            {
                if (loggingEnabled)
                    lock (sync)
                        File.AppendAllLines(logPath, lines);
            };
        }
    }
}
