using System;

namespace AISuperBuild.DTOs
{
    /// <summary>
    /// Metadata of one knowledge-base file in the middleware's file list (keys fileType, size, dateAdded).
    /// </summary>
    public class FileMetadataDto
    {
        public string FileType { get; set; } = string.Empty;

        public long Size { get; set; }

        public DateTime? DateAdded { get; set; }
    }
}
