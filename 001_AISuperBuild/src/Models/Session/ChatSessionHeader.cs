namespace AISuperBuild.Models.Session
{
    /// <summary>
    /// Represents a grouping header for chat sessions.
    /// </summary>
    internal class ChatSessionHeader : ISessionItem
    {
        /// <summary>
        /// Gets or sets the display title for this group header.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Initializes a new instance of the ChatSessionHeader class.
        /// </summary>
        /// <param name="title">The display title.</param>
        public ChatSessionHeader(string title)
        {
            // Carries no session data; it only lets group titles share the ISessionItem list with
            // ChatSession entries. Title changes raise no notifications.
            Title = title;
        }
    }
}
