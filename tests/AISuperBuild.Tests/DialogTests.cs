using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using AISuperBuild.Services.Dialog;
using Xunit;

namespace AISuperBuild.Tests;

public class DialogTests
{
    [Fact]
    public void DialogViewModelsResolveToTheirViews()
    {
        // Type names read from the built assembly's metadata, so no WPF type is loaded.
        using var pe = new PEReader(File.OpenRead(typeof(DialogService).Assembly.Location));
        var md = pe.GetMetadataReader();
        var types = md.TypeDefinitions.Select(md.GetTypeDefinition).Select(t => md.GetString(t.Namespace) + "." + md.GetString(t.Name)).ToHashSet();
        string? View(string vm) => DialogService.FindViewName("AISuperBuild.ViewModels.Dialogs." + vm + "ViewModel", types.Contains);

        foreach (var name in new[] { "WarningDialog", "MessageDialog", "InfoDialog", "EditorDialog", "AlertDialog", "AlertYNDialog", "ConfirmDialog" })
            Assert.Equal("AISuperBuild.Views.Dialogs." + name, View(name));
        Assert.Equal("AISuperBuild.Views.Configuration.CancelCheckView", View("CancelCheck"));
    }
}
