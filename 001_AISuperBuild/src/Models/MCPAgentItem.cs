/*
 * Bindable model of an agent. It pairs a name, a description, a system-prompt message and a
 * protobuf RepeatedField of MCP server ids with a prebuilt display string of server names. Each
 * primary property (AgentName, Desc, Message, ServerIds) notifies for itself and then for its
 * alias (Name, Description, SystemPrompt, MCPServers), so bindings against either name refresh.
 * The aliases read and write straight through to the primary properties, except MCPServers, which
 * keeps its display string separately from ServerIds.
 */
using Google.Protobuf.Collections;
using System;
using AISuperBuild.ViewModels;

namespace AISuperBuild.Models
{
    public class MCPAgentItem : BaseViewModel
    {
        public int Id { get; set; }

        private string _agentName = string.Empty;
        public string AgentName
        {
            get => _agentName;
            set
            {
                // A second notice goes out for Name because Name has no field of its own and only
                // reads AgentName.
                if (SetProperty(ref _agentName, value))
                    OnPropertyChanged(nameof(Name));
            }
        }

        private string _desc = string.Empty;
        public string Desc
        {
            get => _desc;
            set
            {
                if (SetProperty(ref _desc, value))
                    OnPropertyChanged(nameof(Description));
            }
        }

        private string _message = string.Empty;
        public string Message
        {
            get => _message;
            set
            {
                if (SetProperty(ref _message, value))
                    OnPropertyChanged(nameof(SystemPrompt));
            }
        }

        private RepeatedField<int> _serverIds;
        public RepeatedField<int> ServerIds
        {
            get => _serverIds;
            set
            {
                // This raises only a change notice for MCPServers; the display text is not rebuilt
                // from the new ids and changes only when MCPServers is assigned.
                if (SetProperty(ref _serverIds, value))
                    OnPropertyChanged(nameof(MCPServers));
            }
        }

        private bool _isStarted;
        public bool IsStarted
        {
            get => _isStarted;
            set => SetProperty(ref _isStarted, value);
        }

        private string _mcpServersDisplay = string.Empty;

        public MCPAgentItem(int id, string name, string desc, string message, RepeatedField<int> serverIds, string serverNamesDisplay)
        {
            Id = id;
            // Setting through the alias writes AgentName and raises notifications for both
            // AgentName and Name.
            Name = name;
            Desc = desc;
            Message = message;
            ServerIds = serverIds;
            // The field is written directly, so the display string is stored without going through
            // the MCPServers setter.
            _mcpServersDisplay = serverNamesDisplay;
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (SetProperty(ref _isSelected, value))
                {
                    OnSelectionChanged?.Invoke();
                }
            }
        }
        private bool _isAvailable;
        public bool IsAvailable
        {
            get => _isAvailable;
            set => SetProperty(ref _isAvailable, value);
        }
        public Action? OnSelectionChanged { get; set; }

        // 兼容旧属性
        public string Name { get => AgentName; set => AgentName = value; }
        public string Description { get => Desc; set => Desc = value; }
        public string SystemPrompt { get => Message; set => Message = value; }
        public string MCPServers
        {
            get => _mcpServersDisplay;
            set
            {
                if (SetProperty(ref _mcpServersDisplay, value))
                    OnPropertyChanged(nameof(MCPServers));
            }
        }
    }
}
