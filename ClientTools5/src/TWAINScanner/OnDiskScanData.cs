using System;
using System.Drawing;
using System.IO;

namespace Bradetor.Didgah.ClientTools.TWAINScanner
{
    /// <summary>
    /// Stores the page as a BMP in a temp file named by a new GUID, so instances never share a
    /// file.
    /// </summary>
    public class OnDiskScanData : IScanData
    {
        private Guid _tempFileID;
        private string _tempFilePath
        {
            get
            {
                return Path.Combine(_rootFilePath, this._tempFileID.ToString() + ".bmp");
            }
        }
        private string _rootFilePath = Path.GetTempPath();
        public OnDiskScanData(Bitmap bmp, string rootFilePath = "")
        {
            _tempFileID = Guid.NewGuid();
            // An empty root keeps the system temp path.
            this._rootFilePath = (rootFilePath != "") ? rootFilePath : _rootFilePath;
            bmp.Save(_tempFilePath);
        }

        public Bitmap RawData
        {
            get
            {
                // The bitmap keeps its own copy of the file in a stream that stays open, as GDI+
                // needs, and the file is not held. Callers must dispose the returned bitmap.
                return new Bitmap(new MemoryStream(File.ReadAllBytes(_tempFilePath)));
            }
        }

        public void Dispose()
        {
            File.Delete(_tempFilePath);
        }

        public void Update(Bitmap bmp)
        {
            // The file is deleted first so Save writes a fresh file at the same path.
            File.Delete(_tempFilePath);
            bmp.Save(_tempFilePath);
        }
    }
}
