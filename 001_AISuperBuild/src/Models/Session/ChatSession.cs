using System.Collections.ObjectModel;

namespace AISuperBuild.Models.Session
{
    /// <summary>
    /// Represents a chat session containing a list of messages and metadata.
    /// </summary>
    public class ChatSession : BaseModel, ISessionItem
    {
        private int _id;
        /// <summary>
        /// Gets or sets the unique identifier for the chat session.
        /// </summary>
        public int Id
        {
            get => _id;
            set => SetProperty(ref _id, value);
        }

        private string _name;
        /// <summary>
        /// Gets or sets the display name of the chat session.
        /// </summary>
        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        /// <summary>
        /// Gets or sets the timestamp when the session was last accessed or created.
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Gets or sets the collection of individual chat messages in this session.
        /// </summary>
        public ObservableCollection<ChatMessage> Messages { get; set; } = new ObservableCollection<ChatMessage>();

        /// <summary>
        /// Initializes a new instance of the ChatSession class.
        /// </summary>
        /// <param name="id">The unique session identifier.</param>
        /// <param name="name">The session name.</param>
        public ChatSession(int id, string name)
        {
            // Fields are assigned directly, bypassing SetProperty, so construction raises no
            // change notifications.
            _id = id;
            _name = name;
            // Local time rather than UTC. Timestamp and Messages are plain properties, so
            // reassigning them does not update bindings.
            Timestamp = DateTime.Now;
        }
    }
}
