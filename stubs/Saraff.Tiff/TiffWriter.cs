// Stand-in for the Saraff.Tiff library, which NuGet does not serve: only the members that
// SaraffScanner calls to write the TIFF of a memory transfer. It writes a little-endian baseline
// TIFF: the header, the data blocks, then a directory whose tags it lays out by their values'
// types (ushort: SHORT, uint: LONG, float: RATIONAL; an array gives several values).
using Saraff.Tiff.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Saraff.Tiff
{
    public sealed class TiffWriter : IDisposable
    {
        private readonly BinaryWriter _writer;

        private TiffWriter(Stream stream)
        {
            BaseStream = stream;
            _writer = new BinaryWriter(stream);
        }

        public static TiffWriter Create(Stream stream) => new TiffWriter(stream);

        public Stream BaseStream { get; private set; }

        /// <summary>Writes the header; the handle is the place that holds the first directory's offset.</summary>
        public TiffHandle WriteHeader()
        {
            _writer.Write(new[] { (byte)'I', (byte)'I' });
            _writer.Write((ushort)42);
            var handle = new TiffHandle((uint)BaseStream.Position);
            _writer.Write(0u);
            return handle;
        }

        /// <summary>Writes a data block at the end, on a word boundary, and returns its offset.</summary>
        public TiffHandle WriteData(byte[] data)
        {
            BaseStream.Seek(0, SeekOrigin.End);
            if (BaseStream.Position % 2 != 0)
                _writer.Write((byte)0);
            var handle = new TiffHandle((uint)BaseStream.Position);
            _writer.Write(data);
            return handle;
        }

        /// <summary>Writes a directory of the given tags and points the handle at it.</summary>
        public void WriteDirectory(TiffHandle previous, IDictionary<TiffTags, object> tags)
        {
            var entries = new MemoryStream();
            var entryWriter = new BinaryWriter(entries);
            foreach (var tag in tags.OrderBy(x => x.Key))
            {
                var values = tag.Value as Array ?? new[] { tag.Value };
                var data = new MemoryStream();
                var dataWriter = new BinaryWriter(data);
                TiffDataType type = TiffDataType.Short;
                foreach (var value in values)
                {
                    if (value is ushort)
                        dataWriter.Write((ushort)value);
                    else if (value is uint)
                    {
                        type = TiffDataType.Long;
                        dataWriter.Write((uint)value);
                    }
                    else
                    {
                        type = TiffDataType.Rational;
                        dataWriter.Write((uint)Math.Round(Convert.ToDouble(value) * 1000));
                        dataWriter.Write(1000u);
                    }
                }
                entryWriter.Write((ushort)tag.Key);
                entryWriter.Write((ushort)type);
                entryWriter.Write((uint)values.Length);
                var bytes = data.ToArray();
                if (bytes.Length > 4)
                    entryWriter.Write(WriteData(bytes).Offset);
                else
                    entryWriter.Write(bytes.Concat(new byte[4 - bytes.Length]).ToArray());
            }
            var directory = WriteData(BitConverter.GetBytes((ushort)tags.Count));
            _writer.Write(entries.ToArray());
            _writer.Write(0u);
            BaseStream.Position = previous.Offset;
            _writer.Write(directory.Offset);
            BaseStream.Seek(0, SeekOrigin.End);
        }

        public void Dispose()
        {
            _writer.Dispose();
        }
    }
}

namespace Saraff.Tiff.Core
{
    /// <summary>The offset of something written in the file.</summary>
    public struct TiffHandle
    {
        public TiffHandle(uint offset)
        {
            Offset = offset;
        }

        public uint Offset { get; private set; }
    }

    public enum TiffDataType : ushort
    {
        Short = 3,
        Long = 4,
        Rational = 5
    }

    public enum TiffTags : ushort
    {
        ImageWidth = 256,
        ImageLength = 257,
        BitsPerSample = 258,
        Compression = 259,
        PhotometricInterpretation = 262,
        StripOffsets = 273,
        SamplesPerPixel = 277,
        RowsPerStrip = 278,
        StripByteCounts = 279,
        XResolution = 282,
        YResolution = 283,
        ResolutionUnit = 296,
        ColorMap = 320
    }
}
