using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using DaldaLia;
using DaldaLia.Domain;
using DirectShowLib;
using ExifLibrary;
using GeoUtility.GeoSystem.MapService.Info;
using Xunit;

namespace Tests
{
    public class GpsInterfaceTests
    {
        // A named port that does not exist: the interface stays closed, and the text a receiver
        // would send is handed to the same parser ReadSerialInterface uses.
        private static GPSInterface.GPRMCResult Parse(GPSInterface gps, string nmea)
        {
            MethodInfo parse = typeof(GPSInterface).GetMethod("ParseCOMString", BindingFlags.Instance | BindingFlags.NonPublic);
            return (GPSInterface.GPRMCResult)parse.Invoke(gps, new object[] { nmea });
        }

        [Fact]
        public void GgaWithVtgGivesSouthWestFix()
        {
            using (var gps = new GPSInterface("NOPORT", 4800))
            {
                var result = Parse(gps, "$GPGGA,123519,4807.038,S,01131.000,W,1,08,0.9,545.4,M,46.9,M,,*47\r\n" +
                                        "$GPVTG,054.7,T,034.4,M,005.5,N,010.2,K*48\r\n");

                Assert.True(result.ValidSignal);
                Assert.True(result.AnySignal);
                Assert.Equal("12:35:19", result.UTC);
                Assert.Equal(-48.1173, result.Latitude, 4);
                Assert.Equal(-11.516667, result.Longitude, 5);
                Assert.Equal(8, result.NoSatellites);
                Assert.Equal(0.9, result.HDOP, 3);
                Assert.Equal(545.4, result.Altitude, 3);
                Assert.Equal(5.5, result.Speed, 3);
                Assert.Equal(GPSDirectionRef.TrueDirection, result.DirectionRef);
            }
        }

        [Fact]
        public void RmcAloneGivesSouthWestFixAndSpeed()
        {
            using (var gps = new GPSInterface("NOPORT", 4800))
            {
                var result = Parse(gps, "$GPRMC,123519,A,4807.038,S,01131.000,W,022.4,084.4,230394,003.1,W*6A\r\n");

                Assert.True(result.ValidSignal);
                Assert.Equal("12:35:19", result.UTC);
                Assert.Equal(-48.1173, result.Latitude, 4);
                Assert.Equal(-11.516667, result.Longitude, 5);
                Assert.Equal(22.4, result.Speed, 3);
            }
        }

        [Fact]
        public void InvalidFixesAndSentencesWithEmptyFieldsGiveNoPosition()
        {
            using (var gps = new GPSInterface("NOPORT", 4800))
            {
                Assert.False(Parse(gps, "$GPGGA,123519,4807.038,N,01131.000,E,0,08,0.9,545.4,M,46.9,M,,*47").ValidSignal);
                Assert.False(Parse(gps, "$GPRMC,123519,V,4807.038,N,01131.000,E,022.4,084.4,230394,003.1,W*6A").ValidSignal);

                var emptyFields = Parse(gps, "$GPRMC,123519,A,4807.038,N,01131.000,E,022.4,084.4,230394,,*6A\r\n" +
                                             "$GPGGA,123519,,,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*47");
                Assert.True(emptyFields.AnySignal);
                Assert.False(emptyFields.ValidSignal);
                Assert.Equal(0, emptyFields.Latitude);

                Assert.False(Parse(gps, "$GPVTG,054.7,T,034.4,M,005.5,N,010.2,K*48").AnySignal);
            }
        }

        [Fact]
        public void TailHeadingIsTheCompassBearingOfTheTravel()
        {
            // Four fixes 0.1' apart, each with a course, so the fourth takes the heading from the tail.
            Func<string[], double> heading = fixes =>
            {
                using (var gps = new GPSInterface("NOPORT", 4800))
                {
                    GPSInterface.GPRMCResult result = null;
                    foreach (string fix in fixes)
                    {
                        result = Parse(gps, "$GPRMC,123519,A," + fix + ",022.4,084.4,230394,003.1,W*6A\r\n");
                    }
                    return result.Direction;
                }
            };

            Assert.Equal(90, heading(new[] { "4800.000,N,01130.000,E", "4800.000,N,01130.100,E", "4800.000,N,01130.200,E", "4800.000,N,01130.300,E" }), 6);
            Assert.Equal(0, heading(new[] { "4800.000,N,01130.000,E", "4800.100,N,01130.000,E", "4800.200,N,01130.000,E", "4800.300,N,01130.000,E" }), 6);
        }

        [Fact]
        public void Mga55ProjectionPutsCentralMeridianOnFalseEastingAndInvertsBack()
        {
            double northing = 0, easting = 0;
            GPSConvert.geod_tm(GPSConvert.Projection.MGA55, 0, 147, ref northing, ref easting);
            Assert.Equal(500000, easting, 3);
            Assert.Equal(10000000, northing, 3);

            GPSConvert.geod_tm(GPSConvert.Projection.MGA55, -37.8136, 144.9631, ref northing, ref easting);
            Assert.InRange(easting, 320000, 322000);
            Assert.InRange(northing, 5812000, 5814000);

            double latitude = 0, longitude = 0;
            GPSConvert.tm_geod(GPSConvert.Projection.MGA55, northing, easting, ref latitude, ref longitude);
            Assert.Equal(-37.8136, latitude, 6);
            Assert.Equal(144.9631, longitude, 6);
        }
    }

    public class GeoCoordinateTests
    {
        private static readonly GeoCoordinate Brisbane = new GeoCoordinate(-27.46811, 153.02809, -12.5, 40, 270, GPSDirectionRef.MagneticDirection, "12:35:19", 8, 0.9);

        private static uint[] Rationals(byte[] value)
        {
            var result = new uint[value.Length / 4];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = BitConverter.ToUInt32(value, i * 4);
            }
            return result;
        }

        [Fact]
        public void PositionTextFollowsOutputFormat()
        {
            Assert.Equal("-27.468110, 153.028090", Brisbane.ToString(GeoCoordinate.OutputFormat.DecimalDegrees));
            Assert.Equal("27°28'5.20\"S 153°1'41.12\"E", Brisbane.ToString(GeoCoordinate.OutputFormat.DegreesMinutesSeconds));
            Assert.Equal("27°28.0866'S 153°1.6854'E", Brisbane.ToString(GeoCoordinate.OutputFormat.DegreesDecimalMinutes));
            Assert.Equal(Brisbane.ToString((GeoCoordinate.OutputFormat)1), Brisbane.ToString());

            // Values that round up to what is shown carry into the minutes and degrees.
            var carry = new GeoCoordinate(10 + 28 / 60d + 59.996 / 3600, -(20 + 59.99996 / 60), 0, 0, 0, GPSDirectionRef.TrueDirection, "", 0, 0);
            Assert.Equal("10°29'0.00\"N 21°0'0.00\"W", carry.ToString());
            Assert.Equal("10°28.9999'N 21°0.0000'W", carry.ToString(GeoCoordinate.OutputFormat.DegreesDecimalMinutes));
            Assert.Equal("40 km/h 270° M, altitude -13 m", Brisbane.TrackingInfo());
        }

        [Fact]
        public void MapLinksPointAtThePosition()
        {
            Assert.Equal("https://www.bing.com/maps?cp=-27.46811~153.02809&lvl=16&sp=point.-27.46811_153.02809", Brisbane.GetUrl(MapServer.VirtualEarth));
            Assert.Equal("https://maps.google.com/maps?q=-27.46811,153.02809", Brisbane.GetUrl(MapServer.GoogleMaps));
            Assert.Equal("https://maps.yahoo.com/#lat=-27.46811&lon=153.02809&zoom=16", Brisbane.GetUrl(MapServer.YahooMaps));
        }

        [Fact]
        public void ExifValuesAreUnsignedRationalsWithReferences()
        {
            Assert.Equal(new uint[] { 27, 1, 28, 1, 51960, 10000 }, Rationals(Brisbane.Latitude));
            Assert.Equal(new uint[] { 153, 1, 1, 1, 411240, 10000 }, Rationals(Brisbane.Longitude));
            Assert.Equal((byte)'S', Brisbane.GetLatitudeRef());
            Assert.Equal((byte)'E', Brisbane.GetLongitudeRef());
            Assert.Equal(1, Brisbane.GetAltitudeRef());
            Assert.Equal(new uint[] { 125000, 10000 }, Rationals(Brisbane.GetAltitude()));
            Assert.Equal(new uint[] { 12, 1, 35, 1, 19, 1 }, Rationals(Brisbane.GetLastGoodFixTime()));
            Assert.Equal(new byte[] { (byte)'8', 0 }, Brisbane.GetSatelliteInfo());
            Assert.Equal((byte)'3', Brisbane.GetMeasurementMode());
            Assert.Equal(new uint[] { 9000, 10000 }, Rationals(Brisbane.GetDegreeOfPrecision()));
            Assert.Equal((byte)'K', Brisbane.GetSpeedRef());
            Assert.Equal(new uint[] { 40, 1 }, Rationals(Brisbane.GetSpeed()));
            Assert.Equal((byte)'M', Brisbane.GetDirectionRef());
            Assert.Equal(new uint[] { 270, 1 }, Rationals(Brisbane.GetDirection()));

            var stale = new GeoCoordinate(48.5, -11.5, 0, 0, 0, GPSDirectionRef.TrueDirection, "not a time", 0, 0) { ActivePosition = false };
            Assert.Equal((byte)'N', stale.GetLatitudeRef());
            Assert.Equal((byte)'W', stale.GetLongitudeRef());
            Assert.Equal(0, stale.GetAltitudeRef());
            Assert.Equal((byte)'V', stale.GetPositionStatus());
            Assert.Equal((byte)'2', stale.GetMeasurementMode());
            Assert.Equal((byte)'T', stale.GetDirectionRef());
            Assert.Equal(new uint[] { 0, 1, 0, 1, 0, 1 }, Rationals(stale.GetLastGoodFixTime()));
        }

        [Fact]
        public void ConnectionManagerValuesGiveTheSamePosition()
        {
            var motion = new GeoCoordinate(unchecked((uint)-27), 280866, 153, 16854, 12, 40, 270, GPSDirectionRef.TrueDirection, 45319, 2, 9, 7, 9);

            Assert.Equal("27°28.0866'S 153°1.6854'E", motion.ToString(GeoCoordinate.OutputFormat.DegreesDecimalMinutes));
            Assert.Equal(new uint[] { 12, 1, 35, 1, 19, 1 }, Rationals(motion.GetLastGoodFixTime()));
            Assert.Equal((byte)'2', motion.GetMeasurementMode());
            Assert.Equal(new byte[] { (byte)'7', 0 }, motion.GetSatelliteInfo());
            Assert.Equal(new uint[] { 9000, 10000 }, Rationals(motion.GetDegreeOfPrecision()));
        }
    }

    public class SeldaVioCAMTests
    {
        [Fact]
        public void NextFileNameNumbersAfterTheNewestMatch()
        {
            string folder = Path.Combine(Path.GetTempPath(), "seldaviocam-" + Guid.NewGuid().ToString("N"), "pictures");
            string wanted = Path.Combine(folder, "shot_3.jpg");
            try
            {
                Assert.Equal(wanted, SeldaVioCAM.GetNextAvailableFileName(wanted));
                Assert.True(Directory.Exists(folder));

                File.WriteAllText(Path.Combine(folder, "shot.jpg"), "");
                Assert.Equal(Path.Combine(folder, "shot_0.jpg"), SeldaVioCAM.GetNextAvailableFileName(wanted));

                File.WriteAllText(Path.Combine(folder, "shot_7.jpg"), "");
                File.SetLastWriteTime(Path.Combine(folder, "shot_7.jpg"), DateTime.Now.AddMinutes(1));
                Assert.Equal(Path.Combine(folder, "shot_8.jpg"), SeldaVioCAM.GetNextAvailableFileName(wanted));
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(folder), true);
            }
        }

        [Fact]
        public void EnumDescriptionFallsBackToDefault()
        {
            Assert.Equal("Copy captured image to clipboard as file", SeldaVioCAM.GetEnumDescription(SeldaVioCAM.UserClipboardOption.CopyImageFile));
            Assert.Equal("Connection ready", SeldaVioCAM.GetEnumDescription(MotionCM.Status.Ready));
            Assert.Equal("none", SeldaVioCAM.GetEnumDescription((SeldaVioCAM.UserClipboardOption)42, "none"));
            Assert.Equal("plain", SeldaVioCAM.GetEnumDescription(GPSConvert.Projection.MGA55, "plain"));
        }
    }

    public class CaptureResolutionTests
    {
        private static VideoInfoHeader Header(int width, int height, long avgTimePerFrame)
        {
            return new VideoInfoHeader { AvgTimePerFrame = avgTimePerFrame, BmiHeader = new BitmapInfoHeader { Width = width, Height = height, Size = 40, BitCount = 24 } };
        }

        [Fact]
        public void OrderingIsByAreaThenWidthAndEqualityBySize()
        {
            var list = new List<CaptureResolution> { new CaptureResolution(1920, 1080), new CaptureResolution(640, 480), new CaptureResolution(480, 640), new CaptureResolution(1280, 720) };
            list.Sort();
            Assert.Equal(new[] { "480 x 640", "640 x 480", "1280 x 720", "1920 x 1080" }, list.ConvertAll(r => r.ShortDescription));

            var thirty = new CaptureResolution(Header(640, 480, 333333));
            var five = new CaptureResolution(Header(640, 480, 2000000));
            Assert.Equal(30, thirty.MaxFrameRate);
            Assert.Equal(5, five.MinFrameRate);
            Assert.Equal(0, new CaptureResolution(Header(640, 480, 0)).MaxFrameRate);
            Assert.True(thirty == five);
            Assert.Equal(thirty.GetHashCode(), five.GetHashCode());
            Assert.True(thirty != null);
            Assert.True(null < thirty);
            Assert.True(thirty > null);
            Assert.Equal("Width: 1920, Height: 1080 (16:9)", list[3].ToString());
        }

        [Fact]
        public void DeviceCaptureProbesTheCameraCachesAndReadsBack()
        {
            // DeviceCapture's cache file; a copy that was there before is put back.
            string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SeldaVioCAM", "DeviceSettingsVideo.obj");
            byte[] kept = File.Exists(cache) ? File.ReadAllBytes(cache) : null;
            Directory.CreateDirectory(Path.GetDirectoryName(cache));
            Func<VideoDeviceSettings> start = () => ((DeviceCapture)Activator.CreateInstance(typeof(DeviceCapture), true)).GetVideoDeviceSettings(0);
            try
            {
                // The stand-in camera has no pins and no camera controls: probed to 640x480, then cached.
                File.WriteAllText(cache, "not a cache");
                var probed = start();
                Assert.Equal(0, probed.Version);
                Assert.Equal(new Size(640, 480), probed.AvailableResoutionsCapture[0].Size);
                Assert.False(probed.ZoomSupport || probed.ExposureSupport || probed.FocusSupport);
                Assert.Equal(1, DeviceCapture.Instance.AvailableDevices);
                Assert.Null(DeviceCapture.Instance.GetVideoDeviceSettings(1));

                var read = start();
                Assert.Equal(VideoDeviceSettings.CURRENT_VERSION, read.Version);
                Assert.Equal(new Size(640, 480), read.AvailableResoutionsCaptureReverse[0].Size);
                Assert.Equal(new Size(640, 480), read.AvailableResoutionsPreview[0].Size);
            }
            finally
            {
                File.Delete(cache);
                if (kept != null)
                {
                    File.WriteAllBytes(cache, kept);
                }
            }

            // The wanted size, else the largest, else 640x480.
            var capture = new List<CaptureResolution> { new CaptureResolution(Header(640, 480, 333333)), new CaptureResolution(Header(1280, 720, 666666)) };
            var device = new VideoDeviceSettings(null, capture, 0, capture, 0);
            Assert.Equal(new Size(640, 480), DeviceCapture.GetCaptureResolution(device, new Size(640, 480)).Size);
            Assert.Equal(15, DeviceCapture.GetCaptureResolution(device, new Size(1, 1)).MaxFrameRate);
            Assert.Equal(new Size(640, 480), DeviceCapture.GetCaptureResolution(null, new Size(1, 1)).Size);
        }
    }
}
