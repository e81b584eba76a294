namespace AISuperBuild.Models
{
    /// <summary>
    /// State of a knowledge-base file; Normal means indexed by the middleware.
    /// </summary>
    public enum RAGFileStatus
    {
        Normal,
        ReadyForUpload,
        Uploading,
        Failed
    }
}
