using System.Windows;

namespace AISuperBuild;

/// <summary>
/// The application: builds the services and shows the main window.
/// </summary>
public partial class App : Application
{
}
