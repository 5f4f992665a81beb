// Stand-in for the WPFMediaKit package (not served here). The camera list and renderer are a
// device host: this plain stand-in lists one stand-in camera, with a name and no moniker.
using DirectShowLib;

namespace WPFMediaKit.DirectShow.Controls
{
    public static class MultimediaUtil
    {
        /// <summary>The video input devices of this machine: one stand-in camera here.</summary>
        public static DsDevice[] VideoInputDevices { get; } = { new DsDevice(null, "Stand-in camera") };
    }
}

namespace WPFMediaKit.DirectShow.MediaPlayers
{
    /// <summary>A frame the camera renderer grabbed.</summary>
    public class VideoSampleArgs : System.EventArgs
    {
        public System.Drawing.Bitmap VideoFrame { get; set; }
    }
}

namespace WPFMediaKit.DirectShow.Controls
{
    /// <summary>
    /// The camera preview. The renderer is a device host: this plain stand-in holds the device and
    /// the wanted frame size, draws nothing and raises no sample.
    /// </summary>
    public class VideoCaptureElement : System.Windows.FrameworkElement
    {
        public static readonly System.Windows.DependencyProperty VideoCaptureDeviceProperty =
            System.Windows.DependencyProperty.Register("VideoCaptureDevice", typeof(DsDevice), typeof(VideoCaptureElement));
        public static readonly System.Windows.DependencyProperty DesiredPixelWidthProperty =
            System.Windows.DependencyProperty.Register("DesiredPixelWidth", typeof(int), typeof(VideoCaptureElement));
        public static readonly System.Windows.DependencyProperty DesiredPixelHeightProperty =
            System.Windows.DependencyProperty.Register("DesiredPixelHeight", typeof(int), typeof(VideoCaptureElement));

        public event System.EventHandler<WPFMediaKit.DirectShow.MediaPlayers.VideoSampleArgs> NewVideoSample;

        public DsDevice VideoCaptureDevice
        {
            get => (DsDevice)GetValue(VideoCaptureDeviceProperty);
            set => SetValue(VideoCaptureDeviceProperty, value);
        }

        public int DesiredPixelWidth
        {
            get => (int)GetValue(DesiredPixelWidthProperty);
            set => SetValue(DesiredPixelWidthProperty, value);
        }

        public int DesiredPixelHeight
        {
            get => (int)GetValue(DesiredPixelHeightProperty);
            set => SetValue(DesiredPixelHeightProperty, value);
        }

        public bool EnableSampleGrabbing { get; set; }
    }
}
