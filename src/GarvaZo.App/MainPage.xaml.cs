/*
 * Code-behind for the single page that App's window shows; its content comes from XAML.
 */
namespace GarvaZo.App
{
    public partial class MainPage : global::Microsoft.Maui.Controls.ContentPage
    {
        public MainPage()
        {
            InitializeComponent();
        }
    }
}
