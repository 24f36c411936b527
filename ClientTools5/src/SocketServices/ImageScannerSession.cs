/*
 * Tracks one scanning session: its identifier, the scan settings, the list of scan results and
 * which result is current. Each result wraps an IScanData, and disposing the session disposes
 * every wrapped scan in list order.
 */
using Bradetor.Didgah.ClientTools.TWAINScanner;
using System;
using System.Collections.Generic;

namespace Bradetor.Didgah.ClientTools.SocketServices
{
    public class ImageScannerScanData : IDisposable
    {
        public IScanData Scan { get; set; }

        public void Dispose()
        {
            this.Scan.Dispose();
        }

    }
    public class ImageScannerSession
    {
        public List<ImageScannerScanData> Scans { get; protected set; }
        public string SessionID { get; set; }
        public ImageScannerSession()
        {
            Scans = new List<ImageScannerScanData>();
            CurrentIndex = 0;
            ScanSettings = new ImageScanSetting();
        }

        public int CurrentIndex { get; set; }

        public ImageScanSetting ScanSettings { get; set; }

        /// <summary>
        /// Returns null when the list is empty; otherwise CurrentIndex must lie between 0 and Count
        /// - 1, or the list indexer throws.
        /// </summary>
        public ImageScannerScanData CurrentScan
        {
            get
            {
                if (Scans.Count > 0)
                    return Scans[CurrentIndex];
                return null;
            }
        }

        public void Dispose()
        {
            foreach (var scan in Scans)
                scan.Dispose();
        }
    }
}
