using System.Windows;

namespace Torvono;

/// <summary>
/// The WPF application. Program.Main creates and runs it (the csproj names Program as the startup
/// object, so the Main that WPF generates here is not used), and StartupUri opens MainWindow through
/// its parameterless constructor, which builds the real stores and services.
/// </summary>
public partial class App : Application
{
}
