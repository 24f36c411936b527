// Stand-in for the Saraff.Twain library, which NuGet does not serve: only the members that
// SaraffScanner calls, over the stand-in device of TwainDevice.cs. Acquire transfers each page
// of the open source by the mechanism set on Capabilities.XferMech (native when nothing set it):
// native keeps the images for ImageCount/GetImage, file writes each page to the file that
// SetupFileXferEvent names, memory sends bands of 24-bit RGB rows through MemXferEvent. XferDone
// follows each page, AcquireCompleted the last one.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Saraff.Twain
{
    public sealed class Twain32 : Component
    {
        private const uint MemoryBufferSize = 64 * 1024;
        private string[] _sources = new string[0];
        private bool _isDataSourceOpened;
        private List<Image> _images = new List<Image>();

        public Twain32(IContainer container)
        {
            container.Add(this);
            Capabilities = new TwainCapabilities();
        }

        public event EventHandler<XferDoneEventArgs> XferDone;
        public event EventHandler<SetupMemXferEventArgs> SetupMemXferEvent;
        public event EventHandler<MemXferEventArgs> MemXferEvent;
        public event EventHandler<SetupFileXferEventArgs> SetupFileXferEvent;
        public event EventHandler<FileXferEventArgs> FileXferEvent;
        public event EventHandler AcquireCompleted;
        public event EventHandler<AcquireErrorEventArgs> AcquireError;

        /// <summary>
        /// Language, Parent and ShowUI are only stored in this stub. Saraff.Twain hands them to the
        /// data source manager and the source when it opens them and acquires.
        /// </summary>
        public TwLanguage Language { get; set; }
        public IWin32Window Parent { get; set; }
        public bool ShowUI { get; set; }
        public int SourceIndex { get; set; }
        public TwainCapabilities Capabilities { get; private set; }
        public TwainPalette Palette { get; } = new TwainPalette();
        public int SourcesCount => _sources.Length;
        public int ImageCount => _images.Count;

        /// <summary>The image of a native transfer; the caller disposes it.</summary>
        public Image GetImage(int index) => _images[index];

        public string GetSourceProductName(int index) => Path.GetFileName(_sources[index]);

        public void OpenDSM()
        {
            _sources = TwainDevice.Sources() ?? throw new TwainException("The TWAIN data source manager is not installed");
        }

        /// <summary>Opens the source at SourceIndex with its capabilities at their defaults.</summary>
        public void OpenDataSource()
        {
            if (SourceIndex < 0 || SourceIndex >= _sources.Length)
                throw new TwainException("No data source at index " + SourceIndex);
            Capabilities = new TwainCapabilities();
            _isDataSourceOpened = true;
        }

        public void CloseDataSource()
        {
            _isDataSourceOpened = false;
        }

        /// <summary>
        /// This stub always reports Get and Set. Saraff.Twain asks the open source which operations
        /// it supports for that capability.
        /// </summary>
        public TwQC IsCapSupported(TwCap capability) => TwQC.Get | TwQC.Set;

        public void Acquire()
        {
            if (!_isDataSourceOpened)
                throw new TwainException("The data source is not open");
            _images.Clear();
            try
            {
                foreach (var page in TwainDevice.Pages(_sources[SourceIndex]))
                    using (page)
                        _Transfer(page);
            }
            catch (Exception ex)
            {
                AcquireError?.Invoke(this, new AcquireErrorEventArgs { Exception = ex });
                return;
            }
            AcquireCompleted?.Invoke(this, EventArgs.Empty);
        }

        private void _Transfer(Bitmap page)
        {
            var info = new ImageInfo
            {
                ImageWidth = page.Width,
                ImageLength = page.Height,
                XResolution = page.HorizontalResolution,
                YResolution = page.VerticalResolution,
                PixelType = TwPixelType.RGB,
                SamplesPerPixel = 3,
                BitsPerSample = new short[] { 8, 8, 8 },
                BitsPerPixel = 24
            };
            switch (Capabilities.XferMech.GetCurrent())
            {
                case TwSX.Native:
                    _images.Add(new Bitmap(page));
                    break;
                case TwSX.File:
                    var setup = new SetupFileXferEventArgs();
                    SetupFileXferEvent?.Invoke(this, setup);
                    page.Save(setup.FileName, ImageFormat.Bmp);
                    FileXferEvent?.Invoke(this, new FileXferEventArgs { ImageFileXfer = new ImageFileXfer { FileName = setup.FileName } });
                    break;
                case TwSX.Memory:
                    SetupMemXferEvent?.Invoke(this, new SetupMemXferEventArgs { ImageInfo = info, BufferSize = MemoryBufferSize });
                    var bits = page.LockBits(new Rectangle(0, 0, page.Width, page.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                    try
                    {
                        // Rows keep GDI+'s stride, padded to 4 bytes; their pixels go from BGR to RGB.
                        int bandRows = Math.Max(1, (int)MemoryBufferSize / bits.Stride);
                        for (int top = 0; top < page.Height; top += bandRows)
                        {
                            int rows = Math.Min(bandRows, page.Height - top);
                            var band = new byte[rows * bits.Stride];
                            Marshal.Copy(bits.Scan0 + top * bits.Stride, band, 0, band.Length);
                            for (int row = 0; row < rows; row++)
                                for (int i = row * bits.Stride; i < row * bits.Stride + page.Width * 3; i += 3)
                                {
                                    var blue = band[i];
                                    band[i] = band[i + 2];
                                    band[i + 2] = blue;
                                }
                            MemXferEvent?.Invoke(this, new MemXferEventArgs
                            {
                                ImageInfo = info,
                                ImageMemXfer = new ImageMemXfer { Columns = (uint)page.Width, Rows = (uint)rows, BytesPerRow = (uint)bits.Stride, ImageData = band }
                            });
                        }
                    }
                    finally
                    {
                        page.UnlockBits(bits);
                    }
                    break;
            }
            XferDone?.Invoke(this, new XferDoneEventArgs { ImageInfo = info });
        }

        public sealed class XferDoneEventArgs : EventArgs
        {
            public ImageInfo ImageInfo { get; set; }
        }

        public sealed class SetupMemXferEventArgs : EventArgs
        {
            public ImageInfo ImageInfo { get; set; }
            public uint BufferSize { get; set; }
        }

        public sealed class MemXferEventArgs : EventArgs
        {
            public ImageInfo ImageInfo { get; set; }
            public ImageMemXfer ImageMemXfer { get; set; }
        }

        public sealed class SetupFileXferEventArgs : EventArgs
        {
            public string FileName { get; set; }
        }

        public sealed class FileXferEventArgs : EventArgs
        {
            public ImageFileXfer ImageFileXfer { get; set; }
        }

        public sealed class AcquireErrorEventArgs : EventArgs
        {
            public Exception Exception { get; set; }
        }

        public sealed class ImageInfo
        {
            public int ImageWidth { get; set; }
            public int ImageLength { get; set; }
            public float XResolution { get; set; }
            public float YResolution { get; set; }
            public TwPixelType PixelType { get; set; }
            public short SamplesPerPixel { get; set; }
            public short[] BitsPerSample { get; set; }
            public short BitsPerPixel { get; set; }
        }

        public sealed class ImageMemXfer
        {
            public uint Columns { get; set; }
            public uint Rows { get; set; }
            public uint BytesPerRow { get; set; }
            public byte[] ImageData { get; set; }
        }

        public sealed class ImageFileXfer
        {
            public string FileName { get; set; }
        }

        public sealed class TwainCapabilities
        {
            public Capability<TwSX> XferMech { get; } = new Capability<TwSX>();
            public Capability<float> XResolution { get; } = new Capability<float>();
            public Capability<float> YResolution { get; } = new Capability<float>();
            public Capability<TwPixelType> PixelType { get; } = new Capability<TwPixelType>();
            public Capability<bool> AutoFeed { get; } = new Capability<bool>();
            public Capability<bool> DuplexEnabled { get; } = new Capability<bool>();
        }

        public sealed class Capability<T>
        {
            private T _current;

            public T GetCurrent() => _current;

            /// <summary>
            /// This stub only stores the value. The library sends it to the open source, which can
            /// refuse or adjust it.
            /// </summary>
            public void Set(T value)
            {
                _current = value;
            }
        }

        /// <summary>The stand-in device feeds RGB pages only, so it has no palette to give.</summary>
        public sealed class TwainPalette
        {
            public ColorPalette Get()
            {
                throw new TwainException("The source has no palette");
            }
        }

        public sealed class ColorPalette
        {
            public Color[] Colors { get; set; }
        }
    }

    public class TwainException : Exception
    {
        public TwainException(string message)
            : base(message)
        {
        }
    }

    public enum TwLanguage
    {
        ENGLISH
    }

    public enum TwSX
    {
        Native,
        File,
        Memory
    }

    public enum TwPixelType
    {
        BW,
        Gray,
        RGB,
        Palette
    }

    public enum TwCap
    {
        XResolution,
        YResolution,
        IPixelType,
        AutoFeed,
        DuplexEnabled,
        IXferMech
    }

    [Flags]
    public enum TwQC
    {
        Get = 1,
        Set = 2
    }
}
