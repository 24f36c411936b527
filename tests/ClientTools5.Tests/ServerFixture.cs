/*
 * Starts the servers these tests talk to and gives them a client that waits for each reply. The
 * constructor writes PNG pages for sources A, B and C into a fresh temp folder and points
 * TWAIN_SOURCES at it. It starts the upload server on port 18181, which writes into Uploads. It
 * then blocks until Program.StartServer has run on an STA form thread. Client pairs each frame it
 * sends with the next message it receives, so a test must send its frames one at a time and expect
 * exactly one reply to each.
 */
using Bradetor.Didgah.ClientTools;
using Bradetor.Didgah.ClientTools.SocketServices;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WebSocketSharp;
using WebSocketSharp.Server;
using Xunit;

namespace ClientTools5.Tests
{
    /// <summary>
    /// Every test class marked [Collection("server")] shares one ServerFixture, so the servers
    /// start once and those tests do not run in parallel.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }

    /// <summary>
    /// Runs the main window's message loop on an STA thread and starts the server through
    /// Program.StartServer, over a stand-in device of three sources: A (a small red page, then a
    /// blue page whose BMP needs two upload chunks), B (one green page), C (21 pages, each too tall to
    /// share a PDF page).
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        public const string UploadServer = "127.0.0.1:18181";
        /// <summary>
        /// A new GUID name on each run keeps uploads from earlier runs out of the tests' checks.
        /// </summary>
        public readonly string Uploads = Path.Combine(Path.GetTempPath(), "uploads-" + Guid.NewGuid().ToString("N"));
        public readonly string Sources = Path.Combine(Path.GetTempPath(), "sources-" + Guid.NewGuid().ToString("N"));
        private Form _mainForm;
        private WebSocketServer _server;

        public ServerFixture()
        {
            ConfigFileHelper.CreateConfigFile(typeof(Program).Assembly.Location);
            Page("A/1.png", 40, 30, Color.Red);
            Page("A/2.png", 450, 400, Color.Blue);
            Page("B/1.png", 20, 20, Color.Lime);
            for (int i = 0; i < 21; i++)
                Page("C/" + i.ToString("00") + ".png", 10, 500, Color.Gray);
            Environment.SetEnvironmentVariable("TWAIN_SOURCES", Sources);
            // Passes only the port part of UploadServer, 18181, together with the folder the
            // upload server writes into.
            Task.Run(() => global::UploadServer.Program.Main(new[] { UploadServer.Split(':')[1], Uploads }));

            var started = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                _mainForm = new Form { Text = "ClientTools5" };
                // The server is started from Load, so StartServer runs on the UI thread once the
                // form is being shown.
                _mainForm.Load += (sender, e) =>
                {
                    _server = Program.StartServer(_mainForm, lines => { });
                    // Releases the constructor, which is waiting below until the server has been
                    // started.
                    started.Set();
                };
                Application.Run(_mainForm);
            });
            // The window's message loop runs on an STA thread; as a background thread it does not
            // keep the test process alive.
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            started.Wait();
        }

        private void Page(string name, int width, int height, Color color)
        {
            var path = Path.Combine(Sources, name);
            // Creates the source's subfolder (A, B or C) before the page is saved into it.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var page = new Bitmap(width, height))
            {
                using (var graphics = Graphics.FromImage(page))
                    graphics.Clear(color);
                page.Save(path);
            }
        }

        /// <summary>
        /// Writes each flag as lowercase "true" or "false"; the tests call this before scanning so
        /// the server reads the new values.
        /// </summary>
        public static void Configure(bool useSaraff, bool inMemoryScan = true, bool setCapabilities = true)
        {
            ConfigFileHelper.SetValueToConfig("Scanner_UseSaraff", useSaraff.ToString().ToLower());
            ConfigFileHelper.SetValueToConfig("Scanner_InMemoryScan", inMemoryScan.ToString().ToLower());
            ConfigFileHelper.SetValueToConfig("Scanner_SetCapabilities", setCapabilities.ToString().ToLower());
        }

        public void Dispose()
        {
            // Stops only the websocket server; the form thread ends with the process because it is
            // a background thread.
            _server.Stop();
        }
    }

    /// <summary>A websocket-sharp client that waits for each reply of the server.</summary>
    public sealed class Client : IDisposable
    {
        private readonly WebSocket _socket;
        /// <summary>
        /// OnMessage runs on the socket's own thread, so replies are queued here and Send takes
        /// them in arrival order.
        /// </summary>
        private readonly BlockingCollection<MessageEventArgs> _messages = new BlockingCollection<MessageEventArgs>();

        public Client(string path)
        {
            _socket = new WebSocket("ws://localhost:8181" + path);
            _socket.OnMessage += (sender, e) => _messages.Add(e);
            _socket.Connect();
        }

        public MessageEventArgs Send(string frame)
        {
            _socket.Send(frame);
            MessageEventArgs message;
            // Waits up to 30 seconds for the next reply and fails the test, naming the frame, if
            // none arrives.
            Assert.True(_messages.TryTake(out message, 30000), "no reply to " + frame);
            return message;
        }

        public JObject Json(string frame) => JObject.Parse(Send(frame).Data);

        /// <summary>The page that the server pushed as a JPEG frame.</summary>
        public Bitmap Page(string frame)
        {
            var message = Send(frame);
            // On a text reply the test fails with that text, which is usually the server's error
            // JSON.
            Assert.True(message.IsBinary, message.Data);
            // The MemoryStream is left open because a Bitmap needs its source stream for as long
            // as the bitmap is used.
            return new Bitmap(new MemoryStream(message.RawData));
        }

        /// <summary>Opens an ImageScanner session and scans the source at the given index.</summary>
        public static Client Scan(int sourceIndex)
        {
            var client = new Client("/ImageScanner");
            // A new session must start with no pages.
            Assert.Equal(0, (int)client.Json("1;getSettings")["response"]["ImageCount"]);
            client.Json("2;setSettings;{\"pixelType\":2,\"useSSL\":false,\"resolution\":200,\"sourceIndex\":" + sourceIndex + ",\"duplex\":false,\"showUI\":false}");
            // The scan reply is a page frame that is only consumed here, so that the next Send
            // gets the next reply.
            client.Page("3;scan").Dispose();
            return client;
        }

        public int ImageCount => (int)Json("9;getSettings")["response"]["ImageCount"];

        public void Dispose()
        {
            _socket.Close();
        }
    }
}
