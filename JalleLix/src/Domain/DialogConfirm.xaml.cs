/*
 * A WPF confirmation dialog control that exposes its message text, OK button label and
 * cancel-button visibility as dependency properties, so they can be set through binding, styles or
 * XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace JalleLix.Domain
{
    public partial class DialogConfirm : UserControl
    {
        /// <summary>
        /// Registered without metadata, so Message is null until set.
        /// </summary>
        public static readonly DependencyProperty MessageProperty = DependencyProperty.Register("Message", typeof(string), typeof(DialogConfirm));
        /// <summary>
        /// Defaults to "OK" when no label is supplied.
        /// </summary>
        public static readonly DependencyProperty OkButtonContentProperty = DependencyProperty.Register("OkButtonContent", typeof(string), typeof(DialogConfirm), new FrameworkPropertyMetadata("OK"));
        /// <summary>
        /// Defaults to true, so cancel is shown unless turned off.
        /// </summary>
        public static readonly DependencyProperty ShowCancelProperty = DependencyProperty.Register("ShowCancel", typeof(bool), typeof(DialogConfirm), new FrameworkPropertyMetadata(true));
        public DialogConfirm ()
        {
            InitializeComponent();
        }
        /// <summary>
        /// These wrappers only forward to GetValue/SetValue; WPF binding bypasses them, so any
        /// added logic here would not run.
        /// </summary>
        public string Message { get { return (string)GetValue(MessageProperty); } set { SetValue(MessageProperty, value); } }
        public string OkButtonContent { get { return (string)GetValue(OkButtonContentProperty); } set { SetValue(OkButtonContentProperty, value); } }
        public bool ShowCancel { get { return (bool)GetValue(ShowCancelProperty); } set { SetValue(ShowCancelProperty, value); } }
    }
}
