/*
 * Captures the live camera view as a still image and hands it to Session, either from the capture
 * button or when Session's CurrentImageStatus turns New. CreateBitmapImage draws the camera
 * element through a VisualBrush into a frozen bitmap sized from the selected resolution, and
 * reports failure to Session instead of throwing. Handlers on Session and on dispatcher shutdown
 * are attached in Loaded and removed in Unloaded. On shutdown the data context is disposed when it
 * is IDisposable.
 */
using log4net;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DaldaLia;
using DaldaLia.Domain;

namespace JalleLix.Pages.SeldaVioCAM
{
    /// <summary>
    /// Interaction logic for CaptureView.xaml
    /// </summary>
    public partial class CaptureView : UserControl
    {
        /// <summary>
        /// One logger for the class, named by its type and shared by all instances.
        /// </summary>
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        public CaptureView()
        {
            InitializeComponent();

            Loaded += CaptureView_Loaded;
            Unloaded += CaptureView_Unloaded;
        }

        /// <summary>
        /// Session reports every property change. Only CurrentImageStatus becoming New starts a
        /// capture; the rendered bitmap then sets Created, which the view model saves.
        /// </summary>
        private void Session_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            log.Debug($"{Helper.GetCurrentMethod()} start {e.PropertyName}");
            if (e.PropertyName == nameof(Session.CurrentImageStatus))
            {
                log.Debug($"{Helper.GetCurrentMethod()} start {Session.Instance.CurrentImageStatus}");
                if (Session.Instance.CurrentImageStatus == Session.ImageStatus.New)
                {
                    CreateBitmapImage();
                }
            }
            log.Debug($"{Helper.GetCurrentMethod()} done");
        }

        /// <summary>
        /// The element is painted by a VisualBrush over a rectangle of exactly imageWidth by
        /// imageHeight units; the brush's default Fill stretch scales it to that rectangle whatever
        /// its own size or aspect.
        /// </summary>
        private DrawingVisual GetDrawingVisual(UIElement elt, int imageWidth, int imageHeight)
        {
            var drawingVisual = new DrawingVisual();
            using (var context = drawingVisual.RenderOpen())
            {
                context.DrawRectangle(new VisualBrush(elt), null, new Rect(new Point(0, 0),
                    new Point(imageWidth, imageHeight)));
            }

            return drawingVisual;
        }

        private void CreateBitmapImage()
        {
            log.Debug($"{Helper.GetCurrentMethod()} start");

            try
            {
                const double dpi = 96d;

                // Angle0 and Angle180 count as landscape; for Angle90 or Angle270 the selected
                // resolution is swapped, so 1920x1080 gives a 1080x1920 image.
                var landscape = System.Windows.Forms.SystemInformation.ScreenOrientation == System.Windows.Forms.ScreenOrientation.Angle0 ||
                                System.Windows.Forms.SystemInformation.ScreenOrientation == System.Windows.Forms.ScreenOrientation.Angle180;

                var imageWidth = landscape ? Session.Instance.SelectedResolution.Width : Session.Instance.SelectedResolution.Height;
                var imageHeight = landscape ? Session.Instance.SelectedResolution.Height : Session.Instance.SelectedResolution.Width;
                log.Debug($"{Helper.GetCurrentMethod()} {dpi} dpi, {imageWidth}x{imageHeight} ");

                var drawingVisual = GetDrawingVisual(cameraCaptureElement, imageWidth, imageHeight);

                // At 96 dpi one device-independent unit is one pixel, so the drawn rectangle fills
                // the bitmap exactly.
                var renderBitmap = new RenderTargetBitmap(imageWidth, imageHeight, dpi, dpi, PixelFormats.Default);
                renderBitmap.Render(drawingVisual);

                // Freezing makes the bitmap read-only so it can be used from threads other than
                // this control's dispatcher.
                renderBitmap.Freeze();

                log.Debug($"{Helper.GetCurrentMethod()} done");

                // Update the image  
                Session.Instance.SetImageBitmap(renderBitmap);
            }
            catch (Exception err)
            {
                // Any exception during rendering is reported to Session as an image error and
                // logged, so it never reaches the button or property-change caller.
                Session.Instance.ImageError();
                log.Error($"{Helper.GetCurrentMethod()} error", err);
            }

            log.Debug($"{Helper.GetCurrentMethod()} done");
        }

        private void BtnCapture_Click(object sender, RoutedEventArgs e)
        {
            CreateBitmapImage();
        }

        private void CaptureView_Unloaded(object sender, RoutedEventArgs e)
        {
            log.Debug($"{Helper.GetCurrentMethod()} start");

            // Loaded can fire again when the view is shown again; removing both handlers here
            // keeps them from stacking, which would capture more than once per New status.
            Dispatcher.ShutdownStarted -= Dispatcher_ShutdownStarted;

            Session.Instance.PropertyChanged -= Session_PropertyChanged;

            log.Debug($"{Helper.GetCurrentMethod()} done");
        }

        private void CaptureView_Loaded(object sender, RoutedEventArgs e)
        {
            log.Debug($"{Helper.GetCurrentMethod()} start");
            // Dispatcher ShutdownStarted event handler to clean up when the current instance of the app exits
            Dispatcher.ShutdownStarted += Dispatcher_ShutdownStarted;

            Session.Instance.PropertyChanged += Session_PropertyChanged;

            // The page takes keyboard focus, so its Space key binding works before any click.
            Focus();

            log.Debug($"{Helper.GetCurrentMethod()} done");
        }
        
        private void Dispatcher_ShutdownStarted(object sender, EventArgs e)
        {
            log.Debug($"{Helper.GetCurrentMethod()} start");
            // Dispose of the ViewModel
            (DataContext as IDisposable)?.Dispose();
            log.Debug($"{Helper.GetCurrentMethod()} done");
        }

        private void VideoCaptureElement_NewVideoSample(object sender, WPFMediaKit.DirectShow.MediaPlayers.VideoSampleArgs e)
        {

        }
    }
}
