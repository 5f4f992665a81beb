/*
 * Holds one shared set of capture, GPS, stamp and window settings, plus the state of the image
 * currently being produced. Instance builds the object on first access. Callers then move the
 * image through New, Created, Ready or Error by calling CreatingNewImage, SetImageBitmap,
 * ImageSaved or ImageError. Each of these replaces CurrentImageStatus and raises PropertyChanged.
 * Saved file names accumulate in SavedImages, and ContainsImages reports whether there are any.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using log4net;

namespace DaldaLia.Domain
{
    /// <summary>
    ///     Contains session information and settings.
    /// </summary>
    public sealed class Session : INotifyPropertyChanged
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safe mode runs the private constructor once, even if
        /// several threads read Instance at the same time.
        /// </summary>
        private static readonly Lazy<Session> lazy = new Lazy<Session>(() => new Session());
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Starts at the enum's zero value, Ready, until the first status method is called.
        /// </summary>
        private ImageStatus _currentImageStatus;

        /// <summary>
        /// ImageSaved appends one entry per call without checking for duplicates, so a file name
        /// saved twice appears twice.
        /// </summary>
        public StringCollection SavedImages { get; private set; } = new StringCollection();

        /// <summary>
        /// Initializes a new instance of the <see cref="Session" /> class.
        /// </summary>
        private Session()
        {
            log.Info("new session");
        }

        /// <summary>
        ///     Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public static Session Instance { get { return lazy.Value; } }

        /// <summary>
        /// Computed on each read from SavedImages. No PropertyChanged is raised for it, so bindings
        /// must re-read it themselves.
        /// </summary>
        public bool ContainsImages => SavedImages.Count > 0;

        public ImageStatus CurrentImageStatus
        {
            get { return _currentImageStatus; }
            // Only the four status methods below assign this. Every assignment raises the event,
            // even when the value is unchanged.
            private set
            {
                _currentImageStatus = value;
                // CallerMemberName fills in "CurrentImageStatus" as the property name.
                NotifyPropertyChanged();
            }
        }

        public CustomerLicence CustomerLicence { get; set; }

        public string EventPostCapture { get; set; }

        public string GPSBaudRate { get; set; }

        public bool GPSCOMEnabled { get; set; }

        public string GPSCOMPort { get; set; }

        public int GPSDelaySeconds { get; set; }

        public bool GPSEnabled { get; set; }

        public bool GPSMotionCMEnabled { get; set; }

        public int GPSOutputFormat { get; set; }

        public RenderTargetBitmap ImageBitmap { get; private set; }

        public Size LastWindowSize { get; set; }

        public int OptionCopyClipboard { get; set; }

        public bool OptionStampGeo { get; set; }

        public bool OptionStampTime { get; set; }

        public string SavedPictureFileName { get; set; }

        public int SelectedDevice { get; set; }

        public Size SelectedResolution { get; set; }

        public bool SingleCapture { get; set; }

        public Color StampBackColor { get; set; }

        public bool StampBackColorTransparent { get; set; }

        public string StampDateTimeFormat { get; set; }

        public Font StampFont { get; set; }

        public Color StampForeColor { get; set; }

        public bool StampGeoTracking { get; set; }

        public bool StampShowTimeZone { get; set; }

        public string StampText { get; set; }

        public bool WindowTopMost { get; set; }

        public void CreatingNewImage()
        {
            CurrentImageStatus = ImageStatus.New;
        }

        public void ImageError()
        {
            // The bitmap is cleared before the status changes, so a handler reacting to Error
            // already sees ImageBitmap as null.
            ImageBitmap = null;
            CurrentImageStatus = ImageStatus.Error;
        }

        public void ImageSaved(string fileName)
        {
            log.Info($"{Helper.GetCurrentMethod()} Image Saved {fileName}");
            // The name is added before the status becomes Ready, so a listener handling Ready
            // finds the file in SavedImages.
            SavedImages.Add(fileName);
            ImageBitmap = null;
            CurrentImageStatus = ImageStatus.Ready;
        }

        public void SetImageBitmap(RenderTargetBitmap bmp)
        {
            // The bitmap is stored first so that handlers notified of Created can read it.
            ImageBitmap = bmp;
            CurrentImageStatus = ImageStatus.Created;
        }

        /// <summary>
        ///     Notifies the property changed.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // With no subscribers this does nothing. Handlers run synchronously on the caller's
            // thread.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        /// <seealso cref="Enum" />
        public enum ImageStatus
        {
            /// <summary>
            ///     The ready
            /// </summary>
            Ready,

            /// <summary>
            ///     The new
            /// </summary>
            New,

            /// <summary>
            ///     The created
            /// </summary>
            Created,

            /// <summary>
            ///     The error
            /// </summary>
            Error
        }
    }
}
