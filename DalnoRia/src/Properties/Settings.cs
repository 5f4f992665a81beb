/*
 * Declares the user-scoped settings as typed properties over ApplicationSettingsBase's name-keyed
 * store: each getter casts this[name] to the declared type, and each setter stores the value under
 * the same name. When no saved value exists, the DefaultSettingValue string is converted to the
 * property's type. Values are written to the user's configuration only when Save is called on the
 * instance.
 */
using System.Configuration;
using System.Drawing;

namespace DalnoRia.Properties
{
    /// <summary>
    /// The program's user settings: the licence, the capture, stamp and GPS options that Program
    /// copies to and from the session, and the options /config sets. The defaults are Program's
    /// CONFIG_DEFAULT_* values.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the single instance so that settings can be read and written from
        /// several threads; every caller shares it through Default.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// The keys come from nameof, so renaming a property changes the key its value is stored
        /// under, and a value saved under the old name is no longer read.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool UpdateSettings { get => (bool)this[nameof(UpdateSettings)]; set => this[nameof(UpdateSettings)] = value; }

        /// <summary>
        /// The four licence strings default to empty, so a new user profile starts without any
        /// licence values.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string LicenseKey { get => (string)this[nameof(LicenseKey)]; set => this[nameof(LicenseKey)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ActivationKey { get => (string)this[nameof(ActivationKey)]; set => this[nameof(ActivationKey)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LicenceCustomerName { get => (string)this[nameof(LicenceCustomerName)]; set => this[nameof(LicenceCustomerName)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LicenceHardwareId { get => (string)this[nameof(LicenceHardwareId)]; set => this[nameof(LicenceHardwareId)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string SavedPictureFileName { get => (string)this[nameof(SavedPictureFileName)]; set => this[nameof(SavedPictureFileName)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string SavedVideoFileName { get => (string)this[nameof(SavedVideoFileName)]; set => this[nameof(SavedVideoFileName)] = value; }

        /// <summary>
        /// The colour defaults are names of system colours converted by ColorConverter, so the
        /// default stamp uses the current Windows highlight colours.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("HighlightText")]
        public Color StampForeColor { get => (Color)this[nameof(StampForeColor)]; set => this[nameof(StampForeColor)] = value; }

        [UserScopedSetting, DefaultSettingValue("Highlight")]
        public Color StampBackColor { get => (Color)this[nameof(StampBackColor)]; set => this[nameof(StampBackColor)] = value; }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool StampBackColorTransparent { get => (bool)this[nameof(StampBackColorTransparent)]; set => this[nameof(StampBackColorTransparent)] = value; }

        /// <summary>
        /// "g" is the .NET standard format for a short date followed by a short time.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("g")]
        public string StampDateTimeFormat { get => (string)this[nameof(StampDateTimeFormat)]; set => this[nameof(StampDateTimeFormat)] = value; }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool StampShowTimeZone { get => (bool)this[nameof(StampShowTimeZone)]; set => this[nameof(StampShowTimeZone)] = value; }

        /// <summary>
        /// The default is parsed by FontConverter from the family name, the size in points and the
        /// style.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("Microsoft Sans Serif, 9.75pt, style=Bold")]
        public Font StampFont { get => (Font)this[nameof(StampFont)]; set => this[nameof(StampFont)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string StampText { get => (string)this[nameof(StampText)]; set => this[nameof(StampText)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool StampGeoTracking { get => (bool)this[nameof(StampGeoTracking)]; set => this[nameof(StampGeoTracking)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool OptionStampTime { get => (bool)this[nameof(OptionStampTime)]; set => this[nameof(OptionStampTime)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool OptionStampGeo { get => (bool)this[nameof(OptionStampGeo)]; set => this[nameof(OptionStampGeo)] = value; }

        /// <summary>
        /// This option is an int, not a bool like the stamp options above it, and defaults to 0.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public int OptionCopyClipboard { get => (int)this[nameof(OptionCopyClipboard)]; set => this[nameof(OptionCopyClipboard)] = value; }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool OptionResolutionDefaultHigh { get => (bool)this[nameof(OptionResolutionDefaultHigh)]; set => this[nameof(OptionResolutionDefaultHigh)] = value; }

        /// <summary>
        /// The value is stored by its RotateFlipType member name; the default neither rotates nor
        /// flips the image.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("RotateNoneFlipNone")]
        public RotateFlipType OptionImageRotate { get => (RotateFlipType)this[nameof(OptionImageRotate)]; set => this[nameof(OptionImageRotate)] = value; }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int SelectedDevice { get => (int)this[nameof(SelectedDevice)]; set => this[nameof(SelectedDevice)] = value; }

        /// <summary>
        /// Size strings are "width, height", so these defaults are 640 by 480 pixels;
        /// LastWindowSize starts as 0 by 0.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("640, 480")]
        public Size SelectedResolution { get => (Size)this[nameof(SelectedResolution)]; set => this[nameof(SelectedResolution)] = value; }

        [UserScopedSetting, DefaultSettingValue("640, 480")]
        public Size SelectedResolutionVideo { get => (Size)this[nameof(SelectedResolutionVideo)]; set => this[nameof(SelectedResolutionVideo)] = value; }

        [UserScopedSetting, DefaultSettingValue("0, 0")]
        public Size LastWindowSize { get => (Size)this[nameof(LastWindowSize)]; set => this[nameof(LastWindowSize)] = value; }

        /// <summary>
        /// GPS as a whole is on by default, while both sources, MotionCM and the serial port, start
        /// off.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool GPSEnabled { get => (bool)this[nameof(GPSEnabled)]; set => this[nameof(GPSEnabled)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool GPSMotionCMEnabled { get => (bool)this[nameof(GPSMotionCMEnabled)]; set => this[nameof(GPSMotionCMEnabled)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool GPSCOMEnabled { get => (bool)this[nameof(GPSCOMEnabled)]; set => this[nameof(GPSCOMEnabled)] = value; }

        /// <summary>
        /// The port name is empty by default, and the baud rate is kept as text rather than a
        /// number, 4800 unless changed.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string GPSCOMPort { get => (string)this[nameof(GPSCOMPort)]; set => this[nameof(GPSCOMPort)] = value; }

        [UserScopedSetting, DefaultSettingValue("4800")]
        public string GPSBaudRate { get => (string)this[nameof(GPSBaudRate)]; set => this[nameof(GPSBaudRate)] = value; }

        /// <summary>
        /// This is the number of a GeoCoordinate.OutputFormat member: 0 is decimal degrees, 1 is
        /// degrees, minutes and seconds, and 2 is degrees and decimal minutes.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("1")]
        public int GPSOutputFormat { get => (int)this[nameof(GPSOutputFormat)]; set => this[nameof(GPSOutputFormat)] = value; }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int GPSDelaySeconds { get => (int)this[nameof(GPSDelaySeconds)]; set => this[nameof(GPSDelaySeconds)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string EventPostCapture { get => (string)this[nameof(EventPostCapture)]; set => this[nameof(EventPostCapture)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool WindowTopMost { get => (bool)this[nameof(WindowTopMost)]; set => this[nameof(WindowTopMost)] = value; }

        /// <summary>
        /// AudioCompressorIndex defaults to -1, unlike VideoCompressorIndex, which defaults to 1.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("-1")]
        public int AudioCompressorIndex { get => (int)this[nameof(AudioCompressorIndex)]; set => this[nameof(AudioCompressorIndex)] = value; }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int SelectedDeviceAudio { get => (int)this[nameof(SelectedDeviceAudio)]; set => this[nameof(SelectedDeviceAudio)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool AudioViaPCI { get => (bool)this[nameof(AudioViaPCI)]; set => this[nameof(AudioViaPCI)] = value; }

        /// <summary>
        /// AudioChannel and AudioSamplingSize are short, and the getter's cast succeeds only
        /// because the typed setter always stores a short.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("1")]
        public short AudioChannel { get => (short)this[nameof(AudioChannel)]; set => this[nameof(AudioChannel)] = value; }

        [UserScopedSetting, DefaultSettingValue("16")]
        public short AudioSamplingSize { get => (short)this[nameof(AudioSamplingSize)]; set => this[nameof(AudioSamplingSize)] = value; }

        /// <summary>
        /// The audio defaults describe one channel of 16-bit samples at 11025 samples per second.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("11025")]
        public int AudioSamplingRate { get => (int)this[nameof(AudioSamplingRate)]; set => this[nameof(AudioSamplingRate)] = value; }

        [UserScopedSetting, DefaultSettingValue("1")]
        public int VideoCompressorIndex { get => (int)this[nameof(VideoCompressorIndex)]; set => this[nameof(VideoCompressorIndex)] = value; }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool VideoCueOption { get => (bool)this[nameof(VideoCueOption)]; set => this[nameof(VideoCueOption)] = value; }

        /// <summary>
        /// VideoFrameRate defaults to 0, with VideoFrameRateMin on and VideoFrameRateMax off.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public int VideoFrameRate { get => (int)this[nameof(VideoFrameRate)]; set => this[nameof(VideoFrameRate)] = value; }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool VideoFrameRateMin { get => (bool)this[nameof(VideoFrameRateMin)]; set => this[nameof(VideoFrameRateMin)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool VideoFrameRateMax { get => (bool)this[nameof(VideoFrameRateMax)]; set => this[nameof(VideoFrameRateMax)] = value; }

        /// <summary>
        /// Recording length is kept in whole minutes and defaults to 4.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("4")]
        public int VideoMaxMinutes { get => (int)this[nameof(VideoMaxMinutes)]; set => this[nameof(VideoMaxMinutes)] = value; }
    }
}
