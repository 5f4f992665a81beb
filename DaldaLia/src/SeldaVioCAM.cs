/*
 * Helper routines for an image-capture application: stamping EXIF and GPS tags onto captured
 * images, matching file extensions to GDI+ formats and WPF encoders, and choosing the next capture
 * file name. They also put images on the clipboard, read an online version list and read
 * Description attributes from enum values. AddExifProperties writes every tag through one lazily
 * created PropertyItem shared by the whole class, changing its fields before each SetPropertyItem
 * call. The format checks that gate EXIF writing accept either an ImageFormat or a file name, and
 * the file-name overloads route through GetCaptureImageFormat. Most methods catch exceptions, log
 * them through the shared logger and report failure through their return value instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Serialization;
using log4net;
using Drawing = System.Drawing.Imaging;
using WPF = System.Windows.Media.Imaging;

namespace DaldaLia
{
    public class SeldaVioCAM
    {
        public const string POST_CAPTURE_DEFAULT = "explorer.exe";

        /// <summary>
        /// Version of the running assembly, also written into the software EXIF tag.
        /// </summary>
        public static readonly Version SOFTWARE_CURRENT_VERSION = Assembly.GetExecutingAssembly().GetName().Version;

        private const string SOFTWARE_LATEST_VERSION_URL = "https://activate.vendor.example/version.xml";
        /// <summary>
        /// Compared case-sensitively with the name attribute of each application element in the
        /// downloaded version list.
        /// </summary>
        private const string XML_ATTRIBUTE_APPLICATION_NAME = "geotabcam";

        protected static readonly ILog log = LogManager.GetLogger(typeof(SeldaVioCAM));

        /// <summary>
        /// Built by plain concatenation, which relies on Path.GetTempPath ending in a directory
        /// separator.
        /// </summary>
        private static readonly string CAPTURE_IMAGE_FILE_NAME = Path.GetTempPath()+"capture.jpg"; // temporary (raw) image
        private static readonly byte[] EXIF_GPS_VERSION_ID = {2, 2, 0, 0}; // decimal equivalents of {0x02, 0x02, 0x00, 0x00}
        /// <summary>
        /// The trailing NUL terminates the EXIF ASCII value and is counted in the Len written with
        /// it.
        /// </summary>
        private static readonly string EXIF_SOFTWARE_NAME_VERSION = string.Format("GeoDalnoRia {0}\0", SOFTWARE_CURRENT_VERSION);
        private static readonly byte[] EXIF_VERSION = Encoding.ASCII.GetBytes("0220\0");
        /// <summary>
        /// Cache behind DummyPropertyItem; it stays null if creating the template fails or yields
        /// no property items, and the next access then tries again.
        /// </summary>
        private static Drawing.PropertyItem _dummyPropertyItem = null;

        /// <summary>
        /// System.Drawing offers no public PropertyItem constructor, so the getter saves a 1×1
        /// bitmap to the temp folder, loads it back and keeps its first property item as a reusable
        /// template. The same instance is handed to every caller.
        /// </summary>
        private static Drawing.PropertyItem DummyPropertyItem
        {
            get
            {
                if(_dummyPropertyItem==null)
                {
                    try
                    {
                        string capture_filename = Path.Combine(Path.GetTempPath(), "dummy.bmp");
                        using(Bitmap bitmap = new Bitmap(1, 1))
                        {
                            bitmap.Save(capture_filename);
                        }

                        // Image.FromFile keeps the file open until the image is disposed, so the
                        // delete below has to wait until this block ends.
                        using(Image image = Image.FromFile(capture_filename))
                        {
                            Drawing.PropertyItem[] props = image.PropertyItems;
                            if(props.Length>0)
                            {
                                _dummyPropertyItem = props[0];
                            }
                        }

                        File.Delete(capture_filename);
                    }
                    catch(Exception exception)
                    {
                        // Failure leaves the cache null; AddExifProperties then writes no tags and
                        // still reports success.
                        log.Warn("Error getting default property item", exception);
                    }
                }

                return(_dummyPropertyItem);
            }
        }

        /// <summary>
        /// Writes software, description, version, timestamp and model tags, plus GPS tags for JPEG
        /// images that come with a coordinate. Returns true when the format has no EXIF support or
        /// no template exists, since nothing was attempted. Returns false only when an exception
        /// occurs, in which case tags set before the failure stay on the image.
        /// </summary>
        public static bool AddExifProperties(Image image, Drawing.ImageFormat imageFormat, string cameraName, GeoCoordinate geoCoordinate, int digitalZoom = 0)
        {
            log.Debug("start");
            bool result = true;
            if(SupportExifMetadata(imageFormat))
            {
                try
                {
                    if(DummyPropertyItem!=null)
                    {
                        log.Debug("add exif properties");
                        // 0x0131 - software
                        DummyPropertyItem.Id = 0x0131;
                        DummyPropertyItem.Type = 2; // ASCII
                        DummyPropertyItem.Value = Encoding.ASCII.GetBytes(EXIF_SOFTWARE_NAME_VERSION);
                        DummyPropertyItem.Len = DummyPropertyItem.Value.Length;
                        // Every tag follows the same sequence on the shared template: set Id,
                        // Type, Value and a Len equal to Value's length, then call
                        // SetPropertyItem. Skipping a field leaves the previous tag's value in
                        // place.
                        image.SetPropertyItem(DummyPropertyItem);

                        // 0x010E - image description
                        DummyPropertyItem.Id = 0x010E;
                        // Only the Id changes, so the description carries the same software name
                        // and version bytes as the tag above.
                        image.SetPropertyItem(DummyPropertyItem);

                        // 0x9000 - EXIF version
                        DummyPropertyItem.Id = 0x9000;
                        DummyPropertyItem.Type = 2; // ASCII
                        DummyPropertyItem.Value = EXIF_VERSION;
                        DummyPropertyItem.Len = DummyPropertyItem.Value.Length;
                        image.SetPropertyItem(DummyPropertyItem);

                        // 0x9003 - Date/time image was taken
                        DummyPropertyItem.Type = 2; // ASCII
                        // UTC time in the pattern shown, on a 24-hour clock, with a terminating
                        // NUL.
                        DummyPropertyItem.Value = Encoding.ASCII.GetBytes(DateTime.UtcNow.ToString("yyyy:MM:dd HH:mm:ss\0"));
                        DummyPropertyItem.Len = DummyPropertyItem.Value.Length;
                        // One timestamp is written under three ids by changing only Id between
                        // calls.
                        DummyPropertyItem.Id = 0x0132; // file change data and time
                        image.SetPropertyItem(DummyPropertyItem);
                        DummyPropertyItem.Id = 0x9003; // original date and time
                        image.SetPropertyItem(DummyPropertyItem);
                        DummyPropertyItem.Id = 0x9004; // digitised date and time
                        image.SetPropertyItem(DummyPropertyItem);

                        // 0x0110 - model name
                        DummyPropertyItem.Id = 0x0110;
                        DummyPropertyItem.Type = 2; // ASCII
                        // A null cameraName makes GetBytes throw, which the catch below turns into
                        // a false result.
                        DummyPropertyItem.Value = Encoding.ASCII.GetBytes(cameraName);
                        DummyPropertyItem.Len = DummyPropertyItem.Value.Length;
                        image.SetPropertyItem(DummyPropertyItem);

                        // GPS tags are only written for JPEG and only when a coordinate is
                        // supplied; TIFF images get the general tags alone.
                        if(SupportGPSExifMetadata(imageFormat) && geoCoordinate!=null)
                        {
                            log.InfoFormat("add exif GPS properties, position {0}", geoCoordinate.ToString());
                            // 0x0000 - GPS version ID
                            DummyPropertyItem.Id = 0x0000;
                            DummyPropertyItem.Type = 1; // BYTE
                            DummyPropertyItem.Value = EXIF_GPS_VERSION_ID;
                            DummyPropertyItem.Len = DummyPropertyItem.Value.Length;
                            image.SetPropertyItem(DummyPropertyItem);

                            DummyPropertyItem.Id = 0x0001; // GPS Latitude reference (S or N)
                            DummyPropertyItem.Type = 2; // ASCII
                            // A single reference letter plus a NUL terminator, so this ASCII value
                            // is two bytes long.
                            DummyPropertyItem.Value = new byte[] {geoCoordinate.GetLatitudeRef(), (byte)0};
                            DummyPropertyItem.Len = DummyPropertyItem.Value.Length;
                            image.SetPropertyItem(DummyPropertyItem);

                            DummyPropertyItem.Id = 0x0002; // GPS Latitude
                            DummyPropertyItem.Type = 5; // RATIONAL
                            // The coordinate object already supplies latitude as bytes, which are
                            // passed through unchanged; the longitude, altitude, time, precision,
                            // speed and direction values below are handled the same way.
                            DummyPropertyItem.Value = geoCoordinate.Latitude;
                            DummyPropertyItem.Len = DummyPropertyItem.Value.Length;
                            image.SetPropertyItem(DummyPropertyItem);

                            DummyPropertyItem.Id = 0x0003; // GPS Longitude Reference (E or W)
                            DummyPropertyItem.Type = 2; // ASCII
                            DummyPropertyItem.Value = new byte[] {geoCoordinate.GetLongitudeRef(), (byte)0};
                            DummyPropertyItem.Len = DummyPropertyItem.Value.Length;
                            image.SetPropertyItem(DummyPropertyItem);

                            DummyPropertyItem.Id = 0x0004; // GPS Longitude
                            DummyPropertyItem.Type = 5; // RATIONAL
                            DummyPropertyItem.Value = geoCoordinate.Longitude;
                            DummyPropertyItem.Len = DummyPropertyItem.Value.Length;
                            image.SetPropertyItem(DummyPropertyItem);

                            DummyPropertyItem.Id = 0x0005; // GPS Altitude reference (0 = above sea level, 1 = below sea level)
                            DummyPropertyItem.Type = 1; // BYTE
                            DummyPropertyItem.Value = new byte[] {geoCoordinate.GetAltitudeRef()};
                            DummyPropertyItem.Len = DummyPropertyItem.Value.Length;
                            image.SetPropertyItem(DummyPropertyItem);

                            DummyPropertyItem.Id = 0x0006; // GPS Altitude
                            DummyPropertyItem.Type = 5; // RATIONAL
                            DummyPropertyItem.Value = geoCoordinate.GetAltitude();
                            DummyPropertyItem.Len = DummyPropertyItem.Value.Length;
                            image.SetPropertyItem(DummyPropertyItem);

                            DummyPropertyItem.Id = 0x0007; // GPS time (hour, minute, second)
                            DummyPropertyItem.Type = 5; // RATIONAL
                            DummyPropertyItem.Value = geoCoordinate.GetLastGoodFixTime();
                            DummyPropertyItem.Len = DummyPropertyItem.Value.Length;
                            image.SetPropertyItem(DummyPropertyItem);

                            DummyPropertyItem.Id = 0x0008; // GPS satellites used for measurement
                            DummyPropertyItem.Type = 2; // ASCII
                            DummyPropertyItem.Value = geoCoordinate.GetSatelliteInfo();
                            DummyPropertyItem.Len = DummyPropertyItem.Value.Length;
                            image.SetPropertyItem(DummyPropertyItem);

                            DummyPropertyItem.Id = 0x0009; // GPS receiver status (A = Measurement in Progress, V = Measurement Interoperability)
                            DummyPropertyItem.Type = 2; // ASCII
                            DummyPropertyItem.Value = new byte[] {geoCoordinate.GetPositionStatus(), (byte)0};
                            DummyPropertyItem.Len = DummyPropertyItem.Value.Length;
                            image.SetPropertyItem(DummyPropertyItem);

                            DummyPropertyItem.Id = 0x000A; // GPS measurement mode (2 = 2-D Measurement, 3 = 3-D Measurement)
                            DummyPropertyItem.Type = 2; // ASCII
                            DummyPropertyItem.Value = new byte[] {geoCoordinate.GetMeasurementMode(), (byte)0};
                            DummyPropertyItem.Len = DummyPropertyItem.Value.Length;
                            image.SetPropertyItem(DummyPropertyItem);

                            DummyPropertyItem.Id = 0x000B; // GPS horizontal positioning error
                            DummyPropertyItem.Type = 5; // RATIONAL
                            DummyPropertyItem.Value = geoCoordinate.GetDegreeOfPrecision();
                            DummyPropertyItem.Len = DummyPropertyItem.Value.Length;
                            image.SetPropertyItem(DummyPropertyItem);

                            DummyPropertyItem.Id = 0x000C; // GPS speed unit
                            DummyPropertyItem.Type = 2; // ASCII
                            DummyPropertyItem.Value = new byte[] {geoCoordinate.GetSpeedRef(), (byte)0};
                            DummyPropertyItem.Len = DummyPropertyItem.Value.Length;
                            image.SetPropertyItem(DummyPropertyItem);

                            DummyPropertyItem.Id = 0x000D; // GPS speed
                            DummyPropertyItem.Type = 5; // RATIONAL
                            DummyPropertyItem.Value = geoCoordinate.GetSpeed();
                            DummyPropertyItem.Len = DummyPropertyItem.Value.Length;
                            image.SetPropertyItem(DummyPropertyItem);

                            DummyPropertyItem.Id = 0x0010; // GPS direction reference
                            DummyPropertyItem.Type = 2; // ASCII
                            DummyPropertyItem.Value = new byte[] {geoCoordinate.GetDirectionRef(), (byte)0};
                            DummyPropertyItem.Len = DummyPropertyItem.Value.Length;
                            image.SetPropertyItem(DummyPropertyItem);

                            DummyPropertyItem.Id = 0x000E; // GPS track direction reference
                            // Track direction reference reuses the direction reference just set,
                            // since only Id changes.
                            image.SetPropertyItem(DummyPropertyItem);

                            DummyPropertyItem.Id = 0x0011; // GPS image direction
                            DummyPropertyItem.Type = 5; // RATIONAL
                            DummyPropertyItem.Value = geoCoordinate.GetDirection();
                            DummyPropertyItem.Len = DummyPropertyItem.Value.Length;
                            image.SetPropertyItem(DummyPropertyItem);

                            DummyPropertyItem.Id = 0x000F; // GPS track direction
                            // Track direction likewise reuses the image direction value.
                            image.SetPropertyItem(DummyPropertyItem);
                        }
                    }
                }
                catch(Exception e)
                {
                    // Tags already set before the exception remain on the image.
                    result = false;
                    log.Warn("Error adding Exif properties", e);
                }
            }

            log.DebugFormat("done {0}", result);
            return(result);
        }

        /// <summary>
        /// Walks the control tree recursively. A button with a background image gets a copy resized
        /// to its own size as its Image, while its BackgroundImage stays set, and its children are
        /// not visited. Every other control, including buttons without a background image, has its
        /// children visited.
        /// </summary>
        public static void ConvertButtonBackgroundToImage(Control.ControlCollection cc)
        {
            foreach(Control c in cc)
            {
                ButtonBase btn = c as ButtonBase;
                if(btn!=null && btn.BackgroundImage!=null)
                {
                    // create a copy of the background image, resized to the size of the button
                    btn.Image = new Bitmap(btn.BackgroundImage, btn.Size);
                }
                else
                {
                    ConvertButtonBackgroundToImage(c.Controls);
                }
            }
        }

        /// <summary>
        /// Chooses the GDI+ format and a matching WPF encoder from the file extension. The
        /// comparison is case-sensitive, so ".PNG" or any unlisted or missing extension falls to
        /// the JPEG default, and a new encoder is created on every call.
        /// </summary>
        public static void GetCaptureImageFormat(string CaptureImageFileName, out Drawing.ImageFormat imageFormat, out BitmapEncoder encoder)
        {
            switch(Path.GetExtension(CaptureImageFileName))
            {
                case ".gif":
                    imageFormat = Drawing.ImageFormat.Gif;
                    encoder = new GifBitmapEncoder();
                    break;

                case ".bmp":
                    imageFormat = Drawing.ImageFormat.Bmp;
                    encoder = new BmpBitmapEncoder();
                    break;

                case ".png":
                    imageFormat = Drawing.ImageFormat.Png;
                    encoder = new PngBitmapEncoder();
                    break;

                case ".tif":
                case ".tiff":
                    imageFormat = Drawing.ImageFormat.Tiff;
                    encoder = new TiffBitmapEncoder();
                    break;

                default: // jpg, jpeg
                    imageFormat = Drawing.ImageFormat.Jpeg;
                    encoder = new JpegBitmapEncoder();
                    break;
            }
        }

        /// <summary>
        /// Returns the Description text of the enum member named by enumValue.ToString(), or
        /// defDesc when there is none. UserClipboardOption.CopyImageFile yields "Copy captured
        /// image to clipboard as file". An undefined value such as (UserClipboardOption)7 prints as
        /// "7", GetField finds no such field and defDesc is returned. A null enumValue throws.
        /// </summary>
        public static string GetEnumDescription(object enumValue, string defDesc = "")
        {
            FieldInfo fieldInfo = enumValue.GetType().GetField(enumValue.ToString());
            if(null!=fieldInfo)
            {
                object[] attribArray = fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), true);
                if(attribArray!=null && attribArray.Length>0)
                {
                    // Only the first DescriptionAttribute is used.
                    return((attribArray[0] as DescriptionAttribute).Description);
                }
            }

            return(defDesc);
        }

        /// <summary>
        /// Downloads the version list, deserializes it into VersionInfo and returns the first
        /// application entry whose name matches XML_ATTRIBUTE_APPLICATION_NAME. Returns null when
        /// the download or parsing fails or when no entry matches, and failures are logged rather
        /// than thrown.
        /// </summary>
        public static async Task<ApplicationVersionInfo> GetLatestApplicationVersionAsync()
        {
            ApplicationVersionInfo appVersionInfo = null;
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(VersionInfo));
                VersionInfo versionInfo = null;

                using WebClient webClient = new WebClient();
                webClient.Proxy = GetWebProxy();
                using(MemoryStream xml = new MemoryStream(await webClient.DownloadDataTaskAsync(new Uri(SOFTWARE_LATEST_VERSION_URL))))
                {
                    using(XmlTextReader xmlReader = new XmlTextReader(xml))
                    {
                        // No DTD is processed and no external resources are resolved while the
                        // document is parsed.
                        xmlReader.DtdProcessing = DtdProcessing.Ignore;
                        xmlReader.XmlResolver = null;
                        versionInfo = ser.Deserialize(xmlReader) as VersionInfo;
                    }
                }

                if(versionInfo!=null)
                {
                    // The first matching entry wins; later duplicates are ignored.
                    foreach(ApplicationVersionInfo avi in versionInfo.ApplicationVersionInfo)
                    {
                        if(XML_ATTRIBUTE_APPLICATION_NAME.Equals(avi.Name))
                        {
                            appVersionInfo = avi;
                            break;
                        }
                    }
                }
            }
            catch(Exception e)
            {
                log.Error("Cannot determine latest version information", e);
            }
            return(appVersionInfo);
        }

        /// <summary>
        /// Creates the folder if needed, then derives the next name from the most recently written
        /// file that matches the base name. With userFileName C:\pics\shot_3.jpg and
        /// C:\pics\shot_7.jpg as the newest match, the base becomes shot, the suffix 7 becomes 8
        /// and C:\pics\shot_8.jpg is returned. When nothing matches, userFileName itself is
        /// returned.
        /// </summary>
        public static string GetNextAvailableFileName(string userFileName)
        {
            string nextFileName = null;
            log.DebugFormat("GetNextAvailableFileName(), userImageName={0}", userFileName);
            string folderName = Path.GetDirectoryName(userFileName);
            if(!Directory.Exists(folderName))
            {
                log.InfoFormat("GetNextAvailableFileName(), Creating directory '{0}'", folderName);
                Directory.CreateDirectory(folderName);
            }

            // Strips one trailing _digits group, so shot_3 and shot search for the same files.
            string baseFileName = Regex.Replace(Path.GetFileNameWithoutExtension(userFileName), "_\\d+$", string.Empty);
            string extension = Path.GetExtension(userFileName);
            // The wildcard also matches names that merely start with the base, such as shotB.jpg.
            // The newest file by LastWriteTime decides, not the highest index.
            FileInfo fiMostRecent = new DirectoryInfo(folderName).GetFiles(string.Format("{0}*{1}", baseFileName, extension))
                                        .OrderByDescending(f => f==null ? DateTime.MinValue : f.LastWriteTime).FirstOrDefault();

            if(fiMostRecent==null)
            {
                nextFileName = userFileName;
            }
            else
            {
                log.DebugFormat("GetNextAvailableFileName(), most recent={0}", fiMostRecent.Name);
                string fileWithoutExtension = Path.GetFileNameWithoutExtension(fiMostRecent.Name);
                // find last index suffix
                Match m = Regex.Match(fileWithoutExtension, "\\d+$");
                if(m!=null && m.Success)
                {
                    int indexSuffix = 0;
                    // If the digits overflow an Int32, TryParse fails and leaves indexSuffix at 0,
                    // so the digits are replaced with 0.
                    if(Int32.TryParse(m.Value, out indexSuffix))
                    {
                        indexSuffix++;
                    }

                    fileWithoutExtension = Regex.Replace(fileWithoutExtension, "\\d+$", indexSuffix.ToString());
                }
                else
                {
                    // A newest file without trailing digits, such as shot.jpg, yields shot_0.
                    fileWithoutExtension = string.Format("{0}_0", fileWithoutExtension);
                }

                nextFileName = $"{folderName}{Path.DirectorySeparatorChar}{fileWithoutExtension}{extension}";
            }

            log.DebugFormat("GetNextAvailableFileName(), done: nextFileName='{0}'", nextFileName);
            return(nextFileName);
        }

        /// <summary>
        /// Places the bitmap on the clipboard as image data. copy: true keeps it available after
        /// the application exits, and up to 3 retries 250 ms apart cover a clipboard briefly held
        /// by another process. Returns false and logs on any exception.
        /// </summary>
        public static bool PutImageInClipboard(ref Bitmap image)
        {
            log.Debug(Helper.GetCurrentMethod("PutImageInClipboard")+" as raw image, start");
            bool result = false;
            try
            {
                Clipboard.Clear(); // otherwise the clipboard could still have data from potential previous copies
                Clipboard.SetDataObject(image, copy: true, retryTimes: 3, retryDelay: 250); // https://stackoverflow.com/questions/9358598/copying-a-bitmap-to-the-clipboard-causes-an-out-of-memory-exception
                result = true;
            }
            catch(Exception exc)
            {
                log.Warn("Cannot put image into clipboard as raw image", exc);
            }

            log.Debug($"{Helper.GetCurrentMethod("PutImageInClipboard")} PutImageInClipboard() done {result}");
            return(result);
        }

        /// <summary>
        /// Places a single path on the clipboard as a file-drop list, so pasting into a file
        /// manager copies the file; returns false and logs on any exception.
        /// </summary>
        public static bool PutImageInClipboard(string fileName)
        {
            log.Debug(Helper.GetCurrentMethod("PutImageInClipboard")+" as file drop, start");
            bool result = false;
            try
            {
                Clipboard.Clear(); // otherwise the clipboard could still have data from potential previous copies
                Clipboard.SetFileDropList(new StringCollection { fileName });
                result = true;
            }
            catch(Exception exc)
            {
                log.Warn("Cannot put image into clipboard as file drop", exc);
            }

            log.Debug($"{Helper.GetCurrentMethod("PutImageInClipboard")} done {result}");
            return(result);
        }

        /// <summary>
        /// Only JPEG and TIFF images take EXIF tags here.
        /// </summary>
        public static bool SupportExifMetadata(Drawing.ImageFormat imageFormat)
        {
            return(Drawing.ImageFormat.Jpeg==imageFormat || Drawing.ImageFormat.Tiff==imageFormat);
        }

        /// <summary>
        /// Decides by extension through GetCaptureImageFormat, so an unknown extension counts as
        /// JPEG and returns true; the encoder it creates is discarded.
        /// </summary>
        public static bool SupportExifMetadata(string fileName)
        {
            GetCaptureImageFormat(fileName, out var imageFormat, out var encoder);
            return(SupportExifMetadata(imageFormat));
        }

        /// <summary>
        /// GPS tags are limited to JPEG.
        /// </summary>
        public static bool SupportGPSExifMetadata(Drawing.ImageFormat imageFormat)
        {
            return(Drawing.ImageFormat.Jpeg==imageFormat);
        }

        /// <summary>
        /// Same extension rule as the general check, so an unknown extension also returns true
        /// here.
        /// </summary>
        public static bool SupportGPSExifMetadata(string fileName)
        {
            GetCaptureImageFormat(fileName, out var imageFormat, out var encoder);
            return(SupportGPSExifMetadata(imageFormat));
        }

        /// <summary>
        /// System proxy settings with the logged-on user's default network credentials, used for
        /// the version download.
        /// </summary>
        private static IWebProxy GetWebProxy()
        {
            IWebProxy proxy = WebRequest.GetSystemWebProxy();
            proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
            return(proxy);
        }

        /// <summary>
        /// One application element of the version list; each property maps the XML attribute of the
        /// same lower-case name and is left null when that attribute is absent.
        /// </summary>
        [Serializable]
        [XmlRoot("application")]
        public class ApplicationVersionInfo
        {
            [XmlAttribute(AttributeName = "date")]
            public string Date { get; set; }

            [XmlAttribute(AttributeName = "name")]
            public string Name { get; set; }

            [XmlAttribute(AttributeName = "url")]
            public string Url { get; set; }

            [XmlAttribute(AttributeName = "version")]
            public string Version { get; set; }
        }

        [Serializable]
        [XmlRoot("version-info")]
        public class VersionInfo
        {
            /// <summary>
            /// Starting with an empty list means a document without application elements still
            /// gives the foreach in GetLatestApplicationVersionAsync a list to walk.
            /// </summary>
            public VersionInfo()
            {
                ApplicationVersionInfo = new List<ApplicationVersionInfo>();
            }

            /// <summary>
            /// Repeated application child elements of the version-info root are collected into this
            /// list.
            /// </summary>
            [XmlElement(ElementName = "application")]
            public List<ApplicationVersionInfo> ApplicationVersionInfo { get; set; }
        }

        /// <summary>
        /// Explicit values pin each option's integer, so inserting a member does not renumber the
        /// others.
        /// </summary>
        public enum UserClipboardOption
        {
            /// <summary>
            /// These texts are what GetEnumDescription returns for each option.
            /// </summary>
            [Description("Do not copy image to clipboard")]
            DoNotCopy = 0,

            [Description("Copy captured image to clipboard as raw data")]
            CopyImageRaw = 1,

            [Description("Copy captured image to clipboard as file")]
            CopyImageFile = 2,

            [Description("Copy all captured images to clipboard as files when exiting application")]
            CopyAllImages = 3,
        }
    }
}
