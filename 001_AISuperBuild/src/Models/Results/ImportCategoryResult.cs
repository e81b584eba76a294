namespace AISuperBuild.Models.Results
{
    /// <summary>
    /// Represents the result of importing a specific category of AI Assistant configuration.
    /// </summary>
    public class ImportCategoryResult
    {
        /// <summary>
        /// Gets or sets the display name for the category (e.g., "Custom AI Assistants").
        /// </summary>
        public string CategoryName { get; set; } = "";

        /// <summary>
        /// Gets or sets the total number of items processed.
        /// </summary>
        public int Total { get; set; }

        /// <summary>
        /// Gets or sets the number of successfully added items.
        /// </summary>
        public int Added { get; set; }

        /// <summary>
        /// Gets or sets the number of successfully updated items.
        /// </summary>
        public int Updated { get; set; }

        /// <summary>
        /// Gets or sets the number of items that failed to import.
        /// </summary>
        public int Failed { get; set; }

        /// <summary>
        /// Gets the total number of successful operations (Added + Updated).
        /// </summary>
        public int SuccessCount => Added + Updated;

        /// <summary>
        /// Gets or sets a value indicating whether this category was not processed (e.g. pending UI processing).
        /// </summary>
        public bool IsPending { get; set; }

        /// <summary>
        /// Gets an integer status level: 0 = Success, 1 = Partial, 2 = Failure.
        /// </summary>
        public int StatusLevel
        {
            get
            {
                // Failed is checked first, so Total 0 with Failed 0 counts as success. IsPending
                // does not affect the level.
                if (Failed == 0) return 0; // Success
                // Example: with Total 5, Failed 2 gives 1 and Failed 5 gives 2. Failed 3 with
                // Total 0 gives 1, because the values are never cross-checked.
                if (Failed == Total) return 2; // Failure
                return 1; // Partial
            }
        }
    }
}
