using System.Windows;

namespace JalleLix
{
    /// <summary>
    /// The capture UI. Program (001) creates it, calls InitializeComponent and Run; Run returns when
    /// the main window closes.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            MainWindow = new MainWindow();
            MainWindow.Show();
        }
    }
}
