/*
 * Probes each video input device for its capture and preview resolutions and its camera-control
 * ranges, and keeps the result as a list of VideoDeviceSettings. Instance creates the single
 * object lazily. Its constructor runs InitVideoSettings, which first tries a cache file under the
 * common application data folder. It probes through DirectShow only when that cache is missing,
 * unreadable, holds the wrong number of devices or carries another version. Probing opens each
 * device as a source filter, enumerates the media types of its capture and preview pins and then
 * releases those COM objects. Callers then pick a device by index and a resolution by size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using DirectShowLib;
using log4net;
using WPFMediaKit.DirectShow.Controls;

namespace DaldaLia.Domain
{
	public class DeviceCapture
	{
		/// <summary>
		/// Fallback used when a device reports no usable format or no device is given. Every caller
		/// receives this same instance.
		/// </summary>
		private static readonly CaptureResolution					DEFAULT_RESOLUTION		= new CaptureResolution( 640, 480 );
		protected static readonly      ILog							log						=
			LogManager.GetLogger( System.Reflection.MethodBase.GetCurrentMethod().DeclaringType );
		private static readonly        string						DEVICE_VIDEO_SETTINGS_OBJ	=
			Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData ), "SeldaVioCAM", "DeviceSettingsVideo.obj" );
		/// <summary>
		/// Lazy defers probing until Instance is first read. In its default mode it runs the
		/// constructor only once, even when several threads ask at the same time.
		/// </summary>
		private static readonly        Lazy<DeviceCapture>			lazy					= new Lazy<DeviceCapture>( () => new DeviceCapture() );
		/// <summary>
		/// Holds one entry per video input device, in the order of MultimediaUtil.VideoInputDevices
		/// when freshly probed. Only InitVideoSettings assigns it.
		/// </summary>
		private                        List<VideoDeviceSettings>	listVideoDeviceSettings;

		private DeviceCapture()
		{
			log.Info( Helper.GetCurrentMethod( ".ctor" ) + " start" );

			InitVideoSettings();

			log.Info( Helper.GetCurrentMethod( ".ctor" ) + " done" );
		}

		public static DeviceCapture Instance => lazy.Value;

		public int AvailableDevices
		{
			get
			{
				if ( listVideoDeviceSettings == null ) return 0;

				return listVideoDeviceSettings.Count;
			}
		}

		/// <summary>
		/// Returns the first capture resolution whose Size equals size exactly. Failing that, it
		/// returns the first entry of the reversed list, which after the ascending sort in
		/// GetVideoResolutions is the largest. For a null device or an empty list it returns 640 x
		/// 480. For example, asking for 1024 x 768 from a device offering 640 x 480 and 1280 x 720
		/// gives 1280 x 720.
		/// </summary>
		public static CaptureResolution GetCaptureResolution( VideoDeviceSettings device, System.Drawing.Size size )
		{
			CaptureResolution ret = null;
			if ( device != null )
			{
				foreach ( var res in device.AvailableResoutionsCapture )
				{
					if ( res.Size == size )
					{
						ret = res;
						break;
					}
				}

				if ( ret == null && device.AvailableResoutionsCapture.Count > 0 )
				{
					ret = device.AvailableResoutionsCaptureReverse[ 0 ];
				}
			}

			if ( ret == null ) ret = DEFAULT_RESOLUTION;

			return ret;
		}

		/// <summary>
		/// Returns null for a negative or too-large index instead of throwing, so callers must
		/// check the result.
		/// </summary>
		public VideoDeviceSettings GetVideoDeviceSettings( int indexDeviceVideo )
		{
			if ( indexDeviceVideo < 0
			  || listVideoDeviceSettings.Count < 1
			  || indexDeviceVideo >= listVideoDeviceSettings.Count )
			{
				return null;
			}

			return listVideoDeviceSettings[ indexDeviceVideo ];
		}

		/// <summary>
		/// A failed delete is logged and swallowed, so it does not stop the caller.
		/// </summary>
		private void DeleteCacheObject( string fileName )
		{
			try
			{
				if ( File.Exists( fileName ) )
				{
					log.Debug( Helper.GetCurrentMethod( "DeleteCacheObject" ) + " Delete file " + fileName );
					File.Delete( fileName );
				}
			}
			catch ( Exception exception )
			{
				log.Error( Helper.GetCurrentMethod( "DeleteCacheObject" ), exception );
			}
		}

		/// <summary>
		/// Takes the reference by ref, so the caller's variable is null afterwards and a second
		/// call does nothing. Release errors are only logged.
		/// </summary>
		private void DestroyCOMObject( ref IPin o )
		{
			if ( o != null )
			{
				try
				{
					var result = Marshal.ReleaseComObject( o );
					log.Debug( $"{Helper.GetCurrentMethod( "DestroyCOMObject" )} destroyCOMObject Marshal.ReleaseComObject IPin, result {result}" );
				}
				catch ( Exception exc )
				{
					log.Warn( Helper.GetCurrentMethod( "DestroyCOMObject" ) + " Error with Marshal.ReleaseComObject IPin, but will ignore", exc );
				}
				finally
				{
					o = null;
				}
			}
		}

		/// <summary>
		/// Stops the filter before releasing it. The two steps sit in separate try blocks, so a
		/// failing Stop still lets the release run.
		/// </summary>
		private void DestroyCOMObject( ref IBaseFilter f )
		{
			if ( f != null )
			{
				int result;
				try
				{
					result = f.Stop();
					log.Debug( $"{Helper.GetCurrentMethod( "DestroyCOMObject" )} destroyCOMObject IBaseFilter.Stop() {result}" );
				}
				catch ( Exception exc )
				{
					log.Warn( Helper.GetCurrentMethod( "DestroyCOMObject" ) + " Error stopping IBaseFilter, but will ignore", exc );
				}

				try
				{
					result = Marshal.ReleaseComObject( f );
					log.Debug( $"{Helper.GetCurrentMethod( "DestroyCOMObject" )} destroyCOMObject Marshal.ReleaseComObject IBaseFilter {result}" );
				}
				catch ( Exception exc )
				{
					log.Warn( Helper.GetCurrentMethod( "DestroyCOMObject" ) + " Error with Marshal.ReleaseComObject for IBaseFilter, but will ignore", exc );
				}
				finally
				{
					f = null;
				}
			}
		}

		/// <summary>
		/// Lists the formats of the pin of the given category on one device, sorted ascending by
		/// area and then width. A temporary filter graph supplies the source filter. Media types
		/// are fetched one at a time, each format block is copied into a VideoInfoHeader, and
		/// entries whose bitmap header has a zero Size or BitCount are skipped. Any exception is
		/// logged, and the entries collected before it are kept.
		/// </summary>
		private List<CaptureResolution> GetVideoResolutions( DsDevice pDevice, Guid pinCategory )
		{
			log.Info( Helper.GetCurrentMethod( "GetVideoResolutions" ) + " start " + pDevice.Name );

			List<CaptureResolution> retVal = new List<CaptureResolution>();
			IBaseFilter filter = null;
			IPin pin = null;
			try
			{
				// Get an IBaseFilter from the moniker
				DsError.ThrowExceptionForHR( ( new FilterGraph() as IFilterGraph2 ).AddSourceFilterForMoniker( pDevice.Mon, null, pDevice.Name, out filter ) );

				// Get the pin of the requested category
				pin = DsFindPin.ByCategory( filter, pinCategory, 0 );

				// One header object is reused for every media type. CaptureResolution copies its
				// values, so each entry stays independent of later types.
				var videoInfoHeader = new VideoInfoHeader();

				IEnumMediaTypes enumMediaTypes;
				pin.EnumMediaTypes( out enumMediaTypes );

				var mediaTypes = new AMMediaType[ 1 ];

				IntPtr fetched = IntPtr.Zero;
				enumMediaTypes.Next( 1, mediaTypes, fetched );
				// The array holds one media type, so each pass handles exactly one and then asks
				// for the next.
				while ( mediaTypes[ 0 ] != null )
				{
					// convert unmanaged memory media types of IEnumMediaTypes to managed VideoInfoHeader
					Marshal.PtrToStructure( mediaTypes[ 0 ].formatPtr, videoInfoHeader );
					if ( videoInfoHeader.BmiHeader.Size != 0 && videoInfoHeader.BmiHeader.BitCount != 0 )
					{
						CaptureResolution newItem = new CaptureResolution( videoInfoHeader );
						log.Info( $"{Helper.GetCurrentMethod( "GetVideoResolutions" )} adding {newItem}" );
						retVal.Add( newItem );
					}

					// Frees the unmanaged format block once its values have been copied.
					DsUtils.FreeAMMediaType( mediaTypes[ 0 ] );
					enumMediaTypes.Next( 1, mediaTypes, fetched );
				}
				Marshal.ReleaseComObject( enumMediaTypes );
			}
			catch ( Exception exc )
			{
				log.Warn( Helper.GetCurrentMethod( "GetVideoResolutions" ) + " Error with FrameSizes", exc );
			}
			finally
			{
				// Runs after success and failure alike, so the filter and pin are stopped and
				// released even after an error.
				DestroyCOMObject( ref filter );
				DestroyCOMObject( ref pin );
			}

			// An empty result becomes a single 640 x 480 entry, so each list returned here has at
			// least one resolution.
			if ( retVal.Count < 1 )
			{
				log.Warn( Helper.GetCurrentMethod( "GetVideoResolutions" ) + " no resolutions available, add default" );
				retVal.Add( DEFAULT_RESOLUTION );
			}
			else
			{
				retVal.Sort();
			}

			log.Info( $"{Helper.GetCurrentMethod( "GetVideoResolutions" )} done, resolution count {retVal.Count}" );

			return retVal;
		}

		private VideoDeviceSettings InitDeviceVideoCapabilities( DsDevice pDevice )
		{
			log.Info( Helper.GetCurrentMethod( "InitDeviceVideoCapabilities" ) + " start " + pDevice.Name );

			// Capture and preview pins are probed separately. A preview probe that yields nothing
			// still gives that list the default entry.
			List<CaptureResolution>	availableResoutionsCapture	= GetVideoResolutions( pDevice, PinCategory.Capture );
			int						capabilitySizeCapture		= 0;						// no first IAMStreamConfig available, always 0

			List<CaptureResolution>	availableResoutionsPreview	= GetVideoResolutions( pDevice, PinCategory.Preview );
			int						capabilitySizePreview		= 0;						// no first IAMStreamConfig available, always 0

			log.Info( $"{Helper.GetCurrentMethod( "InitDeviceVideoCapabilities" )} done, resolution count {availableResoutionsCapture.Count}" );

			// Passing the device makes the VideoDeviceSettings constructor also read the
			// camera-control ranges.
			return new VideoDeviceSettings( pDevice, availableResoutionsCapture, capabilitySizeCapture, availableResoutionsPreview, capabilitySizePreview );
		}

		/// <summary>
		/// Keeps the device order, so index i of the result belongs to devicesVideo[i].
		/// </summary>
		private List<VideoDeviceSettings> InitDeviceVideoSettings( DsDevice[] devicesVideo )
		{
			log.Debug( Helper.GetCurrentMethod( "InitDeviceVideoSettings" ) + " start" );

			var retValues = new List<VideoDeviceSettings>();

			foreach ( var device in devicesVideo )
			{
				retValues.Add( InitDeviceVideoCapabilities( device ) );
			}

			log.Debug( Helper.GetCurrentMethod( "InitDeviceVideoSettings" ) + " done" );

			return retValues;
		}

		private void InitVideoSettings()
		{
			log.Debug( Helper.GetCurrentMethod( "InitVideoSettings" ) + " start" );

			// The known types let DataContractSerializer write and read the values that
			// VideoDeviceSettings and CaptureResolution store through ISerializable.
			var serializer = new DataContractSerializer( typeof( List<VideoDeviceSettings> ),
														 new[]
														 {
															 typeof( CaptureResolution ),
															 typeof( List<CaptureResolution> ),
															 typeof( System.Drawing.Size ),
															 typeof( System.Drawing.Rectangle ),
															 typeof( CameraControlFlags )
														 } );
			try
			{
				if ( File.Exists( DEVICE_VIDEO_SETTINGS_OBJ ) )
				{
					log.Info( Helper.GetCurrentMethod( "InitVideoSettings" ) + " Reading video device settings from cache" );

					using ( FileStream reader = new FileStream( DEVICE_VIDEO_SETTINGS_OBJ, FileMode.Open, FileAccess.Read ) )
					{
						// as gives null if the file holds another type, and a failed read leaves
						// the list unset. Both cases lead to fresh probing below.
						listVideoDeviceSettings = serializer.ReadObject( reader ) as List<VideoDeviceSettings>;
					}
				}
			}
			catch ( Exception exception )
			{
				log.Warn( Helper.GetCurrentMethod( "InitVideoSettings" ) + " Error reading device settings from cache '" + DEVICE_VIDEO_SETTINGS_OBJ + "': " + exception.Message );
			}

			// && binds tighter than ||, so the cache is rebuilt in three cases. It is rebuilt when
			// nothing was read, when its count differs from the current number of devices, or when
			// it is non-empty and its first entry carries another Version. Only the first entry's
			// version is checked. For example, two cached entries with one camera present now
			// cause a full probe.
			if ( listVideoDeviceSettings					== null
				 || listVideoDeviceSettings.Count			!= MultimediaUtil.VideoInputDevices.Length
				 || listVideoDeviceSettings.Count	>	0
				 && listVideoDeviceSettings[ 0 ]?.Version	!= VideoDeviceSettings.CURRENT_VERSION ) // version upgrade
			{
				// The old file must be gone before writing, because FileMode.CreateNew fails when
				// the file exists.
				DeleteCacheObject( DEVICE_VIDEO_SETTINGS_OBJ );
				log.Info( Helper.GetCurrentMethod( "InitVideoSettings" ) + " Obtain video device settings" );
				listVideoDeviceSettings = InitDeviceVideoSettings( MultimediaUtil.VideoInputDevices );

				try
				{
					log.Info( Helper.GetCurrentMethod( "InitVideoSettings" ) + " Cache video device settings" );
					using ( FileStream writer = new FileStream( DEVICE_VIDEO_SETTINGS_OBJ, FileMode.CreateNew, FileAccess.ReadWrite ) )
					{
						serializer.WriteObject( writer, listVideoDeviceSettings );
					}
				}
				catch ( Exception exception )
				{
					log.Error( Helper.GetCurrentMethod( "InitVideoSettings" ) + " Error writing video settings system", exception );
					// Removes a partly written file. The probed list stays in memory for this run.
					DeleteCacheObject( DEVICE_VIDEO_SETTINGS_OBJ );
				}
			}

			log.Debug( Helper.GetCurrentMethod( "InitVideoSettings" ) + " done" );
		}
	}
}
