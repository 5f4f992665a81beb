/*
 * Obtains GPS fixes through the native MCMAPI interface of Motion hardware. The constructor checks
 * the BIOS manufacturer in the registry and opens a connection only on matching hardware.
 * ProcessConnection is then polled: it reopens a failed or closed connection and maps the native
 * GPS status onto Status. It returns a GeoCoordinate only on a 2D or 3D fix, and otherwise starts
 * the GPS. Dispose stops the GPS if this object started it and closes the connection. Status
 * values are ordered, so comparisons against Closed and Open decide what each step may do.
 */
using System;
using Microsoft.Win32;
using System.ComponentModel;

using log4net;

namespace DaldaLia {
  public class MotionCM :IDisposable {
    #region Protected Fields

    protected static readonly ILog log = log4net.LogManager.GetLogger(typeof(MotionCM));

    #endregion Protected Fields

    #region Private Fields

    private const string REG_KEY = @"HKEY_LOCAL_MACHINE\Hardware\DESCRIPTION\System\BIOS";
    private const string REG_NAME = @"SystemManufacturer";
    private const string REG_VALUE_PREFIX = "Motion";
    /// <summary>
    /// Native return codes: 0 means failure, 1 means success.
    /// </summary>
    private const uint RESULT_FAIL = 0;
    private const uint RESULT_SUCCESS = 1;

    /// <summary>
    /// Filled by MCMAPI_GetVersion when a connection opens and shown in ConnectionStatus.
    /// </summary>
    private uint Version;

    #endregion Private Fields

    #region Public Constructors

    /// <summary>
    /// On other hardware the status is NonMotion, and neither this constructor nor
    /// ProcessConnection makes any native call afterwards.
    /// </summary>
    public MotionCM() {
      // Test for MotionCM
      log.Debug("start");
      if (IsMotionCMInstalled()) {
        CurrentStatus = OpenConnection();
      }
      else {
        CurrentStatus = Status.NonMotion;
      }
      GpsStartedManually = false;
      log.DebugFormat("done {0}", CurrentStatus);
    }

    #endregion Public Constructors

    #region Public Destructors

    /// <summary>
    /// Runs the same cleanup as Dispose, including the native close.
    /// </summary>
    ~MotionCM() {
      Dispose();
    }

    #endregion Public Destructors

    #region Public Enums
    /// <summary>
    /// Negative values are failure states, Closed is zero, and higher values are further along.
    /// IsAvailable, CloseConnection, StopGps and ProcessConnection depend on this order.
    /// </summary>
    public enum Status :int {
      [Description("MotionCM not found on this machine")]
      NonMotion = -3,
      [Description("MotionCM is not available installed")]
      NotAvailable = -2,
      [Description("MotionCM not running")]
      OpenFailed = -1,
      [Description("Connection closed")]
      Closed = 0,
      [Description("Connection open")]
      Open = 1,
      [Description("Connection ready")]
      Ready = 2,
      [Description("GPS Started - Acquiring Satellites")]
      GpsStartedAcquiring = 3,
      [Description("2D Fix Active")]
      GpsStarted2DFix = 4,
      [Description("3D Fix Active")]
      GpsStarted3DFix = 5
    };

    #endregion Public Enums

    #region Public Properties

    public string ConnectionStatus {
      get {
        return SeldaVioCAM.GetEnumDescription(CurrentStatus, "MotionCM version: " + Version.ToString());
      }
    }

    public Status CurrentStatus { get; private set; }

    /// <summary>
    /// True for Closed and every state above it; a closed connection still counts as available
    /// because ProcessConnection reopens it.
    /// </summary>
    public bool IsAvailable {
      get {
        return Status.Closed <= CurrentStatus;
      }
    }

    #endregion Public Properties

    #region Private Properties

    /// <summary>
    /// Set only when StartGps succeeds, so Dispose stops only a GPS this object started.
    /// </summary>
    private bool GpsStartedManually { get; set; }

    #endregion Private Properties

    #region Public Methods
    /// <summary>
    /// Registry.GetValue gives null for a missing key or value, and the cast gives null for a
    /// non-string value; both mean not installed. Otherwise the manufacturer text must start with
    /// "Motion".
    /// </summary>
    public static bool IsMotionCMInstalled() {
      var value = Registry.GetValue(REG_KEY, REG_NAME, null) as string;

      if (value == null) {
        return false;
      }
      return !String.IsNullOrEmpty(value) && value.StartsWith(REG_VALUE_PREFIX);
    }

    /// <summary>
    /// Safe to repeat: the close runs only while the status is above Closed, and StopGps acts only
    /// while the connection is open.
    /// </summary>
    public void Dispose() {
      log.Debug("start");
      if (GpsStartedManually) {
        StopGps();
      }
      CloseConnection();
      log.Debug("done");
    }

    public GeoCoordinate ProcessConnection() {
      log.Debug("start");
      GeoCoordinate result = null;

      // Ensure correct connection status.
      if (Status.OpenFailed == CurrentStatus || Status.Closed == CurrentStatus) {
        CurrentStatus = OpenConnection();
      }

      // NotAvailable and NonMotion are never retried; only an opened connection that reports an
      // active data call is queried.
      if (Status.Closed < CurrentStatus && IsMotionCMAvailable()) {
        uint uStatus = 0;
        // The return code is not checked. A status outside 1 to 3, such as the initial 0 left
        // unchanged, falls to the default branch.
        NativeMethods.MCMAPI_GetGpsStatus(ref uStatus);
        log.DebugFormat("GpsStatus {0}", uStatus);
        // Ensure GPS status is functioning
        switch (uStatus) {
          case 1: // Acquiring satellites
            // Do not process as GPS not ready
            CurrentStatus = Status.GpsStartedAcquiring;
            break;

          case 2: // 2D fix
            CurrentStatus = Status.GpsStarted2DFix;
            result = GetCoordinate(uStatus);
            break;

          case 3: // 3D fix
            CurrentStatus = Status.GpsStarted3DFix;
            result = GetCoordinate(uStatus);
            break;

          // Any other status asks the native side to start the GPS; CurrentStatus keeps its value
          // and null is returned.
          default:
            StartGps();
            break;
        }
      }
      log.DebugFormat("done {0}", ConnectionStatus);
      return result;
    }

    #endregion Public Methods

    #region Private Methods

    /// <summary>
    /// A failing native close is logged and the state still becomes Closed, so the next
    /// ProcessConnection reopens.
    /// </summary>
    private void CloseConnection() {
      log.DebugFormat("start {0}", CurrentStatus);
      if (Status.Closed < CurrentStatus) {
        log.Info("Closing connection");
        try {
          NativeMethods.MCMAPI_Close();
        }
        catch (Exception ex) {
          log.Warn("Could not close connection", ex);
        }
        CurrentStatus = Status.Closed;
      }
      log.DebugFormat("done {0}", CurrentStatus);
    }

    /// <summary>
    /// Getter return codes are not checked, so a value a native call does not set stays 0. Any
    /// exception, from the native calls or the GeoCoordinate constructor, gives null.
    /// </summary>
    private GeoCoordinate GetCoordinate(uint uStatus) {
      log.Debug("start");
      GeoCoordinate result = null;
      try {
        // Get required elements
        uint uLatDeg = 0;
        uint uLatMin = 0;
        uint uLonDeg = 0;
        uint uLonMin = 0;
        // Other values
        uint uEle = 0;
        uint uSpd = 0;
        uint uHead = 0;
        uint uLastGoodFix = 0;
        uint uSatInRange = 0;
        uint uSatAcq = 0;
        uint uHDOP = 0;
        NativeMethods.MCMAPI_GetGpsLatitudeDegrees(ref uLatDeg);
        NativeMethods.MCMAPI_GetGpsLatitudeMinutes(ref uLatMin);
        NativeMethods.MCMAPI_GetGpsLongitudeDegrees(ref uLonDeg);
        NativeMethods.MCMAPI_GetGpsLongitudeMinutes(ref uLonMin);
        NativeMethods.MCMAPI_GetGpsElevation(ref uEle);
        NativeMethods.MCMAPI_GetGpsSpeed(ref uSpd);
        NativeMethods.MCMAPI_GetGpsHeading(ref uHead);
        NativeMethods.MCMAPI_GetGpsLastGoodFixTime(ref uLastGoodFix);
        NativeMethods.MCMAPI_GetGpsSatsInRange(ref uSatInRange);
        NativeMethods.MCMAPI_GetGpsSatsAcquired(ref uSatAcq);
        NativeMethods.MCMAPI_GetGpsHDOP(ref uHDOP);

        // Convert values into coordinate
        result = new GeoCoordinate(uLatDeg, uLatMin, uLonDeg, uLonMin, uEle, uSpd, uHead, ExifLibrary.GPSDirectionRef.TrueDirection, uLastGoodFix, uStatus, uSatInRange, uSatAcq, uHDOP);
      }
      catch (Exception ex) {
        log.Warn("Cannot create coordinates", ex);
      }
      log.DebugFormat("done {0}", result);
      return result;
    }

    /// <summary>
    /// A failed call is treated as status 0; both 0 and 0xFF count as unavailable.
    /// </summary>
    private bool IsMotionCMAvailable() {
      log.Debug("start");
      uint uStatus = 0;
      if (RESULT_FAIL == NativeMethods.MCMAPI_GetDataCallStatus(ref uStatus)) {
        uStatus = 0;
      }
      log.DebugFormat("done {0}", uStatus);
      return (0 != uStatus) && (0xFF != uStatus);
    }

    /// <summary>
    /// A failed open returns OpenFailed, which ProcessConnection retries. An exception returns
    /// NotAvailable, which is never retried.
    /// </summary>
    private Status OpenConnection() {
      log.Debug("start");
      Status result;
      uint uStatus = 0;

      try {
        if (RESULT_FAIL == NativeMethods.MCMAPI_Open(ref uStatus)) {
          result = Status.OpenFailed;
        }
        else {
          result = Status.Open;
          NativeMethods.MCMAPI_GetVersion(ref Version);
          log.InfoFormat("Connection open, version: {0}", Version);
        }
      }
      catch (Exception ex) {
        result = Status.NotAvailable;
        log.Warn("Cannot prepare MotionCM connection", ex);
      }
      log.DebugFormat("done {0}", result);
      return result;
    }

    private bool StartGps() {
      log.Debug("start");
      bool result = false;
      if (RESULT_SUCCESS == NativeMethods.MCMAPI_GpsStart()) {
        result = true;
        GpsStartedManually = true;
      }
      log.DebugFormat("done {0}", result);
      return result;
    }

    private bool StopGps() {
      log.Debug("start");
      bool result = false;
      // Stopping is tried only while the connection is open.
      if (Status.Open <= CurrentStatus && RESULT_SUCCESS == NativeMethods.MCMAPI_GpsStop()) {
        result = true;
        GpsStartedManually = false;
      }
      log.DebugFormat("done {0}", result);
      return result;
    }

    #endregion Private Methods
  }
}
