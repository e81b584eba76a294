namespace AISuperBuild.Models.Responses
{
    /// <summary>
    /// Represents a response with missing model information for the specified AI assistant.
    /// </summary>
    /// <remarks>The MissingModelsResponse class encapsulates information about models that are required by
    /// an assistant but are not currently present in the models directory. This type is typically used to report
    /// missing dependencies to the user or calling code, enabling guided recovery or repair operations.</remarks>
    public class MissingModelsResponse
    {
        /// <summary>
        /// Gets or sets the collection of model names that are missing.
        /// </summary>
        public List<string> MissingModels { get; set; } = new List<string>();

        /// <summary>
        /// Gets or sets the file system path to the directory containing the models.
        /// </summary>
        public string ModelsDirectoryPath { get; set; } = string.Empty;

        /// <summary>
        /// Gets a value indicating whether there are models that are missing from the models directory.
        /// </summary>
        public bool HasMissingModels => MissingModels.Any();
    }
}
