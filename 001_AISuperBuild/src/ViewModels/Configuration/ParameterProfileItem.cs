using System;
using AISuperBuild.Models;

namespace AISuperBuild.ViewModels.Configuration
{
    /// <summary>
    /// View model representing a single parameter configuration profile item displayed in the list (DataGrid).
    /// </summary>
    public class ParameterProfileItem : BaseViewModel
    {
        /// <summary>
        /// Only checkbox state raises change notification; the display fields below are set once at
        /// creation and changing them later will not refresh bound cells.
        /// </summary>
        private bool _isSelected;

        /// <summary>
        /// Gets or sets whether this item is selected via its checkbox.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        public string Name { get; set; }

        public string KnowledgeBaseAdoption { get; set; } // e.g., "Hybrid"

        public string ChunkingStrategy { get; set; } // e.g., "Set Chunk Size"

        public string CollectMetrics { get; set; } // e.g., "On"

        public DateTime DateModified { get; set; }

        /// <summary>
        /// Gets or sets the original parameter profile data that this item represents. Useful for editing.
        /// </summary>
        public ParameterProfile OriginalProfile { get; set; } // Hold reference to the full profile data
    }
}
