/*
 * Contract for one scanned image: the current bitmap, a way to replace it, and disposal.
 */
using System;
using System.Drawing;
using TwainDotNet;
using TwainDotNet.Win32;
using System.Windows.Forms;
using System.IO.Compression;

namespace Bradetor.Didgah.ClientTools.TWAINScanner
{
    public interface IScanData : IDisposable
    {
        Bitmap RawData { get; }
        void Update(Bitmap bmp);
    }
}
