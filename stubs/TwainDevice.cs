// Stand-in for a TWAIN scanner device, shared by the TwainDotNet and Saraff.Twain stand-ins.
// The folder named by the environment variable TWAIN_SOURCES is the device: each sub-folder is
// one source, named by its folder, and its image files, in name order, are the pages one scan
// feeds. No variable or no folder: no TWAIN installed.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

static class TwainDevice
{
    /// <summary>The folders of the sources in name order, or null when no TWAIN is installed.</summary>
    public static string[] Sources()
    {
        var root = Environment.GetEnvironmentVariable("TWAIN_SOURCES");
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            return null;
        return Directory.GetDirectories(root).OrderBy(x => x, StringComparer.Ordinal).ToArray();
    }

    /// <summary>Each page of the source as a new bitmap that the caller disposes.</summary>
    public static IEnumerable<Bitmap> Pages(string source)
    {
        foreach (var file in Directory.GetFiles(source).OrderBy(x => x, StringComparer.Ordinal))
            yield return new Bitmap(file);
    }
}
