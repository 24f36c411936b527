/*
 * Serves a WebSocket endpoint through which a client drives a TWAIN scanner and manages the pages
 * it returns. In OnOpen, each connection gets an ImageScannerSession keyed by its ID, and OnClose
 * removes it. OnMessage runs named commands against the session of the current connection. Scanner
 * enumeration, scanning and config changes are queued onto the parent form's thread with
 * BeginInvoke, while edits, exports and uploads run on the calling thread. Pages go back to the
 * client as JPEG previews, and they are exported as single images, a multipage TIFF or a
 * partitioned PDF. Exports are either uploaded in chunks over HTTP(S) or written under a temp
 * folder for a later uploadTempFile command.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using WebSocketSharp;
using WebSocketSharp.Server;
using Bradetor.Didgah.ClientTools.TWAINScanner.ScanData;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.Diagnostics;
using System.Reflection;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Net.Security;

namespace Bradetor.Didgah.ClientTools.SocketServices
{
    /// <summary>
    /// The session dictionary and the scanner component are instance fields, and every command
    /// reaches them through CurrentScannerSession and _ScannerComponent. OnOpen must have run for a
    /// connection before it sends any command, because CurrentScannerSession indexes the dictionary
    /// by ID.
    /// </summary>
    public class ImageScannerSocket : TrackableWebSocketBehavior
    {
        #region Properties
        /// <summary>
        /// Partition size passed to Utils.SplitList when building a PDF, so pages are rendered into
        /// several smaller PDFs before Utils.MergePDFFiles joins them.
        /// </summary>
        private const int PDF_CREATION_PARTITION_SIZE = 20;

        /// <summary>
        /// Export quality used by createImageFrom and the PDF builder. setSettings reloads it from
        /// Image_Quality and clamps it to 10..100. At exactly 100, createImageFrom saves without a
        /// quality parameter.
        /// </summary>
        private int imageQuality = 100;
        private Form _ParentForm;
        /// <summary>
        /// One entry per open connection, keyed by connection ID. OnOpen adds the entry and OnClose
        /// removes it.
        /// </summary>
        private Dictionary<string, ImageScannerSession> _ScannerSessions;
        /// <summary>
        /// Handed only to SaraffScanner when that implementation is chosen.
        /// </summary>
        private Container _ComponentContainer;
        /// <summary>
        /// Rebuilt by getSettings when the session holds no scans, and by setAppConfig, so a
        /// changed Scanner_UseSaraff value selects the other implementation.
        /// </summary>
        private TWAINScanner.IScannerComponent _ScannerComponent;
        /// <summary>
        /// Receives scanner log lines after each scan, and an error line with the stack trace when
        /// a command fails.
        /// </summary>
        private Action<List<string>> _OnLogsUpdated;
        #endregion

        #region Constructor
        /// <summary>
        /// _ParentForm and _ComponentContainer are assigned before CreateScannerComponent runs
        /// because the scanner constructors receive them. Reordering these lines would pass nulls.
        /// </summary>
        public ImageScannerSocket(Form ParentForm, Action<List<string>> OnLogsUpdated)
            : base()
        {
            _ParentForm = ParentForm;
            _ScannerSessions = new Dictionary<string, ImageScannerSession>();
            _ComponentContainer = new Container();
            _ScannerComponent = CreateScannerComponent();
            _OnLogsUpdated = OnLogsUpdated;
            // Previews always use the JPEG encoder at quality 50, independent of imageQuality.
            // First throws if no JPEG encoder is installed.
            _DisplayImageEncoder = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            _DisplayImageEncoderParams = new EncoderParameters { Param = new[] { new EncoderParameter(Encoder.Quality, 50L) } };
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Throws KeyNotFoundException for a connection whose session was never added or has
        /// already been removed in OnClose.
        /// </summary>
        protected ImageScannerSession CurrentScannerSession
        {
            get
            {
                return _ScannerSessions[ID];
            }
        }

        /// <summary>
        /// Encodes a bitmap with the fixed preview encoder into a byte array for Send. On failure
        /// it reports through ThrowException and returns null.
        /// </summary>
        protected byte[] GetDisplayImage(Bitmap bmp)
        {
            try
            {
                byte[] data = null;
                using (MemoryStream ms = new MemoryStream())
                {
                    bmp.Save(ms, _DisplayImageEncoder, _DisplayImageEncoderParams);
                    ms.Flush();
                    data = ms.ToArray();
                    ms.Close();
                }
                return data;
            }
            catch (Exception ex)
            {
                ThrowException(ex);
                return null;
            }
        }

        /// <summary>
        /// Reads Scanner_UseSaraff from config. If the value is missing or not a boolean, TryParse
        /// sets useSaraff to false, overriding the initial true, so TwainDotNetScanner is created.
        /// </summary>
        protected virtual TWAINScanner.IScannerComponent CreateScannerComponent()
        {
            bool useSaraff = true;
            bool.TryParse(ConfigFileHelper.GetValueFromConfig("Scanner_UseSaraff"), out useSaraff);
            if (useSaraff)
                return new TWAINScanner.SaraffScanner(_ParentForm, _ComponentContainer);
            else
                return new TWAINScanner.TwainDotNetScanner(_ParentForm);
            
        }

        /// <summary>
        /// CommandArgs is dynamic, so a missing or mistyped property fails only at runtime. The
        /// outer catch reports that failure with ThrowException and logs the message and stack
        /// trace through _OnLogsUpdated.
        /// </summary>
        protected override void OnMessage(WebSocketSharp.Server.MessageWithResponseEventArgs e)
        {
            try
            {
                switch (e.Command)
                {
                    case "getVersion":

                        e.SendResponse(Assembly.GetEntryAssembly().GetName().Version.ToString());
                        break;
                    case "getSettings":
                        // Runs on the form's thread. With no pages held, the component is disposed
                        // and rebuilt before its sources are listed. With pages present, the
                        // existing component is kept.
                        Action getSettingAction = () =>
                        {
                            try
                            {
                                if (CurrentScannerSession.Scans.Count == 0)
                                {
                                    _ScannerComponent.Dispose();
                                    _ScannerComponent = CreateScannerComponent();
                                }                               
                                var sources = _ScannerComponent.GetSources();
                                e.SendResponse(new
                                {
                                    CurrentIndex = CurrentScannerSession.CurrentIndex,
                                    ImageCount = CurrentScannerSession.Scans.Count,
                                    Sources = sources
                                });

                            }
                            catch (TWAINScanner.ScannerNotInstalledException ex)
                            {
                                ThrowException(ex);
                            }
                            catch (Exception ex)
                            {
                                // The fixed prefix is joined directly to the inner message with no
                                // separator.
                                ThrowException(new Exception("generic scanner error" + ex.Message));
                            }
                        };
                        // BeginInvoke returns immediately, so the response is sent later from the
                        // UI thread. Exceptions raised inside the action are handled by its own
                        // catches, not by the outer catch of OnMessage.
                        _ParentForm.BeginInvoke(getSettingAction);

                        break;
                    case "setSettings":
                        CurrentScannerSession.ScanSettings.PixelType = e.CommandArgs.pixelType;
                        CurrentScannerSession.ScanSettings.UseSSL = e.CommandArgs.useSSL;
                        CurrentScannerSession.ScanSettings.Resolution = e.CommandArgs.resolution;
                        CurrentScannerSession.ScanSettings.SelectedSourceIndex = e.CommandArgs.sourceIndex;


                        // Same TryParse rule as CreateScannerComponent: a missing or invalid value
                        // yields false, not the initial true.
                        bool enableInMemoryScan = true;
                        bool enableSettingCapabilities = true;
                        bool.TryParse(ConfigFileHelper.GetValueFromConfig("Scanner_InMemoryScan"), out enableInMemoryScan);
                        bool.TryParse(ConfigFileHelper.GetValueFromConfig("Scanner_SetCapabilities"), out enableSettingCapabilities);
                        // Falls back to 100 on a non-numeric value, then clamps: 5 becomes 10 and
                        // 150 becomes 100. The value sits in a field, so later uploads and
                        // temp-file saves use whatever the last setSettings loaded.
                        if (!int.TryParse(ConfigFileHelper.GetValueFromConfig("Image_Quality"), out imageQuality)) imageQuality = 100;
                        if (imageQuality > 100) imageQuality = 100;
                        if (imageQuality < 10) imageQuality = 10;
                        CurrentScannerSession.ScanSettings.Duplex = e.CommandArgs.duplex;
                        CurrentScannerSession.ScanSettings.ShowUI = e.CommandArgs.showUI;
                        CurrentScannerSession.ScanSettings.InMemoryScan = enableInMemoryScan;
                        CurrentScannerSession.ScanSettings.SetCapabilities = enableSettingCapabilities;
                        e.SendResponse(true);
                        break;
                    case "setIndex":
                        // A null argument selects index 0. The index is compared only against
                        // Count - 1: with 3 scans, 2 is accepted and 3 raises
                        // InvalidCommandArgumentException.
                        int index = e.CommandArgs == null ? 0 : (int)e.CommandArgs;
                        if (index <= CurrentScannerSession.Scans.Count - 1)
                        {
                            CurrentScannerSession.CurrentIndex = index;
                            FireImageChangedEvent();
                        }
                        else
                        {
                            ThrowException(new InvalidCommandArgumentException());
                        }

                        break;

                    case "scan":
                        // Keeps the form on top while the device runs. TopMost is cleared inside
                        // the completion callback once pages have arrived.
                        Action scanAction = () =>
                        {
                            _ParentForm.TopMost = true;
                            try
                            {
                                // The callback wraps each scan in an ImageScannerScanData and
                                // disposes that item's RawData bitmap straight away. It then
                                // selects the last page, pushes its preview and forwards the
                                // scanner's log lines.
                                _ScannerComponent.Scan(CurrentScannerSession.ScanSettings, (scans, logs) =>
                                {
                                    foreach (var item in scans)
                                    {
                                        CurrentScannerSession.Scans.Add(new ImageScannerScanData { Scan = item });
                                        item.RawData.Dispose();
                                    }
                                    CurrentScannerSession.CurrentIndex = CurrentScannerSession.Scans.Count - 1;
                                    FireImageChangedEvent();
                                    _ParentForm.TopMost = false;
                                    _OnLogsUpdated(logs);
                                });
                            }
                            catch (TWAINScanner.ScannerSelectDeviceException)
                            {
                                // Device selection and TWAIN errors are shown as message boxes on
                                // the form and are not sent to the client. Other exception types
                                // are not caught inside this action.
                                MessageBox.Show("خطا در انتخاب دستگاه", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                            catch (TWAINScanner.ScannerTwainException ex)
                            {
                                MessageBox.Show(string.Format("خطای اسکنر: \r\n {0}", ex.Message), "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }

                        };
                        _ParentForm.BeginInvoke(scanAction);
                        break;
                    case "editImage":
                        // Takes the current page's bitmap, transforms it in place, stores it back
                        // with Update and disposes it. An unrecognised operation name leaves the
                        // pixels unchanged but still calls Update and resends the preview. With no
                        // current page, CurrentScan is null, and the outer catch reports the
                        // resulting exception.
                        Bitmap current = CurrentScannerSession.CurrentScan.Scan.RawData;
                        switch ((string)e.CommandArgs)
                        {
                            case "rotateLeft":
                                current.RotateFlip(RotateFlipType.Rotate270FlipNone);
                                break;
                            case "rotateRight":
                                current.RotateFlip(RotateFlipType.Rotate90FlipNone);
                                break;
                            case "mirror":
                                current.RotateFlip(RotateFlipType.RotateNoneFlipX);
                                break;
                            case "flip":
                                // Rotating 180 degrees and then flipping horizontally amounts to a
                                // vertical flip.
                                current.RotateFlip(RotateFlipType.Rotate180FlipX);
                                break;
                        }
                        CurrentScannerSession.CurrentScan.Scan.Update(current);
                        current.Dispose();
                        FireImageChangedEvent();
                        break;
                    case "remove":
                        // After removal the index steps back one unless it is already 0. Removing
                        // page 0 of 3 keeps index 0, which now points at the former second page.
                        if (CurrentScannerSession.CurrentScan != null)
                        {
                            CurrentScannerSession.Scans.RemoveAt(CurrentScannerSession.CurrentIndex);
                            if (CurrentScannerSession.CurrentIndex > 0)
                                CurrentScannerSession.CurrentIndex--;
                            FireImageChangedEvent();
                        }
                        break;
                    case "removeAll":
                        // FireImageChangedEvent sends an empty frame when CurrentScan is null,
                        // which tells the client there is nothing to show.
                        CurrentScannerSession.CurrentIndex = 0;
                        CurrentScannerSession.Scans.Clear();
                        FireImageChangedEvent();
                        break;
                    case "upload":
                        // Uploads one page encoded as CommandArgs.type at the current
                        // imageQuality. An index at or past Count sends no response at all. After
                        // the upload the page entry is disposed, but it stays in Scans.
                        int imageIndex = e.CommandArgs.index;
                        if (imageIndex < CurrentScannerSession.Scans.Count)
                        {
                            string uploadAddress = e.CommandArgs.server + e.CommandArgs.uploadPath;

                            byte[] uploadFile = createImageFrom(CurrentScannerSession.Scans[imageIndex].Scan.RawData, (int)e.CommandArgs.type, imageQuality);
                            Upload(uploadFile, uploadAddress, (string)e.CommandArgs.filename, CurrentScannerSession.ScanSettings.UseSSL);
                            CurrentScannerSession.Scans[imageIndex].Dispose();
                            e.SendResponse(true);
                        }
                        break;
                    case "uploadAsPDF":
                        if (CurrentScannerSession.Scans.Count > 0)
                        {
                            string uploadAddress = e.CommandArgs.server + e.CommandArgs.uploadPath;

                            // The whole PDF is built in memory from every page, uploaded, and then
                            // the session's data is disposed. With no pages, nothing is sent back.
                            byte[] uploadFile = createMultipagePDFFromScanDataPartitionally(CurrentScannerSession.Scans, PDF_CREATION_PARTITION_SIZE);
                            Upload(uploadFile, uploadAddress, (string)e.CommandArgs.filename, CurrentScannerSession.ScanSettings.UseSSL);
                            CurrentScannerSession.Dispose();
                            e.SendResponse(true);
                        }
                        break;
                    case "uploadAsTIFF":
                        if (CurrentScannerSession.Scans.Count > 0)
                        {
                            string uploadAddress = e.CommandArgs.server + e.CommandArgs.uploadPath;
                            // Each page's RawData is passed lazily to the TIFF builder, which
                            // disposes the bitmaps as it appends them.
                            byte[] uploadFile = createMultipageTIFFFrom(CurrentScannerSession.Scans.Select(x => x.Scan.RawData));
                            Upload(uploadFile, uploadAddress, (string)e.CommandArgs.filename, CurrentScannerSession.ScanSettings.UseSSL);
                            CurrentScannerSession.Dispose();
                            e.SendResponse(true);
                        }
                        break;
                    case "saveScanToTempFile":
                        {
                            // Writes the session's pages to a fresh temp folder and replies with
                            // encrypted IDs, names, extensions and sizes. The client later hands
                            // these back to uploadTempFile.
                            List<FileUploadInfo> fileUploadInfo = this.saveScanToTempFile(
                                (string)e.CommandArgs.filename,
                                (FileType)e.CommandArgs.type);
                            e.SendResponse(fileUploadInfo);
                        }
                        break;
                    case "saveScanToTempFileTiff":
                        {
                            // Same as saveScanToTempFile, with the type forced to a single
                            // multipage TIFF.
                            List<FileUploadInfo> fileUploadInfo = this.saveScanToTempFile(
                                (string)e.CommandArgs.filename,
                                FileType.tiff);
                            e.SendResponse(fileUploadInfo);
                        }
                        break;
                    case "saveScanToTempFilePdf":
                        {
                            // Same as saveScanToTempFile, with the type forced to a single merged
                            // PDF.
                            List<FileUploadInfo> fileUploadInfo = this.saveScanToTempFile(
                                (string)e.CommandArgs.filename,
                                FileType.pdf);
                            e.SendResponse(fileUploadInfo);
                        }
                        break;
                    case "isready":
                        e.SendResponse(true);
                        break;
                    // Accepted but does nothing and sends no response. Scan cleanup happens in
                    // OnClose.
                    case "closeSession":
                        break;
                    case "uploadTempFile":
                        {
                            // Each ID is decrypted to a path relative to the clientTools temp
                            // folder and resolved through GetPathInside, which rejects any path
                            // outside that folder. Per file, the query gains ImageType as the enum
                            // number and FileName up to its first dot.
                            var filesUploadInfo = e.CommandArgs.filesUploadInfo.ToObject<List<FileUploadInfo>>();
                            string uploadPath = e.CommandArgs.server + e.CommandArgs.uploadPath;
                            var directoryPath = Path.Combine(Path.GetTempPath(), "clientTools");
                            foreach (var fileUploadInfo in filesUploadInfo)
                            {
                                string imageType = getImageType(fileUploadInfo.FileExtension).ToString();
                                // For FileName scan.page.jpeg this appends
                                // ImageType=1&FileName=scan.
                                string fileUploadPath = uploadPath + "&ImageType=" + imageType + "&FileName=" + fileUploadInfo.FileName.Split('.')[0];

                                string filePath = GetPathInside(directoryPath, Utils.Decrypt(fileUploadInfo.ID));
                                byte[] fileContent = File.ReadAllBytes(filePath);
                                Upload(fileContent, fileUploadPath, fileUploadInfo.FileName, CurrentScannerSession.ScanSettings.UseSSL);
                            }
                            // Deletes, recursively, the folder named by the first segment of the
                            // first decrypted ID, which is the random folder created by
                            // saveScanToTempFile. An empty list throws at index 0. If any upload
                            // throws, the loop stops and the folder stays on disk.
                            Directory.Delete(GetPathInside(directoryPath, Utils.Decrypt(filesUploadInfo[0].ID).Split(Path.DirectorySeparatorChar)[0]), true);
                            e.SendResponse(true);
                            break;
                        }
                    case "setAppConfig":
                        {
                            // The arguments are read from CommandArgs on the socket thread before
                            // queueing, so the UI-thread action only uses these captured strings.
                            string useSaraff = e.CommandArgs.useSaraff;
                            string useInMemoryScan = e.CommandArgs.inMemoryScan;
                            string image_Quality = e.CommandArgs.imageQuality;
                            string loggingEnabled = e.CommandArgs.loggingEnabled;

                            Action setAppConfigAction = () =>
                            {
                                try
                                {
                                    // Compared before anything is written. Only a change of
                                    // LoggingEnabled triggers the restart path; the other settings
                                    // take effect by rebuilding the scanner component below.
                                    bool needRestart = ConfigFileHelper.GetValueFromConfig("LoggingEnabled") != loggingEnabled;
                                    ConfigFileHelper.SetValueToConfig("Scanner_UseSaraff", useSaraff);
                                    ConfigFileHelper.SetValueToConfig("Scanner_InMemoryScan", useInMemoryScan);
                                    ConfigFileHelper.SetValueToConfig("Image_Quality", image_Quality);
                                    ConfigFileHelper.SetValueToConfig("LoggingEnabled", loggingEnabled);
                                    _ScannerComponent.Dispose();
                                    _ScannerComponent = CreateScannerComponent();

                                    if (needRestart)
                                    {
                                        try
                                        {
                                            using (Process process = new Process())
                                            {
                                                // Starts ClientToolsWatcher.exe from the
                                                // application's own folder, then exits the
                                                // application and kills the first process named
                                                // ClientTools5 if one exists. Any failure in this
                                                // block is swallowed.
                                                process.StartInfo.FileName = Path.GetDirectoryName(Application.ExecutablePath) + "/ClientToolsWatcher.exe";
                                                process.Start();
                                            }

                                            Application.Exit();


                                            var processes = Process.GetProcessesByName("ClientTools5");
                                            if (processes.Length > 0)
                                            {
                                                processes[0].Kill();
                                            }
                                        }
                                        catch { }

                                    }

                                }
                                catch (TWAINScanner.ScannerNotInstalledException ex)
                                {
                                    ThrowException(ex);
                                }
                                catch (Exception ex)
                                {
                                    ThrowException(new Exception("generic scanner error" + ex.Message));
                                }
                            };
                            _ParentForm.BeginInvoke(setAppConfigAction);

                            // Sent immediately, before the queued action has run. It confirms only
                            // that the request was accepted, not that the config was written.
                            e.SendResponse(true);
                            break;
                        }
                    case "getAppConfig":
                        {
                            // Returns the raw config strings unparsed, so a missing key comes back
                            // exactly as ConfigFileHelper returns it.
                            string useSaraff = ConfigFileHelper.GetValueFromConfig("Scanner_UseSaraff");
                            string useInMemoryScan = ConfigFileHelper.GetValueFromConfig("Scanner_InMemoryScan");
                            string image_Quality = ConfigFileHelper.GetValueFromConfig("Image_Quality");
                            string loggingEnabled = ConfigFileHelper.GetValueFromConfig("LoggingEnabled");
                            e.SendResponse(new
                            {
                                useSaraff,
                                inMemoryScan = useInMemoryScan,
                                imageQuality = image_Quality,
                                loggingEnabled
                            });
                            break;
                        }
                    default:
                        // Any command name not matched above is reported as
                        // InvalidCommandException.
                        ThrowException(new InvalidCommandException());
                        break;
                }
            }
            catch (Exception exc)
            {
                ThrowException(exc);
                _OnLogsUpdated(new List<string> { "Internal Error : " + exc.Message + Environment.NewLine + exc.StackTrace });
            }
        }
        #endregion

        protected override void OnMessage(MessageEventArgs e)
        {
            base.OnMessage(e);
        }

        #region Private Methods
        /// <summary>
        /// Sends the file in 512000-byte chunks, each posted with ChunkSize, IsLastChunk, a shared
        /// random name, the part number and the original name. For example, 1,200,000 bytes gives
        /// count 3: parts 0 and 1 carry 512000 bytes, and part 2 carries 176000 bytes with
        /// IsLastChunk=True. ChunkSize always reports 512000, even for the shorter last part. An
        /// empty file gives count 0 and posts nothing.
        /// </summary>
        protected void Upload(byte[] file, string url, string fileName, bool useSSL)
        {
            // When the .NET Framework 4 setup key's Release value is 378389 or higher, TLS 1.0,
            // 1.1 and 1.2 are enabled on ServicePointManager. That setting applies to the whole
            // process.
            using (RegistryKey ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
            {
                var releaseKey = Convert.ToInt32(ndpKey.GetValue("Release"));
                if (releaseKey >= 378389)
                {
                    ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
            }
            var length = 512000;
            // One random name per call ties all chunks of this file together. It keeps the
            // original file's extension.
            var randomFileName = Guid.NewGuid().ToString("N") + Path.GetExtension(fileName);
            var count = (int)Math.Ceiling(((decimal)file.Length / length));
            for (int i = 0; i < count; i++)
            {
                var start = i * length;
                var end = start + length > file.Length ? file.Length : start + length;
                var lastChunk = start + length >= file.Length;
                var size = end - start;
                // Skip and Take walk the array from the start for every chunk, copying only the
                // chunk's bytes into buffer.
                byte[] buffer = file.Skip(start).Take(size).ToArray();
                string chunkUrl = url + string.Format("&ChunkSize={0}&IsLastChunk={1}&RandomFileName={2}&Part={3}&FileName={4}",
                    length,
                    lastChunk,
                    randomFileName,
                    i,
                    fileName);
                try
                {
                    ChunkRequest(buffer, chunkUrl, useSSL);


                }
                catch (WebException ex)
                {
                    // If the server returned a body, the text of its first title element is raised
                    // as a new exception; otherwise the WebException is rethrown. Either way, the
                    // remaining chunks are not sent.
                    if (ex.Response != null)
                    {
                        var responseStream = ex.Response.GetResponseStream();
                        if (responseStream != null)
                        {
                            using (var reader = new StreamReader(responseStream))
                            {
                                var response = reader.ReadToEnd();
                                MatchCollection matches = Regex.Matches(response, @"\<title\>(.*)\<\/title>");
                                if (matches.Count > 0)
                                    throw new Exception("Server Error : " + matches[0].Groups[1].Value);
                            }
                        }
                    }
                    throw;
                }
            }

        }
        /// <summary>
        /// Posts the raw chunk bytes with a form-urlencoded content type, using a new WebClient for
        /// each chunk.
        /// </summary>
        private void ChunkRequest(byte[] file, string url, bool useSSL)
        {
            var scheme = useSSL ? "https://" : "http://";

            using (var client = new WebClient())
            {
                client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                client.UploadData(scheme + url, "POST", file);
            }
        }

        /// <summary>
        /// Pushes the current page as a JPEG binary frame, or an empty frame when there is no
        /// current page. The RawData bitmap is disposed after encoding. All errors are swallowed,
        /// so a failed preview never fails the command that triggered it.
        /// </summary>
        protected void FireImageChangedEvent()
        {
            try
            {
                if (CurrentScannerSession.CurrentScan != null)
                {
                    var currentScanData = CurrentScannerSession.CurrentScan.Scan;
                    Send(GetDisplayImage(currentScanData.RawData));
                    currentScanData.RawData.Dispose();
                }
                else
                    Send(new byte[] { });
            }
            catch
            { }
        }
        #endregion

        #region Overrides

        /// <summary>
        /// Dictionary.Add throws if a session for this ID is already registered.
        /// </summary>
        protected override void OnOpen()
        {
            base.OnOpen();
            _ScannerSessions.Add(ID, new ImageScannerSession { SessionID = ID });
        }

        /// <summary>
        /// Disposes the scanner component held in the field and every page of this connection's
        /// session, then drops the session. The component is only recreated later by getSettings
        /// with no scans or by setAppConfig.
        /// </summary>
        protected override void OnClose(CloseEventArgs e)
        {
            _ScannerComponent.Dispose();


            foreach (var item in CurrentScannerSession.Scans)
                item.Dispose();

            _ScannerSessions.Remove(ID);
            base.OnClose(e);
        }
        #endregion

        /// <summary>
        /// Returns the first installed encoder whose MimeType equals the given string.
        /// </summary>
        private static System.Drawing.Imaging.ImageCodecInfo GetEncoderInfo(String mime_type)
        {
            ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();
            for (int i = 0; i <= encoders.Length; i++)
            {
                if (encoders[i].MimeType == mime_type)
                    return encoders[i];

            }
            return null;
        }

        private ImageCodecInfo _DisplayImageEncoder;
        private EncoderParameters _DisplayImageEncoderParams;

        /// <summary>
        /// Maps the FileType number to a format and encoder, falling back to JPEG for tiff, pdf or
        /// unknown values. Below 100, the chosen encoder is used with an explicit Quality
        /// parameter; at 100, the image is saved with the format's default settings. On error it
        /// reports through ThrowException and returns null, and callers pass that null on to Upload
        /// or File.WriteAllBytes.
        /// </summary>
        private byte[] createImageFrom(Bitmap image, int imageFormat, int level)
        {

            try
            {
                ImageFormat imgFormat;
                System.Drawing.Imaging.ImageCodecInfo info;
                switch (imageFormat)
                {
                    case (int)FileType.bmp:
                        imgFormat = ImageFormat.Bmp;
                        info = GetEncoderInfo("image/bmp");
                        break;
                    case (int)FileType.jpeg:
                        imgFormat = ImageFormat.Jpeg;
                        info = GetEncoderInfo("image/jpeg");
                        break;
                    case (int)FileType.png:
                        imgFormat = ImageFormat.Png;
                        info = GetEncoderInfo("image/png");
                        break;
                    default:
                        imgFormat = ImageFormat.Jpeg;
                        info = GetEncoderInfo("image/jpeg");
                        break;
                }



                byte[] data;
                using (MemoryStream ms = new MemoryStream())
                {
                    EncoderParameters myEncoderParameters = new EncoderParameters(1);

                    myEncoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)level);
                    if (level < 100)
                    {
                        image.Save(ms, info, myEncoderParameters);
                    }
                    else
                    {
                        image.Save(ms, imgFormat);
                    }
                    ms.Flush();
                    data = ms.ToArray();
                    ms.Close();
                }
                return data;
            }
            catch (Exception ex)
            {
                ThrowException(ex);
                return null;
            }
        }
        /// <summary>
        /// Saves the first bitmap with LZW compression and the MultiFrame flag, then switches the
        /// flag to FrameDimensionPage so each later bitmap is appended as a page with SaveAdd. The
        /// sequence is enumerated twice, once by First and again by the loop, whose first item is
        /// skipped. An empty sequence makes First throw, which is reported and yields null.
        /// Appended bitmaps and the first one are all disposed here.
        /// </summary>
        private byte[] createMultipageTIFFFrom(IEnumerable<Bitmap> images)
        {
            try
            {
                ImageCodecInfo info = ImageCodecInfo.GetImageEncoders().FirstOrDefault(o => o.MimeType == "image/tiff");
                EncoderParameters myEncoderParameters = new EncoderParameters(2);
                myEncoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Compression, (long)EncoderValue.CompressionLZW);
                myEncoderParameters.Param[1] = new EncoderParameter(System.Drawing.Imaging.Encoder.SaveFlag, (long)EncoderValue.MultiFrame);
                byte[] data = null;
                using (var ms = new MemoryStream())
                {
                    var firstImage = images.First();
                    firstImage.Save(ms, info, myEncoderParameters);
                    myEncoderParameters.Param[1] = new EncoderParameter(System.Drawing.Imaging.Encoder.SaveFlag, (long)EncoderValue.FrameDimensionPage);
                    int count = 0;
                    foreach (var currentImage in images)
                    {
                        if (count > 0)
                        {
                            firstImage.SaveAdd(currentImage, myEncoderParameters);
                            currentImage.Dispose();
                        }
                        count++;
                    }
                    firstImage.Dispose();
                    data = ms.ToArray();
                    ms.Flush();
                    ms.Close();
                }
                return data;
            }
            catch (Exception ex)
            {
                ThrowException(ex);
                return null;
            }
        }
        /// <summary>
        /// Re-encodes each bitmap as JPEG at imageQuality and adds it, in order, to an A4 document
        /// with zero margins. An image wider or taller than the page is scaled to the page width or
        /// height, each side separately, so its aspect ratio can change. Each source bitmap is
        /// disposed once it has been added.
        /// </summary>
        private byte[] createMultipagePDFFromImageList(IEnumerable<Bitmap> images)
        {
            try
            {
                byte[] data = null;
                using (Document pdfDocument = new Document(PageSize.A4, 0, 0, 0, 0))
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        PdfWriter.GetInstance(pdfDocument, ms);
                        pdfDocument.Open();
                        foreach (Bitmap image in images)
                        {
                            using (MemoryStream image_ms = new MemoryStream(createImageFrom(image, (int)FileType.jpeg, imageQuality)))
                            {
                                using (var ImageFile = System.Drawing.Image.FromStream(image_ms))
                                {
                                    iTextSharp.text.Image pdfImage = iTextSharp.text.Image.GetInstance(image_ms.ToArray());
                                    if (pdfImage.Width > pdfDocument.PageSize.Width)
                                        pdfImage.ScaleAbsoluteWidth(pdfDocument.PageSize.Width - pdfDocument.RightMargin - pdfDocument.LeftMargin);
                                    if (pdfImage.Height > pdfDocument.PageSize.Height)
                                        pdfImage.ScaleAbsoluteHeight(pdfDocument.PageSize.Height - pdfDocument.TopMargin - pdfDocument.BottomMargin);
                                    pdfDocument.Add(pdfImage);
                                    image.Dispose();
                                }

                            }

                        }
                        // The document is closed before the stream is read, so the finished PDF
                        // bytes are in ms when ToArray copies them.
                        pdfDocument.Close();
                        ms.Flush();
                        data = ms.ToArray();
                        ms.Close();
                    }
                }
                return data;
            }
            catch (Exception ex)
            {
                ThrowException(ex);
                return null;
            }
        }
        /// <summary>
        /// Builds one PDF per partition of pages, reading each page's RawData, and merges the
        /// resulting byte arrays with Utils.MergePDFFiles. A null partial result is passed into the
        /// merge unchanged.
        /// </summary>
        private byte[] createMultipagePDFFromScanDataPartitionally(IEnumerable<ImageScannerScanData> scans, int partitionSize)
        {
            try
            {
                byte[] data = null;

                var splitScans = Utils.SplitList<ImageScannerScanData>(scans, partitionSize);
                List<byte[]> arrayOfBytes = new List<byte[]>();
                foreach (var item in splitScans)
                {
                    arrayOfBytes.Add(createMultipagePDFFromImageList(item.Select(x => x.Scan.RawData)));
                }
                data = Utils.MergePDFFiles(arrayOfBytes);

                return data;
            }
            catch (Exception ex)
            {
                ThrowException(ex);
                return null;
            }
        }
        /// <summary>
        /// Extension for single-image exports. The tiff and pdf values also fall back to .jpeg
        /// here, but saveScanToTempFile sends those two types to their own branches.
        /// </summary>
        private string getImageFormat(FileType imageFormat)
        {
            string ext;
            switch (imageFormat)
            {
                case FileType.bmp:
                    ext = ".bmp";
                    break;
                case FileType.jpeg:
                    ext = ".jpeg";
                    break;
                case FileType.png:
                    ext = ".png";
                    break;
                default:
                    ext = ".jpeg";
                    break;
            }
            return ext;
        }
        /// <summary>
        /// Case-insensitive inverse of the export extensions, returning the enum number: .PNG gives
        /// 3. Any other extension, .jpg included, maps to jpeg.
        /// </summary>
        private int getImageType(string imageFormat)
        {
            FileType type;
            switch (imageFormat.ToLower())
            {
                case ".bmp":
                    type = FileType.bmp;
                    break;
                case ".jpeg":
                    type = FileType.jpeg;
                    break;
                case ".png":
                    type = FileType.png;
                    break;
                case ".tiff":
                    type = FileType.tiff;
                    break;
                case ".pdf":
                    type = FileType.pdf;
                    break;
                default:
                    type = FileType.jpeg;
                    break;
            }
            return (int)type;
        }
        /// <summary>
        /// Creates clientTools and a random subfolder under the temp path, then writes the pages
        /// into that subfolder. Each ID encrypts the path relative to clientTools; uploadTempFile
        /// decrypts it and deletes the folder named by its first segment. Any type outside the
        /// handled cases returns an empty list and leaves the empty subfolder behind.
        /// </summary>
        private List<FileUploadInfo> saveScanToTempFile(string filename, FileType type)
        {
            var directoryPath = Path.Combine(Path.GetTempPath(), "clientTools");
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }
            string randomName = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(directoryPath, randomName));
            var result = new List<FileUploadInfo>();
            switch (type)
            {
                case FileType.bmp:
                case FileType.jpeg:
                case FileType.png:
                    {
                        for (int i = 0; i < CurrentScannerSession.Scans.Count; i++)
                        {
                            // Only the first page keeps the bare name. With filename scan and
                            // jpeg, the files are scan.jpeg, scan[1].jpeg, scan[2].jpeg, and Order
                            // runs 1, 2, 3.
                            string generateFileName = i == 0 ? filename + getImageFormat(type) : filename + "[" + i.ToString() + "]" + getImageFormat(type);
                            // GetPathInside throws InvalidCommandArgumentException if the
                            // client-supplied filename resolves outside the random folder.
                            string fileNamePath = GetPathInside(Path.Combine(directoryPath, randomName), generateFileName);

                            var bmpBytes = createImageFrom(CurrentScannerSession.Scans[i].Scan.RawData, (int)type, imageQuality);
                            File.WriteAllBytes(fileNamePath, bmpBytes);
                            var file = new FileInfo(fileNamePath);
                            var fileInfo = new FileUploadInfo
                            {
                                ID = Utils.Encrypt(Path.Combine(randomName, generateFileName)),
                                FileName = file.Name,
                                FileExtension = file.Extension,
                                Size = file.Length,
                                Order = i + 1,
                            };
                            result.Add(fileInfo);
                        }
                        return result;
                    }
                case FileType.tiff:
                    var generatedTiffFileName = filename + ".tiff";
                    // A TIFF export is one file holding every page, so the list has a single entry
                    // with Order 1.
                    var tiffFilePath = GetPathInside(Path.Combine(directoryPath, randomName), generatedTiffFileName);

                    var tiffBytes = createMultipageTIFFFrom(CurrentScannerSession.Scans.Select(x => x.Scan.RawData));
                    File.WriteAllBytes(tiffFilePath, tiffBytes);
                    var tiffFile = new FileInfo(tiffFilePath);
                    var tiffFileInfo = new FileUploadInfo
                    {
                        ID = Utils.Encrypt(Path.Combine(randomName, generatedTiffFileName)),
                        FileName = tiffFile.Name,
                        FileExtension = tiffFile.Extension,
                        Size = tiffFile.Length,
                        Order = 1,
                    };
                    result.Add(tiffFileInfo);
                    return result;
                case FileType.pdf:
                    var generatedPdfFileName = filename + ".pdf";
                    // A PDF export is one merged file, so the list has a single entry with Order
                    // 1.
                    var pdfFilePath = GetPathInside(Path.Combine(directoryPath, randomName), generatedPdfFileName);

                    var pdfBytes = createMultipagePDFFromScanDataPartitionally(CurrentScannerSession.Scans, PDF_CREATION_PARTITION_SIZE);
                    File.WriteAllBytes(pdfFilePath, pdfBytes);
                    var pdfFile = new FileInfo(pdfFilePath);
                    var pdfFileInfo = new FileUploadInfo
                    {
                        ID = Utils.Encrypt(Path.Combine(randomName, generatedPdfFileName)),
                        FileName = pdfFile.Name,
                        FileExtension = pdfFile.Extension,
                        Size = pdfFile.Length,
                        Order = 1,
                    };
                    result.Add(pdfFileInfo);
                    return result;
                default:
                    return result;
            }
        }
        /// <summary>
        /// Resolves relativePath against baseDirectory and throws InvalidCommandArgumentException
        /// unless the result lies under it. The trailing separator on basePath stops a sibling such
        /// as clientToolsX from passing the prefix test, and the comparison ignores case. An
        /// absolute relativePath replaces the base in Path.Combine, so it passes only if it lands
        /// inside the base.
        /// </summary>
        private static string GetPathInside(string baseDirectory, string relativePath)
        {
            string basePath = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(baseDirectory, relativePath));
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                throw new InvalidCommandArgumentException();
            return fullPath;
        }
        /// <summary>
        /// Member order fixes the numbers the client exchanges: bmp 0, jpeg 1, tiff 2, png 3, pdf
        /// 4. upload and saveScanToTempFile cast the client's type number to this enum, and
        /// getImageType sends it back as ImageType, so reordering members changes their meaning.
        /// </summary>
        private enum FileType
        {
            bmp,
            jpeg,
            tiff,
            png,
            pdf
        }


    }



}
