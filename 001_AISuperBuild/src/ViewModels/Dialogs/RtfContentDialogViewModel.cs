using System.IO;
using AISuperBuild.Commands;
using System.Windows.Input;

namespace AISuperBuild.ViewModels.Dialogs;

/// <summary>
/// Shows an RTF file from the application folder; a missing file shows an empty document.
/// </summary>
public class RtfContentDialogViewModel : DialogViewModelBase<bool?>
{
    private string _rtfContent = string.Empty;
    public string RtfContent
    {
        get => _rtfContent;
        set => SetProperty(ref _rtfContent, value);
    }

    public ICommand CloseCommand { get; }

    public RtfContentDialogViewModel() : base(string.Empty)
    {
        CloseCommand = new RelayCommand(_ => Close(true));
    }

    public void Initialize(string relativeRtfPath, string title)
    {
        Title = title;
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relativeRtfPath);
        RtfContent = File.Exists(path) ? File.ReadAllText(path) : string.Empty;
    }
}
