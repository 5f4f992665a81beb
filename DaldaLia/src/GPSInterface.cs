/*
 * Reads NMEA text from a serial GPS receiver and turns it into positions. The constructor opens a
 * named port, or with an empty name probes every port for "$GP" output. ReadSerialInterface reads
 * a block of up to 900 characters, reopens the port after repeated failures and passes the text to
 * ParseCOMString. The parser takes the last acceptable $GPGGA, $GPRMC and $GPVTG lines and fills a
 * GPRMCResult. For valid fixes it projects the position to northing/easting and keeps a short tail
 * of recent positions whose mean gives a heading. The tail lists and Direction persist between
 * reads, so a result depends on earlier calls.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Device.Location;
using System.IO;
using System.IO.Ports;

namespace DaldaLia {
  /// <summary>
  /// Owns the serial port and must be disposed to close it; the finalizer path only marks the
  /// object disposed and does not touch the port.
  /// </summary>
  public class GPSInterface : IDisposable {
    #region Protected Fields

    protected static readonly ILog log = log4net.LogManager.GetLogger(typeof(GPSInterface));

    #endregion Protected Fields

    #region Private Fields

    /// <summary>
    /// Tail threshold: a heading is computed once the tail holds more than two earlier positions,
    /// and the tail is capped at three entries.
    /// </summary>
    private const int _AverageSignalToCalcTail = 2;
    private const String GPS_SENTANCE_FIX_DATA = "$GPGGA";
    private const String GPS_SENTANCE_INVALID_SIGNAL_FIX = "0";
    private const String GPS_SENTANCE_LATITUDE_SOUTH = "S";
    /// <summary>
    /// Maximum number of characters taken from the port in one read; a read can hold several lines,
    /// which the parser splits.
    /// </summary>
    private const int GPS_SENTANCE_LENGTH = 900;
    private const String GPS_SENTANCE_LONGITUDE_WEST = "W";
    private const String GPS_SENTANCE_MINIMUM_DATA = "$GPRMC";
    private const String GPS_SENTANCE_TRACK_DATA = "$GPVTG";
    private const String GPS_SENTANCE_VALID = "$GP";
    private const String GPS_SENTANCE_VALID_SIGNAL_MINIMUM = "A";

    private static readonly char[] GPS_SENTANCE_SEP = new char[] {
              ',',
            };

    private bool disposed;

    /// <summary>
    /// Default used when the constructor gets a non-positive baud rate.
    /// </summary>
    private int _baudRate = 4800;
    private String _ComPort = String.Empty;

    /// <summary>
    /// Set by a validated open or by the first parse that sees a GGA or RMC line, and cleared
    /// whenever the port is closed. It gates the immediate reopen-and-reread in
    /// ReadSerialInterface.
    /// </summary>
    private bool _GpsPortFound = false;

    private GPSConvert.Projection _ProjectionSystem;
    /// <summary>
    /// Counts reopen requests; ReOpenSerialPort reopens on every third request, and any non-empty
    /// read resets it.
    /// </summary>
    private int _RetryCounter = 0;
    /// <summary>
    /// Parallel lists of recent distinct valid positions in decimal degrees, oldest first; index i
    /// in both lists is one fix, so they are always added to and trimmed together.
    /// </summary>
    private List<double> _WGS84_Tail_Lat = new List<double>();
    private List<double> _WGS84_Tail_Long = new List<double>();
    private double Altitude;

    // Coordinate Fields
    private double Direction;

    private double Easting;
    private SerialInterface GPSSerialPort;
    private DateTime GPSDateTime = DateTime.MinValue;

    // Calculated Fields
    private double HDOP;

    private double Latitude;
    private double Longitude;
    private double Northing;
    private int NoSatellites;

    // Private fields
    private String ProjectionSystem = "";

    private bool ReadingGPS = false;
    private double Speed;
    private bool ValidSignal;

    #endregion Private Fields

    #region Public Constructors

    /// <summary>
    /// BaudRate must be set before any open because OpenComPort builds the port from it. An empty
    /// name triggers validated auto-detection. A given name is opened without validation and is
    /// kept even if opening fails, so later reads can retry it.
    /// </summary>
    public GPSInterface(String comPort, int baudRate) {
      LoadProjectionSystem();
      BaudRate = baudRate;
      if (String.Empty == comPort) {
        AutoDetectComPort();
      }
      else {
        ComPort = comPort;
        OpenComPort(ComPort, false);
      }
    }

    #endregion Public Constructors

    #region Public Destructors

    ~GPSInterface() {
      Dispose(false);
    }

    #endregion Public Destructors

    #region Public Properties

    public String ComPort {
      get {
        return _ComPort;
      }
      private set {
        _ComPort = value;
      }
    }

    public bool GpsPortFound {
      get {
        return _GpsPortFound;
      }
      private set {
        _GpsPortFound = value;
      }
    }

    #endregion Public Properties

    #region Private Properties

    private int BaudRate {
      get {
        return _baudRate;
      }
      set {
        // Zero or negative values fall back to 4800.
        _baudRate = value > 0 ? value : 4800;
      }
    }

    #endregion Private Properties

    #region Public Methods

    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Returns an empty GPRMCResult, with ValidSignal false, when nothing is read; exceptions from
    /// reading or parsing are logged, not thrown. The ValidSignal field is updated from whatever
    /// result is returned.
    /// </summary>
    public GPRMCResult ReadSerialInterface() {
      log.Debug("start");
      GPRMCResult result = new GPRMCResult();
      if (!ReadingGPS && null != ProjectionSystem) {
        // With no open port, ReOpenSerialPort reopens only on every third request, so the first
        // two reads after a failure return empty results.
        if (null == GPSSerialPort) {
          ReOpenSerialPort();
        }
        String strGPS = null;
        try {
          if (null != GPSSerialPort) {
            strGPS = GPSSerialPort.ReadString(GPS_SENTANCE_LENGTH);
            GPSSerialPort.Flush();
            // An empty read from a port already known to deliver GPS counts as a failure; if this
            // request is the one that reopens, the read is repeated once on the fresh port.
            if (GpsPortFound && String.IsNullOrEmpty(strGPS) && ReOpenSerialPort()) {
              strGPS = GPSSerialPort.ReadString(GPS_SENTANCE_LENGTH);
              GPSSerialPort.Flush();
            }
          }

          if (!String.IsNullOrEmpty(strGPS)) {
            // A successful read restarts the count of reopen requests.
            _RetryCounter = 0;

            result = ParseCOMString(strGPS);
            // A port opened without validation, whether from an explicit name or a reopen, becomes
            // known only once a GGA or RMC line is parsed.
            if (!GpsPortFound) {
              GpsPortFound = result.AnySignal;
            }
          }
        }
        catch (Exception ex) {
          log.Error("We have an error reading serial port", ex);
        }

        ReadingGPS = false;
      }
      ValidSignal = result.ValidSignal;
      log.Debug("done");
      return result;
    }

    #endregion Public Methods

    #region Protected Methods

    /// <summary>
    /// Only the first call does any work; disposing true closes the port, while false only sets the
    /// flag.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
      if (!this.disposed) {
        if (disposing) {
          log.Debug("start");
          CloseSerialPort();
          log.Debug("done");
        }
        disposed = true;
      }
    }

    #endregion Protected Methods

    #region Private Methods

    /// <summary>
    /// Tries ports in the order GetPortNames returns them and keeps the first whose output contains
    /// "$GP"; OpenComPort closes each rejected candidate. If none matches, _ComPort stays empty, so
    /// ReOpenSerialPort never retries.
    /// </summary>
    private bool AutoDetectComPort() {
      log.Debug("start");
      bool result = false;

      try {
        foreach (string curPort in SerialPort.GetPortNames()) {
          if (OpenComPort(curPort, true)) {
            _ComPort = curPort;
            result = true;
            break;
          }
        }
      }
      catch (Exception ex) {
        log.Error("Cannot AutoDetectComPort", ex);
      }
      log.DebugFormat("done detected:{0} _ComPort:{1}", result, _ComPort);
      return result;
    }

    /// <summary>
    /// Clears both flags even when no port is open. The port reference is nulled even if Flush or
    /// Dispose throws, so the next open starts from no port.
    /// </summary>
    private void CloseSerialPort() {
      log.Debug("start");
      GpsPortFound = false;
      ReadingGPS = false;

      if (null != this.GPSSerialPort) {
        log.Debug("close serial port");
        try {
          GPSSerialPort.Flush();
          GPSSerialPort.Dispose();
        }
        catch (Exception ex) {
          log.Error("Cannot close serial port", ex);
        }
        finally {
          GPSSerialPort = null;
        }
      }
      log.Debug("done");
    }

    /// <summary>
    /// Takes the first six characters of an NMEA time field, e.g. "123519.00" gives "12:35:19";
    /// input shorter than six characters gives an empty string.
    /// </summary>
    private String ConvertDateTime(String str) {
      String result = String.Empty;
      char[] sep = str.ToCharArray();
      if (6 <= sep.Length) {
        result = String.Format("{0}{1}:{2}{3}:{4}{5}", sep[0], sep[1], sep[2], sep[3], sep[4], sep[5]);
      }
      return result;
    }

    /// <summary>
    /// NMEA writes whole degrees followed by two-digit minutes, so the split falls two characters
    /// before the decimal point. Example: "4807.038" gives 48 + 7.038/60 = 48.1173, and "01131.000"
    /// gives 11 + 31/60 = 11.5167. Empty input or a failed parse gives 0. Input without a decimal
    /// point, or with fewer than two characters before it, makes Substring throw; the exception
    /// reaches the catch in ReadSerialInterface. The caller applies the hemisphere sign.
    /// </summary>
    private double ConvertDegreeMinute(String str) {
      double result = 0;
      if (!String.IsNullOrWhiteSpace(str)) {
        int div = str.IndexOf('.') - 2;
        double min = 0;
        if (double.TryParse(str.Substring(div), out min) && double.TryParse(str.Substring(0, div), out result)) {
          min /= 60;
          result += min;
        }
      }
      return result;
    }

    /// <summary>
    /// Sets the MGA55 projection twice: as the enum passed to GPSConvert.geod_tm, and as the name
    /// that ReadSerialInterface requires to be non-null.
    /// </summary>
    private void LoadProjectionSystem() {
      _ProjectionSystem = GPSConvert.Projection.MGA55;
      ProjectionSystem = "MGA55";
    }

    /// <summary>
    /// Always closes the current port first, which also clears GpsPortFound; the "\\.\" prefix is
    /// the Win32 device-namespace form of the port name. With validation, one read must contain
    /// "$GP" or the port is closed again; without it, any open port counts. On failure no port is
    /// left open and false is returned.
    /// </summary>
    private bool OpenComPort(String comPort, bool validateOutput) {
      log.DebugFormat("start {0}", comPort);
      bool result = false;
      CloseSerialPort();
      try {
        GPSSerialPort = new SerialInterface(
                  @"\\.\" + comPort,
                  BaudRate, SerialInterface.StopBits.One, SerialInterface.Parity.None
                  );
        if (null == GPSSerialPort) {
          log.InfoFormat("Cannot initialise SerialInterface for port {0}", comPort);
        }
        else if (GPSSerialPort.Open()) {
          if (validateOutput) {
            string sentence = GPSSerialPort.ReadString(GPS_SENTANCE_LENGTH);
            GPSSerialPort.Flush();
            if (String.IsNullOrEmpty(sentence) || 0 > sentence.IndexOf(GPS_SENTANCE_VALID)) {
              log.DebugFormat("Not a GPS string {0} on port {1}", sentence, comPort);
              CloseSerialPort();
            }
            else {
              GpsPortFound = true;
              result = true;
            }
          }
          else {
            result = true; // The port is open, but unsure if it is correct
          }
        }
        else {
          log.DebugFormat("Cannot open port {0}", comPort);
          CloseSerialPort();
        }
      }
      catch (Exception ex) {
        CloseSerialPort();
        log.Error("Cannot open COM port " + comPort, ex);
      }
      log.DebugFormat("done {0}", result);
      return result;
    }

    /// <summary>
    /// Scans every line, and for each sentence type the last acceptable line wins. GGA supplies
    /// time, position, fix quality, satellites, HDOP and altitude; heading and speed come from VTG
    /// if present, otherwise from RMC. Without a usable GGA line, RMC alone supplies time,
    /// validity, position, speed and heading.
    /// </summary>
    private GPRMCResult ParseCOMString(String gpsStr) {
      log.Debug("start");
      GPRMCResult result = new GPRMCResult();
      result.RAW = gpsStr;
      StringReader strReader = new StringReader(gpsStr);
      String[] GPS_Sentance_Fix = null;
      String[] GPS_Sentance_Minimum = null;
      String[] GPS_Sentance_Track = null;
      String strLine = null;
      bool process = false;
      while (null != (strLine = strReader.ReadLine())) {
        if (strLine.StartsWith(GPS_SENTANCE_FIX_DATA)) {
          result.AnySignal = true;

          // Counts empty fields by comparing split lengths with and without RemoveEmptyEntries;
          // e.g. a 15-field line with two empty fields gives 13 + 2 >= 15 and is accepted, while
          // three empty fields are rejected. RMC and VTG lines below must have none. AnySignal is
          // set even for rejected lines.
          if (strLine.Split(GPS_SENTANCE_SEP, StringSplitOptions.RemoveEmptyEntries).Length + 2 >= strLine.Split(GPS_SENTANCE_SEP).Length) {
            GPS_Sentance_Fix = strLine.Split(GPS_SENTANCE_SEP);
            process = true;
          }
        }
        else if (strLine.StartsWith(GPS_SENTANCE_MINIMUM_DATA)) {
          result.AnySignal = true;

          if (strLine.Split(GPS_SENTANCE_SEP, StringSplitOptions.RemoveEmptyEntries).Length == strLine.Split(GPS_SENTANCE_SEP).Length) {
            GPS_Sentance_Minimum = strLine.Split(GPS_SENTANCE_SEP);
            process = true;
          }
        }
        else if (strLine.StartsWith(GPS_SENTANCE_TRACK_DATA)) {
          if (strLine.Split(GPS_SENTANCE_SEP, StringSplitOptions.RemoveEmptyEntries).Length == strLine.Split(GPS_SENTANCE_SEP).Length) {
            GPS_Sentance_Track = strLine.Split(GPS_SENTANCE_SEP);
          }
        }
      }
      if (process) {
        // Reads fields 1 to 9 (time, latitude, hemisphere, longitude, hemisphere, fix quality,
        // satellites, HDOP, altitude), so at least ten fields are required; fix quality "0" means
        // no fix.
        if (null != GPS_Sentance_Fix && 9 < GPS_Sentance_Fix.Length) {
          int offset = 1;
          result.UTC = ConvertDateTime(GPS_Sentance_Fix[offset++]);
          result.Latitude = ConvertDegreeMinute(GPS_Sentance_Fix[offset++]);
          if (GPS_SENTANCE_LATITUDE_SOUTH.Equals(GPS_Sentance_Fix[offset++])) {
            result.Latitude *= -1;
          }
          result.Longitude = ConvertDegreeMinute(GPS_Sentance_Fix[offset++]);
          if (GPS_SENTANCE_LONGITUDE_WEST.Equals(GPS_Sentance_Fix[offset++])) {
            result.Longitude *= -1;
          }
          result.ValidSignal = !GPS_SENTANCE_INVALID_SIGNAL_FIX.Equals(GPS_Sentance_Fix[offset++]);
          int.TryParse(GPS_Sentance_Fix[offset++], out result.NoSatellites);
          double.TryParse(GPS_Sentance_Fix[offset++], out result.HDOP);
          double.TryParse(GPS_Sentance_Fix[offset++], out result.Altitude);
          offset++; // Height above geoid
          // VTG: field 1 is the heading, which is marked magnetic when field 2 is "M", and field 5
          // is the speed.
          if (null != GPS_Sentance_Track && 5 < GPS_Sentance_Track.Length) {
            if (double.TryParse(GPS_Sentance_Track[1], out result.Direction) &&
                "M".Equals(GPS_Sentance_Track[2])) {
              result.DirectionRef = ExifLibrary.GPSDirectionRef.MagneticDirection;
            }
            double.TryParse(GPS_Sentance_Track[5], out result.Speed);
          }
          else if (null != GPS_Sentance_Minimum && 10 < GPS_Sentance_Minimum.Length) {
            double.TryParse(GPS_Sentance_Minimum[8], out result.Direction);
            double.TryParse(GPS_Sentance_Minimum[7], out result.Speed);
          }
        }
        else if (null != GPS_Sentance_Minimum) {
          if (10 < GPS_Sentance_Minimum.Length) {
            int offset = 1;
            result.UTC = ConvertDateTime(GPS_Sentance_Minimum[offset++]);
            result.ValidSignal = GPS_SENTANCE_VALID_SIGNAL_MINIMUM.Equals(GPS_Sentance_Minimum[offset++]);
            result.Latitude = ConvertDegreeMinute(GPS_Sentance_Minimum[offset++]);
            if (GPS_SENTANCE_LATITUDE_SOUTH.Equals(GPS_Sentance_Minimum[offset++])) {
              result.Latitude *= -1;
            }
            result.Longitude = ConvertDegreeMinute(GPS_Sentance_Minimum[offset++]);
            if (GPS_SENTANCE_LONGITUDE_WEST.Equals(GPS_Sentance_Minimum[offset++])) {
              result.Longitude *= -1;
            }
            double.TryParse(GPS_Sentance_Minimum[offset++], out result.Speed);
            double.TryParse(GPS_Sentance_Minimum[offset++], out result.Direction);
          }
        }
        try {
          // Only valid fixes update the stored position, projection and tail; invalid ones return
          // the parsed values with northing and easting left at 0.
          if (result.ValidSignal) {
            // Coordinate Fields
            GPSDateTime = DateTime.Now;
            Latitude = result.Latitude;
            Longitude = result.Longitude;
            Speed = result.Speed;
            NoSatellites = result.NoSatellites;
            HDOP = result.HDOP;
            Altitude = result.Altitude;

            GPSConvert.geod_tm(_ProjectionSystem, Latitude, Longitude, ref Northing, ref Easting);
            result.Northing = Northing;
            result.Easting = Easting;
            // The first valid fix seeds the tail so the distance check below has an entry to
            // compare against.
            if (0 == _WGS84_Tail_Lat.Count) {
              _WGS84_Tail_Lat.Add(Latitude);
              _WGS84_Tail_Long.Add(Longitude);
            }
            // Runs once the tail holds three earlier positions. Their mean is compared with the
            // current fix, which is added afterwards. Each loop starts from element 0 and adds the
            // rest, so dividing by Count gives the plain mean.
            if (_WGS84_Tail_Lat.Count > _AverageSignalToCalcTail) {
              double Lat = _WGS84_Tail_Lat[0];
              double Long = _WGS84_Tail_Long[0];

              int count = 0;
              foreach (double cur in _WGS84_Tail_Lat) {
                if (0 < count++) {
                  Lat += cur;
                }
              }
              count = 0;
              foreach (double cur in _WGS84_Tail_Long) {
                if (0 < count++) {
                  Long += cur;
                }
              }

              Lat /= _WGS84_Tail_Lat.Count;
              Long /= _WGS84_Tail_Long.Count;

              // The vector points from the current fix to the tail average, against the travel, and
              // the result is a compass bearing of the travel. Example: dX = -1, dY = -1 (tail to
              // the south-west) gives atan2(-1, 1) = -45 degrees, plus 90 gives 45 (north-east).
              double dX = Long - Longitude;
              double dY = Lat - Latitude;

              if (0 != dX) {
                Direction = Math.Atan2(dY, -dX) * (180 / Math.PI);
              }
              else if (0 < dY) {
                Direction = 90;
              }
              else if (0 > dY) {
                Direction = -90;
              }
              else {
                Direction = 0;
              }

              // After the shift, wrapping keeps the bearing in the range 0 up to 360; e.g. an
              // atan2 result of -135 becomes -45 and then 315.
              Direction += 90;

              if (Direction < 0) {
                Direction += 360;
              }
              else if (Direction >= 360) {
                Direction -= 360;
              }
              // Projects the tail mean, the point the heading is measured from, into the same grid
              // as the current fix.
              GPSConvert.geod_tm(_ProjectionSystem, Lat, Long, ref result.TailNorthing, ref result.TailEasting);
            }
            // The computed heading replaces the parsed one only when the sentence reported a
            // non-zero heading. Direction may still hold an earlier read's value when no heading
            // was computed this time.
            if (0 != result.Direction) {
              result.Direction = Direction;
            }
            
            // Remove the oldest
            int currPos = _WGS84_Tail_Lat.Count - 1;
            // A position enters the tail only if it moved more than 0.00005 degrees (about 5.5 m
            // of latitude) from the newest entry, so a stationary receiver does not refill the
            // tail. With three entries the oldest is dropped first, capping the tail at three.
            if ((Math.Abs(Latitude - _WGS84_Tail_Lat[currPos]) > 0.00005) ||
                (Math.Abs(Longitude - _WGS84_Tail_Long[currPos]) > 0.00005)) {
              if (currPos >= _AverageSignalToCalcTail) {
                _WGS84_Tail_Lat.RemoveAt(0);
                _WGS84_Tail_Long.RemoveAt(0);
              }
              // Add the latest to the end
              _WGS84_Tail_Lat.Add(Latitude);
              _WGS84_Tail_Long.Add(Longitude);
            }
          }
        }
        catch (Exception ex) {
          log.Error("Cannot parse COM entry: " + gpsStr, ex);
        }
      }
      log.Debug("done");
      return result;
    }

    /// <summary>
    /// Reopens the remembered port without validation only on every third request, and other
    /// requests just count. Returns true only when that reopen succeeded.
    /// </summary>
    private bool ReOpenSerialPort() {
      log.Debug("start");
      bool result = false;
      if (!String.IsNullOrWhiteSpace(_ComPort)) {
        _RetryCounter++;
        if (3 <= _RetryCounter) {
          _RetryCounter = 0;
          result = OpenComPort(_ComPort, false);
        }
        else {
          log.DebugFormat("Retry counter {0}", _RetryCounter);
        }
      }
      log.DebugFormat("done {0}", result);
      return result;
    }

    #endregion Private Methods

    #region Private Types

    /// <summary>
    /// Holds one parse. AnySignal means a GGA or RMC line was seen, and ValidSignal that it
    /// reported a fix. Northing and Easting stay 0 unless the fix was valid, and the tail values
    /// stay 0 unless a heading was computed. DirectionRef stays TrueDirection unless VTG marks the
    /// heading magnetic.
    /// </summary>
    public class GPRMCResult {
      #region Public Fields

      public double Altitude;
      public double Course;
      public String ComPort = String.Empty;
      public double Direction;
      public ExifLibrary.GPSDirectionRef DirectionRef = ExifLibrary.GPSDirectionRef.TrueDirection;
      public double Easting;
      public double HDOP;
      public double Latitude;
      public double Longitude;
      public double Northing;
      public int NoSatellites;
      public String RAW = String.Empty;
      public double Speed;
      public double TailEasting;
      public double TailNorthing;
      public String UTC = String.Empty;
      public bool ValidSignal;
      public bool AnySignal;

      #endregion Public Fields
    }

    #endregion Private Types
  }
}
