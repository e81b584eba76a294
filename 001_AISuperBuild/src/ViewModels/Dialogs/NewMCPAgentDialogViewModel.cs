/*
 * Backs the dialog that creates or edits an MCP agent, closing with a new MCPAgentItem or with
 * null. Servers picked from AllMCPServers through SelectedServerToAdd become removable tags in
 * SelectedMCPServerTags, and each tag carries RemoveTag as its remove callback. Each edit that can
 * change validity re-queries SaveCommand, whose CanSave rejects blank fields, a name listed in
 * ForbiddenNames, or an empty tag list. For editing, the caller sets ForbiddenNames and then calls
 * LoadData, which fills the fields, changes the title and button text, and rebuilds tags from
 * stored ids. Cancel asks for confirmation when anything was entered.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using AISuperBuild.Commands;
using AISuperBuild.Models;
using AISuperBuild.Services.Dialog;
using Google.Protobuf.Collections;
using System.Windows;

namespace AISuperBuild.ViewModels.Dialogs
{
    public class NewMCPAgentDialogViewModel : DialogViewModelBase<MCPAgentItem>
    {
        /// <summary>
        /// Id written into the saved MCPAgentItem; stays at the int default 0 unless LoadData
        /// copies it from the agent being edited.
        /// </summary>
        private int _editingId;
        private readonly IDialogService _dialogService;
        private bool _isDuplicateName;
        /// <summary>
        /// Through the setter this field only ever receives null, because a non-null pick is turned
        /// into a tag instead of being stored.
        /// </summary>
        private MCPServerItem _selectedServerToAdd;

        public string MCPAgentName
        {
            get => _mcpAgentName;
            set
            {
                // The duplicate state is recomputed before SaveCommand is re-queried, so CanSave
                // reads the current IsDuplicateName.
                if (SetProperty(ref _mcpAgentName, value)) 
                { 
                    CheckDuplicate();
                    (SaveCommand as RelayCommand)?.RaiseCanExecuteChanged(); 
                }
            }
        }

        public string Description
        {
            get => _description;
            set
            {
                if (SetProperty(ref _description, value)) 
                { 
                    (SaveCommand as RelayCommand)?.RaiseCanExecuteChanged(); 
                }
            }
        }

        public string SystemPrompt
        {
            get => _systemPrompt;
            set
            {
                if (SetProperty(ref _systemPrompt, value)) 
                { 
                    (SaveCommand as RelayCommand)?.RaiseCanExecuteChanged(); 
                }
            }
        }

        public string MCPServers
        {
            get => _mcpServers;
            set => SetProperty(ref _mcpServers, value);
        }

        public string ConfirmButtonText
        {
            get => _confirmButtonText;
            set => SetProperty(ref _confirmButtonText, value);
        }

        public bool IsDuplicateName
        {
            get => _isDuplicateName;
            set => SetProperty(ref _isDuplicateName, value);
        }

        /// <summary>
        /// Options the user picks from; LoadServers replaces its contents.
        /// </summary>
        public ObservableCollection<MCPServerItem> AllMCPServers { get; } = [];
        public ObservableCollection<MCPServerTagItem> SelectedMCPServerTags { get; } = [];

        public MCPServerItem SelectedServerToAdd
        {
            get => _selectedServerToAdd;
            set
            {
                // The chosen server becomes a tag, then a deferred reset puts the selection back
                // to null and raises notifications for SelectedServerToAdd and for the name
                // SelectedIndex so bound controls re-read it.
                if (value != null)
                {
                    AddTag(value);

                    // Using Dispatcher.InvokeAsync ensures the UI list has time to clear the 
                    // current selection internally before we reset the value.
                    Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        _selectedServerToAdd = null;
                        OnPropertyChanged(nameof(SelectedServerToAdd));
                        OnPropertyChanged("SelectedIndex");
                    });
                }
                else
                {
                    // Null is stored through the normal change-notifying path.
                    SetProperty(ref _selectedServerToAdd, value);
                }
            }
        }

        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }

        /// <summary>
        /// Compared case-insensitively against the trimmed agent name; the check runs only when
        /// MCPAgentName changes, so this list must be set before the name is assigned or LoadData
        /// is called.
        /// </summary>
        public List<string> ForbiddenNames { get; set; } = [];

        private string _mcpAgentName = string.Empty;
        private string _description = string.Empty;
        private string _systemPrompt = string.Empty;
        private string _mcpServers = string.Empty;
        private string _confirmButtonText = "Create";

        public NewMCPAgentDialogViewModel(IDialogService dialogService) : base(string.Empty)
        {
            _dialogService = dialogService;
            Title = "New MCP Agent";
            ConfirmButtonText = "Create";

            // SaveCommand is still null at this point, so the ?. call in the setter does nothing;
            // the command is created two lines below.
            SystemPrompt = "You are a helpful assistant who first analyzes the ultimate needs of the customer. Then, you select the appropriate tool or multiple tools based on the needs and solve them step by step until the user's ultimate needs are met.";

            CancelCommand = new RelayCommand(async _ => await CancelAsync());
            SaveCommand = new RelayCommand(_ => Save(), _ => CanSave());
        }

        /// <summary>
        /// Replaces only the options list; tags already in SelectedMCPServerTags are left as they
        /// are.
        /// </summary>
        public void LoadServers(List<MCPServerItem> availableServers)
        {
            AllMCPServers.Clear();
            foreach (var server in availableServers)
            {
                AllMCPServers.Add(server);
            }
        }

        /// <summary>
        /// Tags are keyed by server Id, so picking the same server twice leaves a single tag and
        /// SaveCommand is not re-queried for the repeat.
        /// </summary>
        private void AddTag(MCPServerItem server)
        {
            // Prevent duplicates
            if (SelectedMCPServerTags.Any(t => t.Id == server.Id))
                return;

            // RemoveTag is handed to the tag as its callback, which lets the tag remove itself
            // from this collection and re-query SaveCommand.
            SelectedMCPServerTags.Add(new MCPServerTagItem(server.Name, server.Id, RemoveTag));

            (SaveCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }

        private void RemoveTag(MCPServerTagItem tag)
        {
            SelectedMCPServerTags.Remove(tag);

            (SaveCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }

        private void CheckDuplicate()
        {
            // A blank name is never a duplicate; with ForbiddenNames ["Helper"], the input "
            // helper " is trimmed and matched ignoring case, so IsDuplicateName becomes true.
            if (ForbiddenNames != null &&
                !string.IsNullOrWhiteSpace(MCPAgentName) &&
                ForbiddenNames.Any(name => string.Equals(name, MCPAgentName.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                IsDuplicateName = true;
            }
            else
            {
                IsDuplicateName = false;
            }
        }

        /// <summary>
        /// All four conditions must hold: no duplicate name, a non-blank name, description and
        /// prompt, and at least one tag.
        /// </summary>
        private bool CanSave()
        {
            if (IsDuplicateName) return false;
            if (string.IsNullOrWhiteSpace(MCPAgentName)) return false;
            if (string.IsNullOrWhiteSpace(Description)) return false;
            if (string.IsNullOrWhiteSpace(SystemPrompt)) return false;

            if (SelectedMCPServerTags == null || !SelectedMCPServerTags.Any())
                return false;

            return true;
        }

        private void Save()
        {
            // Server ids are copied in tag order into the protobuf repeated field the agent model
            // takes.
            var ids = new RepeatedField<int>();
            ids.AddRange(SelectedMCPServerTags.Select(tag => tag.Id));

            // Display text built from tag names; tags "Files" and "Web" give "Files, Web".
            string selectedServerText = string.Join(", ", SelectedMCPServerTags.Select(t => t.Name));

            // Create a new MCPAgentItem with the entered details
            var newAgent = new MCPAgentItem(_editingId, MCPAgentName.Trim(), Description, SystemPrompt, ids, selectedServerText);

            // Close the dialog with the new agent item as the result
            Close(newAgent);
        }

        /// <summary>
        /// Existing tags are not cleared first, and stored ids with no match in allServers are
        /// skipped, so the edited agent shows only servers that still exist.
        /// </summary>
        public void LoadData(MCPAgentItem agent, List<MCPAgentItem> allAgents, List<MCPServerItem> allServers)
        {
            // Setting MCPAgentName below runs CheckDuplicate; if ForbiddenNames contains this
            // agent's own name, IsDuplicateName becomes true and SaveCommand stays disabled.
            _editingId = agent.Id;

            // 1. Set basic string/text properties
            MCPAgentName = agent.Name;
            Description = agent.Description;
            SystemPrompt = agent.SystemPrompt;

            Title = "Edit MCP Agent";
            ConfirmButtonText = "Submit";

            // 2. Populate the tags/selected servers
            // First, ensure the Options list has all servers available
            LoadServers(allServers);

            // Then, iterate through the saved IDs and move them to the Selected list
            foreach (var serverId in agent.ServerIds)
            {
                // Find the matching server model
                var server = AllMCPServers.FirstOrDefault(s => s.Id == serverId);
                if (server != null)
                {
                    // Only add if not already there (though it shouldn't be)
                    if (!SelectedMCPServerTags.Any(t => t.Id == serverId))
                        SelectedMCPServerTags.Add(new MCPServerTagItem(server.Name, server.Id, RemoveTag));
                }
            }

            // 3. Trigger validation to enable the Confirm button
            (SaveCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// SystemPrompt is not part of the check, so the prompt prefilled by the constructor does
        /// not on its own trigger the confirmation dialog.
        /// </summary>
        private async Task CancelAsync()
        {
            // Check if any data has been entered
            bool hasData = !string.IsNullOrWhiteSpace(MCPAgentName) ||
                           !string.IsNullOrWhiteSpace(Description) ||
                           SelectedMCPServerTags.Count > 0;

            if (hasData)
            {
                // Show confirmation dialog
                var result = await _dialogService.ShowDialogAsync<CancelCheckViewModel, bool>(
                    (vm) => { });

                // True closes the dialog with a null result; false leaves the dialog open with its
                // data intact.
                if (result)
                {
                    Close(null);
                }
                // If false, do nothing (stay on window)
            }
            else
            {
                Close(null);
            }
        }
    }
}
