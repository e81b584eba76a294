/*
 * Gathers the setup for an evaluation dataset: an Excel QA file plus either the simple method or
 * an advanced method using OpenAI or Azure API settings. Setters keep the two method flags and the
 * two provider flags mutually exclusive, switch the help text when a provider is chosen, and call
 * ValidateSubmit so that SubmitCommand re-queries CanSubmit. LoadExistingData restores earlier
 * choices. OnSubmit checks the file and closes with a DatasetDialogResult, while OnCancel closes
 * with Confirmed false.
 */
using System;
using System.IO;
using System.Windows.Input;
using AISuperBuild.Commands;
using AISuperBuild.Models.Dialogs;
using AISuperBuild.Services.UI;

namespace AISuperBuild.ViewModels.Dialogs;

public class DatasetDialogViewModel : DialogViewModelBase<DatasetDialogResult>
{
    private readonly IFileDialogService _fileDialogService;

    // 文件路径
    private string _qaFilePath;

    public string QaFilePath
    {
        get => _qaFilePath;
        set
        {
            // A new path clears any error left from an earlier submit attempt and relabels the
            // browse button.
            if (SetProperty(ref _qaFilePath, value))
            {
                ErrorMessage = null;

                UpdateBrowseButtonText();
                ValidateSubmit();
            }
        }
    }

    private string? _errorMessage;

    public string? ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    private bool _isSimpleMethod = true;

    public bool IsSimpleMethod
    {
        get => _isSimpleMethod;
        set
        {
            // Only a true value clears the other method; setting this to false leaves both flags
            // false, and CanSubmit then judges by the provider flags alone.
            if (SetProperty(ref _isSimpleMethod, value))
            {
                if (value) IsAdvancedMethod = false;
                ValidateSubmit();
            }
        }
    }

    private bool _isAdvancedMethod;

    public bool IsAdvancedMethod
    {
        get => _isAdvancedMethod;
        set
        {
            // Turning advanced on clears simple mode and picks OpenAI when no provider is set, so
            // advanced mode starts with a provider.
            if (SetProperty(ref _isAdvancedMethod, value))
            {
                if (value)
                {
                    IsSimpleMethod = false;
                    if (!IsOpenAISelected && !IsAzureSelected) IsOpenAISelected = true;
                }

                ValidateSubmit();
            }
        }
    }

    private string _browseButtonText = "Browse...";

    public string BrowseButtonText
    {
        get => _browseButtonText;
        set => SetProperty(ref _browseButtonText, value);
    }


    // API 选项
    private bool _isOpenAISelected;

    public bool IsOpenAISelected
    {
        get => _isOpenAISelected;
        set
        {
            // Selecting one provider clears the other; that setter receives false and so does not
            // call back here. The help text is updated only on a true value.
            if (SetProperty(ref _isOpenAISelected, value))
            {
                if (value)
                {
                    IsAzureSelected = false;
                    UpdateHelpLinkInfo();
                }

                ValidateSubmit();
            }
        }
    }

    private bool _isAzureSelected;

    public bool IsAzureSelected
    {
        get => _isAzureSelected;
        set
        {
            if (SetProperty(ref _isAzureSelected, value))
            {
                if (value)
                {
                    IsOpenAISelected = false;
                    UpdateHelpLinkInfo();
                }

                ValidateSubmit();
            }
        }
    }

    // OpenAI 参数
    private string _openAiKey;
    /// <summary>
    /// CanSubmit never checks the model or API version fields, only the keys and the endpoint.
    /// </summary>
    private string _openAiModel = "";

    public string OpenAiKey
    {
        get => _openAiKey;
        set
        {
            if (SetProperty(ref _openAiKey, value)) ValidateSubmit();
        }
    }

    public string OpenAiModel
    {
        get => _openAiModel;
        set
        {
            if (SetProperty(ref _openAiModel, value)) ValidateSubmit();
        }
    }

    // Azure 参数
    private string _azureEndpoint;
    private string _azureKey;
    private string _azureModel = "";
    private string _azureApiVersion = "";

    public string AzureEndpoint
    {
        get => _azureEndpoint;
        set
        {
            if (SetProperty(ref _azureEndpoint, value)) ValidateSubmit();
        }
    }

    public string AzureKey
    {
        get => _azureKey;
        set
        {
            if (SetProperty(ref _azureKey, value)) ValidateSubmit();
        }
    }

    public string AzureModel
    {
        get => _azureModel;
        set
        {
            if (SetProperty(ref _azureModel, value)) ValidateSubmit();
        }
    }

    public string AzureApiVersion
    {
        get => _azureApiVersion;
        set
        {
            if (SetProperty(ref _azureApiVersion, value)) ValidateSubmit();
        }
    }

    /// <summary>
    /// The help text is kept as prefix, link text and suffix, and stays null until
    /// UpdateHelpLinkInfo first runs.
    /// </summary>
    private string _helpTextPrefix;
    private string _helpLinkText;
    private string _helpTextSuffix;
    private Uri _helpLinkUri;

    public string HelpTextPrefix
    {
        get => _helpTextPrefix;
        set => SetProperty(ref _helpTextPrefix, value);
    }

    public string HelpLinkText
    {
        get => _helpLinkText;
        set => SetProperty(ref _helpLinkText, value);
    }

    public string HelpTextSuffix
    {
        get => _helpTextSuffix;
        set => SetProperty(ref _helpTextSuffix, value);
    }

    public Uri HelpLinkUri
    {
        get => _helpLinkUri;
        set => SetProperty(ref _helpLinkUri, value);
    }

    /// <summary>
    /// Every state other than OpenAI selected, including no provider at all, shows the Azure user
    /// guide text.
    /// </summary>
    private void UpdateHelpLinkInfo()
    {
        if (IsOpenAISelected)
        {
            HelpTextPrefix = string.Empty;
            HelpLinkText = "To get OpenAI’s API";
            HelpTextSuffix = string.Empty;
            HelpLinkUri = new Uri("https://platform.openai.com/api-keys");
        }
        else
        {
            HelpTextPrefix = "Learn how to get Azure API information in our ";
            HelpLinkText = "User Guide";
            HelpTextSuffix = ".";
            HelpLinkUri = new Uri("https://docs.example/how-to-setup-azure-api-key");
        }
    }

    // 命令
    public ICommand BrowseCommand { get; }
    public ICommand SubmitCommand { get; }
    public ICommand CancelCommand { get; }

    public DatasetDialogViewModel(IFileDialogService fileDialogService)
    {
        Title = "Evaluation Dataset";
        _fileDialogService = fileDialogService; // --- 赋值 ---

        BrowseCommand = new RelayCommand(_ => OnBrowse());
        SubmitCommand = new RelayCommand(_ => OnSubmit(), _ => CanSubmit());
        CancelCommand = new RelayCommand(_ => OnCancel());
    }

    /// <summary>
    /// A null, empty or whitespace-only path shows "Browse..."; any other path shows "Change".
    /// </summary>
    private void UpdateBrowseButtonText()
    {
        if (!string.IsNullOrWhiteSpace(QaFilePath))
        {
            BrowseButtonText = "Change";
        }
        else
        {
            BrowseButtonText = "Browse...";
        }
    }

    // --- 提供一个方法用于外部加载数据 ---
    public void LoadExistingData(string qaPath, string method, string apiType, string openAiKey, string openAiModel, string azureEp, string azureKey, string azureModel, string azureVer)
    {
        // An empty qaPath only resets the dialog to simple mode, leaving the provider fields and
        // help text as they were.
        if (string.IsNullOrEmpty(qaPath))
        {
            IsSimpleMethod = true;
            return;
        }

        QaFilePath = qaPath;

        // The stored settings of the chosen provider are restored.
        if (string.Equals(method, "advanced", StringComparison.OrdinalIgnoreCase))
        {
            // IsAdvancedMethod is set first because it may select OpenAI by default; an Azure
            // apiType then switches that off. An apiType matching neither name keeps the default
            // and restores no keys.
            IsAdvancedMethod = true;
            if (string.Equals(apiType, "OpenAI", StringComparison.OrdinalIgnoreCase))
            {
                IsOpenAISelected = true;
                OpenAiKey = openAiKey;
                OpenAiModel = openAiModel;
            }
            else if (string.Equals(apiType, "Azure", StringComparison.OrdinalIgnoreCase))
            {
                IsAzureSelected = true;
                AzureEndpoint = azureEp;
                AzureKey = azureKey;
                AzureModel = azureModel;
                AzureApiVersion = azureVer;
            }
        }
        else
        {
            IsSimpleMethod = true;
        }

        // This runs here too because the provider setters refresh the help only when their value
        // actually changes; in simple mode it shows the Azure text.
        UpdateHelpLinkInfo();

        ValidateSubmit();
    }

    /// <summary>
    /// Only re-queries SubmitCommand; it sets no error message.
    /// </summary>
    private void ValidateSubmit()
    {
        ((RelayCommand)SubmitCommand).RaiseCanExecuteChanged();
    }

    private void OnBrowse()
    {
        // Filter entries come in description|pattern pairs, listing Excel files first and all
        // files second.
        string filter = "Excel Files|*.xlsx;*.xls|All Files|*.*";
        var selected = _fileDialogService.OpenFileDialog("Select QA File", filter);
        if (!string.IsNullOrEmpty(selected)) QaFilePath = selected;
    }

    /// <summary>
    /// The QA path is required in every mode, and simple mode needs nothing more. For example,
    /// advanced with Azure, an endpoint and a blank key gives false; OpenAI needs only its key.
    /// With no provider selected, the last line returns true.
    /// </summary>
    private bool CanSubmit()
    {
        // 只有当主文件路径非空时，Submit 按钮才可用
        if (string.IsNullOrWhiteSpace(QaFilePath)) return false;
        if (IsSimpleMethod) return true;
        if (IsOpenAISelected) return !string.IsNullOrWhiteSpace(OpenAiKey);
        if (IsAzureSelected) return !string.IsNullOrWhiteSpace(AzureEndpoint) && !string.IsNullOrWhiteSpace(AzureKey);
        return true;
    }

    private void OnSubmit()
    {
        // Errors from the checks below stay in ErrorMessage and keep the dialog open; the empty
        // string clears an earlier message.
        ErrorMessage = string.Empty;
        if (string.IsNullOrWhiteSpace(QaFilePath))
        {
            ErrorMessage = "QA File path cannot be empty.";
            return;
        }

        // ToLower makes the check case-insensitive, so "QA.XLSX" passes; a path without an
        // extension yields an empty string and fails.
        string fileExtension = Path.GetExtension(QaFilePath)?.ToLower();
        if (fileExtension != ".xlsx" && fileExtension != ".xls")
        {
            ErrorMessage = "The file must be an Excel file (.xlsx or .xls).";
            return;
        }

        // Existence is checked last, so a missing file with a wrong extension reports the
        // extension error.
        if (!File.Exists(QaFilePath))
        {
            ErrorMessage = "The specified file does not exist. Please check the path.";
            return;
        }

        // apiType stays empty in simple mode, but the provider fields are still copied into the
        // result below in every mode.
        string apiType = "";
        if (IsAdvancedMethod)
        {
            if (IsOpenAISelected) apiType = "OpenAI";
            if (IsAzureSelected) apiType = "Azure";
        }

        var result = new DatasetDialogResult
        {
            Confirmed = true, 
            QaFilePath = QaFilePath,  // EvaluationMethod只有两种模式 simple和advanced
            EvaluationMethod = IsSimpleMethod ? "simple" : "advanced", ApiType = apiType, OpenAiKey = OpenAiKey, OpenAiModel = OpenAiModel, AzureEndpoint = AzureEndpoint, AzureKey = AzureKey, AzureModel = AzureModel, AzureApiVersion = AzureApiVersion
        };
        Close(result);
    }
    
    private void OnCancel()
    {
        Close(new DatasetDialogResult { Confirmed = false });
    }
}
