using System.Windows;
using System.Windows.Controls;

namespace JalleLix.Pages.SeldaVioCAM
{
    /// <summary>
    /// The settings page; SettingsViewModel is its DataContext and the settings go to the session.
    /// </summary>
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Back to the initial page, the capture page while the product is registered; it is
        /// loaded anew, so it picks up the changed settings.
        /// </summary>
        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as SettingsViewModel)?.GetExactController().NavigateToInitial();
        }
    }
}
