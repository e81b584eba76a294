/*
 * Collects the choices for a model conversion and returns them as a ConvertModelDialogResult. The
 * user picks a source and a model type. For Hugging Face or Model Scope the model id must be
 * filled, and for Local Path the folder must be filled, before ConvertCommand is enabled. Each
 * setter that feeds CanConvert therefore re-queries the command. OnConvert closes with Confirmed
 * set and every gathered value, while OnCancel closes with only Confirmed false.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using AISuperBuild.Commands;
using AISuperBuild.Services.UI;

namespace AISuperBuild.ViewModels.Dialogs;

public class ConvertModelDialogViewModel : DialogViewModelBase<ConvertModelDialogResult>
{
    private readonly IFileDialogService _fileDialogService;
    private ConversionSourceDisplayItem _selectedSource;
    private string _modelId;
    private string _localFolderPath;
    private ModelTypeItem _selectedModelType;

    public ConversionSourceDisplayItem SelectedSource
    {
        get => _selectedSource;
        set
        {
            // The three Is* flags are computed from SelectedSource, so their change is announced
            // here whenever the source changes.
            if (SetProperty(ref _selectedSource, value))
            {
                OnPropertyChanged(nameof(IsHuggingFaceSource));
                OnPropertyChanged(nameof(IsModelScopeSource));
                OnPropertyChanged(nameof(IsLocalSource));
                ((RelayCommand)ConvertCommand).RaiseCanExecuteChanged();
            }
        }
    }

    public ObservableCollection<ConversionSourceDisplayItem> Sources { get; }
    public bool IsHuggingFaceSource => SelectedSource?.Value == ConversionSource.HuggingFace;
    public bool IsModelScopeSource => SelectedSource?.Value == ConversionSource.ModelScope;
    public bool IsLocalSource => SelectedSource?.Value == ConversionSource.LocalPath;

    public string ModelId
    {
        get => _modelId;
        set
        {
            if (SetProperty(ref _modelId, value))
            {
                ((RelayCommand)ConvertCommand).RaiseCanExecuteChanged();
            }
        }
    }

    public string LocalFolderPath
    {
        get => _localFolderPath;
        set
        {
            if (SetProperty(ref _localFolderPath, value))
            {
                ((RelayCommand)ConvertCommand).RaiseCanExecuteChanged();
            }
        }
    }


    /// <summary>
    /// Token and Parameters raise no change notice here and do not affect CanConvert; they are only
    /// read in OnConvert.
    /// </summary>
    public string Token { get; set; }
    public string Parameters { get; set; }

    /// <summary>
    /// No command re-query is needed here because CanConvert ignores the model type.
    /// </summary>
    public ModelTypeItem SelectedModelType
    {
        get => _selectedModelType;
        set => SetProperty(ref _selectedModelType, value);
    }

    public ObservableCollection<ModelTypeItem> ModelTypes { get; }

    public ICommand ConvertCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand BrowseFolderCommand { get; }

    public ConvertModelDialogViewModel(IFileDialogService fileDialogService)
    {
        Title = "Convert Model";
        _fileDialogService = fileDialogService; // --- 赋值 ---

        // The commands must exist before SelectedSource is set below: its setter casts
        // ConvertCommand and calls RaiseCanExecuteChanged, which would throw a
        // NullReferenceException on a null command.
        ConvertCommand = new RelayCommand(_ => OnConvert(), _ => CanConvert());
        CancelCommand = new RelayCommand(_ => OnCancel());
        BrowseFolderCommand = new RelayCommand(_ => OnBrowseFolder());

        ModelTypes = new ObservableCollection<ModelTypeItem> { new() { DisplayName = "LLM", Value = "chat_model" }, new() { DisplayName = "Embedding", Value = "embedding_model" }, new() { DisplayName = "Reranker", Value = "ranker_model" } };
        SelectedModelType = ModelTypes.FirstOrDefault();
        Sources = new ObservableCollection<ConversionSourceDisplayItem> { new() { DisplayName = "Hugging Face", Value = ConversionSource.HuggingFace }, new() { DisplayName = "Model Scope", Value = ConversionSource.ModelScope }, new() { DisplayName = "Local Path", Value = ConversionSource.LocalPath } };
        SelectedSource = Sources.FirstOrDefault();
    }

    private void OnBrowseFolder()
    {
        var selectedPath = _fileDialogService.OpenFolderDialog("Select Model Folder");
        // A null or empty return leaves the current folder unchanged.
        if (!string.IsNullOrEmpty(selectedPath)) LocalFolderPath = selectedPath;
    }


    /// <summary>
    /// For example, Model Scope with a ModelId of only spaces gives false, while Local Path with a
    /// non-blank folder gives true whatever ModelId holds. A null source or any other enum value
    /// gives false.
    /// </summary>
    private bool CanConvert()
    {
        if (SelectedSource == null) return false;
        return SelectedSource.Value switch
        {
            ConversionSource.HuggingFace or ConversionSource.ModelScope => !string.IsNullOrWhiteSpace(ModelId), ConversionSource.LocalPath => !string.IsNullOrWhiteSpace(LocalFolderPath), _ => false
        };
    }

    /// <summary>
    /// This relies on SelectedSource being set, which CanConvert requires before the command is
    /// enabled. ModelId and LocalPath are both passed for every source, the token only for the two
    /// online sources, and ModelType is null when no type is selected.
    /// </summary>
    private void OnConvert()
    {
        var result = new ConvertModelDialogResult { Confirmed = true, Source = SelectedSource.Value, ModelId = ModelId, LocalPath = LocalFolderPath, ModelType = SelectedModelType?.Value, Token = (IsHuggingFaceSource || IsModelScopeSource) ? Token : null, Parameters = Parameters /* --- 传递参数 --- */ };
        Close(result);
    }

    private void OnCancel()
    {
        var result = new ConvertModelDialogResult { Confirmed = false };
        Close(result);
    }
}
