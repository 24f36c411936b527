/*
 * Holds a scanned page as a private bitmap copy: the constructor and Update clone their input,
 * RawData hands out a new clone the caller must dispose, and Dispose frees the stored copy.
 */
using System.Drawing;

namespace Bradetor.Didgah.ClientTools.TWAINScanner
{
    public class InMemoryScanData : IScanData
    {
        private Bitmap _rawData;

        public InMemoryScanData(Bitmap rawData)
        {
            _rawData = (Bitmap)rawData.Clone();
        }

        public Bitmap RawData
        {
            get { return (Bitmap)_rawData.Clone(); }
        }

        public void Dispose()
        {
            _rawData.Dispose();
        }

        public void Update(Bitmap bmp)
        {
            _rawData.Dispose();
            _rawData = (Bitmap)bmp.Clone();
        }
    }
}
