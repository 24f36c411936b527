namespace Bradetor.Didgah.ClientTools.TWAINScanner
{
    /// <summary>
    /// The scan settings of one session, set by setSettings and handed to IScannerComponent.Scan.
    /// </summary>
    public class ImageScanSetting
    {
        public int PixelType { get; set; }
        public int Resolution { get; set; }
        public int SelectedSourceIndex { get; set; }
        public bool UseSSL { get; set; }
        public bool Duplex { get; set; }
        public bool ShowUI { get; set; }
        public bool InMemoryScan { get; set; }
        public bool SetCapabilities { get; set; }
    }
}
