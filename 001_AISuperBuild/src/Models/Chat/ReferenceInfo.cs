using Newtonsoft.Json;
using SuperBuilderWinService;
using System.IO;

namespace AISuperBuild.Models.Chat
{
    /// <summary>
    /// Represents a reference to a file and optional location metadata within that file, such as page or sheet
    /// information.
    /// </summary>
    /// <remarks>Use this class to encapsulate a file reference along with additional location details,
    /// which can be useful for displaying or linking to specific parts of a document. The DisplayText property is
    /// intended for user-facing display and includes both the file name and any applicable location metadata.</remarks>
    public class ReferenceInfo : BaseModel
    {
        public string File { get; }
        public int? Page { get; }
        public string Sheet { get; }

        public string DisplayText { get; }

        public ReferenceInfo(Reference reference)
        {
            File = reference.File;
            // The Has checks keep an unset page or sheet as null instead of the message's default
            // value.
            Page = reference.HasPage ? reference.Page : null;
            Sheet = reference.HasSheet ? reference.Sheet : null;

            string locationSuffix = "";
            if (Page.HasValue)
                locationSuffix += $" (Page: {Page.Value})";
            // An empty Sheet is treated as absent. For example, a file "C:\docs\a.xlsx" on page 3,
            // sheet "Q1" gives "a.xlsx (Page: 3) (Sheet: Q1)".
            if (!string.IsNullOrEmpty(Sheet))
                locationSuffix += $" (Sheet: {Sheet})";

            // File keeps the full path, while the displayed text uses only the file name.
            DisplayText = $"{Path.GetFileName(reference.File)}{locationSuffix}";
        }
    }
}
