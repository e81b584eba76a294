using AISuperBuild.Commands;
using System.Windows.Input;

namespace AISuperBuild.ViewModels.Dialogs;

/// <summary>
/// MCP marketplace reminder; OK closes with true, and the caller reads DontRemindMeAgain.
/// </summary>
public class ReminderDialogViewModel : DialogViewModelBase<bool>
{
    public bool DontRemindMeAgain { get; set; }

    public ICommand OkCommand { get; }

    public ReminderDialogViewModel() : base("Reminder")
    {
        OkCommand = new RelayCommand(_ => Close(true));
    }
}
