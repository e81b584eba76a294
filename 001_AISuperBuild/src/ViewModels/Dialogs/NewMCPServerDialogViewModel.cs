/*
 * Backs the dialog that adds or edits an MCP server, closing with an MCPServerItem built from its
 * fields or with null on cancel. A server is either URL type or command type: setting one flag to
 * true clears the other, and the single ServerCommand field holds whichever text the user entered.
 * ServerName edits rerun a case-insensitive duplicate check against ForbiddenNames and re-query
 * SaveCommand, which needs a non-blank name, non-blank command text and no duplicate. LoadData
 * switches the dialog into edit mode and keeps the item's Id for the result.
 */
using AISuperBuild.Commands;
using AISuperBuild.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace AISuperBuild.ViewModels.Dialogs
{
    public class NewMCPServerDialogViewModel : DialogViewModelBase<MCPServerItem>
    {
        /// <summary>
        /// Stays 0 for a new server; LoadData copies the edited item's Id here so Save returns it.
        /// </summary>
        private int _editingId;
        private bool _isDuplicateName;

        public string ServerName
        {
            get => _serverName;
            set
            {
                if (SetProperty(ref _serverName, value))
                {
                    CheckDuplicate();
                    (SaveCommand as RelayCommand)?.RaiseCanExecuteChanged();
                }
            }
        }

        public string ServerCommand
        {
            get => _serverCommand;
            set
            {
                if (SetProperty(ref _serverCommand, value))
                {
                    (SaveCommand as RelayCommand)?.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Raises no change notification; LoadData refreshes it with a notification for all
        /// properties.
        /// </summary>
        public string ServerArgs { get; set; }

        private string? _serverEnv;

        public string? ServerEnv
        {
            get => _serverEnv;
            set => SetProperty(ref _serverEnv, value);
        }


        public string ServerUrl { get; set; } = string.Empty;

        private bool _isUrlType;
        /// <summary>
        /// Setting true clears IsCommandType, but setting false leaves the other flag alone, so
        /// both can be false; Save then writes empty Command and Url.
        /// </summary>
        public bool IsUrlType
        {
            get => _isUrlType;
            set
            {
                if (_isUrlType != value)
                {
                    _isUrlType = value;
                    OnPropertyChanged(nameof(IsUrlType));
                    // The nested setter sees false and so does not set this property back, which
                    // ends the chain after one step.
                    if (_isUrlType) IsCommandType = false; // Ensure only one can be true
                }
            }
        }

        private bool _isCommandType;
        public bool IsCommandType
        {
            get => _isCommandType;
            set
            {
                if (_isCommandType != value)
                {
                    _isCommandType = value;
                    OnPropertyChanged(nameof(IsCommandType));
                    if (_isCommandType) IsUrlType = false; // Ensure only one can be true
                }
            }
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

        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }

        public List<string> ForbiddenNames { get; set; } = [];

        private string _serverName = string.Empty;
        private string _serverCommand = string.Empty;
        private string _confirmButtonText = "Add";

        public NewMCPServerDialogViewModel() : base(string.Empty)
        {
            SaveCommand = new RelayCommand(_ => Save(), _ => CanSave());
            CancelCommand = new RelayCommand(_ => Cancel());

            Title = "New MCP Server";
            ConfirmButtonText = "Add";
            // New servers start as URL type.
            IsUrlType = true;
        }

        public void LoadData(MCPServerItem item)
        {
            _editingId = item.Id;

            Title = "Edit MCP Server";
            ConfirmButtonText = "Submit";

            ServerName = item.Name;

            ServerEnv = item.Env;

            // Only "URL", in any letter case, selects URL mode; any other value, including null,
            // loads as a command.
            if (string.Equals(item.Type, "URL", StringComparison.OrdinalIgnoreCase))
            {
                IsUrlType = true;

                // The URL is placed in ServerCommand because the same text field serves both
                // modes; args are cleared for URL servers.
                ServerCommand = item.Url ?? string.Empty;
                ServerArgs = string.Empty;
            }
            else
            {
                IsCommandType = true;

                ServerCommand = item.Command;
                ServerArgs = item.Args;
            }

            // An empty property name tells bindings that every property changed, which also covers
            // ServerArgs.
            OnPropertyChanged(string.Empty);

            (SaveCommand as RelayCommand)?.RaiseCanExecuteChanged();
        } 

        /// <summary>
        /// Example: with ForbiddenNames ["fs"], a ServerName of "FS " is trimmed and matched
        /// ignoring case, so IsDuplicateName becomes true.
        /// </summary>
        private void CheckDuplicate()
        {
            if (ForbiddenNames != null &&
                ForbiddenNames.Any(name => string.Equals(name, ServerName.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                IsDuplicateName = true;
            }
            else
            {
                IsDuplicateName = false;
            }
        }

        /// <summary>
        /// Only name and command text are required; the URL format, args and env are not checked
        /// here.
        /// </summary>
        private bool CanSave()
        {
            // Name and command/URL must not be empty
            if (string.IsNullOrWhiteSpace(ServerName)) return false;

            if (string.IsNullOrWhiteSpace(ServerCommand)) return false;

            if (IsDuplicateName) return false;


            return true;
        }

        private void Save()
        {
            // ServerCommand goes to Command or Url depending on the active mode, and the other
            // field is written as empty; the name is trimmed.
            var item = new MCPServerItem
            {
                Id = _editingId,
                Name = ServerName?.Trim() ?? string.Empty,

                // If Command is selected, use the user input. If URL is selected, set Command to empty.
                Command = IsCommandType ? ServerCommand : string.Empty,

                // If URL is selected, use the user input. If Command is selected, set Url to empty.
                Url = IsUrlType ? ServerCommand : string.Empty,

                Args = ServerArgs,
                Env = ServerEnv
            };
            Close(item);
        }

        private void Cancel()
        {
            Close(null);
        }
    }
}
