using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using AISuperBuild.Commands;
using AISuperBuild.Models.Dialogs;
using AISuperBuild.Services.UI;

namespace AISuperBuild.ViewModels.Dialogs;

/// <summary>
/// Dialog that picks a local model folder, its type and whether the folder is copied or moved
/// into the model hub; closes with a result whose Confirmed flag tells upload from cancel.
/// </summary>
public class UploadModelDialogViewModel : DialogViewModelBase<UploadModelDialogResult>
{
    private readonly IFileDialogService _fileDialogService;
    private string _localFolder;

    public ObservableCollection<ModelTypeItem> ModelTypes { get; } = new() { new() { DisplayName = "LLM", Value = "chat_model" }, new() { DisplayName = "Embedding", Value = "embedding_model" }, new() { DisplayName = "Reranker", Value = "ranker_model" } };
    public ModelTypeItem SelectedModelType { get; set; }

    /// <summary>"Move Folder" moves the folder into the hub; "Copy Folder" leaves it in place.</summary>
    public ObservableCollection<string> UploadMethods { get; } = new() { "Copy Folder", "Move Folder" };
    public string SelectedUploadMethod { get; set; }

    public string LocalFolder
    {
        get => _localFolder;
        set
        {
            if (SetProperty(ref _localFolder, value))
            {
                ((RelayCommand)ConfirmCommand).RaiseCanExecuteChanged();
            }
        }
    }

    public string Description { get; set; }

    public ICommand ConfirmCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand BrowseFolderCommand { get; }

    public UploadModelDialogViewModel(IFileDialogService fileDialogService)
    {
        Title = "Upload Model";
        _fileDialogService = fileDialogService;
        ConfirmCommand = new RelayCommand(_ => Close(new UploadModelDialogResult { Confirmed = true, ModelType = SelectedModelType?.Value, UploadMethod = SelectedUploadMethod, LocalFolder = LocalFolder, Description = Description }),
            _ => !string.IsNullOrWhiteSpace(LocalFolder));
        CancelCommand = new RelayCommand(_ => Close(new UploadModelDialogResult { Confirmed = false }));
        BrowseFolderCommand = new RelayCommand(_ =>
        {
            var selectedPath = _fileDialogService.OpenFolderDialog("Select Model Folder");
            if (!string.IsNullOrEmpty(selectedPath)) LocalFolder = selectedPath;
        });
        SelectedModelType = ModelTypes.First();
        SelectedUploadMethod = UploadMethods.First();
    }
}
