using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using ExifLibrary;
using GeoUtility.GeoSystem.MapService.Info;

namespace DaldaLia
{
    /// <summary>
    /// One GPS position as every source makes it (serial NMEA, the connection manager, the location
    /// service): the text the program prints, the map links and the EXIF values written into
    /// pictures. Latitude and longitude are signed degrees, south and west negative.
    /// </summary>
    public class GeoCoordinate
    {
        /// <summary>
        /// The position texts; the number is what GPSOutputFormat stores, 1 by default.
        /// </summary>
        public enum OutputFormat
        {
            [Description("Decimal degrees (-27.468110, 153.028090)")]
            DecimalDegrees = 0,

            [Description("Degrees, minutes and seconds (27°28'5.20\"S 153°1'41.12\"E)")]
            DegreesMinutesSeconds = 1,

            [Description("Degrees and decimal minutes (27°28.0866'S 153°1.6854'E)")]
            DegreesDecimalMinutes = 2,
        }

        private readonly double altitude;
        private readonly double direction;
        private readonly GPSDirectionRef directionRef;
        private readonly double hdop;
        private readonly double latitude;
        private readonly double longitude;
        private readonly byte measurementMode;
        private readonly int satellites;
        private readonly double speed;
        private readonly string utc;

        /// <summary>
        /// A fix in degrees, altitude in metres, speed, direction in degrees, the UTC time of day
        /// as "hh:mm:ss", the satellites used and the HDOP. An unknown (NaN) value counts as 0; a
        /// known altitude other than 0 makes it a 3-D fix.
        /// </summary>
        public GeoCoordinate(double latitude, double longitude, double altitude, double speed, double direction, GPSDirectionRef directionRef, string utc, int satellites, double hdop)
        {
            this.latitude = latitude;
            this.longitude = longitude;
            this.altitude = double.IsNaN(altitude) ? 0 : altitude;
            this.speed = double.IsNaN(speed) ? 0 : speed;
            this.direction = double.IsNaN(direction) ? 0 : direction;
            this.directionRef = directionRef;
            this.utc = utc ?? string.Empty;
            this.satellites = satellites;
            this.hdop = double.IsNaN(hdop) ? 0 : hdop;
            measurementMode = (byte)(0 != this.altitude ? '3' : '2');
        }

        /// <summary>
        /// A fix as the connection manager reports it: whole degrees (a negative number, carried in
        /// the unsigned value, for south and west), minutes in ten-thousandths, elevation in metres,
        /// speed, heading in degrees, the last good fix in seconds since midnight UTC, the fix status
        /// (2 = 2-D, 3 = 3-D), the satellites in range and acquired, and the HDOP in tenths.
        /// </summary>
        public GeoCoordinate(uint latitudeDegrees, uint latitudeMinutes, uint longitudeDegrees, uint longitudeMinutes, uint elevation, uint speed, uint heading,
            GPSDirectionRef directionRef, uint lastGoodFix, uint status, uint satellitesInRange, uint satellitesAcquired, uint hdop)
            : this(ToDegrees(latitudeDegrees, latitudeMinutes), ToDegrees(longitudeDegrees, longitudeMinutes), elevation, speed, heading, directionRef,
                  TimeSpan.FromSeconds(lastGoodFix % 86400).ToString(@"hh\:mm\:ss"), (int)satellitesAcquired, hdop / 10d)
        {
            measurementMode = (byte)(3 == status ? '3' : '2');
        }

        /// <summary>
        /// False once a newer reading brought no fix: the position is then the last one known.
        /// </summary>
        public bool ActivePosition { get; set; } = true;

        /// <summary>EXIF RATIONAL degrees, minutes and seconds of the latitude, without sign.</summary>
        public byte[] Latitude => DegreesMinutesSeconds(latitude);

        /// <summary>EXIF RATIONAL degrees, minutes and seconds of the longitude, without sign.</summary>
        public byte[] Longitude => DegreesMinutesSeconds(longitude);

        /// <summary>0 above sea level, 1 below.</summary>
        public byte GetAltitudeRef()
        {
            return((byte)(altitude < 0 ? 1 : 0));
        }

        public byte[] GetAltitude()
        {
            return(Rationals(Math.Abs(altitude)));
        }

        /// <summary>HDOP as one RATIONAL.</summary>
        public byte[] GetDegreeOfPrecision()
        {
            return(Rationals(hdop));
        }

        public byte[] GetDirection()
        {
            return(Rationals(direction));
        }

        /// <summary>'T' true north or 'M' magnetic north.</summary>
        public byte GetDirectionRef()
        {
            return((byte)(GPSDirectionRef.MagneticDirection == directionRef ? 'M' : 'T'));
        }

        /// <summary>Hours, minutes and seconds (UTC) of the fix; 0, 0, 0 when the time is unknown.</summary>
        public byte[] GetLastGoodFixTime()
        {
            TimeSpan time;
            if(!TimeSpan.TryParseExact(utc, @"hh\:mm\:ss", CultureInfo.InvariantCulture, out time))
            {
                time = TimeSpan.Zero;
            }
            return(Rationals(time.Hours, time.Minutes, time.Seconds));
        }

        public byte GetLatitudeRef()
        {
            return((byte)(latitude < 0 ? 'S' : 'N'));
        }

        public byte GetLongitudeRef()
        {
            return((byte)(longitude < 0 ? 'W' : 'E'));
        }

        /// <summary>'2' for a 2-D fix, '3' for a 3-D fix.</summary>
        public byte GetMeasurementMode()
        {
            return(measurementMode);
        }

        /// <summary>'A' while the position is current, 'V' once it is stale.</summary>
        public byte GetPositionStatus()
        {
            return((byte)(ActivePosition ? 'A' : 'V'));
        }

        /// <summary>The number of satellites used, as NUL-terminated ASCII.</summary>
        public byte[] GetSatelliteInfo()
        {
            return(Encoding.ASCII.GetBytes(satellites.ToString(CultureInfo.InvariantCulture) + "\0"));
        }

        public byte[] GetSpeed()
        {
            return(Rationals(speed));
        }

        /// <summary>'K': kilometres per hour.</summary>
        public byte GetSpeedRef()
        {
            return((byte)'K');
        }

        /// <summary>
        /// A link that shows the position on the map service.
        /// </summary>
        public string GetUrl(MapServer mapServer)
        {
            string lat = latitude.ToString("0.######", CultureInfo.InvariantCulture);
            string lon = longitude.ToString("0.######", CultureInfo.InvariantCulture);
            switch(mapServer)
            {
                case MapServer.VirtualEarth:
                    return($"https://www.bing.com/maps?cp={lat}~{lon}&lvl=16&sp=point.{lat}_{lon}");

                case MapServer.YahooMaps:
                    return($"https://maps.yahoo.com/#lat={lat}&lon={lon}&zoom=16");

                default:
                    return($"https://maps.google.com/maps?q={lat},{lon}");
            }
        }

        public override string ToString()
        {
            return(ToString(OutputFormat.DegreesMinutesSeconds));
        }

        public string ToString(OutputFormat format)
        {
            switch(format)
            {
                case OutputFormat.DecimalDegrees:
                    return(string.Format(CultureInfo.InvariantCulture, "{0:0.000000}, {1:0.000000}", latitude, longitude));

                case OutputFormat.DegreesDecimalMinutes:
                    return($"{FormatDegreesMinutes(latitude, false)}{(char)GetLatitudeRef()} {FormatDegreesMinutes(longitude, false)}{(char)GetLongitudeRef()}");

                default:
                    return($"{FormatDegreesMinutes(latitude, true)}{(char)GetLatitudeRef()} {FormatDegreesMinutes(longitude, true)}{(char)GetLongitudeRef()}");
            }
        }

        /// <summary>
        /// Speed, direction and altitude, e.g. "12.5 km/h 270° T, altitude 35 m".
        /// </summary>
        public string TrackingInfo()
        {
            return(string.Format(CultureInfo.InvariantCulture, "{0:0.#} km/h {1:0}° {2}, altitude {3:0} m", speed, direction, (char)GetDirectionRef(), altitude));
        }

        private static byte[] DegreesMinutesSeconds(double degrees)
        {
            SplitDegrees(degrees, 4, out int whole, out int minutes, out double seconds);
            return(Rationals(whole, minutes, seconds));
        }

        /// <summary>
        /// Rounds to the precision shown before it splits, so a value that rounds up carries into
        /// the minutes and degrees instead of showing 60.
        /// </summary>
        private static string FormatDegreesMinutes(double degrees, bool withSeconds)
        {
            if(withSeconds)
            {
                SplitDegrees(degrees, 2, out int whole, out int minutes, out double seconds);
                return(string.Format(CultureInfo.InvariantCulture, "{0}°{1}'{2:0.00}\"", whole, minutes, seconds));
            }
            double totalMinutes = Math.Round(Math.Abs(degrees) * 60, 4);
            int wholeDegrees = (int)(totalMinutes / 60);
            return(string.Format(CultureInfo.InvariantCulture, "{0}°{1:0.0000}'", wholeDegrees, totalMinutes - wholeDegrees * 60d));
        }

        /// <summary>
        /// Each value as an unsigned RATIONAL, numerator over 10000 (whole numbers over 1).
        /// </summary>
        private static byte[] Rationals(params double[] values)
        {
            using(MemoryStream stream = new MemoryStream())
            using(BinaryWriter writer = new BinaryWriter(stream))
            {
                foreach(double value in values)
                {
                    uint denominator = Math.Floor(value)==value ? 1u : 10000u;
                    writer.Write((uint)Math.Round(Math.Abs(value) * denominator));
                    writer.Write(denominator);
                }
                writer.Flush();
                return(stream.ToArray());
            }
        }

        /// <summary>
        /// Splits the absolute value into whole degrees, whole minutes and seconds rounded to the
        /// given decimals; seconds that round up to 60 carry into the minutes.
        /// </summary>
        private static void SplitDegrees(double degrees, int decimals, out int whole, out int minutes, out double seconds)
        {
            double totalSeconds = Math.Round(Math.Abs(degrees) * 3600, decimals);
            whole = (int)(totalSeconds / 3600);
            minutes = (int)((totalSeconds - whole * 3600d) / 60);
            seconds = Math.Round(totalSeconds - whole * 3600d - minutes * 60d, decimals);
        }

        private static double ToDegrees(uint degrees, uint minutes)
        {
            int signedDegrees = unchecked((int)degrees);
            double value = Math.Abs(signedDegrees) + minutes / 10000d / 60d;
            return(signedDegrees < 0 ? -value : value);
        }
    }
}
