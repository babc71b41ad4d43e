/*
 * Starts the MAUI application by loading its XAML resources, then opens one window titled with the
 * app name that holds MainPage.
 */
namespace GarvaZo.App
{
    public partial class App : global::Microsoft.Maui.Controls.Application
    {
        public App()
        {
            InitializeComponent();
        }

        protected override global::Microsoft.Maui.Controls.Window CreateWindow(global::Microsoft.Maui.IActivationState? activationState)
        {
            return new global::Microsoft.Maui.Controls.Window(new MainPage()) { Title = "GarvaZo.App" };
        }
    }
}
