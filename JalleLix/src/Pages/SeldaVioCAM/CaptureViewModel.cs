/*
 * Presents a camera capture page to its bound view, covering the chosen camera and resolution,
 * DirectShow zoom, exposure and focus, ink annotation settings, and stamp labels for text, time,
 * location and licence watermark. OnLoad subscribes to display changes and Session property
 * changes and starts a one-second timer that refreshes the time and location labels; OnLeave stops
 * the timer and unsubscribes. Capturing takes two steps: CaptureImageCommand only asks the Session
 * to create an image. When the Session later reports status Created, Session_PropertyChanged runs
 * SaveNewImage, which encodes Session.Instance.ImageBitmap, adds EXIF data, writes the file, may
 * copy it to the clipboard and then notifies the user. Ink and mirror options are stored in
 * Properties.Settings.Default, while the device index, stamp options and saved image list live on
 * the shared Session singleton.
 */
using DirectShowLib;
using DaldaLia;
using DaldaLia.Domain;
using JalleLix.Domain;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using MVVMC;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Media;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WPFMediaKit.DirectShow.Controls;
using log4net;

namespace JalleLix.Pages.SeldaVioCAM
{
    /// <summary>
    /// Summary description for Capture.
    /// </summary>
    public class CaptureViewModel : MVVMCViewModel<SeldaVioCAMController>, IDisposable
    {
        #region Public Properties

        /// <summary>
        /// The setter also raises InkDrawingAttributes and InkDrawingAttributeColorBrush, because
        /// both are rebuilt from this setting on every read and bindings to them would otherwise
        /// keep showing the old colour.
        /// </summary>
        public string InkDrawingAttributeColor
        {
            get => Properties.Settings.Default.InkDrawingAttributeColor;
            set
            {
                Properties.Settings.Default.InkDrawingAttributeColor = value;
                OnPropertyChanged(nameof(InkDrawingAttributeColor));
                OnPropertyChanged(nameof(InkDrawingAttributes));
                OnPropertyChanged(nameof(InkDrawingAttributeColorBrush));
            }
        }

        public Brush InkDrawingAttributeColorBrush
        {
            get
            {
                // BrushConverter accepts colour names such as those in _inkDrawingListColour (for
                // example "Red") as well as hex strings; if the result is not a Brush, solid black
                // is returned.
                if (new BrushConverter().ConvertFrom(InkDrawingAttributeColor) is Brush b)
                {
                    return b;
                }
                else
                {
                    return new SolidColorBrush(Colors.Black);
                }
            }
        }

        public bool InkDrawingAttributeFitToCurve
        {
            get => Properties.Settings.Default.InkDrawingAttributeFitToCurve;
            set
            {
                Properties.Settings.Default.InkDrawingAttributeFitToCurve = value;
                OnPropertyChanged(nameof(InkDrawingAttributeFitToCurve));
                OnPropertyChanged(nameof(InkDrawingAttributes));
            }
        }

        public bool InkDrawingAttributeIgnorePressure
        {
            get => Properties.Settings.Default.InkDrawingAttributeIgnorePressure;
            set
            {
                Properties.Settings.Default.InkDrawingAttributeIgnorePressure = value;
                OnPropertyChanged(nameof(InkDrawingAttributeIgnorePressure));
                OnPropertyChanged(nameof(InkDrawingAttributes));
            }
        }

        public bool InkDrawingAttributeIsHighlighter
        {
            get => Properties.Settings.Default.InkDrawingAttributeIsHighlighter;
            set
            {
                Properties.Settings.Default.InkDrawingAttributeIsHighlighter = value;
                OnPropertyChanged(nameof(InkDrawingAttributeIsHighlighter));
                OnPropertyChanged(nameof(InkDrawingEnabled));
                OnPropertyChanged(nameof(InkDrawingAttributes));
            }
        }

        /// <summary>
        /// A new DrawingAttributes is built from the settings on each read, so there is no cached
        /// copy to keep in sync. A true StylusTip setting gives a rectangular tip and false an
        /// ellipse, and the one Size value sets both Height and Width, so a size of 4 gives a 4 by
        /// 4 tip.
        /// </summary>
        public DrawingAttributes InkDrawingAttributes
        {
            get
            {
                return new DrawingAttributes
                {
                    Color = (Color)ColorConverter.ConvertFromString(Properties.Settings.Default.InkDrawingAttributeColor),
                    FitToCurve = Properties.Settings.Default.InkDrawingAttributeFitToCurve,
                    StylusTip = Properties.Settings.Default.InkDrawingAttributeStylusTip ? StylusTip.Rectangle : StylusTip.Ellipse,
                    IgnorePressure = Properties.Settings.Default.InkDrawingAttributeIgnorePressure,
                    Height = Properties.Settings.Default.InkDrawingAttributeSize,
                    Width = Properties.Settings.Default.InkDrawingAttributeSize,
                    IsHighlighter = Properties.Settings.Default.InkDrawingAttributeIsHighlighter
                };
            }
        }

        public double InkDrawingAttributeSize
        {
            get => Properties.Settings.Default.InkDrawingAttributeSize;
            set
            {
                Properties.Settings.Default.InkDrawingAttributeSize = value;
                OnPropertyChanged(nameof(InkDrawingAttributeSize));
                OnPropertyChanged(nameof(InkDrawingAttributes));
            }
        }

        public bool InkDrawingAttributeStylusTip
        {
            get => Properties.Settings.Default.InkDrawingAttributeStylusTip;
            set
            {
                Properties.Settings.Default.InkDrawingAttributeStylusTip = value;
                OnPropertyChanged(nameof(InkDrawingAttributeStylusTip));
                OnPropertyChanged(nameof(InkDrawingEnabled));
                OnPropertyChanged(nameof(InkDrawingAttributes));
            }
        }

        /// <summary>
        /// Ink drawing counts as enabled when any one of pen, rectangular tip or highlighter is on,
        /// which is why each of those three setters raises InkDrawingEnabled.
        /// </summary>
        public bool InkDrawingEnabled => InkDrawingPen || InkDrawingAttributeStylusTip || InkDrawingAttributeIsHighlighter;

        public List<string> InkDrawingListColour => _inkDrawingListColour;

        /// <summary>
        /// Changing the pen flag raises only InkDrawingEnabled and not InkDrawingAttributes,
        /// because the pen setting is not one of the inputs used to build the attributes.
        /// </summary>
        public bool InkDrawingPen
        {
            get => Properties.Settings.Default.InkDrawingPen;
            set
            {
                Properties.Settings.Default.InkDrawingPen = value;
                OnPropertyChanged(nameof(InkDrawingPen));
                OnPropertyChanged(nameof(InkDrawingEnabled));
            }
        }

        public InkCanvasEditingMode InkEditingMode
        {
            get => _inkEditingMode;
            set
            {
                _inkEditingMode = value;
                OnPropertyChanged(nameof(InkEditingMode));
            }
        }
        public StrokeCollection InkStrokes
        {
            get => _inkStrokes;
            set
            {
                _inkStrokes = value;
                OnPropertyChanged(nameof(InkStrokes));
            }
        }

        /// <summary>
        /// True only while the Session status is Created; Session_PropertyChanged re-raises it on
        /// every status change.
        /// </summary>
        public bool IsCaptureImage => Session.Instance.CurrentImageStatus == Session.ImageStatus.Created;

        /// <summary>
        /// Raising RowStampTime here matters because the time row moves up by one only while a
        /// location label is shown, so clearing or setting LabelGeo shifts the time stamp.
        /// </summary>
        public string LabelGeo
        {
            get => _labelGeo;
            private set
            {
                _labelGeo = value;
                OnPropertyChanged(nameof(LabelGeo));
                OnPropertyChanged(nameof(RowStampTime)); // adjust row
            }
        }

        public string LabelTime
        {
            get => _labelTime;
            private set
            {
                _labelTime = value;
                OnPropertyChanged(nameof(LabelTime));
            }
        }

        public string LabelText { get; } = Session.Instance.StampText;

        public string LabelWatermark
        {
            get
            {
                // The watermark stays empty when the licence is registered, and also when
                // ProductLicence is null, since a null result compared with false is false.
                string sWatermark = string.Empty;
                // Indicate product trial or incorrect/expired product licence

                if (ProductLicence?.IsProductRegistered == false)
                {
                    // Both sides are cast to int to compare the trial status. An inactive trial
                    // gives the evaluation text, a ClientException, NotPresent or Expired licence
                    // gives the expired text, and any other unregistered state falls through to
                    // the key error text.
                    if ((int)ProductLicence.TrialStatus.NotActive == (int)(ProductLicence?.ProductTrialStatus))
                    {
                        sWatermark = "SeldaVioCAM - for evaluation purposes only";
                    }
                    else if (ProductLicence?.ProductLicenceStatus == ProductLicence.Status.ClientException ||
                        ProductLicence?.ProductLicenceStatus == ProductLicence.Status.NotPresent ||
                        ProductLicence?.ProductLicenceStatus == ProductLicence.Status.Expired)
                    {
                        sWatermark = "SeldaVioCAM - expired or corrupted licence key detected";
                    }
                    else
                    {
                        sWatermark = "SeldaVioCAM - for evaluation purposes only (error with licence key)";
                    }
                }

                return sWatermark;
            }
        }

        /// <summary>
        /// Controls whether SwitchCameraCommand can execute; with one camera or none the command
        /// stays disabled.
        /// </summary>
        public bool MultipleCameras => MultimediaUtil.VideoInputDevices.Length > 1;

        public bool OptionImageMirror
        {
            get => Properties.Settings.Default.OptionImageMirror;
            set
            {
                Properties.Settings.Default.OptionImageMirror = value;
                OnPropertyChanged(nameof(OptionImageMirror));
                OnPropertyChanged(nameof(ScaleTransform));
            }
        }

        public bool OptionStampGeo
        {
            get => Session.Instance.OptionStampGeo;
            set
            {
                Session.Instance.OptionStampGeo = value;
                OnPropertyChanged(nameof(OptionStampGeo));
                OnPropertyChanged(nameof(RowStampTime));
            }
        }

        public bool OptionStampTime
        {
            get => Session.Instance.OptionStampTime;
            set
            {
                Session.Instance.OptionStampTime = value;
                OnPropertyChanged(nameof(OptionStampTime));
                OnPropertyChanged(nameof(RowStampTime));
            }
        }

        /// <summary>
        /// ScreenOrientation runs from Angle0 to Angle270 with values 0 to 3, so multiplying by 90
        /// gives the rotation in degrees; for example Angle90 (1) gives 90.
        /// </summary>
        public double RotateTransformAngle => 90 * (int)System.Windows.Forms.SystemInformation.ScreenOrientation;

        /// <summary>
        /// The stamp rows count upward from RowStampText (5). The location row sits one above the
        /// text row when stamp text exists, and the time row sits one above the location row when
        /// location stamping is on and a label exists. For example, with text "Site" and a location
        /// label, text is on row 5, location on 4 and time on 3; with neither, all three share row
        /// 5.
        /// </summary>
        public int RowStampGeo => RowStampText - (string.IsNullOrEmpty(Session.Instance.StampText) ? 0 : 1);
        public int RowStampTime => RowStampGeo - (OptionStampGeo && !string.IsNullOrEmpty(LabelGeo) ? 1 : 0);

        /// <summary>
        /// A scale of -1 on the X axis flips the preview horizontally to mirror it.
        /// </summary>
        public double ScaleTransform => OptionImageMirror ? -1 : 1;

        public CaptureResolution SelectedResolution
        {
            get => _selectedResolution;
            set
            {
                // The portrait variant swaps width and height up front, so 1920x1080 becomes
                // 1080x1920. SelectedResolutionOrientation then only has to choose between the two
                // stored values when the display rotates.
                _selectedResolution = value;
                // pre-compute portrait value as well
                _selectedResolutionPortrait = value == null ? null : new CaptureResolution(new System.Drawing.Size(value.Height, value.Width));
                // The Session keeps its last resolution when null is assigned, so a later device
                // can still be matched against the earlier choice.
                if (value != null)
                {
                    Session.Instance.SelectedResolution = value.Size;
                }
                OnPropertyChanged(nameof(SelectedResolution));
                OnPropertyChanged(nameof(SelectedResolutionOrientation));
            }
        }

        public CaptureResolution SelectedResolutionOrientation
        {
            get
            {
                // Uses the swapped resolution only when the screen is turned 90 or 270 degrees; at
                // 0 or 180 degrees the resolution as selected is returned.
                return (System.Windows.Forms.SystemInformation.ScreenOrientation == System.Windows.Forms.ScreenOrientation.Angle90 || System.Windows.Forms.SystemInformation.ScreenOrientation == System.Windows.Forms.ScreenOrientation.Angle270) ?
                    _selectedResolutionPortrait : _selectedResolution;
            }
        }

        public DsDevice SelectedVideoDevice
        {
            get => _selectedVideoDevice;
            set
            {
                // The new device is stored before anything else, because the camera control block
                // below reads SelectedVideoDevice for its moniker and name.
                _selectedVideoDevice = value;
                OnPropertyChanged(nameof(SelectedVideoDevice));

                // The settings are looked up by SelectedVideoDeviceIndex, which reads
                // Session.SelectedDevice, and not by value. This only gives the matching device
                // because the index setter stores the new index in the Session before it assigns
                // this property.
                CurrentVideoDevice = DeviceCapture.Instance.GetVideoDeviceSettings(SelectedVideoDeviceIndex);
                // The resolution is matched against the one held in the Session, so the preferred
                // size carries over across device switches and page loads where the new device can
                // offer it.
                SelectedResolution = DeviceCapture.GetCaptureResolution(CurrentVideoDevice, Session.Instance.SelectedResolution);

                OnPropertyChanged(nameof(VideoZoomSupport));
                OnPropertyChanged(nameof(VideoExposureSupport));
                OnPropertyChanged(nameof(VideoFocusSupport));

                // Try setting cameraControl interface from the WPFMediaKit device
                if (value != null)
                {
                    try
                    {
                        // A new DirectShow filter graph is created and the device moniker is added
                        // as a source filter. If that filter does not expose IAMCameraControl,
                        // _cameraControl becomes null, SetCamera then returns false and
                        // GetCameraPropertyValue returns its default.
                        IFilterGraph2 captureFilter = new FilterGraph() as IFilterGraph2;
                        captureFilter.AddSourceFilterForMoniker(SelectedVideoDevice.Mon, null, SelectedVideoDevice.Name, out IBaseFilter ppFilter);
                        _cameraControl = ppFilter as IAMCameraControl;

                        // Zoom
                        OnPropertyChanged(nameof(VideoZoomMin));
                        OnPropertyChanged(nameof(VideoZoomMax));
                        OnPropertyChanged(nameof(VideoZoomStepping));
                        if (VideoZoomSupport)
                        {
                            // Zoom is first set to automatic at the device default and then read
                            // back. Because the read value is assigned through VideoZoomValue,
                            // whose setter writes it in manual mode, zoom ends up manual at the
                            // value the camera reported.
                            SetCameraAuto(CameraControlProperty.Zoom, CurrentVideoDevice.ZoomDefault);
                            VideoZoomValue = GetCameraPropertyValue(CameraControlProperty.Zoom, CurrentVideoDevice.ZoomDefault);
                        }

                        // Exposure
                        OnPropertyChanged(nameof(VideoExposureMin));
                        OnPropertyChanged(nameof(VideoExposureMax));
                        OnPropertyChanged(nameof(VideoExposureStepping));
                        if (VideoExposureSupport)
                        {
                            // Exposure and focus are switched to automatic through their Auto
                            // setters, which call SetCameraAuto using the last stored value.
                            VideoExposureAuto = true;
                        }

                        // Focus
                        OnPropertyChanged(nameof(VideoFocusMin));
                        OnPropertyChanged(nameof(VideoFocusMax));
                        OnPropertyChanged(nameof(VideoFocusStepping));
                        if (VideoFocusSupport)
                        {
                            VideoFocusAuto = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure while building the graph or setting controls is logged as a
                        // warning only; the device stays selected and the steps after the failing
                        // one do not run.
                        log.Warn("Cannot get camera control interface " + SelectedVideoDevice.Name, ex);
                    }
                }
            }
        }

        public string StatusGeo
        {
            get => _statusGeo;
            private set
            {
                _statusGeo = value;
                OnPropertyChanged(nameof(StatusGeo));
            }
        }

        public string StatusImage
        {
            get => _statusImage;
            private set
            {
                _statusImage = value;
                OnPropertyChanged(nameof(StatusImage));
            }
        }

        /// <summary>
        /// Turning auto on hands control to the camera, using the last value as a hint. Turning it
        /// off reads the camera's current value (the device default if there is no interface) and
        /// assigns it through VideoExposureValue, which switches the camera to manual at that
        /// value. The property change is raised whether or not the camera calls succeed.
        /// </summary>
        public bool VideoExposureAuto
        {
            get => _videoExposureAuto;
            set
            {
                _videoExposureAuto = value;
                if (value)
                {
                    SetCameraAuto(CameraControlProperty.Exposure, VideoExposureValue);
                }
                else
                {
                    VideoExposureValue = GetCameraPropertyValue(CameraControlProperty.Exposure, CurrentVideoDevice.ExposureDefault);
                }
                OnPropertyChanged(nameof(VideoExposureAuto));
            }
        }

        /// <summary>
        /// The exposure range and step come from the current device settings and are re-raised
        /// after each device change.
        /// </summary>
        public int VideoExposureMax => CurrentVideoDevice.ExposureMax;

        public int VideoExposureMin => CurrentVideoDevice.ExposureMin;

        public int VideoExposureStepping => CurrentVideoDevice.ExposureStepping;

        public bool VideoExposureSupport => CurrentVideoDevice.ExposureSupport;

        /// <summary>
        /// The value is stored and announced only when the camera accepts it; with no camera
        /// control interface the setter has no effect and a bound slider is not told of any change.
        /// </summary>
        public int VideoExposureValue
        {
            get => _videoExposureValue;
            set
            {
                if (SetCamera(CameraControlProperty.Exposure, value))
                {
                    _videoExposureValue = value;
                    OnPropertyChanged(nameof(VideoExposureValue));
                }
            }
        }

        /// <summary>
        /// Follows the same auto and manual logic as VideoExposureAuto, applied to focus.
        /// </summary>
        public bool VideoFocusAuto
        {
            get => _videoFocusAuto;
            set
            {
                _videoFocusAuto = value;
                if (value)
                {
                    SetCameraAuto(CameraControlProperty.Focus, VideoFocusValue);
                }
                else
                {
                    VideoFocusValue = GetCameraPropertyValue(CameraControlProperty.Focus, CurrentVideoDevice.FocusDefault);
                }
                OnPropertyChanged(nameof(VideoFocusAuto));
            }
        }

        public int VideoFocusMax => CurrentVideoDevice.FocusMax;

        public int VideoFocusMin => CurrentVideoDevice.FocusMin;

        public int VideoFocusStepping => CurrentVideoDevice.FocusStepping;

        public bool VideoFocusSupport => CurrentVideoDevice.FocusSupport;

        /// <summary>
        /// As with exposure, a rejected or impossible focus write leaves the stored value
        /// unchanged.
        /// </summary>
        public int VideoFocusValue
        {
            get => _videoFocusValue;
            set
            {
                if (SetCamera(CameraControlProperty.Focus, value))
                {
                    _videoFocusValue = value;
                    OnPropertyChanged(nameof(VideoFocusValue));
                }
            }
        }

        public int VideoZoomMax => CurrentVideoDevice.ZoomMax;

        public int VideoZoomMin => CurrentVideoDevice.ZoomMin;

        public int VideoZoomStepping => CurrentVideoDevice.ZoomStepping;

        public bool VideoZoomSupport => CurrentVideoDevice.ZoomSupport;

        /// <summary>
        /// Zoom writes are always manual; only SelectedVideoDevice puts zoom into automatic mode,
        /// and only briefly.
        /// </summary>
        public int VideoZoomValue
        {
            get => _videoZoomValue;
            set
            {
                if (SetCamera(CameraControlProperty.Zoom, value))
                {
                    _videoZoomValue = value;
                    OnPropertyChanged(nameof(VideoZoomValue));
                }
            }
        }

        #endregion Public Properties

        #region Public Methods/Constructors

        /// <summary>
        /// Read once from the Session when the object is built, so a format changed later in the
        /// Session is not picked up by this instance.
        /// </summary>
        private readonly DaldaLia.GeoCoordinate.OutputFormat GeoOutputFormat = (DaldaLia.GeoCoordinate.OutputFormat)Session.Instance.GPSOutputFormat;
        /// <summary>
        /// The stamp text sits on row 5, and RowStampGeo and RowStampTime are counted upward from
        /// it.
        /// </summary>
        public int RowStampText { get; } = 5;
        public System.Drawing.Font StampFont { get; } = Session.Instance.StampFont;
        /// <summary>
        /// Session colours are System.Drawing colours; they are copied channel by channel into WPF
        /// colours once, when the object is built. The transparent option replaces the background
        /// colour entirely.
        /// </summary>
        public Brush StampBackColorBrush { get; } = Session.Instance.StampBackColorTransparent ? Brushes.Transparent :
                            new SolidColorBrush(Color.FromArgb(Session.Instance.StampBackColor.A, Session.Instance.StampBackColor.R, Session.Instance.StampBackColor.G, Session.Instance.StampBackColor.B));

        public Brush StampForeColorBrush { get; } = new SolidColorBrush(Color.FromArgb(Session.Instance.StampForeColor.A, Session.Instance.StampForeColor.R, Session.Instance.StampForeColor.G, Session.Instance.StampForeColor.B));

        /// <summary>
        /// Undoes what OnLoad set up so the hidden page stops updating labels and stops saving
        /// images when the Session status changes; OnLoad restarts it all.
        /// </summary>
        public override void OnLeave(LeavingPageEventArgs args)
        {
            _timer?.Stop();
            Session.Instance.PropertyChanged -= Session_PropertyChanged;
            SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChanged;
        }

        public override void OnLoad()
        {
            // Assigning the stored index back runs device selection again, which reloads the
            // device settings and camera controls on each load. No snackbar appears unless the
            // stored index was out of range and got reset to 0.
            SelectedVideoDeviceIndex = Session.Instance.SelectedDevice;
            SystemEvents.DisplaySettingsChanged += new EventHandler(SystemEvents_DisplaySettingsChanged);
            Session.Instance.PropertyChanged += Session_PropertyChanged;
            // The licence must be set before LabelWatermark is raised, because the watermark is
            // computed from it.
            ProductLicence = GetExactController().PRODUCT_LICENCE;
            OnPropertyChanged(nameof(LabelWatermark)); //indicate registered or trial licence

            // The timer is created only once and reused across loads, so the Tick handler is
            // attached exactly one time; the interval is one second.
            if (_timer == null) // pickup changes when moving from settings
            {
                _timer = new DispatcherTimer();
                _timer.Tick += _timer_Tick;
                _timer.Interval = new TimeSpan(0, 0, 1);
                _timer.Tag = DateTime.Now;
            }
            _timer.Start(); // OnLeave stopped it
        }

        #endregion Public Methods/Constructors

        #region Protected Methods

        /// <summary>
        /// Raised when display settings change, such as a screen rotation; the preview angle and
        /// the orientation-adjusted resolution are re-evaluated.
        /// </summary>
        protected void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            log.Debug(Helper.GetCurrentMethod() + " start");

            OnPropertyChanged(nameof(RotateTransformAngle));
            OnPropertyChanged(nameof(SelectedResolutionOrientation));

            log.Debug(Helper.GetCurrentMethod() + " done");
        }

        #endregion Protected Methods

        #region Private Properties

        /// <summary>
        /// Holds the selected resolution as the device reports it; its portrait counterpart is kept
        /// in sync by the SelectedResolution setter.
        /// </summary>
        private CaptureResolution _selectedResolution
        { get; set; }

        private CaptureResolution _selectedResolutionPortrait
        { get; set; }

        /// <summary>
        /// Capabilities and ranges of the active camera; the Video* range and support properties
        /// read straight from it, so it must be set before they are bound.
        /// </summary>
        private VideoDeviceSettings CurrentVideoDevice
        { get; set; }

        /// <summary>
        /// The index lives in the Session and not in this object, so it survives page changes.
        /// SelectedVideoDevice reads it back through this getter.
        /// </summary>
        private int SelectedVideoDeviceIndex
        {
            get => Session.Instance.SelectedDevice;
            set
            {
                // check for a bad state
                int val = value < MultimediaUtil.VideoInputDevices.Length ? value : 0;

                // Compared before storing so that the snackbar only announces a real change of
                // camera.
                bool fChange = (Session.Instance.SelectedDevice != val);

                Session.Instance.SelectedDevice = val;

                // With no devices at all the index becomes 0, this check fails and no device is
                // assigned. With two cameras, moving from index 1 to 2 wraps back to 0, which is
                // what SwitchCameraCommand relies on.
                if (val < MultimediaUtil.VideoInputDevices.Length)
                {
                    SelectedVideoDevice = MultimediaUtil.VideoInputDevices[val];

                    // snackbarQueue
                    try
                    {
                        // The snackbar is looked up by name in the main window; any failure is
                        // swallowed so the camera switch still completes.
                        if (fChange && SelectedVideoDevice != null && Application.Current.MainWindow.FindName("MainSnackbar") is Snackbar snackCamera)
                        {
                            snackCamera.MessageQueue.Enqueue(SelectedVideoDevice.Name);
                        }
                    }
                    catch { }
                }
            }
        }
        #endregion Private Properties

        #region Private Methods

        /// <summary>
        /// Runs once a second on the UI dispatcher. The time label is refreshed only when time
        /// stamping is on, while location is polled on every tick.
        /// </summary>
        private void _timer_Tick(object sender, EventArgs e)
        {
            if (OptionStampTime)
            {
                LabelTime = DateTime.Now.ToString(Session.Instance.StampDateTimeFormat);
            }
            // Validity is recorded before ProcessConnection runs, so "Location Obtained" is shown
            // only when the position goes from invalid to valid and not on every tick.
            bool fValueObtained = geoPosition.IsValidCoordinate;
            if (geoPosition.ProcessConnection())
            {
                if (!fValueObtained)
                {
                    // snackbarQueue
                    try
                    {
                        if (Application.Current.MainWindow.FindName("MainSnackbar") is Snackbar snackLocation)
                        {
                            snackLocation.MessageQueue.Enqueue("Location Obtained");
                        }
                    }
                    catch { }
                }
                // obtained location
                StatusGeo = geoPosition.GetPositionText(GeoOutputFormat);
                LabelGeo = StatusGeo;
            }
            else
            {
                // When the connection fails the status still shows the helper's text, but LabelGeo
                // is cleared. Through the LabelGeo setter this moves the time stamp row back down.
                StatusGeo = geoPosition.GetPositionText(GeoOutputFormat);
                LabelGeo = string.Empty;
            }
        }

        private void EmailImages()
        {
            try
            {
                // Using MAPI only to ensure the circle is closed
                MAPI mail = new MAPI();
                //First add file attachments

                Directory.GetFiles(string.Format(@"{0}{1}SeldaVioCAM", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Path.DirectorySeparatorChar),
                    "*.log*", SearchOption.TopDirectoryOnly);

                // Only saved images that still exist on disk are attached; files deleted since
                // saving are skipped quietly.
                foreach (var item in Session.Instance.SavedImages)
                {
                    if (File.Exists(item))
                    {
                        mail.AddAttachment(item);
                    }
                }

                // The mail dialog runs on a separate task that is not awaited, so exceptions
                // thrown there do not reach the catch below.
                _ = Task.Run(() => mail.SendMailPopup("Captured images (SeldaVioCAM)", string.Empty));
            }
            catch (Exception ex)
            {
                log.Warn($"{Helper.GetCurrentMethod()} Cannot send email {ex.Message}");
            }
        }

        /// <summary>
        /// Wraps EmailImages for the AsyncCommand, moving the attachment work off the UI thread.
        /// </summary>
        private async Task EmailImagesAsync()
        {
            await Task.Run(() => EmailImages());
        }

        /// <summary>
        /// Without a camera control interface the Get call is skipped and iDefault is returned
        /// unchanged; the returned flags are not used.
        /// </summary>
        private int GetCameraPropertyValue(CameraControlProperty property, int iDefault)
        {
            int iValue = iDefault;
            // might return 'ArgumentException', 'NotSupportedException'
            _cameraControl?.Get(property, out iValue, out CameraControlFlags flags);
            return iValue;
        }

        /// <summary>
        /// Used both when the Session reports an Error status and when SaveNewImage throws.
        /// </summary>
        private void ImageCaptureError()
        {
            SystemSounds.Exclamation.Play();
            StatusImage = "Error creating image";
        }

        /// <summary>
        /// Opens Explorer on the directory of the configured save path; if that path has no
        /// directory part, the process's current directory is used instead.
        /// </summary>
        private void OpenFolder()
        {
            try
            {
                string folder = System.IO.Path.GetDirectoryName(Session.Instance.SavedPictureFileName);
                if (string.IsNullOrEmpty(folder))
                {
                    folder = Directory.GetCurrentDirectory();
                }
                Process.Start("explorer.exe", folder);
            }
            catch (Exception ex)
            {
                log.Error(Helper.GetCurrentMethod() + " Cannot image folder", ex);
            }
        }

        /// <summary>
        /// Opens the most recently saved image with the configured post-capture program, or with
        /// POST_CAPTURE_DEFAULT when none is set. Returns false when there are no images, the file
        /// is gone or the launch throws, and true only if the process starts.
        /// </summary>
        private bool OpenImage()
        {
            bool bOpened = false;
            if (Session.Instance.SavedImages.Count > 0)
            {
                string lastImage = Session.Instance.SavedImages[Session.Instance.SavedImages.Count - 1];
                if (!string.IsNullOrEmpty(lastImage) && File.Exists(lastImage))
                {
                    try
                    {
                        Process.Start(string.IsNullOrWhiteSpace(Session.Instance.EventPostCapture) ? DaldaLia.SeldaVioCAM.POST_CAPTURE_DEFAULT : Session.Instance.EventPostCapture, "\"" + lastImage + "\"");
                        bOpened = true;
                    }
                    catch (Exception ex)
                    {
                        log.Warn(Helper.GetCurrentMethod() + " Cannot open image", ex);
                    }
                }
            }
            return bOpened;
        }

        /// <summary>
        /// A failure to play the sound is only logged, so a missing audio device never stops a
        /// save.
        /// </summary>
        private void PlayCameraSound()
        {
            log.Debug(Helper.GetCurrentMethod() + " start");
            try
            {
                CameraPlayer.Play();
            }
            catch (Exception ex)
            {
                log.Warn(Helper.GetCurrentMethod() + " Exception: Cannot play sound", ex);
            }
            log.Debug(Helper.GetCurrentMethod() + " done");
        }

        private void PlayErrorSound()
        {
            SystemSounds.Exclamation.Play();
        }

        /// <summary>
        /// Called from Session_PropertyChanged when the Session status becomes Created, so
        /// Session.Instance.ImageBitmap already holds the new frame.
        /// </summary>
        private void SaveNewImage()
        {
            try
            {
                StatusImage = "Saving image";

                // Derived from the configured file name so that an existing capture is not
                // overwritten.
                string fileLocation = DaldaLia.SeldaVioCAM.GetNextAvailableFileName(Session.Instance.SavedPictureFileName);
                // The GDI+ ImageFormat and the WPF encoder are chosen together for the target file
                // name, so the encoding and the final save use the same format.
                DaldaLia.SeldaVioCAM.GetCaptureImageFormat(fileLocation, out ImageFormat format, out BitmapEncoder encoder);

                encoder.Frames.Add(BitmapFrame.Create(Session.Instance.ImageBitmap));

                bool fSaved = false;
                bool fClipboard = false;
                // The WPF bitmap is encoded into memory and reloaded as a System.Drawing.Image so
                // that EXIF properties can be added through GDI+. The file is written only if
                // AddExifProperties returns true.
                using (var ms = new System.IO.MemoryStream())
                {
                    encoder.Save(ms);
                    using (System.Drawing.Image image = System.Drawing.Image.FromStream(ms))
                    {
                        // adding exif properties embeds the camera name and resolution (irrelevant of what it actually is)
                        if (DaldaLia.SeldaVioCAM.AddExifProperties(image, format, SelectedVideoDevice.Name, geoPosition?.GeoCoordinate, VideoZoomValue))
                        {
                            image.Save(fileLocation, format);
                            fSaved = true;

                            // The clipboard option is stored as an int and compared against the
                            // enum values: one copies the saved file, the other a bitmap clone of
                            // the image. Any other value leaves the clipboard untouched.
                            if ((int)DaldaLia.SeldaVioCAM.UserClipboardOption.CopyImageFile == Session.Instance.OptionCopyClipboard)
                            {
                                fClipboard = DaldaLia.SeldaVioCAM.PutImageInClipboard(fileLocation);
                            }
                            else if ((int)DaldaLia.SeldaVioCAM.UserClipboardOption.CopyImageRaw == Session.Instance.OptionCopyClipboard)
                            {
                                // A clone is taken because image is disposed when its using block
                                // ends, while the clipboard copy is handed over by ref.
                                System.Drawing.Bitmap cloneImage = image.Clone() as System.Drawing.Bitmap;
                                if (cloneImage != null)
                                {
                                    fClipboard = DaldaLia.SeldaVioCAM.PutImageInClipboard(ref cloneImage);
                                }
                            }
                        }
                    }
                }

                // When the EXIF step fails, nothing is written and only the status text reports
                // it; there is no sound in that case.
                if (fSaved)
                {
                    Session.Instance.ImageSaved(fileLocation);

                    // play camera shutter sound
                    PlayCameraSound();

                    // Exit if in single capture mode
                    if (Session.Instance.SingleCapture)
                    {
                        // In single capture mode the application closes right after the first
                        // successful save, so no status text or snackbar follows.
                        Application.Current.MainWindow.Close();
                    }
                    else
                    {
                        // These two commands can execute only when SavedImages is not empty, so
                        // they are re-queried after ImageSaved records the new file.
                        _emailImagesCommand?.RaiseCanExecuteChanged();
                        _openImageCommand?.RaiseCanExecuteChanged();
                        StatusImage = "Image saved: " + Path.GetFileName(fileLocation) + (fClipboard ? " and put in clipboard" : string.Empty);

                        // MaterialDesign snackbar
                        try
                        {
                            if (Application.Current.MainWindow.FindName("MainSnackbar") is Snackbar snackCapture)
                            {
                                // The snackbar's OPEN action calls OpenImage, which opens the
                                // latest saved file at the moment it is clicked.
                                snackCapture.MessageQueue.Enqueue(StatusImage, "OPEN", () => OpenImage());
                            }
                        }
                        catch (Exception exSnackbar)
                        {
                            log.Info($"{Helper.GetCurrentMethod()} Cannot process snackbar {exSnackbar.Message}");
                        }
                        // The image opens automatically only when a post-capture program is
                        // configured; if launching it fails, the containing folder is opened
                        // instead.
                        if (!string.IsNullOrWhiteSpace(Session.Instance.EventPostCapture) && !OpenImage())
                        {
                            OpenFolder();
                        }
                    }
                }
                else
                {
                    StatusImage = "Error saving image";
                }
            }
            catch (Exception ex)
            {
                // Any exception in the save path is logged and reported with the same sound and
                // text as a Session capture error.
                log.Error(Helper.GetCurrentMethod() + " Error saving image", ex);
                ImageCaptureError();
            }
        }

        private void Session_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Saving is driven by the session status: Created triggers the save and Error the
            // error sound and text. IsCaptureImage is refreshed for every status change.
            if (e.PropertyName == nameof(Session.CurrentImageStatus))
            {
                if (Session.Instance.CurrentImageStatus == Session.ImageStatus.Created)
                {
                    SaveNewImage();
                }
                else if (Session.Instance.CurrentImageStatus == Session.ImageStatus.Error)
                {
                    ImageCaptureError();
                }
                OnPropertyChanged(nameof(IsCaptureImage));
            }
        }

        /// <summary>
        /// Returns true only when an interface exists and Set returns 0 (S_OK). With no interface
        /// the result is null, which is not equal to 0, so the method returns false. The Manual
        /// flag takes the property out of automatic mode.
        /// </summary>
        private bool SetCamera(CameraControlProperty property, int iValue)
        {
            return _cameraControl?.Set(property, iValue, CameraControlFlags.Manual) == 0;
        }

        /// <summary>
        /// Same as SetCamera but with the Auto flag, so the camera adjusts the property itself and
        /// iValue serves only as a starting value.
        /// </summary>
        private bool SetCameraAuto(CameraControlProperty property, int iValue)
        {
            return _cameraControl?.Set(property, iValue, CameraControlFlags.Auto) == 0;
        }
        #endregion Private Methods
        #region Private Fields

        /// <summary>
        /// One shutter sound player, loaded from resources, is shared by every instance of the
        /// class.
        /// </summary>
        protected static readonly SoundPlayer CameraPlayer = new(Properties.Resources.CameraShutterClick);
        /// <summary>
        /// Colour names offered for ink; each name must be one that BrushConverter and
        /// ColorConverter can parse.
        /// </summary>
        private static readonly List<string> _inkDrawingListColour = new()
            {"Black", "White", "Silver", "Gray", "DarkGray", "DimGray", "Magenta", "Red", "OrangeRed", "Orange",
                      "Gold", "Yellow", "GreenYellow", "Green", "DarkGreen", "Teal", "Blue", "Indigo" };

        /// <summary>
        /// Null until a device exposing IAMCameraControl has been selected; all camera reads and
        /// writes go through it.
        /// </summary>
        private IAMCameraControl _cameraControl;
        
        private InkCanvasEditingMode _inkEditingMode = InkCanvasEditingMode.Ink;
        private StrokeCollection _inkStrokes = new();
        
        private string _labelGeo;
        private string _labelTime;
        
        private DsDevice _selectedVideoDevice;
        
        private string _statusGeo;
        private string _statusImage;

        private DispatcherTimer _timer;

        /// <summary>
        /// Set in OnLoad from the controller; until then LabelWatermark returns an empty string.
        /// </summary>
        private ProductLicence ProductLicence;

        private bool _videoExposureAuto;
        private int _videoExposureValue;

        private bool _videoFocusAuto;
        private int _videoFocusValue;

        private int _videoZoomValue;
        protected static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Built when the object is constructed from the Session GPS settings, so GPS changes made
        /// later need a new view model. It is disposed only through Dispose(true).
        /// </summary>
        private GeoPositionHelper geoPosition = new(Session.Instance.GPSEnabled, Session.Instance.GPSMotionCMEnabled, Session.Instance.GPSCOMEnabled, Session.Instance.GPSCOMPort, Session.Instance.GPSBaudRate);

        #endregion Private Fields


        #region Dispose

        // Track whether Dispose has been called.
        private bool disposed = false;

        // Use C# destructor syntax for finalization code.
        // This destructor will run only if the Dispose method
        // does not get called.
        // It gives your base class the opportunity to finalize.
        // Do not provide finalize methods in types derived from this class.
        ~CaptureViewModel()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);

            // Take your object off the finalization queue
            // to prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        // Dispose(bool disposing) executes in two distinct scenarios.
        // If disposing equals true, the method has been called directly
        // or indirectly by a user's code. Managed and unmanaged resources
        // can be disposed.
        // If disposing equals false, the method has been called by the
        // runtime from inside the finalizer and you should not reference
        // other objects. Only unmanaged resources can be disposed.
        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (disposed)
                return;
            // The geo helper is a managed object, so it is disposed only on the explicit path and
            // never from the finalizer.
            if (disposing)
            {
                geoPosition.Dispose();
            }
            // The timer is stopped on both paths so that no more ticks reach a disposed view
            // model.
            _timer?.Stop();

            // Note disposing has been done.
            disposed = true;
        }
        #endregion Dispose

        #region Commands

        private ICommand _captureImageCommand;
        public ICommand CaptureImageCommand
        {
            // The command only asks the session to create an image. The save runs later, when the
            // status turns to Created.
            get => _captureImageCommand ?? (_captureImageCommand = new DelegateCommand(
				() => Session.Instance.CreatingNewImage(),
				() => true));
        }

        /// <summary>
        /// Assigns a new collection instead of clearing the old one, so the InkStrokes setter
        /// raises a change and the bound canvas switches to the empty collection.
        /// </summary>
        private ICommand _clearStrokesCommand;
        public ICommand ClearStrokesCommand
        {
            get => _clearStrokesCommand ?? (_clearStrokesCommand = new DelegateCommand(
				() => InkStrokes = new StrokeCollection(),
				() => true));
        }

        /// <summary>
        /// Typed as AsyncCommand and not as ICommand so that SaveNewImage can call
        /// RaiseCanExecuteChanged once an image exists.
        /// </summary>
        private AsyncCommand _emailImagesCommand;
        public AsyncCommand EmailImagesCommand
        {
            get => _emailImagesCommand ?? (_emailImagesCommand = new AsyncCommand(EmailImagesAsync,
                () => Session.Instance.SavedImages.Count > 0));
        }

        /// <summary>
        /// Closes the main window directly, which shuts down the capture page.
        /// </summary>
        private DelegateCommand _exitCommand;
        public ICommand ExitCommand
        {
            get => _exitCommand ?? (_exitCommand = new DelegateCommand(
                () => Application.Current.MainWindow.Close(),
                () => true));
        }

        private ICommand _openFolderCommand;
        public ICommand OpenFolderCommand
        {
            get => _openFolderCommand ?? (_openFolderCommand = new DelegateCommand(
                () => OpenFolder(),
                () => true));
        }

        /// <summary>
        /// Typed as DelegateCommand for the same reason as the email command: SaveNewImage
        /// refreshes its enablement after each save.
        /// </summary>
        private DelegateCommand _openImageCommand;
        public ICommand OpenImageCommand
        {
            get => _openImageCommand ?? (_openImageCommand = new DelegateCommand(
                () => OpenImage(),
                () => Session.Instance.SavedImages.Count > 0));
        }

        private ICommand _settingsGeoCommand;
        public ICommand SettingsGeoCommand
        {
            // The settings page flags are combined, so the label formatting and GPS sections open
            // together.
            get => _settingsGeoCommand ?? (_settingsGeoCommand = new DelegateCommand(
				() => GetExactController().Settings(SeldaVioCAMController.SettingsPage.LabelFormatting | SeldaVioCAMController.SettingsPage.GPS),
				() => true));
        }

        private ICommand _settingsResolutionCommand;
        public ICommand SettingsResolutionCommand
        {
            // Opens the settings at the captured image section, where the resolution is chosen.
            get => _settingsResolutionCommand ?? (_settingsResolutionCommand = new DelegateCommand(
                () => GetExactController().Settings(SeldaVioCAMController.SettingsPage.CapturedImage),
                () => true));
        }

        private ICommand _switchCameraCommand;
        public ICommand SwitchCameraCommand
        {
            get => _switchCameraCommand ?? (_switchCameraCommand = new DelegateCommand(
				() =>
				{
					// switch camera to next available
					SelectedVideoDeviceIndex++;
					// Mirroring is reset after the index changes, so the new camera starts
					// unmirrored even if the previous one was mirrored.
					OptionImageMirror = false; // default setting for new camera
				},
				() => MultipleCameras));
        }

        #endregion Commands
    }
}
