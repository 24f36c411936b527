/*
 * Contract for a scanner back end: list source names, and scan with settings, reporting results
 * through a callback.
 */
using System;
using System.Collections.Generic;

namespace Bradetor.Didgah.ClientTools.TWAINScanner
{
    public interface IScannerComponent : IDisposable
    {
        IList<string> GetSources();
        void Scan(ImageScanSetting ScanSettings, Action<List<IScanData>, List<string>> OnScanCompleted);
    }
}
