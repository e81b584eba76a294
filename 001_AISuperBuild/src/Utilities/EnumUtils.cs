namespace AISuperBuild.Utilities
{
    public static class EnumUtils
    {
        /// <summary>
        /// Whether the assistant page creates or edits an assistant, or a parameter profile.
        /// </summary>
        public enum PageMode
        {
            CreateAssistant,
            EditAssistant,
            CreateConfiguration,
            EditConfiguration
        }
    }
}
