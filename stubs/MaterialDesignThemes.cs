// Stand-in for the MaterialDesignThemes package (not served here), written from its callers in
// JalleLix: the snackbar with its message queue, the dialog host, and the light and dark theme that
// PaletteHelper reads and writes in the application's resources.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// Shows the queued messages one after another at the bottom of its area, each with its
    /// optional action button.
    /// </summary>
    public class Snackbar : Border
    {
        private readonly Button actionButton = new Button { Margin = new Thickness(16, 0, 0, 0) };
        private readonly TextBlock messageText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.White };

        public Snackbar()
        {
            Background = new SolidColorBrush(Color.FromRgb(0x32, 0x32, 0x32));
            Padding = new Thickness(16, 8, 16, 8);
            HorizontalAlignment = HorizontalAlignment.Center;
            VerticalAlignment = VerticalAlignment.Bottom;
            Visibility = Visibility.Collapsed;
            var panel = new DockPanel();
            DockPanel.SetDock(actionButton, Dock.Right);
            panel.Children.Add(actionButton);
            panel.Children.Add(messageText);
            Child = panel;
            MessageQueue = new SnackbarMessageQueue(this);
        }

        public SnackbarMessageQueue MessageQueue { get; }

        internal void Show(string message, string actionContent, Action action)
        {
            messageText.Text = message;
            actionButton.Content = actionContent;
            actionButton.Visibility = actionContent == null ? Visibility.Collapsed : Visibility.Visible;
            actionButton.Tag = action;
            Visibility = Visibility.Visible;
        }

        internal void Hide()
        {
            Visibility = Visibility.Collapsed;
        }

        internal Button ActionButton => actionButton;
    }

    public class SnackbarMessageQueue
    {
        private static readonly TimeSpan Duration = TimeSpan.FromSeconds(3);

        private readonly Queue<Tuple<string, string, Action>> messages = new Queue<Tuple<string, string, Action>>();
        private readonly Snackbar snackbar;
        private readonly DispatcherTimer timer;

        internal SnackbarMessageQueue(Snackbar snackbar)
        {
            this.snackbar = snackbar;
            timer = new DispatcherTimer(Duration, DispatcherPriority.Normal, (sender, e) => Next(), snackbar.Dispatcher);
            timer.Stop();
            snackbar.ActionButton.Click += (sender, e) =>
            {
                (snackbar.ActionButton.Tag as Action)?.Invoke();
                Next();
            };
        }

        public void Enqueue(object content)
        {
            Enqueue(content, null, null);
        }

        public void Enqueue(object content, object actionContent, Action actionHandler)
        {
            snackbar.Dispatcher.BeginInvoke(new Action(() =>
            {
                messages.Enqueue(Tuple.Create(content?.ToString(), actionContent?.ToString(), actionHandler));
                if (!timer.IsEnabled)
                {
                    Next();
                }
            }));
        }

        private void Next()
        {
            timer.Stop();
            if (messages.Count == 0)
            {
                snackbar.Hide();
                return;
            }
            var message = messages.Dequeue();
            snackbar.Show(message.Item1, message.Item2, message.Item3);
            timer.Start();
        }
    }

    /// <summary>
    /// Holds the window's content and shows a dialog over it. Show completes when a button in the
    /// dialog runs CloseDialogCommand, with that button's CommandParameter as the result.
    /// </summary>
    public class DialogHost : Grid
    {
        public static readonly RoutedCommand CloseDialogCommand = new RoutedCommand("CloseDialog", typeof(DialogHost));

        private static readonly List<DialogHost> loadedHosts = new List<DialogHost>();

        private Border overlay;
        private TaskCompletionSource<object> result;

        public DialogHost()
        {
            Loaded += (sender, e) => loadedHosts.Add(this);
            Unloaded += (sender, e) => loadedHosts.Remove(this);
            CommandBindings.Add(new CommandBinding(CloseDialogCommand, (sender, e) => Close(e.Parameter)));
        }

        public object Identifier { get; set; }

        public static Task<object> Show(object content, object dialogIdentifier)
        {
            DialogHost host = loadedHosts.Find(h => Equals(h.Identifier, dialogIdentifier))
                ?? throw new InvalidOperationException($"No loaded DialogHost has the Identifier '{dialogIdentifier}'");
            return host.Dispatcher.Invoke(() => host.Open(content));
        }

        private Task<object> Open(object content)
        {
            if (overlay != null)
            {
                throw new InvalidOperationException("The DialogHost is already open");
            }
            result = new TaskCompletionSource<object>();
            var card = new Border
            {
                Padding = new Thickness(16),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new ContentPresenter { Content = content }
            };
            // The app's paper brush, as the window has, so the dialog text shows in both themes.
            card.SetResourceReference(Border.BackgroundProperty, "MaterialDesignPaper");
            // The dialog here is a half-transparent border added as a child of this Grid, spanning
            // all of its rows and columns. The library's DialogHost is a ContentControl, not a
            // Grid.
            overlay = new Border { Background = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)), Child = card };
            SetRowSpan(overlay, Math.Max(1, RowDefinitions.Count));
            SetColumnSpan(overlay, Math.Max(1, ColumnDefinitions.Count));
            Children.Add(overlay);
            return result.Task;
        }

        private void Close(object parameter)
        {
            if (overlay != null)
            {
                Children.Remove(overlay);
                overlay = null;
                result.TrySetResult(parameter);
            }
        }
    }

    public interface IBaseTheme
    {
        Color Background { get; }

        Color Foreground { get; }
    }

    /// <summary>
    /// ITheme in this stub holds only the background and text colours. The library's ITheme also
    /// carries primary, secondary and many other colours.
    /// </summary>
    public interface ITheme
    {
        Color Background { get; set; }

        Color Foreground { get; set; }
    }

    /// <summary>The app's colours: the base theme sets the background and the text colour.</summary>
    public class Theme : ITheme
    {
        public static IBaseTheme Dark { get; } = new BaseTheme(Color.FromRgb(0x30, 0x30, 0x30), Color.FromRgb(0xFF, 0xFF, 0xFF));

        public static IBaseTheme Light { get; } = new BaseTheme(Color.FromRgb(0xFA, 0xFA, 0xFA), Color.FromRgb(0x1D, 0x1D, 0x1D));

        public Color Background { get; set; }

        public Color Foreground { get; set; }

        private class BaseTheme : IBaseTheme
        {
            public BaseTheme(Color background, Color foreground)
            {
                Background = background;
                Foreground = foreground;
            }

            public Color Background { get; }

            public Color Foreground { get; }
        }
    }

    public static class ThemeExtensions
    {
        public static void SetBaseTheme(this ITheme theme, IBaseTheme baseTheme)
        {
            theme.Background = baseTheme.Background;
            theme.Foreground = baseTheme.Foreground;
        }
    }

    /// <summary>
    /// The theme lives in a resource dictionary as the brushes MaterialDesignPaper (background)
    /// and MaterialDesignBody (text), which the views use as dynamic resources.
    /// </summary>
    public static class ResourceDictionaryExtensions
    {
        private const string BackgroundKey = "MaterialDesignPaper";
        private const string ForegroundKey = "MaterialDesignBody";

        /// <summary>
        /// GetTheme here starts from the light colours and replaces them only with the two brushes
        /// it finds as SolidColorBrush, so a dictionary without them reads as Light. The library
        /// reads its theme from many more resource keys.
        /// </summary>
        public static ITheme GetTheme(this ResourceDictionary resourceDictionary)
        {
            var theme = new Theme();
            theme.SetBaseTheme(Theme.Light);
            if (resourceDictionary[BackgroundKey] is SolidColorBrush background)
            {
                theme.Background = background.Color;
            }
            if (resourceDictionary[ForegroundKey] is SolidColorBrush foreground)
            {
                theme.Foreground = foreground.Color;
            }
            return theme;
        }

        public static void SetTheme(this ResourceDictionary resourceDictionary, ITheme theme)
        {
            resourceDictionary[BackgroundKey] = new SolidColorBrush(theme.Background);
            resourceDictionary[ForegroundKey] = new SolidColorBrush(theme.Foreground);
        }
    }
}
