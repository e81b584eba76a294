/*
 * Holds one marketplace server for a card. The descriptive fields are plain auto-properties that
 * raise no change notification, so later changes to them do not reach a bound card. The four state
 * flags go through BaseViewModel's SetProperty, so a bound card follows install and removal
 * progress.
 */
using System.Collections.Generic;
using AISuperBuild.ViewModels;

namespace AISuperBuild.Models
{
    /// <summary>
    /// A marketplace MCP server as a card shows it; the state flags change while it is shown.
    /// </summary>
    public class MCPMarketplaceItem : BaseViewModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Author { get; set; }
        public string Description { get; set; }
        public string IconUrl { get; set; }
        public int ViewCount { get; set; }
        public List<string> Tags { get; set; } = new();

        /// <summary>
        /// The flags are independent booleans; nothing here keeps more than one from being true at
        /// once.
        /// </summary>
        private bool _isInstalled;
        public bool IsInstalled { get => _isInstalled; set => SetProperty(ref _isInstalled, value); }

        private bool _isInstalling;
        public bool IsInstalling { get => _isInstalling; set => SetProperty(ref _isInstalling, value); }

        private bool _isInstallFailed;
        public bool IsInstallFailed { get => _isInstallFailed; set => SetProperty(ref _isInstallFailed, value); }

        private bool _isRemoving;
        public bool IsRemoving { get => _isRemoving; set => SetProperty(ref _isRemoving, value); }
    }
}
