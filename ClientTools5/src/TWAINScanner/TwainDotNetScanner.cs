/*
 * Drives a TWAIN scanner through the TwainDotNet library under the same contract as the
 * Saraff-based scanner. Scan resets the page list, log list and callback, builds the library's
 * settings from ImageScanSetting, selects the source by the name found at the given index and
 * starts scanning. Each transferred image is saved as OnDiskScanData and added to the list, and
 * ScanningComplete passes the list and logs to the callback. Dispose frees the pages of the last
 * scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TwainDotNet;
using TwainDotNet.TwainNative;
using TwainDotNet.WinFroms;

namespace Bradetor.Didgah.ClientTools.TWAINScanner
{
    public class TwainDotNetScanner : IScannerComponent, IDisposable
    {
        private Form _ContainerForm;
        private List<IScanData> _AllAcquiredImages;
        private List<string> _ScanLogs;
        private Action<List<IScanData>, List<string>> _OnScanCompleted;

        #region "Property"

        /// <summary>
        /// Twain interface object
        /// </summary>
        private Twain _twain;

        /// <summary>
        /// Scanner capability configuration
        /// </summary>
        private ScanSettings _settings;

        #endregion

        #region "Lambda Expression"

        public TwainDotNetScanner(Form ContainerForm)
        {
            this._ContainerForm = ContainerForm;
            // The message hook routes TWAIN window messages through the container form's window.
            _twain = new Twain(new WinFormsWindowMessageHook(this._ContainerForm));
            _twain.TransferImage += (object sender, TransferImageEventArgs args) =>
            {
                // Images that arrive as null are skipped.
                if (args.Image != null)
                {
                    var tempImage = new OnDiskScanData(args.Image);
                    _AllAcquiredImages.Add(tempImage);
                    tempImage.RawData.Dispose();
                }
            };

            _twain.ScanningComplete += (object sender, ScanningCompleteEventArgs e) =>
            {
                _OnScanCompleted(_AllAcquiredImages, _ScanLogs);
            };
        }
        #endregion


        #region "Function"

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        public IList<string> GetSources()
        {
            try
            {
                return _twain.SourceNames;
            }
            catch (TwainException ex)
            {
                // Only the NoDS condition means no scanner is installed; other TWAIN errors are
                // rethrown unchanged with their stack.
                if (ex.ConditionCode.HasValue && ex.ConditionCode.Value == ConditionCode.NoDS)
                    throw new ScannerNotInstalledException();
                else
                    throw;
            }
        }

        public void Scan(ImageScanSetting ScanSettings, Action<List<IScanData>, List<string>> OnScanCompleted)
        {
            _AllAcquiredImages = new List<IScanData>();
            _OnScanCompleted = OnScanCompleted;
            _ScanLogs = new List<string>();

            _settings = new ScanSettings();
            // The feeder is turned off while all pages are still requested.
            _settings.UseDocumentFeeder = false;
            _settings.ShowTwainUI = ScanSettings.ShowUI;
            _settings.ShowProgressIndicatorUI = true;
            _settings.UseDuplex = ScanSettings.Duplex;

            _settings.Resolution = new ResolutionSettings()
            {
                Dpi = ScanSettings.Resolution,
                ColourSetting = (ColourSetting)ScanSettings.PixelType
            };

            _settings.Area = null;
            _settings.ShouldTransferAllPages = true;
            _settings.Rotation = new RotationSettings()
            {
                AutomaticRotate = false,
                AutomaticBorderDetection = false
            };

            // Names are read again here, so SelectedSourceIndex must match the order GetSources
            // returned.
            var sources = _twain.SourceNames.ToArray();

            if (ScanSettings.SelectedSourceIndex < sources.Length)
            {
                _twain.SelectSource(sources[ScanSettings.SelectedSourceIndex]);
            }
            else
                throw new ScannerSelectDeviceException();

            try
            {
                _twain.StartScanning(_settings);
            }
            catch (TwainException ex)
            {
                // Only TwainException is wrapped; other exceptions reach the caller unchanged.
                throw new ScannerTwainException(ex.Message);
            }
        }

        /// <summary>
        /// Same rule as the Saraff scanner: the callback's list holds these objects, so they are no
        /// longer usable afterwards.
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
        #endregion
    }
}
