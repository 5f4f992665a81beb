/*
 * Starts a camera capture program and picks its mode from the command-line switches: a usage
 * message box, a settings-only configuration run, a GPS position report, or the WPF capture
 * window. For every mode except help, user settings from an earlier version are migrated once
 * first. Any name=value arguments are then converted by the Convert* helpers, which fall back to
 * typed defaults, and the settings are saved when at least one key was recognised. The window run
 * copies the settings into the shared Session singleton and blocks until the app closes. It then
 * copies the values back, saves them and prints each saved image path. A named mutex lets only one
 * copy run the window or configuration paths, and each mode ends by setting the process exit code
 * from ExitCode.
 */
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using DaldaLia.Domain;
using GeoUtility.GeoSystem.MapService.Info;
using DaldaLia;
using System.ComponentModel;

// log4net reads its settings (the log file) from the program's App.config.
[assembly: log4net.Config.XmlConfigurator]

namespace DalnoRia
{
    /// <summary>
    /// Every member is static. Apart from Properties.Settings.Default and the Session singleton,
    /// the only state that changes across calls is the _mutex field, which IsAlreadyRunning creates
    /// on first use and keeps for the life of the process.
    /// </summary>
    class Program
    {
        // Alert client to program has been launched already
        public static readonly uint WM_ALREADYRUNNING = NativeMethods.RegisterWindowMessage(S_ALREADYRUNNING);
        /// <summary>
        /// 0xFFFF is the Win32 broadcast handle, so PostMessage with it reaches every top-level
        /// window. WM_ALREADYRUNNING is obtained by registering the fixed string S_ALREADYRUNNING,
        /// which is what lets a copy that registered the same string recognise this broadcast.
        /// </summary>
        public const int HWND_BROADCAST = 0xFFFF;

        #region Fields

        // Logging
        protected static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Program));

        // Configuration
        private const string CONFIG_AUDIO_CHANNEL = "AudioChannel";
        /// <summary>
        /// Each CONFIG_* key is the exact, case-sensitive name accepted before '=' on the command
        /// line. SetConfigurationNameValue matches on these strings and the SetConfigValue* methods
        /// print them in their log lines, so renaming one changes the command-line syntax but not
        /// the settings property it writes.
        /// </summary>
        private const string CONFIG_AUDIO_COMPRESSOR_INDEX = "AudioCompressorIndex";
        private const string CONFIG_AUDIO_SAMPLING_RATE = "AudioSamplingRate";
        private const string CONFIG_AUDIO_SAMPLING_SIZE = "AudioSamplingSize";
        private const string CONFIG_AUDIO_VIA_PCI = "AudioViaPCI";
        private const string CONFIG_EVENT_POST_CAPTURE = "EventPostCapture";
        /// <summary>
        /// The baud rate key takes text, and SetConfigValueGpsBaudRate stores it as a string
        /// without checking it is a number.
        /// </summary>
        private const string CONFIG_GPS_BAUD_RATE = "GPSBaudRate";
        private const string CONFIG_GPS_COM_ENABLED = "GPSCOMEnabled";
        private const string CONFIG_GPS_COM_PORT = "GPSCOMPort";
        private const string CONFIG_GPS_ENABLED = "GPSEnabled";
        private const string CONFIG_GPS_MOTION_CM_ENABLED = "GPSMotionCMEnabled";
        private const string CONFIG_GPS_OUTPUT_FORMAT = "GPSOutputFormat";
        /// <summary>
        /// Size keys take 'width,height', for example LastWindowSize=800,600, which ConvertSize
        /// turns into a Size.
        /// </summary>
        private const string CONFIG_LAST_WINDOW_SIZE = "LastWindowSize";
        private const string CONFIG_OPTION_COPY_CLIPBOARD = "OptionCopyClipboard";
        private const string CONFIG_OPTION_IMAGE_ROTATE = "OptionImageRotate";
        private const string CONFIG_OPTION_RESOLUTION_HIGH = "OptionResolutionDefaultHigh";
        private const string CONFIG_OPTION_STAMP_GEO = "OptionStampGeo";
        private const string CONFIG_OPTION_STAMP_TIME = "OptionStampTime";
        /// <summary>
        /// The picture file name can also be set without this key: in Main, a bare argument with no
        /// leading '/' and no '=' is stored in the same setting.
        /// </summary>
        private const string CONFIG_SAVED_FILENAME_IMAGE = "SavedPictureFileName";
        private const string CONFIG_SAVED_FILENAME_VIDEO = "SavedVideoFileName";
        private const string CONFIG_SELECTED_DEVICE = "SelectedDevice";
        private const string CONFIG_SELECTED_DEVICE_AUDIO = "SelectedDeviceAudio";
        private const string CONFIG_SELECTED_RESOLUTION = "SelectedResolution";
        private const string CONFIG_SELECTED_RESOLUTION_VIDEO = "SelectedResolutionVideo";
        /// <summary>
        /// Colour keys take a colour name such as Red or a system colour name; ConvertColor rejects
        /// anything that is not a known colour.
        /// </summary>
        private const string CONFIG_STAMP_BACKCOLOUR = "StampBackColor";
        private const string CONFIG_STAMP_BACKCOLOUR_TRANSPARENT = "StampBackColorTransparent";
        private const string CONFIG_STAMP_DATETIME_FORMAT = "StampDateTimeFormat";
        /// <summary>
        /// The font key takes 'name,size,style' with size and style optional, parsed by
        /// ConvertFont.
        /// </summary>
        private const string CONFIG_STAMP_FONT = "StampFont";
        private const string CONFIG_STAMP_FORECOLOUR = "StampForeColor";
        private const string CONFIG_STAMP_SHOW_TIMEZONE = "StampShowTimeZone";
        private const string CONFIG_STAMP_TEXT = "StampText";
        private const string CONFIG_VIDEO_COMPRESSOR_INDEX = "VideoCompressorIndex";
        private const string CONFIG_VIDEO_CUE_OPTIONS = "VideoCueOption";
        private const string CONFIG_VIDEO_FRAME_RATE = "VideoFrameRate";
        private const string CONFIG_VIDEO_FRAME_RATE_MAX = "VideoFrameRateMax";
        private const string CONFIG_VIDEO_FRAME_RATE_MIN = "VideoFrameRateMin";
        private const string CONFIG_VIDEO_MAX_MINUTES = "VideoMaxMinutes";
        private const string CONFIG_WINDOW_TOP_MOST = "WindowTopMost";

        // Configuration default
        private readonly static System.Drawing.Size CONFIG_DEFAULT_LAST_WINDOW_SIZE = new System.Drawing.Size(0, 0);
        /// <summary>
        /// Fallbacks that the SetConfigValue* methods pass to the Convert* helpers, used when a
        /// command-line value is empty or cannot be parsed. The two saved-file-name defaults are
        /// also used by LaunchDalnoRia when the stored name is empty.
        /// </summary>
        private const short CONFIG_DEFAULT_AUDIO_CHANNEL = 1;
        private const int CONFIG_DEFAULT_AUDIO_COMPRESSOR_INDEX = -1;
        private const int CONFIG_DEFAULT_AUDIO_SAMPLING_RATE = 11025;
        private const short CONFIG_DEFAULT_AUDIO_SAMPLING_SIZE = 16;
        private const bool CONFIG_DEFAULT_AUDIO_VIA_PCI = false;
        private const string CONFIG_DEFAULT_EVENT_POST_CAPTURE = "";
        /// <summary>
        /// Held as a string because the GPSBaudRate setting is text; ConvertString returns it only
        /// for an empty value.
        /// </summary>
        private const string CONFIG_DEFAULT_GPS_BAUD_RATE = "4800";
        private const bool CONFIG_DEFAULT_GPS_COM_ENABLED = false;
        private const string CONFIG_DEFAULT_GPS_COM_PORT = "";
        private const bool CONFIG_DEFAULT_GPS_ENABLED = true;
        private const bool CONFIG_DEFAULT_GPS_MOTION_CM_ENABLED = false;
        private const int CONFIG_DEFAULT_GPS_OUTPUT_FORMAT = 1;
        /// <summary>
        /// The defaults are built once per process from the current user's Pictures and Videos
        /// folders, with a SeldaVioCAM subfolder.
        /// </summary>
        private static readonly string CONFIG_DEFAULT_SAVED_FILENAME_IMAGE = string.Format("{0}\\SeldaVioCAM\\capture.jpg", System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures));
        private static readonly string CONFIG_DEFAULT_SAVED_FILENAME_VIDEO = string.Format("{0}\\SeldaVioCAM\\capture.avi", System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyVideos));
        private const bool CONFIG_DEFAULT_MIRROR_IMAGE = false;
        private const int CONFIG_DEFAULT_OPTION_COPY_TO_CLIPBOARD = 0;
        private const RotateFlipType CONFIG_DEFAULT_OPTION_IMAGE_ROTATE = RotateFlipType.RotateNoneFlipNone;
        private const bool CONFIG_DEFAULT_OPTION_RESOLUTION_HIGH = true;
        private const bool CONFIG_DEFAULT_OPTION_STAMP_GEO = false;
        private const bool CONFIG_DEFAULT_OPTION_STAMP_TIME = false;
        private const int CONFIG_DEFAULT_SELECTED_DEVICE = 0;
        private const int CONFIG_DEFAULT_SELECTED_DEVICE_AUDIO = 0;
        /// <summary>
        /// Used when SelectedResolution= is not exactly two comma-separated integers.
        /// </summary>
        private readonly static System.Drawing.Size CONFIG_DEFAULT_SELECTED_RESOLUTION = new System.Drawing.Size(640, 480);
        private readonly static System.Drawing.Size CONFIG_DEFAULT_SELECTED_RESOLUTION_VIDEO = new System.Drawing.Size(640, 480);
        /// <summary>
        /// FromName on system colour names gives colours that follow the Windows theme rather than
        /// fixed RGB values. ConvertColor accepts such names because IsKnownColor is true for
        /// system colours.
        /// </summary>
        private readonly static System.Drawing.Color CONFIG_DEFAULT_STAMP_BACKCOLOUR = System.Drawing.Color.FromName("Highlight");
        private const bool CONFIG_DEFAULT_STAMP_BACKCOLOUR_TRANSPARENT = true;
        /// <summary>
        /// "g" is the .NET standard general date with short time format, so the date and time
        /// layout follows the current culture.
        /// </summary>
        private const string CONFIG_DEFAULT_STAMP_DATETIME_FORMAT = "g";
        /// <summary>
        /// ConvertFont takes size and style from this font when the argument leaves them out, so
        /// StampFont=Arial gives Arial at 9.75 points, bold.
        /// </summary>
        private readonly static System.Drawing.Font CONFIG_DEFAULT_STAMP_FONT = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold);
        private readonly static System.Drawing.Color CONFIG_DEFAULT_STAMP_FORECOLOUR = System.Drawing.Color.FromName("HighlightText");
        private const bool CONFIG_DEFAULT_STAMP_SHOW_TIMEZONE = true;
        /// <summary>
        /// Because ConvertString treats empty input as missing and this default is also empty,
        /// 'StampText=' stores an empty text rather than keeping the old one.
        /// </summary>
        private readonly static string CONFIG_DEFAULT_STAMP_TEXT = string.Empty;
        private const int CONFIG_DEFAULT_VIDEO_COMPRESSOR_INDEX = 1;
        private const bool CONFIG_DEFAULT_VIDEO_CUE_OPTION = true;
        private const int CONFIG_DEFAULT_VIDEO_FRAME_RATE = 0;
        private const bool CONFIG_DEFAULT_VIDEO_FRAME_RATE_MAX = false;
        private const bool CONFIG_DEFAULT_VIDEO_FRAME_RATE_MIN = true;
        private const int CONFIG_DEFAULT_VIDEO_MAX_MINUTES = 4;
        private const bool CONFIG_DEFAULT_WINDOW_TOP_MOST = false;

        // Switches
        // Configuration
        // will be used to set shared properties
        private const string SWITCH_CONFIG = "config";
        /// <summary>
        /// The '=' splits name=value pairs in SetConfiguration and DisplayPosition, and in Main an
        /// argument containing it is never taken as the picture file name. A pair counts only when
        /// the split gives exactly two parts, so 'a=b=c' is ignored.
        /// </summary>
        private const char SWITCH_CONFIG_SEP = '=';
        /// <summary>
        /// Short alias of /config. Main lowercases the text after '/', so /C, /Config and /CONFIG
        /// all match.
        /// </summary>
        private const string SWITCH_CONFIG_VAR0 = "c";
        // Get Help
        private const string SWITCH_HELP = "?";
        /// <summary>
        /// Short alias of /?, matched in Main in the same case-insensitive way.
        /// </summary>
        private const string SWITCH_HELP_VAR0 = "h";
        // Current position
        private const string SWITCH_POSITION = "p";
        // Switch prefix
        private const char SWITCH_PREFIX = '/';
        // Single capture mode
        private const string SWITCH_SINGLE = "s";


        /// <summary>
        /// Words that DisplayPosition accepts after /p, compared ignoring case. Each one makes the
        /// output the URL that GeoPositionHelper.GetUrl builds for that MapServer instead of
        /// formatted coordinates; bing selects MapServer.VirtualEarth.
        /// </summary>
        private const string MAPPING_SERVICE_BING = "bing";
        private const string MAPPING_SERVICE_GOOGLE = "google";
        private const string MAPPING_SERVICE_YAHOO = "yahoo";        

        // Use a mutex to ensure that the client is running once only
        private static System.Threading.Mutex _mutex = null;
        /// <summary>
        /// Used only to register WM_ALREADYRUNNING. The mutex in IsAlreadyRunning has its own
        /// separate fixed name.
        /// </summary>
        private const string S_ALREADYRUNNING = "WM_ALREADYRUNNING";

        #endregion Fields

        #region Enumerations

        // Return codes
        private enum ExitCode : int
        {
            /// <summary>
            /// These numbers reach the calling process through Environment.ExitCode in Main, so
            /// changing one changes what callers see. DisplayUsage lists every member with the text
            /// of its Description attribute, read through GetEnumDescription.
            /// </summary>
            [Description("Success")]
            Success = 0,
            [Description("Invalid Filename")]
            InvalidFileName = 1,
            /// <summary>
            /// Returned when LaunchDalnoRia's outer catch sees InvalidOperationException. Errors
            /// inside the UI run are caught earlier and do not produce this code.
            /// </summary>
            [Description("Invalid Operation")]
            InvalidOperation = 2,
            /// <summary>
            /// Returned when the UI run ends with no saved image while the customer licence is
            /// active.
            /// </summary>
            [Description("Photo Not Saved")]
            PhotoNotSaved = 3,
            [Description("Exception")]
            Exception = 4,
            /// <summary>
            /// Returned by both LaunchDalnoRia and LaunchConfiguration when IsAlreadyRunning
            /// reports another holder of the mutex.
            /// </summary>
            [Description("Application is Already Running")]
            AlreadyRunning = 5,
            /// <summary>
            /// Main's starting value. Every path through Main, including its catch block, replaces
            /// it.
            /// </summary>
            [Description("Unknown Error")]
            UnknownError = 6,
            /// <summary>
            /// Set when SetConfiguration throws. Main keeps it only on the /config path with extra
            /// arguments, because the position and window paths replace ret with their own result.
            /// </summary>
            [Description("Configuration Error")]
            ConfigurationError = 7,
            /// <summary>
            /// Comes from two places: position mode when ProductLicence says the product is not
            /// registered, and the window run when nothing was saved and the licence is inactive.
            /// </summary>
            [Description("Product Not Registered")]
            ProductNotRegistered = 8,
            /// <summary>
            /// DisplayPosition's default result, kept when no fix is processed within the wait.
            /// </summary>
            [Description("Postion Not Available")]
            PostionNotAvailable = 9
        }

        #endregion Enumerations

        #region Methods

        /// <summary>
        /// Display a message once process completed or failed
        /// </summary>
        /// <param name="message"></param>
        private static void DisplayLogError(string methodName, string message, Exception ex)
        {
            // Written to standard error first, so a console caller sees the cause even when the
            // message box cannot open. ex must not be null, since its Message is read here and
            // again below.
            Console.Error.WriteLine(ex.Message);

            log.Warn($"{methodName} {message}", ex);
            StringBuilder msg = new StringBuilder();
            msg.AppendLine(message);
            msg.AppendLine(ex.Message);

            // MessageBox.Show can throw InvalidOperationException when the process cannot show
            // modal UI. That case is logged and swallowed so a failure to report does not escape
            // from error reporting; other exception types are not caught here.
            try
            {
                MessageBox.Show(msg.ToString(), "Error with application", MessageBoxButtons.OK);
            }
            catch (InvalidOperationException ex2)
            {
                // maybe because we are in dll mode
                log.Warn($"{Helper.GetCurrentMethod()} Now a problem displaying message box", ex2);
            }
        }

        /// <summary>
        /// Method will display position information
        /// </summary>
        private static ExitCode DisplayPosition(string[] args)
        {
            // Reads the optional words after /p and tries to get a fix from a GeoPositionHelper
            // built from the saved GPS settings. It writes the resulting text to standard output
            // on success or standard error on failure, and returns Success only when a fix was
            // processed.
            log.Debug($"{Helper.GetCurrentMethod()} DisplayPosition start");

            // Default ret status
            ExitCode ret = ExitCode.PostionNotAvailable;

            // Stays null unless a service word appears, and then selects URL output. If several
            // service words are given, the last one wins.
            Nullable<MapServer> preferedService = null;
            // Zero means a single connection attempt with no waiting. The last integer argument
            // wins, so '/p 5 30' waits up to 30 seconds, and a negative number such as '-5' also
            // means no waiting because only values above zero start the wait.
            int timeoutSeconds = 0;
                        
            // The argument list always holds at least the /p switch, so more than one entry means
            // there are extra words to read. The loop still walks all entries, and the prefix test
            // below skips the switch itself.
            if (args.Length > 1)
            {
                // Check switch params
                foreach (string arg in args)
                {
                    // Any switch, including the /p that chose this mode, is passed over without
                    // effect.
                    if (arg.StartsWith(SWITCH_PREFIX.ToString()))
                    {
                        // continue silently
                        continue;
                    }

                    // Check if setting preferred mapping service
                    if (MAPPING_SERVICE_BING.Equals(arg, StringComparison.CurrentCultureIgnoreCase))
                    {
                        preferedService = MapServer.VirtualEarth;
                        continue;
                    }
                    if (MAPPING_SERVICE_YAHOO.Equals(arg, StringComparison.CurrentCultureIgnoreCase))
                    {
                        preferedService = MapServer.YahooMaps;
                        continue;
                    }
                    if (MAPPING_SERVICE_GOOGLE.Equals(arg, StringComparison.CurrentCultureIgnoreCase))
                    {
                        preferedService = MapServer.GoogleMaps;
                        continue;
                    }

                    // Check if setting value
                    string[] configArgs = arg.Split(SWITCH_CONFIG_SEP);
                    // Main's SetConfiguration has already applied and saved these same pairs, so
                    // this repeat only writes the same values into memory again. Its return value
                    // is ignored, so an unknown key just moves on to the next argument. Text that
                    // splits into other than two parts falls through to the integer test and, if
                    // that fails too, is ignored.
                    if (configArgs.Length == 2)
                    {
                        // We use name and value pair                       
                        SetConfigurationNameValue(configArgs[0], configArgs[1]);
                        continue;
                    }

                    // Try and see if the number of seconds was passed; other words keep it
                    if (int.TryParse(arg, out int seconds))
                    {
                        timeoutSeconds = seconds;
                    }
                }
            }

            string positionMessage = string.Empty;

            // The helper gets GPS enabled, GPSMotionCMEnabled, COM enabled, COM port and baud rate
            // from the current settings, so command-line pairs for those keys already apply to
            // this call. The using block disposes the helper after the text is written.
            using (GeoPositionHelper positionHelper = new GeoPositionHelper(Properties.Settings.Default.GPSEnabled, Properties.Settings.Default.GPSMotionCMEnabled, Properties.Settings.Default.GPSCOMEnabled, Properties.Settings.Default.GPSCOMPort, Properties.Settings.Default.GPSBaudRate))
            {
                // One attempt comes first. If it succeeds, no waiting happens even when a timeout
                // was given.
                bool isProcessed = positionHelper.ProcessConnection();

                if ((timeoutSeconds > 0) && (isProcessed == false))
                {
                    log.Debug($"{Helper.GetCurrentMethod()} DisplayPosition waiting {timeoutSeconds} seconds");
                    // The deadline is measured on UtcNow, which does not jump with daylight-saving
                    // or time-zone changes. With timeoutSeconds 10 there are about twenty retries
                    // 500 ms apart. The deadline is checked before each sleep, so the last retry
                    // can start just after it and the wait can run slightly over.
                    DateTime timewait = DateTime.UtcNow.AddSeconds(timeoutSeconds);
                    while ((isProcessed == false) && (DateTime.UtcNow < timewait))
                    {
                        // Blocking the thread is harmless here because position mode never starts
                        // a message loop.
                        System.Threading.Thread.Sleep(500);
                        log.Info($"{Helper.GetCurrentMethod()} DisplayPosition process connection again");
                        isProcessed = positionHelper.ProcessConnection();
                    }
                }

                // Check if should display as MapUrl or as gps format
                positionMessage = preferedService.HasValue ? positionHelper.GetUrl(preferedService.Value) : positionHelper.GetPositionText((DaldaLia.GeoCoordinate.OutputFormat)Properties.Settings.Default.GPSOutputFormat);

                // if have a positon..display position
                if (isProcessed)
                {
                    // A fix yields Success and the text on standard output. Without a fix the text
                    // is still written, but to standard error, and the result stays
                    // PostionNotAvailable.
                    ret = ExitCode.Success;
                    Console.WriteLine(positionMessage);
                }
                else
                {
                    // Write to error output
                    Console.Error.WriteLine(positionMessage);
                }
            }

            log.Info($"{Helper.GetCurrentMethod()} DisplayPosition done {ret} {positionMessage}");

            return ret;
        }

        /// <summary>
        /// Display command line help.
        /// </summary>
        private static ExitCode DisplayUsage()
        {
            // Builds the help text in memory and shows it in a message box, not on the console. It
            // always returns Success, so '/?' ends with exit code 0.
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Usage:");
            // Element 0 of GetCommandLineArgs is the program path as it was started. Placeholders
            // 1 to 5 put the '/' prefix before each switch, giving '[/?] [/config] [/s] [/p
            // secondsToProcess]' after the path.
            sb.AppendFormat("  \"{0}\" [{1}{2}] [{1}{3}] [{1}{4}] [{1}{5} secondsToProcess] [name=value] [filename]",
                Environment.GetCommandLineArgs()[0],            // process name
                SWITCH_PREFIX,                          // switch prefix char
                SWITCH_HELP,                            // switch 1
                SWITCH_CONFIG,                          // switch 2
                SWITCH_SINGLE,                          // switch 3
                SWITCH_POSITION);                      // switch 4
            sb.AppendLine();
            sb.AppendLine();

            sb.AppendLine("Where:");
            // {0,3} right-aligns the prefix in three columns and {1,-10} left-aligns the switch in
            // ten, so every switch line starts with two spaces and the prefix, and each
            // description begins in the same column.
            sb.AppendFormat("{0,3}{1,-10} Display help message{2}", SWITCH_PREFIX, SWITCH_HELP, Environment.NewLine);
            sb.AppendFormat("{0,3}{1,-10} Set configuration and not launch UI (if name=value is empty open configuration screen){2}", SWITCH_PREFIX, SWITCH_CONFIG, Environment.NewLine);
            sb.AppendFormat("{0,3}{1,-10} Single capture mode{2}", SWITCH_PREFIX, SWITCH_SINGLE, Environment.NewLine);
            sb.AppendFormat("{0,3}{1,-10} [secondsToProcess] Current position, optionally nominate seconds to allow a fix{2}", SWITCH_PREFIX, SWITCH_POSITION, Environment.NewLine);

            sb.AppendFormat("  filename    The filename to save the initial captured defaults to current directory{0}{0}", Environment.NewLine);

            sb.AppendLine("Exit Codes:");
            // Enum.GetValues returns the members in ascending numeric order, so this part of the
            // text follows the enum without separate upkeep.
            foreach (ExitCode exitCode in Enum.GetValues(typeof(ExitCode)))
            {
                sb.AppendFormat("{0,4} - {1}{2}", (int)exitCode,  SeldaVioCAM.GetEnumDescription(exitCode), Environment.NewLine);
            }

            MessageBox.Show(sb.ToString(), "Useage", MessageBoxButtons.OK);

            return ExitCode.Success;
        }

        /// <summary>
        /// Method determines whether app is already running
        /// </summary>
        /// <returns>true if app is already running</returns>
        private static bool IsAlreadyRunning()
        {
            // Despite its name, this ends up holding whether this thread got the mutex. It starts
            // false, so an exception below makes the method report that the program is already
            // running.
            bool createdNew = false;
            try
            {
                // Only allow the client to run once
                if (_mutex == null)
                {
                    // With initiallyOwned true, this thread owns the mutex only if the named mutex
                    // is new. Without a Global\ prefix the name is scoped to the current Windows
                    // session. The static field keeps the mutex, and so the ownership, until the
                    // process ends.
                    _mutex = new System.Threading.Mutex(true, @"TabletPC.SeldaVioCAM");
                }
                // A zero timeout never blocks. If this thread already owns the mutex the wait
                // succeeds because mutexes are re-entrant; if another process owns it, the wait
                // returns false at once. An abandoned mutex raises AbandonedMutexException, which
                // the catch logs, leaving the result as already running.
                createdNew = _mutex.WaitOne(System.TimeSpan.Zero, true);
            }
            catch (System.Exception ex)
            {
                log.Warn($"{Helper.GetCurrentMethod()} Cannot determine whether already running", ex);
            }

            // Return result
            return !createdNew;
        }

        /// <summary>
        /// Method determines whether config app is already running
        /// </summary>
        /// <returns>true if config app is already running</returns>
        private static ExitCode LaunchConfiguration()
        {
            // Returns Success when no other copy holds the mutex. Otherwise the user gets a
            // warning box and the code AlreadyRunning. In either case the mutex taken by
            // IsAlreadyRunning stays with this process until it exits.
            if (IsAlreadyRunning())
            {
                // Warn user
                MessageBox.Show("Application is already running", "Already Running", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                // Yep app already running
                return ExitCode.AlreadyRunning;
            }

            return ExitCode.Success;
        }

        /// <summary>
        /// Method launches the app
        /// </summary>
        /// <param name="captureSingle">true to enact capture once only</param>
        /// <returns>the exit code for the program</returns>
        private static ExitCode LaunchDalnoRia(bool captureSingle)
        {
            // Every branch below assigns retStatus before the single return, so a new branch must
            // set it too or the method will not compile.
            ExitCode retStatus;
            if (IsAlreadyRunning())
            {
                log.Info($"{Helper.GetCurrentMethod()} Another instance of this application is already running");

                // No second window is opened. The registered message is broadcast so a copy
                // listening for WM_ALREADYRUNNING can react, and this process reports
                // AlreadyRunning.
                NativeMethods.PostMessage((IntPtr)HWND_BROADCAST, Program.WM_ALREADYRUNNING, IntPtr.Zero, IntPtr.Zero);
                retStatus = ExitCode.AlreadyRunning;
            }
            else
            {
                log.Info($"{Helper.GetCurrentMethod()} Launching SeldaVioCAM");
                try
                {
                    // Empty file-name settings fall back to the per-user defaults, and their
                    // folders are created before the UI starts so that capture targets exist.
                    // CreateDirectory also creates missing parent folders. A failure here goes to
                    // the outer catch blocks and becomes InvalidOperation or Exception.
                    if (string.IsNullOrEmpty(Properties.Settings.Default.SavedPictureFileName))
                    {
                        Properties.Settings.Default.SavedPictureFileName = CONFIG_DEFAULT_SAVED_FILENAME_IMAGE;
                    }
                    if (!Directory.Exists(Path.GetDirectoryName(Properties.Settings.Default.SavedPictureFileName)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(Properties.Settings.Default.SavedPictureFileName));
                    }
                    if (string.IsNullOrEmpty(Properties.Settings.Default.SavedVideoFileName))
                    {
                        Properties.Settings.Default.SavedVideoFileName = CONFIG_DEFAULT_SAVED_FILENAME_VIDEO;
                    }
                    if (!Directory.Exists(Path.GetDirectoryName(Properties.Settings.Default.SavedVideoFileName)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(Properties.Settings.Default.SavedVideoFileName));
                    }

                    // Build session
                    StringCollection fileNames = new StringCollection();
                    // Session.Instance is the object the WPF app reads and changes. Each setting
                    // is copied in here and copied back after Run returns, so a setting exposed in
                    // the window needs both copies to be kept between runs.
                    Session data = Session.Instance;
                    data.OptionStampGeo = Properties.Settings.Default.OptionStampGeo;
                    data.OptionStampTime = Properties.Settings.Default.OptionStampTime;
                    data.OptionCopyClipboard = Properties.Settings.Default.OptionCopyClipboard;
                    data.SelectedDevice = Properties.Settings.Default.SelectedDevice;
                    data.SelectedResolution = Properties.Settings.Default.SelectedResolution;
                    data.SavedPictureFileName = Properties.Settings.Default.SavedPictureFileName;
                    data.StampDateTimeFormat = Properties.Settings.Default.StampDateTimeFormat;
                    data.StampBackColor = Properties.Settings.Default.StampBackColor;
                    data.StampBackColorTransparent = Properties.Settings.Default.StampBackColorTransparent;
                    data.StampFont = Properties.Settings.Default.StampFont;
                    data.StampForeColor = Properties.Settings.Default.StampForeColor;
                    data.StampGeoTracking = Properties.Settings.Default.StampGeoTracking;
                    data.StampShowTimeZone = Properties.Settings.Default.StampShowTimeZone;
                    data.StampText = Properties.Settings.Default.StampText;
                    data.GPSOutputFormat = Properties.Settings.Default.GPSOutputFormat;
                    data.GPSEnabled = Properties.Settings.Default.GPSEnabled;
                    data.GPSMotionCMEnabled = Properties.Settings.Default.GPSMotionCMEnabled;
                    data.GPSCOMPort = Properties.Settings.Default.GPSCOMPort;
                    data.GPSBaudRate = Properties.Settings.Default.GPSBaudRate;
                    data.GPSCOMEnabled = Properties.Settings.Default.GPSCOMEnabled;
                    data.GPSDelaySeconds = Properties.Settings.Default.GPSDelaySeconds;
                    data.EventPostCapture = Properties.Settings.Default.EventPostCapture;
                    // SingleCapture comes from the /s switch, not from settings, and is not
                    // written back afterwards.
                    data.SingleCapture = captureSingle;
                    data.LastWindowSize = Properties.Settings.Default.LastWindowSize;
                    data.WindowTopMost = Properties.Settings.Default.WindowTopMost;
                    // The licence loaded here is used twice later: to decide whether the licence
                    // file is rewritten, and to choose between PhotoNotSaved and
                    // ProductNotRegistered.
                    data.CustomerLicence = CustomerLicenceHelper.GetCustomerLicence();

                    // Open UI
                    log.Info($"{Helper.GetCurrentMethod()} Creating WPF app");
                    // The App object is created on Main's thread, which the STAThread attribute
                    // makes single-threaded apartment as WPF requires.
                    var app = new JalleLix.App();
                    try
                    {
                        // InitializeComponent loads the app's XAML definitions. Run then blocks
                        // this thread until the app shuts down, and only after that are the
                        // session values read back.
                        app.InitializeComponent();

                        // We do NOT use the StartupUri XAML feature, so we can interrogate the return value
                        app.Run();

                        log.Info($"{Helper.GetCurrentMethod()} save session details");

                        // Just get the saved images
                        fileNames = data.SavedImages;

                        // Store for next time
                        Properties.Settings.Default.OptionStampGeo = data.OptionStampGeo;
                        // Mirrors the copy-in above, key for key, so the values the user changed
                        // in the window are in the settings when Save runs below.
                        Properties.Settings.Default.OptionStampTime = data.OptionStampTime;
                        Properties.Settings.Default.OptionCopyClipboard = data.OptionCopyClipboard;
                        Properties.Settings.Default.SelectedDevice = data.SelectedDevice;
                        Properties.Settings.Default.SelectedResolution = data.SelectedResolution;
                        Properties.Settings.Default.SavedPictureFileName = data.SavedPictureFileName;
                        Properties.Settings.Default.StampDateTimeFormat = data.StampDateTimeFormat;
                        Properties.Settings.Default.StampBackColor = data.StampBackColor;
                        Properties.Settings.Default.StampBackColorTransparent = data.StampBackColorTransparent;
                        Properties.Settings.Default.StampFont = data.StampFont;
                        Properties.Settings.Default.StampForeColor = data.StampForeColor;
                        Properties.Settings.Default.StampGeoTracking = data.StampGeoTracking;
                        Properties.Settings.Default.StampShowTimeZone = data.StampShowTimeZone;
                        Properties.Settings.Default.StampText = data.StampText;
                        Properties.Settings.Default.GPSOutputFormat = data.GPSOutputFormat;
                        Properties.Settings.Default.GPSEnabled = data.GPSEnabled;
                        Properties.Settings.Default.GPSMotionCMEnabled = data.GPSMotionCMEnabled;
                        Properties.Settings.Default.GPSCOMPort = data.GPSCOMPort;
                        Properties.Settings.Default.GPSBaudRate = data.GPSBaudRate;
                        Properties.Settings.Default.GPSCOMEnabled = data.GPSCOMEnabled;
                        Properties.Settings.Default.GPSDelaySeconds = data.GPSDelaySeconds;
                        Properties.Settings.Default.EventPostCapture = data.EventPostCapture;
                        Properties.Settings.Default.LastWindowSize = data.LastWindowSize;
                        Properties.Settings.Default.WindowTopMost = data.WindowTopMost;

                        // Save customer licence info
                        bool saveFile = (data.CustomerLicence.IsActive && CustomerLicenceHelper.LicenceFileExists());
                        // saveFile is true only for an active licence whose file already exists,
                        // and SaveProperties is called in either case with that flag. Settings are
                        // saved after it, so a throw from SaveProperties skips the settings save
                        // and lands in the catch below.
                        CustomerLicenceHelper.SaveProperties(data.CustomerLicence, saveFile);
                        Properties.Settings.Default.Save();

                    }
                    catch (System.Exception ex)
                    {
                        // Errors from the UI run or the saves are logged and not rethrown. The
                        // exit code then depends only on what fileNames holds.
                        log.Error($"{Helper.GetCurrentMethod()} Error running app", ex);
                    }
                    finally
                    {
                        if (app != null)
                        {
                            // Shutdown runs on every path out of the inner try, including after a
                            // normal return from Run.
                            app.Shutdown();
                            app = null;
                        }
                    }
                    // Return exit code
                    if (fileNames.Count > 0)
                    {
                        // Write output
                        foreach (var item in fileNames)
                        {
                            // Each saved path is printed on its own line on standard output, so
                            // the caller can collect the results.
                            Console.WriteLine(item);
                        }

                        // Check clipboard status
                        if ((int)SeldaVioCAM.UserClipboardOption.CopyAllImages == Properties.Settings.Default.OptionCopyClipboard)
                        {
                            // The option is read from the settings just copied back from the
                            // session, so a change made in the window applies to this run.
                            // PutImageInClipboard receives a non-empty list here, because this
                            // branch requires at least one file name.
                            PutImageInClipboard(fileNames);
                        }
                        retStatus = ExitCode.Success;
                    }
                    else
                    {
                        // With no saved image, an active licence gives PhotoNotSaved; otherwise
                        // the inactive licence is reported as ProductNotRegistered. Both cases
                        // print a line to standard output.
                        if (data.CustomerLicence.IsActive)
                        {
                            Console.WriteLine("Photo not saved");
                            retStatus = ExitCode.PhotoNotSaved;
                        }
                        else
                        {
                            Console.WriteLine("Product not registered");
                            retStatus = ExitCode.ProductNotRegistered;
                        }
                    }
                }
                catch (InvalidOperationException ex)
                {
                    // InvalidOperationException is caught before the general case so that it maps
                    // to its own exit code. Both cases report through DisplayLogError, which also
                    // tries to show a message box.
                    DisplayLogError(Helper.GetCurrentMethod(), "InvalidOperationException with Application", ex);
                    retStatus = ExitCode.InvalidOperation;
                }
                catch (System.Exception ex)
                {
                    DisplayLogError(Helper.GetCurrentMethod(), "General exception with Application", ex);
                    retStatus = ExitCode.Exception;
                }
            }
            return retStatus;
        }

        /// <summary>
        /// Main entry point for application
        /// </summary>
        /// <param name="args">command line switches</param>
        [STAThread]
        private static void Main(string[] args)
        {
            // Runs on an STA thread, as WPF, the message boxes and the clipboard require. It scans
            // the switches first, then either shows help, or migrates and applies settings before
            // branching to configuration, position or window mode.
            log.Info($"Main()");
            // Replaced on every path below, including the catch block.
            ExitCode ret = ExitCode.UnknownError;
            bool modeSingle = false;
            bool modeShowPosition = false;
            bool modeConfig = false;
            bool modeHelp = false;

            try
            {
                // Check for switch
                foreach (string arg in args)
                {
                    // Splitting on '/' and requiring exactly two parts turns '/s' into an empty
                    // part and 's'. Any argument with exactly one slash anywhere, such as
                    // 'pics/a.jpg', also enters this branch, while 'C:/a/b.jpg', with two slashes,
                    // does not.
                    string[] argSplitSwitch = arg.Split(SWITCH_PREFIX);
                    if (argSplitSwitch.Length == 2)
                    {
                        // Only one mode switch is allowed. Once config, single or position is set,
                        // any further switch turns on help and ends the scan, so '/s /p' shows
                        // usage. Help sets none of these three flags itself, so '/? /s' scans both
                        // arguments and still shows help.
                        if (modeConfig || modeSingle || modeShowPosition)
                        {
                            modeHelp = true;
                            break;
                        }

                        // The text is lowercased before matching, so switch letters are
                        // case-insensitive. An unknown switch such as '/x' sets no flag.
                        switch (argSplitSwitch[1].ToLower())
                        {
                            case SWITCH_HELP:
                            case SWITCH_HELP_VAR0:
                                {
                                    modeHelp = true;
                                    break;
                                }
                            case SWITCH_CONFIG:
                            case SWITCH_CONFIG_VAR0:
                                {
                                    modeConfig = true;
                                    break;
                                }
                            case SWITCH_SINGLE:
                                {
                                    modeSingle = true;
                                    break;
                                }
                            case SWITCH_POSITION:
                                {
                                    modeShowPosition = true;
                                    break;
                                }
                        }
                    }
                }

                // Display useage
                if (modeHelp)
                {
                    ret = DisplayUsage();
                }
                else
                {
                    // Check if need to upgrade settings from previous version
                    UpgradeUserSettings();

                    // Try to set configuration from command line
                    ret = SetConfiguration(args);

                    // UpgradeUserSettings has run before SetConfiguration, so migrated values
                    // cannot replace what the command line just set, and the pairs are already
                    // applied for every mode. In config mode, ret keeps SetConfiguration's code
                    // unless '/config' is the only argument, in which case LaunchConfiguration
                    // runs instead.
                    if (modeConfig)
                    {
                        // With config mode open UI
                        if (args.Length <= 1)
                        {
                            // Set whether the application is visible prior to starting
                            Application.EnableVisualStyles();
                            // SetCompatibleTextRenderingDefault throws if any WinForms window
                            // already exists, so both calls come before LaunchConfiguration can
                            // show its warning box.
                            Application.SetCompatibleTextRenderingDefault(false);

                            ret = LaunchConfiguration();
                        }
                    }
                    else if (modeShowPosition)
                    {
                        // Position output requires a registered product. Otherwise
                        // ProductNotRegistered is returned without touching the GPS.
                        DaldaLia.ProductLicence productLicence = new DaldaLia.ProductLicence();
                        if (productLicence.IsProductRegistered)
                        {
                            ret = DisplayPosition(args);
                        }
                        else
                        {
                            ret = ExitCode.ProductNotRegistered;
                        }
                    }
                    else
                    {
                        // Launch application
                        // Set whether the application is visible prior to starting
                        Application.EnableVisualStyles();
                        // Same order rule as in config mode: both calls run before LaunchDalnoRia
                        // can show any WinForms message box.
                        Application.SetCompatibleTextRenderingDefault(false);

                        // Set custom image file
                        foreach (string arg in args)
                        {
                            // Every argument that is neither a switch nor a name=value pair is
                            // taken as the picture file name. With several such arguments the last
                            // one wins, so 'a.jpg b.jpg' keeps b.jpg.
                            if (!arg.StartsWith(SWITCH_PREFIX.ToString()))
                            {
                                int indexOfEquals = arg.IndexOf(SWITCH_CONFIG_SEP);
                                if (indexOfEquals < 0)
                                {
                                    // This runs after SetConfiguration has saved, so the file name
                                    // stays in memory. It reaches disk only through the Save after
                                    // the UI run in LaunchDalnoRia.
                                    SetConfigValueSavedFilenameImage(arg);
                                }
                            }
                        }

                        // The /s flag is passed on and becomes Session.SingleCapture for the
                        // window run.
                        ret = LaunchDalnoRia(modeSingle);
                    }
                }
            }
            catch (Exception ex)
            {
                // Anything that escapes the branches above, including the WinForms setup calls, is
                // shown to the user and mapped to the Exception code.
                DisplayLogError(Helper.GetCurrentMethod(), "Error running Application", ex);
                ret = ExitCode.Exception;
            }
            // Main returns void, so the result reaches the calling process through
            // Environment.ExitCode, which the runtime reports when the process ends normally.
            log.Debug($"{Helper.GetCurrentMethod()} exit code: {ret}");

            // Save return result
            Environment.ExitCode = (int)ret;
        }

        /// <summary>
        /// Put saved image into clipboard
        /// </summary>
        /// <param name="fileNames">list of file names to put into clipboard</param>
        private static void PutImageInClipboard(StringCollection fileNames)
        {
            // Puts the paths on the clipboard as a file-drop list, the format that file managers
            // accept for paste, rather than as image data. SetFileDropList rejects an empty
            // collection, so callers must pass at least one path.
            log.Debug($"{Helper.GetCurrentMethod()} PutImageInClipboard() as file drop, start");

            try
            {
                // A failure here, for example while another program holds the clipboard, is logged
                // and not rethrown, so the capture result and exit code are not affected.
                Clipboard.Clear();
                Clipboard.SetFileDropList(fileNames);
            }
            catch (System.Exception ex)
            {
                log.Warn($"{Helper.GetCurrentMethod()} Cannot put image into clipboard as file drop", ex);
            }

            log.Debug($"{Helper.GetCurrentMethod()} PutImageInClipboard() done");
        }

        /// <summary>
        /// Convert a string to boolean
        /// </summary>
        private static bool ConvertBoolean(string value, bool defaultValue)
        {
            // bool.TryParse accepts only 'true' or 'false', in any letter case and with
            // surrounding spaces ignored. So '1', 'yes' or an empty value all give defaultValue.
            if (!bool.TryParse(value, out bool result))
            {
                // Default value
                result = defaultValue;
                log.Info($"{Helper.GetCurrentMethod()} default");
            }
            return result;
        }

        /// <summary>
        /// Convert string to color
        /// </summary>
        private static Color ConvertColor(string value, Color defaultValue)
        {
            Color result;
            // Empty text gives the default without a lookup. Color.FromName knows names such as
            // 'Red' or the system name 'Highlight'. An unknown name, or an RGB text such as
            // '#FF0000', yields a colour whose IsKnownColor is false, so the default is used.
            if (string.IsNullOrEmpty(value))
            {
                log.Info($"{Helper.GetCurrentMethod()} default");
                result = defaultValue;
            }
            else
            {
                result = Color.FromName(value);
                if (!result.IsKnownColor)
                {
                    log.Info($"{Helper.GetCurrentMethod()} Color '{value}' unknown");
                    result = defaultValue;
                }
            }
            return result;
        }

        /// <summary>
        /// Convert a string to a decimal
        /// </summary>
        private static decimal ConvertDecimal(string value, decimal defaultValue)
        {
            // TryParse uses the current culture, so '1.5' and '1,5' can parse differently by
            // locale. Text that fails to parse, or is empty, gives defaultValue, and the log line
            // shows the rejected text.
            if (!decimal.TryParse(value, out decimal result))
            {
                result = defaultValue;
                log.Info($"{Helper.GetCurrentMethod()} using default {value}");
            }
            return result;
        }

        /// <summary>
        /// Convert a string to a double
        /// </summary>
        private static double ConvertDouble(string value, double defaultValue)
        {
            // Same rules as ConvertDecimal, but at double precision and with the same
            // culture-dependent decimal separator.
            if (!double.TryParse(value, out double result))
            {
                result = defaultValue;
                log.Info($"{Helper.GetCurrentMethod()} using default {value}");
            }
            return result;
        }

        /// <summary>
        /// Convert string to Font
        /// </summary>
        private static Font ConvertFont(string value, Font defaultValue)
        {
            // Defaults
            string[] values = value.Split(',');
            // Parses 'name,size,style', where the later parts are optional. String.Split always
            // returns at least one part, so the name always comes from the first part and this
            // default name is replaced. For example, 'Arial,12' keeps the default style, and
            // 'Arial,12,3' gives 12 point bold italic, because the style is read as FontStyle bit
            // flags (Bold 1, Italic 2, Underline 4, Strikeout 8).
            string fontName = defaultValue.FontFamily.ToString();
            float fontSize = defaultValue.Size;
            FontStyle fontStyle = defaultValue.Style;

            // Use default style?
            if (values.Length >= 3)
            {
                try
                {
                    // A word such as 'Bold' makes int.Parse throw, which is caught here and leaves
                    // the default style in place.
                    fontStyle = (FontStyle)int.Parse(values[2]);
                }
                catch (Exception ex)
                {
                    log.InfoFormat("Unable to set FontStyle for value '{0}' {1}", values[2], ex.ToString());
                }
            }

            // Use default size?
            if (values.Length >= 2)
            {
                try
                {
                    // float.Parse follows the current culture. In a culture whose decimal
                    // separator is a comma, '10,5' is still read as size 10 and style 5, because
                    // commas split the parts first. A size that fails to parse keeps the default
                    // size.
                    fontSize = float.Parse(values[1]);
                }
                catch (Exception ex)
                {
                    log.Info($"{Helper.GetCurrentMethod()} Unable to set size for value '{values[1]}' {ex.Message}");
                }
            }

            // Use specific font name?
            if (values.Length >= 1)
            {
                fontName = values[0];
            }

            // Return result
            return new Font(fontName, fontSize, fontStyle);
        }

        /// <summary>
        /// Convert a string to a int
        /// </summary>
        private static int ConvertInt(string value, int defaultValue)
        {
            // TryParse rejects decimals, thousands-grouped text and values outside the int range,
            // so '12.5', '1,000' and '3000000000' all return defaultValue.
            if (!int.TryParse(value, out int result))
            {
                result = defaultValue;
                log.Info($"{Helper.GetCurrentMethod()} using default {value}");
            }
            return result;
        }

        /// <summary>
        /// Convert a string to a RotateFlipType
        /// </summary>
        private static RotateFlipType ConvertRotateFlipType(string value, RotateFlipType defaultValue)
        {
            RotateFlipType result;
            // Enum.TryParse here matches member names with exact case, such as 'Rotate90FlipNone',
            // or a number such as '1'. Numeric text is accepted even when no member has that
            // value.
            if (string.IsNullOrEmpty(value))
            {
                log.Info($"{Helper.GetCurrentMethod()} using default {value}");
                result = defaultValue;
            }
            else if (!Enum.TryParse<RotateFlipType>(value, out result))
            {
                log.Info($"{Helper.GetCurrentMethod()} '{value}' unknown");
                result = defaultValue;
            }
            return result;
        }

        /// <summary>
        /// Convert a string to a short
        /// </summary>
        private static short ConvertShort(string value, short defaultValue)
        {
            // short holds -32768 to 32767, so '40000' fails TryParse and defaultValue is returned.
            if (!short.TryParse(value, out short result))
            {
                result = defaultValue;
                log.Info($"{Helper.GetCurrentMethod()} using default {value}");
            }
            return result;
        }

        /// <summary>
        /// Convert string to Size
        /// </summary>
        private static Size ConvertSize(string value, Size defaultValue)
        {
            // Needs exactly two comma-separated integers. '800,600' gives 800 by 600. '800x600' is
            // one part and '800,600,1' is three, so both keep the default. A non-numeric part such
            // as 'a,600' throws inside the try and also keeps the default.
            string[] values = value.Split(',');
            Size result = defaultValue;
            if (values.Length == 2)
            {
                try
                {
                    result = new Size(int.Parse(values[0]), int.Parse(values[1]));
                }
                catch (Exception ex)
                {
                    log.Info($"{Helper.GetCurrentMethod()} Unable to set size for value '{values[0]}' or '{values[1]}' {ex.Message}");
                }
            }
            return result;
        }

        /// <summary>
        /// Convert string
        /// </summary>
        private static string ConvertString(string value, string defaultValue)
        {
            // Any non-empty text is returned unchanged, even if it is only spaces. Only null or
            // empty text falls back to defaultValue.
            string ret;
            if (string.IsNullOrEmpty(value))
            {
                ret = defaultValue;
                log.Info($"{Helper.GetCurrentMethod()} using default {value}");
            }
            else
            {
                ret = value;
            }
            return ret;
        }

        /// <summary>
        /// Set configuration AudioChannel
        /// </summary>
        private static void SetConfigValueAudioChannel(string value)
        {
            // Like each SetConfigValue* method, this changes only the in-memory setting. A later
            // Save, in SetConfiguration or LaunchDalnoRia, writes it to disk.
            Properties.Settings.Default.AudioChannel = ConvertShort(value, CONFIG_DEFAULT_AUDIO_CHANNEL);
            log.Info($"{Helper.GetCurrentMethod()} Updated config value to {Properties.Settings.Default.AudioChannel}");
        }

        /// <summary>
        /// Set configuration AudioCompressorIndex
        /// </summary>
        private static void SetConfigValueAudioCompressorIndex(string value)
        {
            // Unparsable text stores CONFIG_DEFAULT_AUDIO_COMPRESSOR_INDEX, which is -1.
            Properties.Settings.Default.AudioCompressorIndex = ConvertInt(value, CONFIG_DEFAULT_AUDIO_COMPRESSOR_INDEX);
            log.Info($"{Helper.GetCurrentMethod()} Updated config value to {Properties.Settings.Default.AudioCompressorIndex}");
        }

        /// <summary>
        /// Set configuration AudioSamplingRate
        /// </summary>
        private static void SetConfigValueAudioSamplingRate(string value)
        {
            // AudioSamplingRate=22050 stores 22050, while text such as 'fast' falls back to 11025.
            Properties.Settings.Default.AudioSamplingRate = ConvertInt(value, CONFIG_DEFAULT_AUDIO_SAMPLING_RATE);
            log.Info($"{Helper.GetCurrentMethod()} Updated config value to {Properties.Settings.Default.AudioSamplingRate}");
        }

        /// <summary>
        /// Set configuration AudioSamplingSize
        /// </summary>
        private static void SetConfigValueAudioSamplingSize(string value)
        {
            // Goes through ConvertShort, so a value outside the short range falls back to 16.
            Properties.Settings.Default.AudioSamplingSize = ConvertShort(value, CONFIG_DEFAULT_AUDIO_SAMPLING_SIZE);
            log.Info($"{Helper.GetCurrentMethod()} Updated config value to {Properties.Settings.Default.AudioSamplingSize}");
        }

        /// <summary>
        /// Set configuration AudioViaPCI
        /// </summary>
        private static void SetConfigValueAudioViaPCI(string value)
        {
            // Any text other than true or false stores false.
            Properties.Settings.Default.AudioViaPCI = ConvertBoolean(value, CONFIG_DEFAULT_AUDIO_VIA_PCI);
            log.Info($"{Helper.GetCurrentMethod()} Updated config value to {Properties.Settings.Default.AudioViaPCI}");
        }

        /// <summary>
        /// Set configuration EventPostCapture
        /// </summary>
        private static void SetConfigValueEventPostCapture(string value)
        {
            // An empty value stores the empty default, so 'EventPostCapture=' replaces any earlier
            // text.
            Properties.Settings.Default.EventPostCapture = ConvertString(value, CONFIG_DEFAULT_EVENT_POST_CAPTURE);
            log.Info($"{Helper.GetCurrentMethod()} Updated config value to {Properties.Settings.Default.EventPostCapture}");
        }

        /// <summary>
        /// Set configuration GpsBaudRate
        /// </summary>
        private static void SetConfigValueGpsBaudRate(string value)
        {
            // The baud rate stays text. Any non-empty value is stored without a numeric check, and
            // only an empty one restores '4800'.
            Properties.Settings.Default.GPSBaudRate = ConvertString(value, CONFIG_DEFAULT_GPS_BAUD_RATE);
            log.Info($"{Helper.GetCurrentMethod()} Updated config value to {Properties.Settings.Default.GPSBaudRate}");
        }

        /// <summary>
        /// Set configuration GpsCOMEnabled
        /// </summary>
        private static void SetConfigValueGpsCOMEnabled(string value)
        {
            // Text that is not true or false stores false, the default for this key.
            Properties.Settings.Default.GPSCOMEnabled = ConvertBoolean(value, CONFIG_DEFAULT_GPS_COM_ENABLED);
            log.Info($"{Helper.GetCurrentMethod()} Updated config value to {Properties.Settings.Default.GPSCOMEnabled}");
        }

        /// <summary>
        /// Set configuration GpsComPort
        /// </summary>
        private static void SetConfigValueGpsComPort(string value)
        {
            // An empty value stores the empty default port name.
            Properties.Settings.Default.GPSCOMPort = ConvertString(value, CONFIG_DEFAULT_GPS_COM_PORT);
            log.Info($"{Helper.GetCurrentMethod()} Updated config value to {Properties.Settings.Default.GPSCOMPort}");
        }

        /// <summary>
        /// Set configuration GpsEnabled
        /// </summary>
        private static void SetConfigValueGpsEnabled(string value)
        {
            // GPSEnabled defaults to true, so a value that ConvertBoolean rejects, such as 'no',
            // turns GPS on rather than off.
            Properties.Settings.Default.GPSEnabled = ConvertBoolean(value, CONFIG_DEFAULT_GPS_ENABLED);
            log.InfoFormat("Updated config value {0} to {1}", CONFIG_GPS_ENABLED, Properties.Settings.Default.GPSEnabled);
        }

        /// <summary>
        /// Set configuration GpsMotionCMEnabled
        /// </summary>
        private static void SetConfigValueGpsMotionCMEnabled(string value)
        {
            // Text that is not true or false stores false.
            Properties.Settings.Default.GPSMotionCMEnabled = ConvertBoolean(value, CONFIG_DEFAULT_GPS_MOTION_CM_ENABLED);
            log.InfoFormat("Updated config value {0} to {1}", CONFIG_GPS_MOTION_CM_ENABLED, Properties.Settings.Default.GPSMotionCMEnabled);
        }

        /// <summary>
        /// Set configuration GpsOutputFormat
        /// </summary>
        private static void SetConfigValueGpsOutputFormat(string value)
        {
            // Stored as the parsed integer. DisplayPosition later casts it to
            // DaldaLia.GeoCoordinate.OutputFormat when it formats the position text.
            Properties.Settings.Default.GPSOutputFormat = ConvertInt(value, CONFIG_DEFAULT_GPS_OUTPUT_FORMAT);
            log.InfoFormat("Updated config value {0} to {1}", CONFIG_GPS_OUTPUT_FORMAT, Properties.Settings.Default.GPSOutputFormat);
        }

        /// <summary>
        /// Set configuration LastWindowSize
        /// </summary>
        private static void SetConfigValueLastWindowSize(string value)
        {
            // LastWindowSize=1024,768 stores that size; anything else stores 0 by 0.
            Properties.Settings.Default.LastWindowSize = ConvertSize(value, CONFIG_DEFAULT_LAST_WINDOW_SIZE);
            log.InfoFormat("Updated config value {0} to {1}", CONFIG_LAST_WINDOW_SIZE, Properties.Settings.Default.LastWindowSize);
        }

        /// <summary>
        /// Set configuration OptionCopyToClipboard
        /// </summary>
        private static void SetConfigValueOptionCopyToClipboard(string value)
        {
            // The clipboard option is an integer. LaunchDalnoRia acts only on the value 3.
            Properties.Settings.Default.OptionCopyClipboard = ConvertInt(value, CONFIG_DEFAULT_OPTION_COPY_TO_CLIPBOARD);
            log.InfoFormat("Updated config value {0} to {1}", CONFIG_OPTION_COPY_CLIPBOARD, Properties.Settings.Default.OptionCopyClipboard);
        }

        /// <summary>
        /// Set configuration OptionImageRotate
        /// </summary>
        private static void SetConfigValueOptionImageRotate(string value)
        {
            // For example, OptionImageRotate=Rotate180FlipNone stores that value; empty or unknown
            // text restores RotateNoneFlipNone.
            Properties.Settings.Default.OptionImageRotate = ConvertRotateFlipType(value, CONFIG_DEFAULT_OPTION_IMAGE_ROTATE);
            log.InfoFormat("Updated config value {0} to {1}", CONFIG_OPTION_IMAGE_ROTATE, Properties.Settings.Default.OptionImageRotate);
        }

        /// <summary>
        /// Set configuration OptionResolutionHigh
        /// </summary>
        private static void SetConfigValueOptionResolutionHigh(string value)
        {
            // Text that ConvertBoolean rejects gives true here, because true is this key's
            // default.
            Properties.Settings.Default.OptionResolutionDefaultHigh = ConvertBoolean(value, CONFIG_DEFAULT_OPTION_RESOLUTION_HIGH);
            log.InfoFormat("Updated config value {0} to {1}", CONFIG_OPTION_RESOLUTION_HIGH, Properties.Settings.Default.OptionResolutionDefaultHigh);
        }

        /// <summary>
        /// Set configuration OptionStampGeo
        /// </summary>
        private static void SetConfigValueOptionStampGeo(string value)
        {
            // Text that is not true or false stores false.
            Properties.Settings.Default.OptionStampGeo = ConvertBoolean(value, CONFIG_DEFAULT_OPTION_STAMP_GEO);
            log.InfoFormat("Updated config value {0} to {1}", CONFIG_OPTION_STAMP_GEO, Properties.Settings.Default.OptionStampGeo);
        }

        /// <summary>
        /// Set configuration OptionStampTime
        /// </summary>
        private static void SetConfigValueOptionStampTime(string value)
        {
            // Text that is not true or false stores false.
            Properties.Settings.Default.OptionStampTime = ConvertBoolean(value, CONFIG_DEFAULT_OPTION_STAMP_TIME);
            log.InfoFormat("Updated config value {0} to {1}", CONFIG_OPTION_STAMP_TIME, Properties.Settings.Default.OptionStampTime);
        }


        /// <summary>
        /// Set saved file name from config
        /// </summary>
        private static void SetConfigValueSavedFilenameImage(string value)
        {
            // Empty text restores the per-user default path. Otherwise FileInfo serves only as a
            // path check: if its constructor throws, for example on an invalid path, the default
            // is stored instead. Relative names pass the check and are stored as given.
            if (string.IsNullOrEmpty(value))
            {
                log.Info("default");
                Properties.Settings.Default.SavedPictureFileName = CONFIG_DEFAULT_SAVED_FILENAME_IMAGE;
            }
            else
            {
                // Check if valid file name
                try
                {
                    // The discard keeps the constructor call only for the exceptions it may throw.
                    _ = new FileInfo(value);

                    // Its ok to use it for saving
                    Properties.Settings.Default.SavedPictureFileName = value;
                }
                catch (Exception ex)
                {
                    log.Info($"Cannot set filename {value}", ex);
                    Properties.Settings.Default.SavedPictureFileName = CONFIG_DEFAULT_SAVED_FILENAME_IMAGE;
                }
            }
            log.InfoFormat("Updated config value {0} to {1}", CONFIG_SAVED_FILENAME_IMAGE, Properties.Settings.Default.SavedPictureFileName);
        }


        /// <summary>
        /// Set saved file name from config
        /// </summary>
        private static void SetConfigValueSavedFilenameVideo(string value)
        {
            // Same checks and fallback as the picture file name, using the video default path
            // instead.
            if (string.IsNullOrEmpty(value))
            {
                log.Info("default");
                Properties.Settings.Default.SavedVideoFileName = CONFIG_DEFAULT_SAVED_FILENAME_VIDEO;
            }
            else
            {
                // Check if valid file name
                try
                {
                    _ = new FileInfo(value);

                    // Its ok to use it for saving
                    Properties.Settings.Default.SavedVideoFileName = value;
                }
                catch (Exception ex)
                {
                    log.Info($"Cannot set filename {value}", ex);
                    Properties.Settings.Default.SavedVideoFileName = CONFIG_DEFAULT_SAVED_FILENAME_VIDEO;
                }
            }
            log.InfoFormat("Updated config value {0} to {1}", CONFIG_SAVED_FILENAME_VIDEO, Properties.Settings.Default.SavedVideoFileName);
        }

        /// <summary>
        /// Set configuration SelectedDevice
        /// </summary>
        private static void SetConfigValueSelectedDevice(string value)
        {
            // The parsed index is stored as given; unparsable text stores 0.
            Properties.Settings.Default.SelectedDevice = ConvertInt(value, CONFIG_DEFAULT_SELECTED_DEVICE);
            log.InfoFormat("Updated config value {0} to {1}", CONFIG_SELECTED_DEVICE, Properties.Settings.Default.SelectedDevice);
        }

        /// <summary>
        /// Set configuration SelectedDevice
        /// </summary>
        private static void SetConfigValueSelectedDeviceAudio(string value)
        {
            // Same handling as SelectedDevice, for the audio device index.
            Properties.Settings.Default.SelectedDeviceAudio = ConvertInt(value, CONFIG_DEFAULT_SELECTED_DEVICE_AUDIO);
            log.InfoFormat("Updated config value {0} to {1}", CONFIG_SELECTED_DEVICE_AUDIO, Properties.Settings.Default.SelectedDeviceAudio);
        }

        /// <summary>
        /// Set configuration SelectedResolution
        /// </summary>
        private static void SetConfigValueSelectedResolution(string value)
        {
            // SelectedResolution=1280,720 stores 1280 by 720; anything else gives 640 by 480.
            Properties.Settings.Default.SelectedResolution = ConvertSize(value, CONFIG_DEFAULT_SELECTED_RESOLUTION);
            log.InfoFormat("Updated config value {0} to {1}", CONFIG_SELECTED_RESOLUTION, Properties.Settings.Default.SelectedResolution);
        }

        /// <summary>
        /// Set configuration SelectedResolutionVideo
        /// </summary>
        private static void SetConfigValueSelectedResolutionVideo(string value)
        {
            // Same parsing as SelectedResolution, with its own 640 by 480 fallback.
            Properties.Settings.Default.SelectedResolutionVideo = ConvertSize(value, CONFIG_DEFAULT_SELECTED_RESOLUTION_VIDEO);
            log.InfoFormat("Updated config value {0} to {1}", CONFIG_SELECTED_RESOLUTION_VIDEO, Properties.Settings.Default.SelectedResolutionVideo);
        }

        /// <summary>
        /// Set configuration StampBackColor
        /// </summary>
        private static void SetConfigValueStampBackColor(string value)
        {
            // StampBackColor=Red works, but an RGB text falls back to the Highlight system colour.
            Properties.Settings.Default.StampBackColor = ConvertColor(value, CONFIG_DEFAULT_STAMP_BACKCOLOUR);
            log.InfoFormat("Updated config value {0} to {1}", CONFIG_STAMP_BACKCOLOUR, Properties.Settings.Default.StampBackColor);
        }

        /// <summary>
        /// Set configuration StampForeColor
        /// </summary>
        private static void SetConfigValueStampBackColorTransparent(string value)
        {
            // Text that is not true or false stores true, this key's default.
            Properties.Settings.Default.StampBackColorTransparent = ConvertBoolean(value, CONFIG_DEFAULT_STAMP_BACKCOLOUR_TRANSPARENT);
            log.InfoFormat("Updated config value {0} to {1}", CONFIG_STAMP_BACKCOLOUR_TRANSPARENT, Properties.Settings.Default.StampBackColorTransparent);
        }

        /// <summary>
        /// Set configuration StampDateTimeFormat
        /// </summary>
        private static void SetConfigValueStampDateTimeFormat(string value)
        {
            // Any non-empty text is stored without checking that it is a valid date-time format
            // string. Only an empty value restores "g".
            Properties.Settings.Default.StampDateTimeFormat = ConvertString(value, CONFIG_DEFAULT_STAMP_DATETIME_FORMAT);
            log.InfoFormat("Updated config value {0} to {1}", CONFIG_STAMP_DATETIME_FORMAT, Properties.Settings.Default.StampDateTimeFormat);
        }

        /// <summary>
        /// Set configuration StampFont
        /// </summary>
        private static void SetConfigValueStampFont(string value)
        {
            // StampFont=Arial,12,1 stores Arial 12 point bold. A size that the Font constructor
            // rejects, such as 0, throws out of this method.
            Properties.Settings.Default.StampFont = ConvertFont(value, CONFIG_DEFAULT_STAMP_FONT);
            log.InfoFormat("Updated config value {0} to {1}", CONFIG_STAMP_FONT, Properties.Settings.Default.StampFont);
        }

        /// <summary>
        /// Set configuration StampForeColor
        /// </summary>
        private static void SetConfigValueStampForeColor(string value)
        {
            // Uses the same colour-name rules as StampBackColor, with HighlightText as the
            // fallback.
            Properties.Settings.Default.StampForeColor = ConvertColor(value, CONFIG_DEFAULT_STAMP_FORECOLOUR);
            log.InfoFormat("Updated config value {0} to {1}", CONFIG_STAMP_FORECOLOUR, Properties.Settings.Default.StampForeColor);
        }

        /// <summary>
        /// Set configuration StampShowTimeZone
        /// </summary>
        private static void SetConfigValueStampShowTimeZone(string value)
        {
            // Text that is not true or false stores true.
            Properties.Settings.Default.StampShowTimeZone = ConvertBoolean(value, CONFIG_DEFAULT_STAMP_SHOW_TIMEZONE);
            log.InfoFormat("Updated config value {0} to {1}", CONFIG_STAMP_SHOW_TIMEZONE, Properties.Settings.Default.StampShowTimeZone);
        }

        /// <summary>
        /// Set configuration StampText
        /// </summary>
        private static void SetConfigValueStampText(string value)
        {
            // Unlike most keys, an empty value here is a usable setting, because it matches the
            // default.
            Properties.Settings.Default.StampText = ConvertString(value, CONFIG_DEFAULT_STAMP_TEXT);
            log.InfoFormat("Updated config value {0} to {1}", CONFIG_STAMP_TEXT, Properties.Settings.Default.StampText);
        }

        /// <summary>
        /// Set configuration VideoCompressorIndex
        /// </summary>
        private static void SetConfigValueVideoCompressorIndex(string value)
        {
            // Unparsable text stores 1, this key's default.
            Properties.Settings.Default.VideoCompressorIndex = ConvertInt(value, CONFIG_DEFAULT_VIDEO_COMPRESSOR_INDEX);
            log.InfoFormat("Updated config value {0} to {1}", CONFIG_VIDEO_COMPRESSOR_INDEX, Properties.Settings.Default.VideoCompressorIndex);
        }

        /// <summary>
        /// Set configuration VideoCueOptions
        /// </summary>
        private static void SetConfigValueVideoCueOptions(string value)
        {
            // Text that is not true or false stores true.
            Properties.Settings.Default.VideoCueOption = ConvertBoolean(value, CONFIG_DEFAULT_VIDEO_CUE_OPTION);
            log.InfoFormat("Updated config value {0} to {1}", CONFIG_VIDEO_CUE_OPTIONS, Properties.Settings.Default.VideoCueOption);
        }

        /// <summary>
        /// Set configuration VideoFrameRate
        /// </summary>
        private static void SetConfigValueVideoFrameRate(string value)
        {
            // Unparsable text stores 0.
            Properties.Settings.Default.VideoFrameRate = ConvertInt(value, CONFIG_DEFAULT_VIDEO_FRAME_RATE);
            log.InfoFormat("Updated config value {0} to {1}", CONFIG_VIDEO_FRAME_RATE, Properties.Settings.Default.VideoFrameRate);
        }

        /// <summary>
        /// Set configuration VideoFrameRateMax
        /// </summary>
        private static void SetConfigValueVideoFrameRateMax(string value)
        {
            // Text that is not true or false stores false.
            Properties.Settings.Default.VideoFrameRateMax = ConvertBoolean(value, CONFIG_DEFAULT_VIDEO_FRAME_RATE_MAX);
            log.InfoFormat("Updated config value {0} to {1}", CONFIG_VIDEO_FRAME_RATE_MAX, Properties.Settings.Default.VideoFrameRateMax);
        }

        /// <summary>
        /// Set configuration VideoFrameRate
        /// </summary>
        private static void SetConfigValueVideoFrameRateMin(string value)
        {
            // Text that is not true or false stores true.
            Properties.Settings.Default.VideoFrameRateMin = ConvertBoolean(value, CONFIG_DEFAULT_VIDEO_FRAME_RATE_MIN);
            log.InfoFormat("Updated config value {0} to {1}", CONFIG_VIDEO_FRAME_RATE_MIN, Properties.Settings.Default.VideoFrameRateMin);
        }

        /// <summary>
        /// Set configuration VideoFrameRate
        /// </summary>
        private static void SetConfigValueVideoMaxMinutes(string value)
        {
            // Unparsable text stores 4.
            Properties.Settings.Default.VideoMaxMinutes = ConvertInt(value, CONFIG_DEFAULT_VIDEO_MAX_MINUTES);
            log.InfoFormat("Updated config value {0} to {1}", CONFIG_VIDEO_MAX_MINUTES, Properties.Settings.Default.VideoMaxMinutes);
        }

        /// <summary>
        /// Set configuration OptionTopMost
        /// </summary>
        private static void SetConfigValueWindowTopMost(string value)
        {
            // Text that is not true or false stores false.
            Properties.Settings.Default.WindowTopMost = ConvertBoolean(value, CONFIG_DEFAULT_WINDOW_TOP_MOST);
            log.InfoFormat("Updated config value {0} to {1}", CONFIG_WINDOW_TOP_MOST, Properties.Settings.Default.WindowTopMost);
        }

        /// <summary>
        /// Configure application setting from command line (if any)
        /// </summary>
        /// <param name="args">command line args</param>
        /// <returns>The exit code</returns>
        private static ExitCode SetConfiguration(string[] args)
        {
            // Applies, in order, every argument that splits on '=' into exactly two parts, so a
            // repeated key ends with its last value. Switches and plain file names have no '=' and
            // are passed over.
            ExitCode ret = ExitCode.Success;
            bool settingWasChanged = false;
            try
            {
                foreach (string arg in args)
                {
                    // 'a=b=c' splits into three parts and is skipped. Key names match
                    // case-sensitively, so 'stamptext=x' only logs a warning.
                    string[] configArgs = arg.Split(SWITCH_CONFIG_SEP);
                    if (configArgs.Length == 2)
                    {
                        bool wasChanged = SetConfigurationNameValue(configArgs[0], configArgs[1]);
                        if (wasChanged)
                        {
                            settingWasChanged = true;
                        }
                    }
                }

                // Only save settings if required
                if (settingWasChanged)
                {
                    // Saving only when a known key was seen leaves the user settings file
                    // untouched for runs that pass only switches or file names. A key whose value
                    // fell back to its default still counts as a change.
                    Properties.Settings.Default.Save();
                    log.Info($"{Helper.GetCurrentMethod()} User properties canged on command line, saved");
                }
            }
            catch (Exception ex)
            {
                // Any exception, for example from StampFont=Arial,0 where the Font constructor
                // rejects size 0, or from Save, stops the loop and gives ConfigurationError.
                // Values set before it stay in memory but are not saved here.
                log.Warn(ex.ToString());
                ret = ExitCode.ConfigurationError;
            }

            // Return result
            return ret;
        }

        /// <summary>
        /// Update config with value based of name
        /// </summary>
        private static bool SetConfigurationNameValue(string name, string value)
        {
            bool wasFound = true;
            // Case labels are the CONFIG_* constants, so matching is exact and case-sensitive.
            // Each case hands the raw value to its SetConfigValue* method, which does its own
            // conversion and fallback.
            switch (name)
            {
                case (CONFIG_SAVED_FILENAME_IMAGE):
                    SetConfigValueSavedFilenameImage(value);
                    break;
                case (CONFIG_SAVED_FILENAME_VIDEO):
                    SetConfigValueSavedFilenameVideo(value);
                    break;
                case (CONFIG_STAMP_FORECOLOUR):
                    SetConfigValueStampForeColor(value);
                    break;
                case (CONFIG_STAMP_BACKCOLOUR):
                    SetConfigValueStampBackColor(value);
                    break;
                case (CONFIG_STAMP_BACKCOLOUR_TRANSPARENT):
                    SetConfigValueStampBackColorTransparent(value);
                    break;
                case (CONFIG_STAMP_DATETIME_FORMAT):
                    SetConfigValueStampDateTimeFormat(value);
                    break;
                case (CONFIG_STAMP_SHOW_TIMEZONE):
                    SetConfigValueStampShowTimeZone(value);
                    break;
                case (CONFIG_STAMP_FONT):
                    SetConfigValueStampFont(value);
                    break;
                case (CONFIG_STAMP_TEXT):
                    SetConfigValueStampText(value);
                    break;
                case (CONFIG_OPTION_STAMP_TIME):
                    SetConfigValueOptionStampTime(value);
                    break;
                case (CONFIG_OPTION_STAMP_GEO):
                    SetConfigValueOptionStampGeo(value);
                    break;
                case (CONFIG_OPTION_COPY_CLIPBOARD):
                    SetConfigValueOptionCopyToClipboard(value);
                    break;
                case (CONFIG_OPTION_RESOLUTION_HIGH):
                    SetConfigValueOptionResolutionHigh(value);
                    break;
                case (CONFIG_SELECTED_DEVICE):
                    SetConfigValueSelectedDevice(value);
                    break;
                case (CONFIG_SELECTED_RESOLUTION):
                    SetConfigValueSelectedResolution(value);
                    break;
                case (CONFIG_SELECTED_RESOLUTION_VIDEO):
                    SetConfigValueSelectedResolutionVideo(value);
                    break;
                case (CONFIG_LAST_WINDOW_SIZE):
                    SetConfigValueLastWindowSize(value);
                    break;
                case (CONFIG_GPS_COM_PORT):
                    SetConfigValueGpsComPort(value);
                    break;
                case (CONFIG_GPS_BAUD_RATE):
                    SetConfigValueGpsBaudRate(value);
                    break;
                case (CONFIG_GPS_ENABLED):
                    SetConfigValueGpsEnabled(value);
                    break;
                case (CONFIG_GPS_COM_ENABLED):
                    SetConfigValueGpsCOMEnabled(value);
                    break;
                case (CONFIG_GPS_MOTION_CM_ENABLED):
                    SetConfigValueGpsMotionCMEnabled(value);
                    break;
                case (CONFIG_GPS_OUTPUT_FORMAT):
                    SetConfigValueGpsOutputFormat(value);
                    break;
                case (CONFIG_EVENT_POST_CAPTURE):
                    SetConfigValueEventPostCapture(value);
                    break;
                case (CONFIG_AUDIO_COMPRESSOR_INDEX):
                    SetConfigValueAudioCompressorIndex(value);
                    break;
                case (CONFIG_SELECTED_DEVICE_AUDIO):
                    SetConfigValueSelectedDeviceAudio(value);
                    break;
                case (CONFIG_AUDIO_VIA_PCI):
                    SetConfigValueAudioViaPCI(value);
                    break;
                case (CONFIG_AUDIO_CHANNEL):
                    SetConfigValueAudioChannel(value);
                    break;
                case (CONFIG_AUDIO_SAMPLING_SIZE):
                    SetConfigValueAudioSamplingSize(value);
                    break;
                case (CONFIG_AUDIO_SAMPLING_RATE):
                    SetConfigValueAudioSamplingRate(value);
                    break;
                case (CONFIG_VIDEO_FRAME_RATE):
                    SetConfigValueVideoFrameRate(value);
                    break;
                case (CONFIG_VIDEO_FRAME_RATE_MIN):
                    SetConfigValueVideoFrameRateMin(value);
                    break;
                case (CONFIG_VIDEO_FRAME_RATE_MAX):
                    SetConfigValueVideoFrameRateMax(value);
                    break;
                case (CONFIG_VIDEO_COMPRESSOR_INDEX):
                    SetConfigValueVideoCompressorIndex(value);
                    break;
                case (CONFIG_VIDEO_MAX_MINUTES):
                    SetConfigValueVideoMaxMinutes(value);
                    break;
                case (CONFIG_VIDEO_CUE_OPTIONS):
                    SetConfigValueVideoCueOptions(value);
                    break;
                case (CONFIG_WINDOW_TOP_MOST):
                    SetConfigValueWindowTopMost(value);
                    break;
                case (CONFIG_OPTION_IMAGE_ROTATE):
                    SetConfigValueOptionImageRotate(value);
                    break;
                // An unknown key changes nothing, so on its own it does not make SetConfiguration
                // save.
                default:
                    log.Warn($"{Helper.GetCurrentMethod()} Could configuration property '{name}' not found");
                    wasFound = false;
                    break;
            }

            // True for every recognised key, whether or not its value parsed. Callers use it only
            // to decide whether to save.
            return wasFound;
        }

        /// <summary>
        /// Update settings if must
        /// </summary>
        private static void UpgradeUserSettings()
        {
            // UpdateSettings works as a once-only flag. When it is true, previous-version values
            // are copied in, then the flag is cleared and saved so later starts skip the copy.
            // Upgrade overwrites current values, which is why Main calls this before applying
            // command-line pairs.
            if (Properties.Settings.Default.UpdateSettings)
            {
                // https://docs.microsoft.com/en-us/dotnet/framework/winforms/advanced/how-to-enable-user-settings-migration-for-an-application

                // https://stackoverflow.com/questions/3815809/net-persist-user-settings-changed-during-the-previous-version-of-the-applicati

                log.Info($"Upgrade user settings from previous release");

                // ApplicationSettingsBase.Upgrade replaces the current user values with those
                // stored by the previous application version, when such values exist.
                Properties.Settings.Default.Upgrade();
                Properties.Settings.Default.UpdateSettings = false;
                // Saved at once, so the cleared flag persists even if a later step in Main fails.
                Properties.Settings.Default.Save();
            }
        }

        #endregion Methods

    }
}
