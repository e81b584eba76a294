namespace AISuperBuild.Utilities
{
    public static class EnumUtils
    {
        /// <summary>
        /// Whether the assistant page creates a new assistant or edits a stored one.
        /// </summary>
        public enum PageMode
        {
            CreateAssistant,
            EditAssistant
        }
    }
}
