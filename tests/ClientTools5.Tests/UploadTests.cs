/*
 * Checks the ways a scanned session's pages leave the server: uploaded as images, a PDF or a TIFF,
 * or saved to temp files under Path.GetTempPath()/clientTools and uploaded from there. Most tests
 * scan through Client.Scan, send one upload or save command whose JSON names the upload server
 * from ServerFixture, and then read the result from the fixture's Uploads folder or from the saved
 * path. Saved recovers that path by running Utils.Decrypt on the ID the server returns. One test
 * answers uploads with its own HttpListener so it can read the query string of each request.
 */
using Bradetor.Didgah.ClientTools.SocketServices;
using iTextSharp.text.pdf;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace ClientTools5.Tests
{
    [Collection("server")]
    public class UploadTests
    {
        /// <summary>
        /// The JSON fragment that sends uploads to the fixture's upload server; it is spliced into
        /// the command arguments below.
        /// </summary>
        private const string Server = "\"server\":\"" + ServerFixture.UploadServer + "\",\"uploadPath\":\"/upload?x=1\"";
        private readonly ServerFixture _fixture;

        public UploadTests(ServerFixture fixture)
        {
            _fixture = fixture;
            // xUnit builds a new instance for every test, so each one starts with useSaraff off
            // whatever an earlier test set.
            ServerFixture.Configure(false);
        }

        private string Uploaded(string fileName) => Path.Combine(_fixture.Uploads, fileName);

        /// <summary>
        /// The decrypted ID is a path relative to clientTools in the temp folder.
        /// </summary>
        private static string Saved(JToken info) => Path.Combine(Path.GetTempPath(), "clientTools", Utils.Decrypt((string)info["ID"]));

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(3)]
        public void UploadSendsThePageAsAnImage(int type)
        {
            // Index 1 is source A's blue page, so every type must upload a 450x400 image.
            using (var client = Client.Scan(0))
                Assert.True((bool)client.Json("4;upload;{\"index\":1,\"type\":" + type + ",\"filename\":\"page" + type + "\"," + Server + "}")["response"]);
            using (var page = new Bitmap(Uploaded("page" + type)))
                Assert.Equal(new Size(450, 400), page.Size);
        }

        [Fact]
        public void UploadAsPdfMergesThePartitionsOfAllPages()
        {
            using (var client = Client.Scan(2))
                Assert.True((bool)client.Json("4;uploadAsPDF;{\"filename\":\"all.pdf\"," + Server + "}")["response"]);
            // Source C holds 21 pages of 10x500, and the merged file must keep one PDF page for
            // each of them.
            Assert.Equal(21, new PdfReader(Uploaded("all.pdf")).NumberOfPages);
            // Read as text, the file must end with the PDF end marker followed by a single
            // newline.
            Assert.EndsWith("%%EOF\n", File.ReadAllText(Uploaded("all.pdf")), StringComparison.Ordinal);
        }

        [Fact]
        public void UploadAsTiffSendsTheTiff()
        {
            using (var client = Client.Scan(1))
                Assert.True((bool)client.Json("4;uploadAsTIFF;{\"filename\":\"all.tiff\"," + Server + "}")["response"]);
            using (var page = new Bitmap(Uploaded("all.tiff")))
                Assert.Equal(new Size(20, 20), page.Size);
        }

        [Fact]
        public void SavedTempFilesUploadWholeAndTheirFolderIsDeleted()
        {
            using (var client = Client.Scan(0))
            {
                var infos = (JArray)client.Json("4;saveScanToTempFile;{\"filename\":\"saved\",\"type\":0}")["response"];
                // Type 0 saves BMP files, and the second page gets "[1]" added to its name.
                Assert.Equal(new[] { "saved.bmp", "saved[1].bmp" }, infos.Select(x => (string)x["FileName"]));
                var paths = infos.Select(Saved).ToArray();
                // The bytes are read before the upload because the upload deletes the folder they
                // sit in.
                var saved = paths.Select(File.ReadAllBytes).ToArray();
                Assert.True((bool)client.Json("5;uploadTempFile;{\"filesUploadInfo\":" + infos + "," + Server + "}")["response"]);
                Assert.Equal(saved[0], File.ReadAllBytes(Uploaded("saved.bmp")));
                Assert.Equal(saved[1], File.ReadAllBytes(Uploaded("saved[1].bmp")));
                // Both pages are saved in the same folder, so checking the first page's folder is
                // enough.
                Assert.False(Directory.Exists(Path.GetDirectoryName(paths[0])));
            }
        }

        /// <summary>
        /// Encodes with the default GDI+ encoder and no encoder parameters, giving the bytes a
        /// plain save should produce.
        /// </summary>
        private static byte[] Encoded(Bitmap page, ImageFormat format)
        {
            using (var stream = new MemoryStream())
            {
                page.Save(stream, format);
                return stream.ToArray();
            }
        }

        [Fact]
        public void SavedImagesAreThePageAloneAndJpegKeepsItsQualityWhenTheSettingIsEmpty()
        {
            // With an empty Image_Quality the saved JPEG must match a default-encoder JPEG byte
            // for byte; the finally block puts the value back to "100" for the other tests.
            ConfigFileHelper.SetValueToConfig("Image_Quality", "");
            try
            {
                using (var client = Client.Scan(1))
                {
                    var bmp = Saved(client.Json("4;saveScanToTempFile;{\"filename\":\"plain\",\"type\":0}")["response"].Single());
                    var jpeg = Saved(client.Json("5;saveScanToTempFile;{\"filename\":\"plain\",\"type\":1}")["response"].Single());
                    using (var page = new Bitmap(bmp))
                    {
                        Assert.Equal(Encoded(page, ImageFormat.Bmp), File.ReadAllBytes(bmp));
                        Assert.Equal(Encoded(page, ImageFormat.Jpeg), File.ReadAllBytes(jpeg));
                    }
                }
            }
            finally
            {
                ConfigFileHelper.SetValueToConfig("Image_Quality", "100");
            }
        }

        [Fact]
        public void UploadTempFileSendsEachFileWithOnlyItsOwnTypeAndName()
        {
            var listener = new HttpListener();
            // A separate listener on port 18182 receives the uploads so the test can read each
            // request's query string.
            listener.Prefixes.Add("http://127.0.0.1:18182/");
            listener.Start();
            var fileNames = new List<string>();
            var answering = Task.Run(() =>
            {
                // Exactly two requests are expected, one for each of source A's pages; a third
                // would not be answered.
                for (int i = 0; i < 2; i++)
                {
                    var context = listener.GetContext();
                    fileNames.Add(context.Request.QueryString["ImageType"] + " " + context.Request.QueryString["FileName"]);
                    context.Response.Close();
                }
            });
            using (var client = Client.Scan(0))
            {
                // Type 3 saves PNG files.
                var infos = client.Json("4;saveScanToTempFile;{\"filename\":\"own\",\"type\":3}")["response"];
                Assert.True((bool)client.Json("5;uploadTempFile;{\"filesUploadInfo\":" + infos + ",\"server\":\"127.0.0.1:18182\",\"uploadPath\":\"/upload?x=1\"}")["response"]);
            }
            // The list is filled on the listener task, so the test waits for that task before
            // stopping the listener and reading the list.
            answering.Wait();
            listener.Stop();
            // Each upload must carry type 3 and the name of its own file only, never the other
            // page's name.
            Assert.Equal(new[] { "3 own,own.png", "3 own[1],own[1].png" }, fileNames);
        }

        [Fact]
        public void SaveScanToTempFileTiffAndPdfWriteOneFile()
        {
            using (var client = Client.Scan(1))
            {
                var tiff = client.Json("4;saveScanToTempFileTiff;{\"filename\":\"one\"}")["response"].Single();
                using (var page = new Bitmap(Saved(tiff)))
                    Assert.Equal(new Size(20, 20), page.Size);
                var pdf = client.Json("5;saveScanToTempFilePdf;{\"filename\":\"one\"}")["response"].Single();
                Assert.Equal("one.pdf", (string)pdf["FileName"]);
                // Source B has one page, so the PDF has one page.
                Assert.Equal(1, new PdfReader(Saved(pdf)).NumberOfPages);
            }
        }

        [Fact]
        public void UploadTempFileRefusesAnIdOutsideTheTempFolder()
        {
            // No scan is needed: the server must reject the request from the decrypted ID alone,
            // before anything is uploaded.
            using (var client = new Client("/ImageScanner"))
            {
                // The ID decrypts to a path that leaves the clientTools folder by "..".
                var info = "[{\"ID\":\"" + Utils.Encrypt(Path.Combine("..", "outside.bmp")) + "\",\"FileName\":\"outside.bmp\",\"FileExtension\":\".bmp\"}]";
                Assert.Equal("InvalidCommandArgumentException", (string)client.Json("1;uploadTempFile;{\"filesUploadInfo\":" + info + "," + Server + "}")["error"]["type"]);
            }
        }
    }
}
