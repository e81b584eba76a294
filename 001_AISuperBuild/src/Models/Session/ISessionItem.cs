namespace AISuperBuild.Models.Session
{
    /// <summary>
    /// Base interface for items displayed in the session history list.
    /// Can be either a concrete ChatSession or a visual grouping header.
    /// </summary>
    public interface ISessionItem
    {
    }
}
