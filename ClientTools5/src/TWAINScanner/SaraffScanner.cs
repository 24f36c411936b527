/*
 * Drives a TWAIN scanner through the Saraff.Twain component: GetSources lists devices, and Scan
 * selects one by index, optionally sets capabilities and the transfer mechanism, then starts
 * acquisition. Pages come back through events, not from Scan: file transfers are loaded from a
 * temp file and kept as OnDiskScanData; memory transfers are written as TIFF strips into the
 * shared TiffMemXfer; AcquireCompleted adds images held by the component, closes the source and
 * calls the callback. The page list, log list and callback are fields replaced by every Scan, so
 * starting a new scan before the callback runs redirects the pending results.
 */
using Bradetor.Didgah.ClientTools.TWAINScanner.ScanData;
using Saraff.Tiff;
using Saraff.Tiff.Core;
using Saraff.Twain;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Bradetor.Didgah.ClientTools.TWAINScanner
{
    // "Saraff.Twain.NET" nuget package
    public partial class SaraffScanner : IScannerComponent, IDisposable
    {
        private Form _ContainerForm;
        /// <summary>
        /// Pages of the latest scan; the event handlers append to it and the callback receives this
        /// same list object.
        /// </summary>
        private List<IScanData> _AllAcquiredImages;
        /// <summary>
        /// Messages from capability sets that failed and from handler errors, passed to the
        /// callback beside the pages.
        /// </summary>
        private List<string> _ScanLogs;
        private Action<List<IScanData>, List<string>> _OnScanCompleted;

        #region "Scan Property"

        private Twain32 _twain;

        #endregion

        #region "Lambda Expression"

        /// <summary>
        /// Copies the image into a new bitmap, writes that to a temp .bmp through OnDiskScanData
        /// and disposes the copy; the caller still owns and must dispose scannedImage.
        /// </summary>
        private IScanData _CreateScanData(Image scannedImage)
        {
            var bitmap = new Bitmap(scannedImage);
            var scanData = new OnDiskScanData(bitmap);

            bitmap.Dispose();
            scanData.RawData.Dispose();
            return scanData;
        }

        /// <summary>
        /// Set once OpenDSM succeeds, so the source manager is opened at most once per instance.
        /// </summary>
        private bool isDSMOpened = false;
        /// <summary>
        /// Copied from the settings by Scan; it is switched to true when the source does not allow
        /// the file mechanism to be set.
        /// </summary>
        private bool inMemoryScan = false;
        private bool setCapabilities = false;
        public SaraffScanner(Form ContainerForm, System.ComponentModel.Container Container)
        {
            this._ContainerForm = ContainerForm;
            _twain = new Twain32(Container);
            _twain.Language = TwLanguage.ENGLISH;
            _twain.Parent = this._ContainerForm;
            _twain.ShowUI = false;

            _twain.XferDone += _OnXferDone;

            // Runs before a memory transfer. TiffMemXfer is created only when no Current exists,
            // so later pages reuse the first writer and its file.
            _twain.SetupMemXferEvent += (object sender, Twain32.SetupMemXferEventArgs e) =>
            {
                try
                {
                    if (this._twain.Capabilities.XferMech.GetCurrent() == TwSX.Memory)
                    {
                        if (TiffMemXfer.Current == null)
                        {
                            TiffMemXfer.Create((int)e.BufferSize);
                        }
                        if (e.ImageInfo.PixelType == TwPixelType.Palette)
                        {
                            var palette = this._twain.Palette.Get();
                            // One slot per channel per palette entry, e.g. 256 colours give 768
                            // entries: red at 0..255, green at 256..511, blue at 512..767. TIFF
                            // colour maps are 16-bit, so each 8-bit value is scaled by 257.
                            TiffMemXfer.Current.ColorMap = new ushort[palette.Colors.Length * 3];
                            for (int i = 0; i < palette.Colors.Length; i++)
                            {
                                TiffMemXfer.Current.ColorMap[i] = (ushort)(palette.Colors[i].R * 257);
                                TiffMemXfer.Current.ColorMap[i + palette.Colors.Length] = (ushort)(palette.Colors[i].G * 257);
                                TiffMemXfer.Current.ColorMap[i + (palette.Colors.Length << 1)] = (ushort)(palette.Colors[i].B * 257);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, ex.GetType().Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            // Writes each row of the transfer buffer as its own TIFF strip. Row length is the bits
            // per row rounded up to whole bytes, capped by BytesPerRow: 24 bits and 1001 columns
            // give 24024 bits, so 3003 bytes even when BytesPerRow is 3004; 1 bit and 10 columns
            // give 1 whole byte plus 1 partial, so 2.
            _twain.MemXferEvent += (sender, e) =>
            {
                try
                {
                    if (TiffMemXfer.Current != null)
                    {
                        long bitsPerRow = e.ImageInfo.BitsPerPixel * e.ImageMemXfer.Columns;
                        ulong bytesPerRow = e.ImageMemXfer.BytesPerRow;
                        long wholeBytes = bitsPerRow >> 3;
                        int partialByte = ((bitsPerRow & 7L) == 0 ? 0 : 1);
                        long rowLength = Math.Min((long)bytesPerRow, wholeBytes + partialByte);
                        using (var memoryStream = new MemoryStream())
                        {
                            for (int i = 0; i < (long)e.ImageMemXfer.Rows; i++)
                            {
                                // The stream is rewound but not truncated; every row has the same
                                // length rowLength, so each write fully overwrites the previous row.
                                memoryStream.Position = 0;
                                // Row i starts at BytesPerRow times i in the buffer, so padding at
                                // the end of each row is skipped.
                                memoryStream.Write(e.ImageMemXfer.ImageData, (int)((long)e.ImageMemXfer.BytesPerRow * i), (int)rowLength);
                                TiffMemXfer.Current.Strips.Add(TiffMemXfer.Current.Writer.WriteData(memoryStream.ToArray()));
                                // Strip handles and byte counts are kept as parallel lists, one
                                // entry per row.
                                TiffMemXfer.Current.StripByteCounts.Add((uint)memoryStream.Length);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, ex.GetType().Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            // The driver writes each page to a new temp file name.
            _twain.SetupFileXferEvent += (object sender, Twain32.SetupFileXferEventArgs e) =>
            {
                e.FileName = Path.GetTempFileName();
            };

            // The bitmap is disposed before the delete because a Bitmap loaded from a file keeps
            // that file locked; errors are logged so the rest of the scan goes on.
            _twain.FileXferEvent += (object sender, Twain32.FileXferEventArgs e) =>
            {
                try
                {
                    var bitmap = new Bitmap(e.ImageFileXfer.FileName);
                    _AllAcquiredImages.Add(_CreateScanData(bitmap));

                    bitmap.Dispose();
                    File.Delete(e.ImageFileXfer.FileName);
                }
                catch (Exception ex)
                {
                    _ScanLogs.Add(ex.Message);
                }
            };

            // Collects images held in memory by the component, closes the source and hands all
            // pages and logs to the caller. If anything throws first, the error is logged and the
            // callback still gets the pages collected so far.
            _twain.AcquireCompleted += (object sender, EventArgs args) =>
            {
                try
                {
                    if (_twain.ImageCount > 0)
                    {
                        for (int i = 0; i < _twain.ImageCount; i++)
                        {
                            // Each image taken from the component is converted to on-disk data and
                            // then disposed.
                            var image = _twain.GetImage(i);
                            _AllAcquiredImages.Add(_CreateScanData(image));

                            image.Dispose();
                        }
                    }
                    _twain.CloseDataSource();
                }
                catch (Exception ex)
                {
                    _ScanLogs.Add("AcquireCompleted:" + ex.Message);
                }
                finally
                {
                    _OnScanCompleted(_AllAcquiredImages, _ScanLogs);
                }
            };

            // Shows the error and closes the source; this handler itself does not call the scan
            // callback.
            _twain.AcquireError += (object sender, Twain32.AcquireErrorEventArgs e) =>
            {
                MessageBox.Show("SaraffScanner - Scanner Acquire Error : " + e.Exception.Message, "Scanner Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _twain.CloseDataSource();
            };
        }
        #endregion

        /// <summary>
        /// A TwainException while opening the manager becomes ScannerNotInstalledException and
        /// leaves isDSMOpened false, so the next call tries again. Names are listed in source-index
        /// order, so a list position is what Scan takes as SelectedSourceIndex.
        /// </summary>
        public IList<string> GetSources()
        {
            if (!isDSMOpened)
            {
                try
                {
                    _twain.OpenDSM();
                    isDSMOpened = true;
                }
                catch (TwainException)
                {
                    throw new ScannerNotInstalledException();
                }
            }

            var sources = new List<string>();
            for (int i = 0; i < _twain.SourcesCount; i++)
                sources.Add(_twain.GetSourceProductName(i));

            return sources;
        }

        /// <summary>
        /// Returns once acquisition starts; pages and logs arrive later through OnScanCompleted.
        /// </summary>
        public void Scan(ImageScanSetting ScanSettings, Action<List<IScanData>, List<string>> OnScanCompleted)
        {
            _AllAcquiredImages = new List<IScanData>();
            _OnScanCompleted = OnScanCompleted;
            _ScanLogs = new List<string>();

            // Also opens the source manager on first use.
            var sources = GetSources().ToArray();

            // An index past the end throws ScannerSelectDeviceException before any source is
            // opened.
            if (ScanSettings.SelectedSourceIndex < sources.Length)
            {
                try
                {
                    //resolving twain "the source is already open" error
                    _twain.CloseDataSource();
                    _twain.SourceIndex = ScanSettings.SelectedSourceIndex;
                    _twain.OpenDataSource();
                }
                catch
                {
                    // Any failure selecting or opening the source closes it again and is reported
                    // as a device selection error.
                    _twain.CloseDataSource();

                    throw new ScannerSelectDeviceException();
                }
            }
            else
                throw new ScannerSelectDeviceException();


            _twain.ShowUI = ScanSettings.ShowUI;
            inMemoryScan = ScanSettings.InMemoryScan;
            setCapabilities = ScanSettings.SetCapabilities;

            // Each capability is set in its own try, and only when the source reports it as
            // settable, so one failure adds a log line and the rest are still applied; with
            // setCapabilities off the source keeps its current settings.
            if (setCapabilities)
            {
                try
                {
                    if ((this._twain.IsCapSupported(TwCap.XResolution) & TwQC.Set) != 0)
                        this._twain.Capabilities.XResolution.Set(ScanSettings.Resolution);
                }
                catch
                {
                    _ScanLogs.Add("SaraffScanner: Can not set scanner capability: XResolution");
                }

                try
                {
                    if ((this._twain.IsCapSupported(TwCap.YResolution) & TwQC.Set) != 0)
                        this._twain.Capabilities.YResolution.Set(ScanSettings.Resolution);
                }
                catch
                {
                    _ScanLogs.Add("SaraffScanner: Can not set scanner capability: YResolution");
                }

                try
                {
                    if ((this._twain.IsCapSupported(TwCap.IPixelType) & TwQC.Set) != 0)
                        this._twain.Capabilities.PixelType.Set((TwPixelType)ScanSettings.PixelType);
                }
                catch
                {
                    _ScanLogs.Add("SaraffScanner: Can not set scanner capability: PixelType");
                }

                try
                {
                    if ((this._twain.IsCapSupported(TwCap.AutoFeed) & TwQC.Set) != 0)
                        this._twain.Capabilities.AutoFeed.Set(true);
                }
                catch (Exception)
                {
                    _ScanLogs.Add("SaraffScanner: Can not set scanner capability: AutoFeed");
                }

                try
                {
                    if ((this._twain.IsCapSupported(TwCap.DuplexEnabled) & TwQC.Set) != 0)
                        this._twain.Capabilities.DuplexEnabled.Set(ScanSettings.Duplex);
                }
                catch
                {
                    _ScanLogs.Add("SaraffScanner: Can not set scanner capability: Duplex");
                }

                // File transfer is asked for unless memory transfer was chosen; the memory
                // handlers check the current mechanism when a transfer starts, so they follow what
                // the source actually uses.
                if (!inMemoryScan)
                {
                    try
                    {
                        if ((this._twain.IsCapSupported(TwCap.IXferMech) & TwQC.Set) != 0)
                            this._twain.Capabilities.XferMech.Set(TwSX.File);
                        else
                        {
                            inMemoryScan = true;
                        }
                    }
                    catch
                    {
                        _ScanLogs.Add("SaraffScanner: Can not set scanner capability: XferMech");
                    }
                }
                else
                {
                    try
                    {
                        if ((this._twain.IsCapSupported(TwCap.IXferMech) & TwQC.Set) != 0)
                            this._twain.Capabilities.XferMech.Set(TwSX.Memory);
                    }
                    catch
                    {
                        _ScanLogs.Add("SaraffScanner: Can not set scanner capability: XferMech");
                    }
                }
            }

            try
            {
                // Any error starting acquisition becomes ScannerTwainException carrying its
                // message.
                _twain.Acquire();
            }
            catch (Exception ex)
            {
                throw new ScannerTwainException(ex.Message);
            }
        }

        /// <summary>
        /// Disposes the pages of the last scan without clearing the list; the callback received the
        /// same objects, so its entries are no longer usable afterwards.
        /// </summary>
        public void Dispose()
        {
            if (_AllAcquiredImages != null)
            {
                for (int i = 0; i < _AllAcquiredImages.Count; i++)
                {
                    _AllAcquiredImages[i].Dispose();
                }
            }
        }

        #region "Inner Class"

        /// <summary>
        /// Holds the TIFF writer and strip lists for memory transfers in a static Current shared by
        /// all scanner instances. Create opens a temp .tif named with the time to the second and
        /// writes the header first, keeping its handle.
        /// </summary>
        sealed class TiffMemXfer
        {
            public static void Create(int bufferSize)
            {
                TiffMemXfer.Current = new TiffMemXfer
                {
                    Writer = TiffWriter.Create(File.Create(string.Format(Path.Combine(Path.GetTempPath(), "MemXferTransfer_{0}.tif"), DateTime.Now.ToString("yyyyMMddHHmmss")), bufferSize)),
                    Strips = new List<TiffHandle>(),
                    StripByteCounts = new List<uint>(),
                };
                TiffMemXfer.Current.Handle = TiffMemXfer.Current.Writer.WriteHeader();
            }

            /// <summary>
            /// Clearing Current makes the next memory setup create a new writer and file.
            /// </summary>
            public static void Dispose()
            {
                if (TiffMemXfer.Current != null)
                {
                    TiffMemXfer.Current = null;
                }
            }

            public static TiffMemXfer Current
            {
                get;
                private set;
            }

            public TiffHandle Handle
            {
                get;
                set;
            }

            public TiffWriter Writer
            {
                get;
                private set;
            }

            public List<TiffHandle> Strips
            {
                get;
                private set;
            }

            public List<uint> StripByteCounts
            {
                get;
                private set;
            }

            /// <summary>
            /// Layout is set in the palette branch of the setup handler.
            /// </summary>
            public ushort[] ColorMap
            {
                get;
                set;
            }
        }

        #endregion
    }
}
