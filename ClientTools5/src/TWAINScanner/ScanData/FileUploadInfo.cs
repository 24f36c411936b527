/*
 * Plain settable properties describing a file: identifier, name, extension, size and order number.
 */
namespace Bradetor.Didgah.ClientTools.TWAINScanner.ScanData
{
    public class FileUploadInfo
    {
        public string ID { get; set; }
        public string FileName { get; set; }
        public string FileExtension { get; set; }
        public long Size { get; set; }
        public int Order { get; set; }
    }
}
