/*
 * Three messages of a chunked file transfer, linked by FileId. FileMetaData announces the name,
 * size, chunk count, target directory and sender. Each FileChunkData carries one Base64 chunk with
 * its Index, and FileEndData reports the finished file with its SavedPath.
 */
namespace LanCollab.Desktop.Models
{
    public class FileMetaData
    {
        public string FileId { get; set; } = "";
        public string Name { get; set; } = "";
        public long Size { get; set; }
        public int TotalChunks { get; set; }
        public string TargetDir { get; set; } = "";
        public string Sender { get; set; } = "";
        public string SenderAccount { get; set; } = "";
    }

    public class FileChunkData
    {
        public string FileId { get; set; } = "";
        public int Index { get; set; }
        public string Base64 { get; set; } = "";
    }

    public class FileEndData
    {
        public string FileId { get; set; } = "";
        public string Name { get; set; } = "";
        public long Size { get; set; }
        public string SavedPath { get; set; } = "";
    }
}
