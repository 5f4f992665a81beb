using System;

using GeoUtility.GeoSystem.MapService.Info;

using log4net;
using System.Device.Location;

namespace DaldaLia
{
    public class GeoPositionHelper : IDisposable
    {
        //###### PROPERTIES ######

        /// <summary>
        /// Gets the geo coordinate.
        /// </summary>
        /// <value>
        /// The geo coordinate.
        /// </value>
        public GeoCoordinate GeoCoordinate { get; private set; }

        /// <summary>
        /// Gets a value indicating whether geo coordinate is valid.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [valid coordinate]; otherwise, <c>false</c>.
        /// </value>
        public bool IsValidCoordinate
        {
            // The coordinate is never reset to null, so this stays true after the first fix.
            get { return GeoCoordinate != null;  }
        }

        private GPSInterface COM_GPS { get; set; }

        /// <summary>
        /// Gets or sets the windows location watcher.
        /// </summary>
        /// <value>
        /// The geo watcher.
        /// </value>
        private System.Device.Location.GeoCoordinateWatcher GeoWatcher { get; set; }

        private MotionCM MotionCM { get; set; }

        //###### constructor/destructor/dispose ######
        #region public GeoPositionHelper(bool GPSEnabled, bool GPSMotionCMEnabled, bool GPSCOMEnabled, string GPSCOMPort, string GPSBaudRate)
        /// <summary>
        /// Initializes a new instance of the <see cref="GeoPositionHelper"/> class.
        /// </summary>
        public GeoPositionHelper(bool GPSEnabled, bool GPSMotionCMEnabled, bool GPSCOMEnabled, string GPSCOMPort, string GPSBaudRate)
        {
            log.Debug(Helper.GetCurrentMethod() + " start");

            // Only one source is ever created, with precedence MotionCM, then COM, then the
            // location service. When GPS is disabled none exists and GetEmptyText returns "Not
            // enabled".
            if (GPSEnabled)
            {
                if (GPSMotionCMEnabled)
                {
                    log.Info(Helper.GetCurrentMethod() + " create MotionCM");
                    MotionCM = new MotionCM();
                    log.Debug(string.Format("{0} MotionCM.CurrentStatus:{1}", Helper.GetCurrentMethod(),
                        MotionCM.CurrentStatus));
                }
                else if (GPSCOMEnabled)
                {
                    log.Info(Helper.GetCurrentMethod() + " create GPSInterface (COM)");
                    int iBaudRate = 0;
                    // On a parse failure TryParse leaves iBaudRate at 0, and that 0 is what
                    // GPSInterface receives.
                    int.TryParse(GPSBaudRate, out iBaudRate);
                    COM_GPS = new GPSInterface(GPSCOMPort, iBaudRate);
                }
                else
                {
                    log.Info(Helper.GetCurrentMethod() + " create GeoWatcher (Windows Location Services)");

                    GeoWatcher = new GeoCoordinateWatcher();
                    // Suppresses the permission prompt and waits at most one second. The result is
                    // ignored because ProcessConnection checks permission and status on every
                    // call.
                    GeoWatcher.TryStart(true, TimeSpan.FromMilliseconds(1000));
                }
            }

            log.Debug(Helper.GetCurrentMethod() + " done");
        }
        #endregion

        #region ~GeoPositionHelper()
        /// <summary>
        /// Finalizes an instance of the <see cref="GeoPositionHelper"/> class.
        /// </summary>
        ~GeoPositionHelper()
        {
            // Do not re-create Dispose clean-up code here. 
            // Calling Dispose(false) is optimal in terms of readability and maintenance.
            Dispose(false);
        }
        #endregion

        #region public void Dispose()
        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        /// <remarks>
        /// Do not make the Finalizer call None-Static or None-Constructor members.  
        /// As those objects may have already been released and could crash the garbage collection thread
        /// </remarks>
        public void Dispose()
        {
            Dispose(true);
            // Keeps the finalizer from running again after an explicit dispose.
            GC.SuppressFinalize(this);

            log.Debug("done");
        }
        #endregion

        #region protected virtual void Dispose(bool disposing)
        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls skip cleanup. The flag is set only on the disposing path, so
            // the finalizer path releases nothing.
            if (!disposed)
            {
                // If disposing equals true, dispose all managed and unmanaged resources.
                if (disposing)
                {
                    if (MotionCM != null)
                    {
                        MotionCM.Dispose();
                        MotionCM = null;
                    }
                    if (COM_GPS != null)
                    {
                        COM_GPS.Dispose();
                        COM_GPS = null;
                    }
                    if (GeoWatcher != null)
                    {
                        // The watcher is stopped only when its status is not NoData. It is disposed
                        // and the reference cleared in both cases.
                        if (GeoWatcher.Status != GeoPositionStatus.NoData)
                        {
                            GeoWatcher.Stop();
                        }
                        GeoWatcher.Dispose();
                        GeoWatcher = null;
                    }
                    
                    // Note disposing has been done.
                    disposed = true;
                }
            }

            // Runs on every call, including repeat calls and the finalizer path. The logger is
            // static, so it is not a member the finalizer must avoid.
            log.Debug("done");
        }
        #endregion

        //###### public functions ######
        #region private double GetDouble(double d)
        private double GetDouble(double d)
        {
            if (!Double.IsNaN(d))
            {
                return d;
            }

            return 0;
        }
        #endregion

        #region public string GetPositionText(GeoCoordinate.OutputFormat format)
        /// <summary>
        /// Gets the position text.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <returns></returns>
        public string GetPositionText(GeoCoordinate.OutputFormat format)
        {
            string retStr;
            if (GeoCoordinate == null)
            {
                retStr = GetEmptyText();
            }
            else
            {
                if (GeoCoordinate.ActivePosition)
                {
                    retStr = GeoCoordinate.ToString(format);
                }
                else
                {
                    // The "(*) " prefix marks a stale position kept from an earlier fix.
                    retStr = "(*) " + GeoCoordinate.ToString(format);
                }
            }

            return retStr;
        }
        #endregion

        #region private string GetEmptyText()
        /// <summary>
        /// Gets the empty text.
        /// </summary>
        /// <returns></returns>
        private string GetEmptyText()
        {
            string retStr = string.Empty;
            if (COM_GPS != null)
            {
                // The port was found but no fix has been read yet.
                if (COM_GPS.GpsPortFound)
                {
                    retStr = "Unable to obtain a GPS fix on port " + COM_GPS.ComPort;
                }
                else
                {
                    // No port name means no GPS data port was found.
                    if (string.IsNullOrWhiteSpace(COM_GPS.ComPort))
                    {
                        retStr = "No valid GPS data ports available";
                    }
                    else
                    {
                        retStr = "Trying to locate valid GPS data on port " + COM_GPS.ComPort;
                    }
                }
            }
            else if (MotionCM != null)
            {
                // MotionCM supplies its own status text.
                retStr = MotionCM.ConnectionStatus;
            }
            else if (GeoWatcher != null)
            {
                retStr = "Location data not available";
            }
            else
            {
                retStr = "Not enabled";
            }

            return retStr;
        }
        #endregion

        #region public string GetTrackingText()
        /// <summary>
        /// Gets the tracking text.
        /// </summary>
        /// <returns></returns>
        public string GetTrackingText()
        {
            if (GeoCoordinate != null)
            {
                return GeoCoordinate.TrackingInfo();
            }

            return string.Empty;
        }
        #endregion

        #region public string GetUrl(MapServer mapServer)
        /// <summary>
        /// Gets the URL.
        /// </summary>
        /// <param name="mapServer">The map server.</param>
        /// <returns></returns>
        public string GetUrl(MapServer mapServer)
        {
            string retStr;
            if (GeoCoordinate == null)
            {
                retStr = GetEmptyText();
            }
            else
            {
                if (GeoCoordinate.ActivePosition)
                {
                    retStr = GeoCoordinate.GetUrl(mapServer);
                }
                else
                {
                    retStr = "Position not active";
                }
            }
            return retStr;
        }
        #endregion

        #region public bool ProcessConnection()
        /// <summary>
        /// Processes the connection.
        /// </summary>
        /// <returns></returns>
        public bool ProcessConnection()
        {
            GeoCoordinate geoCoordinate = null;

            if (GeoWatcher != null)
            {
                log.Debug(string.Format("{0} GeoWatcher permission: {1}, status: {2}", Helper.GetCurrentMethod("ProcessConnection"), GeoWatcher.Permission, GeoWatcher.Status));
                // Any other permission or status counts as no fix for this call.
                if (GeoWatcher.Permission == GeoPositionPermission.Granted && GeoWatcher.Status == GeoPositionStatus.Ready)
                {
                    var device_GeoCoordinate = GeoWatcher.Position.Location;

                    double dLatitude = device_GeoCoordinate.Latitude;
                    double dLongitude = device_GeoCoordinate.Longitude;
                    double dGPSAltitude = device_GeoCoordinate.Altitude;
                    
                    // Speed and Course are NaN when the location service does not know them.
                    // GetDouble turns that into 0. Speed comes in metres per second, and Course is
                    // relative to true north.
                    double dGPSHSpeedKph = GetDouble(device_GeoCoordinate.Speed) * 3.6;
                    double dGPSDirection = GetDouble(device_GeoCoordinate.Course);
                    var directionRef = ExifLibrary.GPSDirectionRef.TrueDirection;

                    // Only the UTC time of day is kept, in 24-hour form, e.g. 14:05:09. The date
                    // is dropped.
                    string gpsTimestamp = GeoWatcher.Position.Timestamp.ToUniversalTime().ToString("HH:mm:ss");

                    // Satellite count and HDOP are passed as 0 because this source does not supply
                    // them.
                    geoCoordinate = new GeoCoordinate(dLatitude, dLongitude, dGPSAltitude, dGPSHSpeedKph,
                            dGPSDirection, directionRef, gpsTimestamp, 0, 0);
                }
            }
            else if (MotionCM != null)
            {
                log.Debug(Helper.GetCurrentMethod("ProcessConnection") + " MotionCM ready");
                geoCoordinate = MotionCM.ProcessConnection();
            }
            else if (COM_GPS != null)
            {
                GPSInterface.GPRMCResult result = COM_GPS.ReadSerialInterface();
                // Only a reading with a valid signal becomes a coordinate. Anything else counts as
                // no fix.
                if (result.ValidSignal)
                {
                    log.Debug(Helper.GetCurrentMethod("ProcessConnection") + " COM_GPS ValidSignal");
                    geoCoordinate = new GeoCoordinate(result.Latitude, result.Longitude, result.Altitude, result.Speed,
                        result.Direction, result.DirectionRef, result.UTC, result.NoSatellites, result.HDOP);
                }
            }

            // With no new fix the last known coordinate is kept but flagged inactive, so
            // GetPositionText prefixes it with "(*) " and GetUrl reports "Position not active"
            // instead of a link.
            if (geoCoordinate == null)
            {
                if (GeoCoordinate != null)
                {
                    log.Info(Helper.GetCurrentMethod("ProcessConnection") + " Setting existing coordinate to inactive");
                    GeoCoordinate.ActivePosition = false;
                }
            }
            else
            {
                GeoCoordinate = geoCoordinate;
                log.Info(string.Format("{0} New position: {1}", Helper.GetCurrentMethod("ProcessConnection"), GeoCoordinate));
            }

            // Returns true whenever any fix has ever been stored, even if this call got none and
            // the stored position was just marked inactive.
            return IsValidCoordinate;
        }
        #endregion

        //###### protected functions ######

        protected static readonly ILog log = LogManager.GetLogger(typeof(GeoPositionHelper));
        private bool disposed;
    }
}
