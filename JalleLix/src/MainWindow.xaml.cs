/*
 * Sets up the main window from stored user settings and session state, and keeps it above other
 * windows while it is active. The constructor upgrades settings first, so values carried over from
 * an earlier install are in place before WindowSizing reads ThemeDark. It then applies the theme,
 * size and topmost state. On closing, settings are saved and the window size is written to
 * Session; an empty size there makes the next window open maximized.
 */
using System;
using System.ComponentModel;
using System.Windows;
using DaldaLia.Domain;
using MaterialDesignThemes.Wpf;
using JalleLix.Properties;

namespace JalleLix
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        public MainWindow()
        {
            InitializeComponent();
            UpgradeUserSettings();
            WindowSizing();


            Closing += MainWindow_Closing;
            Activate();
        }

        private static void UpgradeUserSettings()
        {
            // The upgrade runs while UpdateSettings is true; clearing the flag and saving it makes
            // it run once.
            if (Settings.Default.UpdateSettings)
            {
                Settings.Default.Upgrade();
                Settings.Default.UpdateSettings = false;
                Settings.Default.Save();
            }
        }

        private void MainWindow_Activated(object sender, EventArgs e)
        {
            Topmost = true;
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            Settings.Default.Save();

            // A maximized window records an empty 0x0 size so WindowSizing maximizes again next
            // time; otherwise width and height are truncated, e.g. 1280.7 becomes 1280.
            Session.Instance.LastWindowSize = WindowState != WindowState.Maximized ? new System.Drawing.Size((int)Width, (int)Height) : new System.Drawing.Size();
        }

        private void MainWindow_Deactivated(object sender, EventArgs e)
        {
            // Topmost is dropped only when an owner exists, is inactive, and none of its owned
            // windows is topmost.
            if (Owner == null || Owner.IsActive)
            {
                return;
            }

            var hasTopmostWindow = false;

            foreach (Window ownedWindow in Owner.OwnedWindows)
            {
                if (ownedWindow.Topmost)
                {
                    hasTopmostWindow = true;
                }
            }

            if (hasTopmostWindow)
            {
                return;
            }

            Topmost = false;
        }




        private void WindowSizing()
        {
            PaletteHelper.ModifyTheme(theme => theme.SetBaseTheme(Settings.Default.ThemeDark ? Theme.Dark : Theme.Light));

            if (Session.Instance.LastWindowSize.IsEmpty)
            {
                WindowState = WindowState.Maximized;
            }
            else
            {
                Width = Session.Instance.LastWindowSize.Width;
                Height = Session.Instance.LastWindowSize.Height;
            }

            Topmost = Session.Instance.WindowTopMost;
        }


    }
}
