/*
 * Completes a page that came by memory transfer. It writes the TIFF directory from the transfer's
 * image info and the strips that MemXferEvent recorded, then turns the file into scan data in
 * _AllAcquiredImages and deletes it. Failures go to _ScanLogs, and TiffMemXfer is disposed on
 * every path.
 */
using Saraff.Tiff.Core;
using Saraff.Twain;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Bradetor.Didgah.ClientTools.TWAINScanner
{
    public partial class SaraffScanner
    {
        /// <summary>
        /// After a memory transfer, finishes the TIFF that MemXferEvent wrote (one row a strip),
        /// loads it as the page and deletes it, so that the next page gets a new writer. Native and
        /// file transfers need nothing here.
        /// </summary>
        private void _OnXferDone(object sender, Twain32.XferDoneEventArgs e)
        {
            // When no writer is current, the page came by native or file transfer, or memory setup
            // never created a writer, so there is no TIFF to finish.
            var current = TiffMemXfer.Current;
            if (current == null)
                return;
            try
            {
                var info = e.ImageInfo;
                // In TIFF, compression 1 means uncompressed and resolution unit 2 means inch.
                // Photometric 2 is RGB and 3 is palette; every other pixel type gets 1, black is
                // zero. RowsPerStrip is 1 because each strip holds one row.
                var tags = new Dictionary<TiffTags, object>
                {
                    { TiffTags.ImageWidth, (uint)info.ImageWidth },
                    { TiffTags.ImageLength, (uint)info.ImageLength },
                    { TiffTags.BitsPerSample, info.BitsPerSample.Select(x => (ushort)x).ToArray() },
                    { TiffTags.Compression, (ushort)1 },
                    { TiffTags.PhotometricInterpretation, (ushort)(info.PixelType == TwPixelType.RGB ? 2 : info.PixelType == TwPixelType.Palette ? 3 : 1) },
                    { TiffTags.StripOffsets, current.Strips.Select(x => x.Offset).ToArray() },
                    { TiffTags.SamplesPerPixel, (ushort)info.SamplesPerPixel },
                    { TiffTags.RowsPerStrip, 1u },
                    { TiffTags.StripByteCounts, current.StripByteCounts.ToArray() },
                    { TiffTags.XResolution, info.XResolution },
                    { TiffTags.YResolution, info.YResolution },
                    { TiffTags.ResolutionUnit, (ushort)2 }
                };
                // A color map exists only when MemXferEvent read a palette, so the tag is added
                // only then.
                if (current.ColorMap != null)
                    tags.Add(TiffTags.ColorMap, current.ColorMap);
                current.Writer.WriteDirectory(current.Handle, tags);
                // The file name has to be read from the stream before Dispose closes it.
                var fileName = ((FileStream)current.Writer.BaseStream).Name;
                current.Writer.Dispose();
                // Image.FromFile keeps the file locked until the image is disposed, so the using
                // must end before the delete.
                using (var image = Image.FromFile(fileName))
                    _AllAcquiredImages.Add(_CreateScanData(image));
                File.Delete(fileName);
            }
            catch (Exception ex)
            {
                // The error is only logged, so this page is missing from the results and
                // acquisition goes on.
                _ScanLogs.Add("XferDone:" + ex.Message);
            }
            finally
            {
                TiffMemXfer.Dispose();
            }
        }
    }
}
