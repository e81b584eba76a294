/*
 * Holds the confirmation flag, model type, upload method, local folder and description returned by
 * an upload-model dialog.
 */
namespace AISuperBuild.Models.Dialogs
{
    public class UploadModelDialogResult
    {
        public bool Confirmed { get; set; }
        public string ModelType { get; set; }
        public string UploadMethod { get; set; }
        public string LocalFolder { get; set; }
        public string Description { get; set; }
    }
}
