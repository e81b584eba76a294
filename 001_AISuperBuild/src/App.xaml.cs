using System.Windows;
using AISuperBuild.Helpers;
using AISuperBuild.Services.ClientService;
using AISuperBuild.Services.Configuration;
using AISuperBuild.Services.Dialog;
using AISuperBuild.Services.UI;
using AISuperBuild.ViewModels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace AISuperBuild;

/// <summary>
/// The application: builds the services and shows the main window.
/// </summary>
public partial class App : Application
{
    private ServiceProvider? _services;

    /// <summary>
    /// Every service against its interface and the view models; areas add one line each.
    /// Configuration pages need no line here: ConfigurationMainViewModel creates them from their
    /// constructor's services.
    /// </summary>
    private static void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton(configuration);

        // Middleware, settings
        services.AddSingleton<IClient, GrpcClientService>();
        services.AddSingleton<IConfigService, ConfigService>();
        services.AddSingleton<SettingsService>();
        services.AddSingleton<IConfigUpdateService, ConfigUpdateService>();

        // Dialogs
        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<IFileDialogService, FileDialogService>();
        services.AddSingleton<IExportDialogService, ExportDialogService>();

        // Assistants, knowledge base
        services.AddSingleton<Services.Assistants.IAIAssistantService, Services.Assistants.AIAssistantService>();
        services.AddSingleton<Services.RAG.IRAGUploadService, Services.RAG.RAGUploadService>();
        services.AddSingleton<Services.RAG.IRAGStateService, Services.RAG.RAGStateService>();

        // MCP servers, agents, marketplace
        services.AddSingleton<Services.MCP.IMCPService, Services.MCP.MCPService>();
        Services.MCP.McpDataService.BaseUrl = configuration["AppSettings:McpMarketplaceUrl"] ?? Services.MCP.McpDataService.BaseUrl;

        // Evaluation (002 service)
        services.AddSingleton<Services.Evaluation.IEvaluationService, Services.Evaluation.GrpcEvaluationService>();
        services.AddSingleton<Services.Evaluation.IEvaluationStorageService, Services.Evaluation.EvaluationStorageService>();

        // Chat
        services.AddSingleton<SessionViewModel>();
        services.AddSingleton<ChatViewModel>();

        // Import / export, first-run setup
        services.AddSingleton<Services.IImportExecutionService, Services.ImportExecutionService>();
        services.AddSingleton<Services.IExportExecutionService, Services.ExportExecutionService>();
        services.AddSingleton<Services.IImportWorkflowService, Services.ImportWorkflowService>();

        // Models
        services.AddSingleton<Services.ModelService.HuggingFaceTagService>();
        services.AddSingleton<Services.ModelService.IModelService, Services.ModelService.ModelService>();
        services.AddSingleton<Services.ModelService.IModelDownloadService, Services.ModelService.ModelDownloadService>();
        services.AddSingleton<Services.Model.IModelUploadService, Services.Model.ModelUploadService>();
        services.AddSingleton<Services.Model.IModelConversionService, Services.Model.ModelConversionService>();
        services.AddSingleton<Services.Model.IModelPipelineService, Services.Model.ModelPipelineService>();
        services.AddSingleton<AIModelManagerViewModel>();

        // Shell
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<NavigationViewModel>();
        services.AddSingleton<ConfigurationMainViewModel>();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Commands run as async void lambdas: their failures are logged here instead of ending the app.
        DispatcherUnhandledException += (_, args) =>
        {
            LogHelper.LogDebug("Unhandled exception: " + args.Exception);
            args.Handled = true;
        };

        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .Build();
        var services = new ServiceCollection();
        ConfigureServices(services, configuration);
        _services = services.BuildServiceProvider();

        var mainViewModel = _services.GetRequiredService<MainViewModel>();
        MainWindow = new MainWindow(mainViewModel);
        MainWindow.Show();
        mainViewModel.NavigationVM.GoToChat();

        // Start tasks. Services that rebuild from the config (e.g. IModelService) must be resolved
        // before this line, so that they see the load.
        _services.GetRequiredService<Services.ModelService.IModelService>();
        await _services.GetRequiredService<IConfigService>().LoadConfigAsync();
        _services.GetRequiredService<AIModelManagerViewModel>();
        await _services.GetRequiredService<SessionViewModel>().LoadHistoryAsync();
        await _services.GetRequiredService<Services.MCP.IMCPService>().InitializeAsync();
        await _services.GetRequiredService<Services.Assistants.IAIAssistantService>().InitializeAsync();
        await _services.GetRequiredService<Services.RAG.IRAGStateService>().InitializeAsync();

        // First run: when the middleware's config requires models its model hub lacks, the setup
        // dialog gets them (download or package import); what a setup-mode import staged is applied
        // once they are in place.
        var config = _services.GetRequiredService<IConfigService>();
        if (config.AppConfig is not { } appConfig) return;
        var missing = appConfig.ActiveAssistant?.Models?.Where(m => !System.IO.Directory.Exists(System.IO.Path.Combine(appConfig.LocalModelHub, m.FullName))).ToList() ?? new();
        if (missing.Count > 0)
        {
            var ready = await _services.GetRequiredService<IDialogService>().ShowDialogAsync<ViewModels.Dialogs.OneTimeSetupDialogViewModel, bool?>(
                vm => vm.Initialize(missing, appConfig.LocalModelHub, requireLicense: true));
            if (ready != true) return;
            await config.LoadConfigAsync();
        }
        await _services.GetRequiredService<Services.IImportExecutionService>().ApplyPendingAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Stops the running MCP agents first, off the UI thread (their awaits must not wait for it).
        if (_services != null) Task.Run(() => _services.GetRequiredService<Services.MCP.IMCPService>().StopMCPAgents()).Wait(TimeSpan.FromSeconds(5));
        // Disposes the middleware client, which tells the middleware this client is gone.
        _services?.Dispose();
        base.OnExit(e);
    }
}
