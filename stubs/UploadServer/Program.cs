// Stand-in for the web application's chunked upload handler, which is not here. It takes the
// POSTs that ImageScannerSocket.Upload sends (ChunkSize, IsLastChunk, RandomFileName, Part and
// FileName in the query), appends the parts of one RandomFileName in Part order and, at the last
// chunk, stores the whole file under its FileName (the last one in the query) in the folder.
// Arguments: the port on 127.0.0.1 and the folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace UploadServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var folder = Directory.CreateDirectory(args[1]).FullName;
            var files = new Dictionary<string, SortedDictionary<int, byte[]>>();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("Upload server on 127.0.0.1:" + args[0] + ", files in " + folder);
            while (true)
            {
                var context = listener.GetContext();
                var query = context.Request.QueryString;
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                var randomFileName = query["RandomFileName"];
                if (!files.ContainsKey(randomFileName))
                    files[randomFileName] = new SortedDictionary<int, byte[]>();
                files[randomFileName][int.Parse(query["Part"])] = body.ToArray();
                if (query["IsLastChunk"] == "True")
                {
                    var path = Path.Combine(folder, Path.GetFileName(query.GetValues("FileName").Last()));
                    File.WriteAllBytes(path, files[randomFileName].Values.SelectMany(x => x).ToArray());
                    files.Remove(randomFileName);
                    Console.WriteLine(Path.GetFileName(path) + " " + new FileInfo(path).Length);
                }
                context.Response.Close();
            }
        }
    }
}
