namespace AISuperBuild.Models
{
    /// <summary>
    /// Query types with their own prompt option in a chat request; the names are sent as text.
    /// </summary>
    public enum IntelType
    {
        Score_Resumes,
        Score_Documents,
        Summarize,
        Query_Tables,
        QueryImages,
        SuperAgent
    }
}
