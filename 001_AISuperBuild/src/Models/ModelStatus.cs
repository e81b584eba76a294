namespace AISuperBuild.Models
{
    /// <summary>
    /// State of a model row: Download = not in the local hub, Available = installed; the rest
    /// are the pipeline's steps (queued, running, failed).
    /// </summary>
    public enum ModelStatus
    {
        Download,
        Available,
        ReadyForDownloading,
        Downloading,
        DownloadFailed,
        ReadyForUploading,
        Uploading,
        UploadFailed,
        ReadyForConverting,
        Converting,
        ConvertFailed
    }

    /// <summary>
    /// State of a download row in the setup dialog.
    /// </summary>
    public enum DownloadStatus
    {
        Queued,
        Downloading,
        Completed,
        Failed
    }

    /// <summary>
    /// One step of a model pipeline job.
    /// </summary>
    public enum ModelPipelineStep
    {
        Download,
        Convert,
        Upload
    }
}
