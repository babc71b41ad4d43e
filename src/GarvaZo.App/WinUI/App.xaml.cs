using Microsoft.Maui.Hosting;
using Microsoft.Maui;

namespace GarvaZo.App.WinUI;

/// <summary>Provides application-specific behavior to supplement the default Application class.</summary>
public partial class App : MauiWinUIApplication
{
    public App()
    {
        // Loads the markup in App.xaml.
        InitializeComponent();
    }

    /// <summary>
    /// All app setup lives in MauiProgram.CreateMauiApp.
    /// </summary>
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
