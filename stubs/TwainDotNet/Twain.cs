// Stand-in for the TwainDotNet library, which NuGet does not serve: only the members that
// TwainDotNetScanner calls, over the stand-in device of TwainDevice.cs. A scan raises
// TransferImage for each page of the selected source, then ScanningComplete.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using TwainDotNet.TwainNative;
using TwainDotNet.Win32;

namespace TwainDotNet
{
    public class Twain
    {
        private string _sourceName;

        /// <summary>
        /// This stub ignores the message hook. TwainDotNet uses it to receive the TWAIN messages
        /// through the window.
        /// </summary>
        public Twain(IWindowsMessageHook messageHook)
        {
        }

        public event EventHandler<TransferImageEventArgs> TransferImage;
        public event EventHandler<ScanningCompleteEventArgs> ScanningComplete;

        public IList<string> SourceNames
        {
            get
            {
                var sources = TwainDevice.Sources();
                if (sources == null)
                    throw new TwainException("No TWAIN data source is installed", ConditionCode.NoDS);
                return sources.Select(Path.GetFileName).ToList();
            }
        }

        public void SelectSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        /// <summary>
        /// This stub ignores settings and feeds every page as it is. TwainDotNet applies the
        /// resolution, colour, feeder and duplex choices to the source.
        /// </summary>
        public void StartScanning(ScanSettings settings)
        {
            var source = (TwainDevice.Sources() ?? new string[0]).FirstOrDefault(x => Path.GetFileName(x) == _sourceName);
            if (source == null)
                throw new TwainException("The source is not available: " + _sourceName, ConditionCode.NoDS);
            foreach (var page in TwainDevice.Pages(source))
                using (page)
                    TransferImage?.Invoke(this, new TransferImageEventArgs { Image = page });
            ScanningComplete?.Invoke(this, new ScanningCompleteEventArgs());
        }
    }

    public class TransferImageEventArgs : EventArgs
    {
        public Bitmap Image { get; set; }
    }

    public class ScanningCompleteEventArgs : EventArgs
    {
    }

    public class TwainException : Exception
    {
        public TwainException(string message, ConditionCode? conditionCode)
            : base(message)
        {
            ConditionCode = conditionCode;
        }

        public ConditionCode? ConditionCode { get; private set; }
    }

    public class ScanSettings
    {
        public bool UseDocumentFeeder { get; set; }
        public bool ShowTwainUI { get; set; }
        public bool ShowProgressIndicatorUI { get; set; }
        public bool UseDuplex { get; set; }
        public ResolutionSettings Resolution { get; set; }
        public AreaSettings Area { get; set; }
        public bool ShouldTransferAllPages { get; set; }
        public RotationSettings Rotation { get; set; }
    }

    public class ResolutionSettings
    {
        public int Dpi { get; set; }
        public ColourSetting ColourSetting { get; set; }
    }

    public enum ColourSetting
    {
        BlackAndWhite,
        GreyScale,
        Colour
    }

    public class AreaSettings
    {
    }

    public class RotationSettings
    {
        public bool AutomaticRotate { get; set; }
        public bool AutomaticBorderDetection { get; set; }
    }
}

namespace TwainDotNet.TwainNative
{
    public enum ConditionCode
    {
        Success,
        NoDS
    }
}

namespace TwainDotNet.Win32
{
    public interface IWindowsMessageHook
    {
    }
}

namespace TwainDotNet.WinFroms
{
    public class WinFormsWindowMessageHook : Win32.IWindowsMessageHook
    {
        public WinFormsWindowMessageHook(System.Windows.Forms.Form window)
        {
        }
    }
}
