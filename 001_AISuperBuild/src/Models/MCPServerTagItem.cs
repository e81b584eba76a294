/*
 * Wraps a named, numbered MCP server tag whose remove command hands the tag back to its owner's
 * removal action.
 */
using System.Windows.Input;
using AISuperBuild.Commands;
using AISuperBuild.ViewModels;

namespace AISuperBuild.Models
{
    public class MCPServerTagItem : BaseViewModel
    {
        public string Name { get; set; }
        public int Id { get; set; }

        public ICommand RemoveCommand { get; }

        public MCPServerTagItem(string name, int id, Action<MCPServerTagItem> removeAction)
        {
            Name = name;
            Id = id;
            // The lambda captures this item and ignores the command parameter, so the owner learns
            // which tag to remove.
            RemoveCommand = new RelayCommand(_ =>
            {
                removeAction(this);
            });
        }
    }
}
