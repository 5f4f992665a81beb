using DaldaLia;
using DaldaLia.Domain;
using JalleLix.Properties;
using MaterialDesignThemes.Wpf;
using MVVMC;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using Color = System.Drawing.Color;

namespace JalleLix.Pages.SeldaVioCAM
{
    /// <summary> The SettingsViewModel </summary>
    public class SettingsViewModel : MVVMCViewModel<SeldaVioCAMController>
    {
        #region Private Fields

        // Save off the current device being captured
        static readonly VideoDeviceSettings CurrentVideoDevice = DeviceCapture.Instance.GetVideoDeviceSettings(Session.Instance.SelectedDevice);

        /// <summary>
        /// The command fields stay null until the view first reads the matching command property,
        /// so the "?." calls in the setters do nothing before that.
        /// </summary>
        ICommand _browseLaunchFileNameCommand;

        ICommand _browseSavedPictureFileNameCommand;

        DelegateCommand _clearLaunchFileNameCommand;

        DelegateCommand _selectBackgroundCommand;

        ICommand _selectFontCommand;

        ICommand _selectForegroundCommand;

        ICommand _toggleThemeDark;
        #endregion

        #region Public Properties

        /// <summary>
        /// The available resolutions of the video capture device
        /// </summary>
        public List<CaptureResolution> AvailableResolutions { get; private set; } = CurrentVideoDevice?.AvailableResoutionsCaptureReverse;

        /// <summary> Gets or sets the event post capture. </summary>
        public string EventPostCapture
        {
            // Each setting below reads and writes Session.Instance directly; the view model keeps
            // no copy of its own.
            get => Session.Instance.EventPostCapture;
            set
            {
                Session.Instance.EventPostCapture = value;
                OnPropertyChanged(nameof(EventPostCapture));
                // EventPostCaptureDefault is computed from this path, so it has to be announced
                // whenever the path changes.
                OnPropertyChanged(nameof(EventPostCaptureDefault));
                // The clear button is enabled only for a non-empty path, so its enabled state is
                // re-evaluated on every change.
                _clearLaunchFileNameCommand?.RaiseCanExecuteChanged();
            }
        }

        /// <summary> Gets or sets the event post capture default. </summary>
        public bool EventPostCaptureDefault
        {
            // True only for an exact, case-sensitive match, so a full path to the same program or
            // "Explorer.exe" reads as false.
            get => Session.Instance.EventPostCapture == DaldaLia.SeldaVioCAM.POST_CAPTURE_DEFAULT;

            set
            {
                // Unchecking clears the launch program entirely rather than restoring whatever
                // path was set before.
                EventPostCapture = value ? DaldaLia.SeldaVioCAM.POST_CAPTURE_DEFAULT : string.Empty;
                OnPropertyChanged(nameof(EventPostCaptureDefault));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [expanded application].
        /// </summary>
        /// <value><c>true</c> if [expanded application]; otherwise, <c>false</c>.</value>
        public bool ExpandedApplication { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [expanded captured image].
        /// </summary>
        /// <value><c>true</c> if [expanded captured image]; otherwise, <c>false</c>.</value>
        public bool ExpandedCapturedImage { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [expanded GPS].
        /// </summary>
        /// <value><c>true</c> if [expanded GPS]; otherwise, <c>false</c>.</value>
        public bool ExpandedGPS { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [expanded label formatting].
        /// </summary>
        /// <value><c>true</c> if [expanded label formatting]; otherwise, <c>false</c>.</value>
        public bool ExpandedLabelFormatting { get; set; }

        /// <summary> Gets or sets the GPS baud rate. </summary>
        public string GPSBaudRate
        {
            get => Session.Instance.GPSBaudRate;
            set
            {
                Session.Instance.GPSBaudRate = value;
                OnPropertyChanged(nameof(GPSBaudRate));
            }
        }

        /// <summary> Gets or sets the GPSCOM enabled. </summary>
        public bool GPSCOMEnabled
        {
            get => Session.Instance.GPSCOMEnabled;
            set
            {
                Session.Instance.GPSCOMEnabled = value;
                OnPropertyChanged(nameof(GPSCOMEnabled));
            }
        }

        /// <summary> Gets or sets the GPSCOM port. </summary>
        public string GPSCOMPort
        {
            get => Session.Instance.GPSCOMPort;
            set
            {
                Session.Instance.GPSCOMPort = value;
                OnPropertyChanged(nameof(GPSCOMPort));
            }
        }

        /// <summary> Gets a COM port names. </summary>
        public List<string> GPSCOMPortList { get; } = SerialPort.GetPortNames().ToList();

        /// <summary> Gets or sets the GPS Delay Seconds. </summary>
        public int GPSDelaySeconds
        {
            get => Session.Instance.GPSDelaySeconds;
            set
            {
                Session.Instance.GPSDelaySeconds = value;
                OnPropertyChanged(nameof(GPSDelaySeconds));
            }
        }

        /// <summary> Gets or sets the GPS enabled. </summary>
        public bool GPSEnabled
        {
            get => Session.Instance.GPSEnabled;
            set
            {
                Session.Instance.GPSEnabled = value;
                OnPropertyChanged(nameof(GPSEnabled));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to enable GPS for Motion CM.
        /// </summary>
        /// <value><c>true</c> to enable, <c>false</c> to disable</value>
        public bool GPSMotionCMEnabled
        {
            get => Session.Instance.GPSMotionCMEnabled;
            set
            {
                Session.Instance.GPSMotionCMEnabled = value;
                OnPropertyChanged(nameof(GPSMotionCMEnabled));
            }
        }

        /// <summary> Gets a value indicating whether the Motion CM is installed. </summary>
        public bool GPSMotionCMInstalled { get; } = MotionCM.IsMotionCMInstalled();

        /// <summary> Gets or sets the GPS output format. </summary>
        public int GPSOutputFormat
        {
            get => Session.Instance.GPSOutputFormat;
            set
            {
                Session.Instance.GPSOutputFormat = value;
                OnPropertyChanged(nameof(GPSOutputFormat));
            }
        }

        /// <summary> (Getter-Only) Gets the items GPS output format. </summary>
        public List<KeyValuePair<int, string>> ItemsGPSOutputFormat => GetGPSOutputFormat();

        /// <summary> (Getter-Only) Gets the items stamp date/time format. </summary>
        public List<KeyValuePair<string, string>> ItemsStampDateTimeFormat
        {
            // A new list is built on each read. Keys are standard .NET date/time format specifiers
            // and are stored in StampDateTimeFormat as they are; "s", for example, formats as
            // yyyy-MM-ddTHH:mm:ss. The values are only display text.
            get => new()
            {
                new KeyValuePair<string, string>("d", "Short date pattern"),
                new KeyValuePair<string, string>("D", "Long date pattern"),
                new KeyValuePair<string, string>("f", "Full date/time pattern (short time)"),
                new KeyValuePair<string, string>("F", "Full date/time pattern (long time)"),
                new KeyValuePair<string, string>("g", "General date/time pattern (short time)"),
                new KeyValuePair<string, string>("G", "General date/time pattern (long time)"),
                new KeyValuePair<string, string>("R", "RFC1123 pattern"),
                new KeyValuePair<string, string>("s", "Sortable date/time pattern"),
                new KeyValuePair<string, string>("u", "Universal sortable date/time pattern"),
                new KeyValuePair<string, string>("U", "Universal full date/time pattern")
            };
        }

        /// <summary> Gets or sets the option copy clipboard. </summary>
        public int OptionCopyClipboard
        {
            get => Session.Instance.OptionCopyClipboard;
            set
            {
                Session.Instance.OptionCopyClipboard = value;
                OnPropertyChanged(nameof(OptionCopyClipboard));
            }
        }

        /// <summary> (Getter-Only) Gets the option copy clipboard list. </summary>
        public List<KeyValuePair<int, string>> OptionCopyClipboardList
        {
            // Built from the enum on each read. The key is the member's integer value, which is
            // what OptionCopyClipboard stores, so renumbering the enum changes what a stored value
            // selects.
            get
            {
                List<KeyValuePair<int, string>> kvp = new();
                foreach (var opt in Enum.GetValues(typeof(DaldaLia.SeldaVioCAM.UserClipboardOption)))
                {
                    // The member name is passed as the default text alongside the enum value.
                    kvp.Add(new KeyValuePair<int, string>((int) opt, DaldaLia.SeldaVioCAM.GetEnumDescription(opt, opt.ToString())));
                }
                return kvp;
            }
        }

        /// <summary> Gets or sets the saved picture filename. </summary>
        public string SavedPictureFileName
        {
            get => Session.Instance.SavedPictureFileName;
            set
            {
                Session.Instance.SavedPictureFileName = value;
                OnPropertyChanged(nameof(SavedPictureFileName));
            }
        }

        /// <summary> Gets or sets the selected resolution. </summary>
        public CaptureResolution SelectedResolution
        {
            // The session stores only a size, and the getter resolves it against
            // CurrentVideoDevice. That field is static and is set once, so it reflects the device
            // that was selected when this class was first used, not any later change.
            get => DeviceCapture.GetCaptureResolution(CurrentVideoDevice, Session.Instance.SelectedResolution);
            set
            {
                // A null from the view, such as when its item list is reset, leaves the stored
                // size unchanged. The change is still raised so the binding re-reads the stored
                // value.
                if (value != null)
                {
                    Session.Instance.SelectedResolution = value.Size;
                }
                OnPropertyChanged(nameof(SelectedResolution));
            }
        }

        /// <summary> Gets or sets the color of the stamp back. </summary>
        public Color StampBackColor
        {
            get => Session.Instance.StampBackColor;
            set
            {
                Session.Instance.StampBackColor = value;
                OnPropertyChanged(nameof(StampBackColor));
                // The preview brush is derived from this colour, so it is raised as well.
                OnPropertyChanged(nameof(StampBackColorBrush));
            }
        }

        /// <summary> (Getter-Only) Gets the color of the stamp back brush. </summary>
        public System.Windows.Media.Brush StampBackColorBrush
        {
            get
            {
                // The System.Drawing colour is copied channel by channel into a WPF colour, alpha
                // included. When transparent is set, the stored colour is ignored entirely.
                if (!Session.Instance.StampBackColorTransparent)
                {
                    return new SolidColorBrush(System.Windows.Media.Color.FromArgb(Session.Instance.StampBackColor.A, Session.Instance.StampBackColor.R, Session.Instance.StampBackColor.G, Session.Instance.StampBackColor.B));
                }
                return System.Windows.Media.Brushes.Transparent;
            }
        }

        /// <summary> Gets or sets the color of the stamp back transparent. </summary>
        public bool StampBackColorTransparent
        {
            get => Session.Instance.StampBackColorTransparent;
            set
            {
                Session.Instance.StampBackColorTransparent = value;
                OnPropertyChanged(nameof(StampBackColorTransparent));
                // Transparency changes both the preview brush and whether a background colour can
                // be picked.
                OnPropertyChanged(nameof(StampBackColorBrush));
                _selectBackgroundCommand?.RaiseCanExecuteChanged();
            }
        }

        /// <summary> Gets or sets the stamp date/time format. </summary>
        public string StampDateTimeFormat
        {
            get => Session.Instance.StampDateTimeFormat;
            set
            {
                Session.Instance.StampDateTimeFormat = value;
                OnPropertyChanged(nameof(StampDateTimeFormat));
            }
        }

        /// <summary> Gets or sets the stamp font. </summary>
        public Font StampFont
        {
            get => Session.Instance.StampFont;
            set
            {
                Session.Instance.StampFont = value;
                OnPropertyChanged(nameof(StampFont));
            }
        }

        /// <summary> Gets or sets the color of the stamp fore. </summary>
        public Color StampForeColor
        {
            get => Session.Instance.StampForeColor;
            set
            {
                Session.Instance.StampForeColor = value;
                OnPropertyChanged(nameof(StampForeColor));
                // The foreground brush has no transparent case, so it always follows
                // StampForeColor.
                OnPropertyChanged(nameof(StampForeColorBrush));
            }
        }

        /// <summary> (Getter-Only) Gets the color of the stamp fore brush. </summary>
        public System.Windows.Media.Brush StampForeColorBrush => new SolidColorBrush(System.Windows.Media.Color.FromArgb(Session.Instance.StampForeColor.A, Session.Instance.StampForeColor.R, Session.Instance.StampForeColor.G, Session.Instance.StampForeColor.B));

        /// <summary> Gets or sets the stamp geo tracking. </summary>
        public bool StampGeoTracking
        {
            get => Session.Instance.StampGeoTracking;
            set
            {
                Session.Instance.StampGeoTracking = value;
                OnPropertyChanged(nameof(StampGeoTracking));
            }
        }

        /// <summary> Gets or sets the stamp show time zone. </summary>
        public bool StampShowTimeZone
        {
            get => Session.Instance.StampShowTimeZone;
            set
            {
                Session.Instance.StampShowTimeZone = value;
                OnPropertyChanged(nameof(StampShowTimeZone));
            }
        }

        /// <summary> Gets or sets the stamp text. </summary>
        public string StampText
        {
            get => Session.Instance.StampText;
            set
            {
                Session.Instance.StampText = value;
                OnPropertyChanged(nameof(StampText));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [theme dark].
        /// </summary>
        /// <value><c>true</c> if [theme dark]; otherwise, <c>false</c>.</value>
        public bool ThemeDark
        {
            // The theme is kept in application Settings, not in the session. This setter only
            // stores the flag, and the visible theme changes when ToggleThemeDarkCommand runs.
            get => Settings.Default.ThemeDark;
            set
            {
                Settings.Default.ThemeDark = value;
                OnPropertyChanged(nameof(ThemeDark));
            }
        }

        /// <summary> Gets or sets the window top most. </summary>
        public bool WindowTopMost
        {
            get => Session.Instance.WindowTopMost;
            set
            {
                Session.Instance.WindowTopMost = value;
                OnPropertyChanged(nameof(WindowTopMost));
            }
        }

        #endregion

        #region Public Methods

        /// <summary> Initializes the model </summary>
        public override void Initialize()
        {
            // The parameter is treated as flags, so several sections can open at once. Any other
            // parameter type leaves all of them collapsed. These properties raise no change
            // notification, so they only take effect when set here.
            if (NavigationParameter is SeldaVioCAMController.SettingsPage page)
            {
                ExpandedLabelFormatting = (page & SeldaVioCAMController.SettingsPage.LabelFormatting) == SeldaVioCAMController.SettingsPage.LabelFormatting;
                ExpandedCapturedImage = (page & SeldaVioCAMController.SettingsPage.CapturedImage) == SeldaVioCAMController.SettingsPage.CapturedImage;
                ExpandedGPS = (page & SeldaVioCAMController.SettingsPage.GPS) == SeldaVioCAMController.SettingsPage.GPS;
                ExpandedApplication = (page & SeldaVioCAMController.SettingsPage.Application) == SeldaVioCAMController.SettingsPage.Application;
            }
        }
        #endregion
        #region Private Methods


        /// <summary>
        /// Same shape as OptionCopyClipboardList: the key is the enum's integer value, as stored in
        /// GPSOutputFormat.
        /// </summary>
        private List<KeyValuePair<int, string>> GetGPSOutputFormat()
        {
            List<KeyValuePair<int, string>> kvp = new();
            foreach (var opt in Enum.GetValues(typeof(GeoCoordinate.OutputFormat)))
            {
                kvp.Add(new KeyValuePair<int, string>((int) opt, DaldaLia.SeldaVioCAM.GetEnumDescription(opt, opt.ToString())));
            }
            return kvp;
        }
        #endregion
        #region Commands

        /// <summary>
        /// Gets the browse launch file name command.
        /// </summary>
        /// <value>
        /// The browse launch file name command.
        /// </value>
        public ICommand BrowseLaunchFileNameCommand => _browseLaunchFileNameCommand ??= new DelegateCommand(
                    () =>
                    {
                        // Seeds the dialog from the current program. With "explorer.exe" the
                        // folder comes out empty and the name is "explorer.exe". With no program
                        // set, both are empty.
                        System.Windows.Forms.OpenFileDialog openFileDialog = new()
                        {
                            Title = "Select Application to Launch Post Capture",
                            FileName = string.IsNullOrEmpty(EventPostCapture) ? string.Empty : Path.GetFileName(EventPostCapture),
                            InitialDirectory = string.IsNullOrEmpty(EventPostCapture) ? string.Empty : Path.GetDirectoryName(EventPostCapture),
                            DefaultExt = "exe",
                            Filter = "Exe Files|*.exe|All files|*.*"
                        };

                        // Cancel keeps the current program.
                        if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            // Setting the property rather than the session keeps the default
                            // checkbox and the clear button in step.
                            EventPostCapture = openFileDialog.FileName;
                        }
                    },
                    () => true);

        /// <summary>
        /// Gets the browse saved picture file name command.
        /// </summary>
        /// <value>
        /// The browse saved picture file name command.
        /// </value>
        public ICommand BrowseSavedPictureFileNameCommand => _browseSavedPictureFileNameCommand ??= new DelegateCommand(
                    () =>
                    {
                        // Get the image filename
                        System.Windows.Forms.SaveFileDialog saveFileDialog = new()
                        {
                            Title = "Capture Image",
                            FileName = SavedPictureFileName,
                            Filter =
                                "Joint Photographics Expert Group (JPEG)|*.jpg;*.jpeg|" +
                                "Tagged Image File (TIFF)|*.tif;*.tiff|" +
                                "Compuserve Graphics Interface Format (GIF) - Does not support geocoding|*.gif|" +
                                "Standard Windows Bitmap (BMP) - Does not support geocoding|*.bmp|" +
                                "Portable Network Graphics (PNG) - Does not support geocoding|*.png"
                        };

                        // Cancel leaves the saved picture path unchanged.
                        if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            SavedPictureFileName = saveFileDialog.FileName;
                        }
                    },
                    () => true);

        /// <summary>
        /// Gets the command that clears the launch file name.
        /// </summary>
        public ICommand ClearLaunchFileNameCommand => _clearLaunchFileNameCommand ??= new DelegateCommand(
                    () => { EventPostCapture = string.Empty; },
                    () => !string.IsNullOrEmpty(EventPostCapture));

        /// <summary>
        /// Gets the select background command.
        /// </summary>
        /// <value>
        /// The select background command.
        /// </value>
        public ICommand SelectBackgroundCommand => _selectBackgroundCommand ??= new DelegateCommand(
                    () =>
                    {
                        // The dialog opens at its own default colour, not at the current
                        // StampBackColor.
                        System.Windows.Forms.ColorDialog colorDialog = new();

                        if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            StampBackColor = colorDialog.Color;
                        }
                    },
                    () => !StampBackColorTransparent);

        /// <summary>
        /// Gets the select font command.
        /// </summary>
        /// <value>
        /// The select font command.
        /// </value>
        public ICommand SelectFontCommand => _selectFontCommand ??= new DelegateCommand(
                    () =>
                    {
                        // The dialog is not seeded with the current StampFont, and the Font it
                        // returns is stored in the session as it is.
                        System.Windows.Forms.FontDialog fontDialog = new();

                        if (fontDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            StampFont = fontDialog.Font;
                        }
                    },
                    () => true);

        /// <summary>
        /// Gets the select foreground command.
        /// </summary>
        /// <value>
        /// The select foreground command.
        /// </value>
        public ICommand SelectForegroundCommand => _selectForegroundCommand ??= new DelegateCommand(
                    () =>
                    {
                        System.Windows.Forms.ColorDialog colorDialog = new();

                        if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            StampForeColor = colorDialog.Color;
                        }
                    },
                    () => true);

        /// <summary>
        /// Gets the Toggle the Theme Dark/Light Command.
        /// </summary>
        /// <value>
        /// The toggle theme dark command.
        /// </value>
        public ICommand ToggleThemeDarkCommand => _toggleThemeDark ??= new DelegateCommand(
                    () => PaletteHelper.ModifyTheme(theme => theme.SetBaseTheme(ThemeDark ? Theme.Dark : Theme.Light)),
                    () => true);

        #endregion
    }
}
