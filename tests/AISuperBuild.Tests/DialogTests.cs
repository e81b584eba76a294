/*
 * DialogTests first checks that each concrete view model deriving directly from
 * DialogViewModelBase<> maps to a view through DialogService.FindViewName. The view names are read
 * from the assembly metadata, not from loaded types. The other tests run ImportWizardViewModel
 * against FailingImport, whose import always throws, and check the skipped-assistant list of
 * OneTimeSetupDialogViewModel.
 */
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using AISuperBuild.Models.Results;
using AISuperBuild.Services;
using AISuperBuild.Services.Configuration;
using AISuperBuild.Services.Dialog;
using AISuperBuild.Services.ModelService;
using AISuperBuild.ViewModels.Dialogs;
using Xunit;

namespace AISuperBuild.Tests;

public class DialogTests
{
    [Fact]
    public void EveryDialogViewModelResolvesToAView()
    {
        var assembly = typeof(DialogService).Assembly;
        // View names come from the assembly's metadata and view models from the types that load, so no WPF type is loaded.
        using var pe = new PEReader(File.OpenRead(assembly.Location));
        var md = pe.GetMetadataReader();
        var names = md.TypeDefinitions.Select(md.GetTypeDefinition).Select(t => md.GetString(t.Namespace) + "." + md.GetString(t.Name)).ToHashSet();
        Type?[] types;
        // GetTypes throws when some types fail to load. ReflectionTypeLoadException.Types keeps
        // those that loaded and holds null for the others; the pattern in the next line filters
        // the nulls out.
        try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types; }
        // Only direct subclasses count: the base type must be a constructed DialogViewModelBase<>.
        var dialogs = types.Where(t => t is { IsAbstract: false, BaseType.IsGenericType: true } && t.BaseType.GetGenericTypeDefinition() == typeof(DialogViewModelBase<>)
            && t != typeof(ConfirmYDialogViewModel)).ToList(); // ConfirmY: no caller, no view

        // Ensures the list is not empty, because Assert.All passes on an empty list.
        Assert.Contains(typeof(WarningDialogViewModel), dialogs);
        // FindViewName gets the test for candidate names as a predicate, here membership in the
        // set read from the metadata.
        Assert.All(dialogs, t => Assert.NotNull(DialogService.FindViewName(t!.FullName!, names.Contains)));
        // Example: CancelCheckViewModel resolves to CancelCheckView in the Views.Configuration
        // namespace.
        Assert.Equal("AISuperBuild.Views.Configuration.CancelCheckView", DialogService.FindViewName(typeof(CancelCheckViewModel).FullName!, names.Contains));
    }

    /// <summary>A package that analyses fine and whose import then fails.</summary>
    private sealed class FailingImport : IImportExecutionService
    {
        /// <summary>
        /// Records each path passed to Cleanup, so the test can see that the extracted folder was
        /// removed exactly once.
        /// </summary>
        public readonly List<string> Cleaned = new();
        public bool IsZipEncrypted(string zipPath) => false;
        public Task<ImportAnalysisResult> AnalyzeZipAsync(string zipPath, string? password = null, CancellationToken token = default) =>
            Task.FromResult(new ImportAnalysisResult { TempPath = "extracted", HasAppInfo = true, HasAssistants = true, AssistantsCount = 1 });
        public Task<ImportSummary> ExecuteImportAsync(string tempPath, ImportOptions options, IProgress<(string Message, int Percent)> progress, CancellationToken token) =>
            Task.FromException<ImportSummary>(new IOException("disk full"));
        public void Cleanup(string tempPath) => Cleaned.Add(tempPath);
        public Task ApplyPendingAsync() => Task.CompletedTask;
    }

    [Fact]
    public async Task AFailedImportShowsItsErrorAndCancelClosesTheWizard()
    {
        var import = new FailingImport();
        var wizard = new ImportWizardViewModel(null!, import, null!, null!);
        // The analysis stores TempPath "extracted", the path that Cleanup later receives.
        await wizard.AnalyzeZipAsync("backup.zip");
        bool? closed = null;
        wizard.CloseRequested += r => closed = r;

        // The task has already faulted, and the test reads StatusMessage right after Execute
        // without waiting for it.
        wizard.StartImportCommand.Execute(null);
        Assert.Equal("Error: disk full", wizard.StatusMessage);
        wizard.CancelCommand.Execute(null);

        // Cancel after the failure closes the wizard with the result false.
        Assert.False(closed);
        Assert.Equal("extracted", Assert.Single(import.Cleaned));
    }

    [Fact]
    public void SetupDialogListsTheSkippedAssistants()
    {
        // Only the ModelService is given; it wraps a ConfigService with a null client.
        var setup = new OneTimeSetupDialogViewModel(null!, null!, new ModelService(new ConfigService(null!), null!, null!), null!);
        // The last argument lists the names of the skipped assistants.
        setup.Initialize([], "", "Import Assistants Configuration", "Ready to import configuration.", "Import", false, "Warning: 1 assistant(s) will NOT be imported", ["Old"]);
        // HasSkippedItems is true once that list holds an entry.
        Assert.Equal(("Old", true), (Assert.Single(setup.SkippedItems), setup.HasSkippedItems));
    }
}
