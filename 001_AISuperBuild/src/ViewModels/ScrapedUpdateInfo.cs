/*
 * Holds the latest version text, download link and release notes, each starting empty rather than
 * null.
 */
using AISuperBuild.Models;
using System.Collections.Generic;

namespace AISuperBuild.ViewModels
{
    public class ScrapedUpdateInfo
    {
        public string LatestVersion { get; set; } = string.Empty;
        public string DownloadLink { get; set; } = string.Empty;

        public List<ReleaseNoteItem> ReleaseNotes { get; set; } = new List<ReleaseNoteItem>();
    }
}
