using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using AISuperBuild.Services.Dialog;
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
        try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types; }
        var dialogs = types.Where(t => t is { IsAbstract: false, BaseType.IsGenericType: true } && t.BaseType.GetGenericTypeDefinition() == typeof(DialogViewModelBase<>)
            && t != typeof(ConfirmYDialogViewModel)).ToList(); // ConfirmY: no caller, no view

        Assert.Contains(typeof(WarningDialogViewModel), dialogs);
        Assert.All(dialogs, t => Assert.NotNull(DialogService.FindViewName(t!.FullName!, names.Contains)));
        Assert.Equal("AISuperBuild.Views.Configuration.CancelCheckView", DialogService.FindViewName(typeof(CancelCheckViewModel).FullName!, names.Contains));
    }
}
