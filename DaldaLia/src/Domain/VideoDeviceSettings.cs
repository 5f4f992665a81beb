/*
 * Holds what was learned about one video device. That is its capture and preview resolutions,
 * copies of those lists in reverse order, the capability sizes, and the zoom, exposure and focus
 * ranges that IAMCameraControl reports. The device constructor stores the lists and, when given a
 * device, opens it in a temporary filter graph to read the camera-control ranges. GetObjectData
 * and the serialization constructor write and read every property by name. This lets DeviceCapture
 * keep the whole device list in a cache file and reject it when the stored Version differs from
 * CURRENT_VERSION.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using DirectShowLib;

namespace DaldaLia.Domain
{
	[Serializable]
	public class VideoDeviceSettings : ISerializable
	{
		// if data member added, debug !
		public const  int					CURRENT_VERSION				= 1;

		/// <summary>
		/// The capture and preview lists are stored as given and are not copied. Version is not set
		/// here, so it stays 0 in memory.
		/// </summary>
		public VideoDeviceSettings( DsDevice					pDevice,
									List<CaptureResolution>		availableResoutionsCapture,
									int							iCapabilitySizeCapture,
									List<CaptureResolution>		availableResoutionsPreview,
									int							iCapabilitySizePreview )
		{
			AvailableResoutionsCapture			= availableResoutionsCapture;
			// Copies the list and reverses the copy in place, so both lists share the same
			// CaptureResolution objects. For example, an input of [640 x 480, 1280 x 720] keeps
			// that order, while the reverse list becomes [1280 x 720, 640 x 480].
			AvailableResoutionsCaptureReverse	= new List<CaptureResolution>( availableResoutionsCapture );
			AvailableResoutionsCaptureReverse.Reverse();
			CapabilitySizeCapture				= iCapabilitySizeCapture;

			AvailableResoutionsPreview			= availableResoutionsPreview;
			AvailableResoutionsPreviewReverse	= new List<CaptureResolution>( availableResoutionsPreview );
			AvailableResoutionsPreviewReverse.Reverse();
			CapabilitySizePreview				= iCapabilitySizePreview;

			// A null device, as from the protected constructor, skips probing and leaves every
			// Support flag false and every range value at 0.
			if ( pDevice != null )
			{
				SetCameraControl( pDevice );
			}
		}
		/// <summary>
		/// Every key must be present in the stream. A missing key makes GetValue or GetInt32 throw,
		/// which DeviceCapture catches before probing the devices again. This is the only place
		/// Version is assigned, using the number written with the data.
		/// </summary>
		public VideoDeviceSettings( SerializationInfo info, StreamingContext ctxt )
		{
			Version								= info.GetInt32( "Version" );
			this.AvailableResoutionsCapture		= (List<CaptureResolution>)info.GetValue( "AvailableResoutionsCapture", typeof( List<CaptureResolution> ) );
			this.AvailableResoutionsCaptureReverse = (List<CaptureResolution>)info.GetValue( "AvailableResoutionsCaptureReverse", typeof( List<CaptureResolution> ) );
			this.CapabilitySizeCapture			= (int)info.GetValue( "CapabilitySizeCapture", typeof( int ) );
			this.AvailableResoutionsPreview		= (List<CaptureResolution>)info.GetValue( "AvailableResoutionsPreview", typeof( List<CaptureResolution> ) );
			this.AvailableResoutionsPreviewReverse = (List<CaptureResolution>)info.GetValue( "AvailableResoutionsPreviewReverse", typeof( List<CaptureResolution> ) );
			this.CapabilitySizePreview			= (int)info.GetValue( "CapabilitySizePreview", typeof( int ) );

			ZoomSupport							= info.GetBoolean( "ZoomSupport" );
			ZoomMin								= info.GetInt32( "ZoomMin" );
			ZoomMax								= info.GetInt32( "ZoomMax" );
			ZoomStepping						= info.GetInt32( "ZoomStepping" );
			ZoomDefault							= info.GetInt32( "ZoomDefault" );
			// Enum values are restored with GetValue and their own type, which is why
			// DeviceCapture lists CameraControlFlags among the serializer's known types.
			ZoomCameraControlFlags				= (CameraControlFlags)info.GetValue( "ZoomCameraControlFlags", typeof( CameraControlFlags ) );

			ExposureSupport						= info.GetBoolean( "ExposureSupport" );
			ExposureMin							= info.GetInt32( "ExposureMin" );
			ExposureMax							= info.GetInt32( "ExposureMax" );
			ExposureStepping					= info.GetInt32( "ExposureStepping" );
			ExposureDefault						= info.GetInt32( "ExposureDefault" );
			ExposureCameraControlFlags			= (CameraControlFlags)info.GetValue( "ExposureCameraControlFlags", typeof( CameraControlFlags ) );

			FocusSupport						= info.GetBoolean( "FocusSupport" );
			FocusMin							= info.GetInt32( "FocusMin" );
			FocusMax							= info.GetInt32( "FocusMax" );
			FocusStepping						= info.GetInt32( "FocusStepping" );
			FocusDefault						= info.GetInt32( "FocusDefault" );
			FocusCameraControlFlags				= (CameraControlFlags)info.GetValue( "FocusCameraControlFlags", typeof( CameraControlFlags ) );
		}

		/// <summary>
		/// Builds an empty instance with both capability sizes at -1 and no device, so nothing is
		/// probed.
		/// </summary>
		protected VideoDeviceSettings() : this( null, new List<CaptureResolution>(), -1, new List<CaptureResolution>(), -1 ) { }

		/// <summary>
		/// Lists built by DeviceCapture are ascending. The Reverse lists are serialized as separate
		/// copies rather than recomputed on load.
		/// </summary>
		public List<CaptureResolution>			AvailableResoutionsCapture { get; private set; }
		public List<CaptureResolution>			AvailableResoutionsCaptureReverse { get; private set; }
		public List<CaptureResolution>			AvailableResoutionsPreview { get; private set; }
		public List<CaptureResolution>			AvailableResoutionsPreviewReverse { get; private set; }

		/// <summary>
		/// DeviceCapture passes 0 here, and the protected constructor passes -1.
		/// </summary>
		public int CapabilitySizeCapture { get; private set; }
		public int CapabilitySizePreview { get; private set; }
		public CameraControlFlags ExposureCameraControlFlags { get; private set; }

		public int ExposureDefault { get; private set; }

		public int ExposureMax { get; private set; }

		public int ExposureMin { get; private set; }

		public int ExposureStepping { get; private set; }

		/// <summary>
		/// True only when GetRange for exposure returned 0. The other Exposure values carry the
		/// device's range only in that case.
		/// </summary>
		public bool ExposureSupport { get; private set; }

		public CameraControlFlags FocusCameraControlFlags { get; private set; }

		public int FocusDefault { get; private set; }

		public int FocusMax { get; private set; }

		public int FocusMin { get; private set; }

		public int FocusStepping { get; private set; }

		public bool FocusSupport { get; private set; }
		/// <summary>
		/// 0 for an instance built from a device, because only the serialization constructor sets
		/// it.
		/// </summary>
		public int Version { get; private set; }
		public CameraControlFlags ZoomCameraControlFlags { get; private set; }
		public int ZoomDefault { get; private set; }

		public int ZoomMax { get; private set; }

		public int ZoomMin { get; private set; }

		public int ZoomStepping { get; private set; }

		public bool ZoomSupport { get; private set; }

		// ***********************************
		// Implementation of ISerializable
		// ***********************************
		public virtual void GetObjectData( SerializationInfo info, StreamingContext ctxt )
		{
			info.AddValue( "Version", CURRENT_VERSION );

			info.AddValue( "AvailableResoutionsCapture", AvailableResoutionsCapture );
			info.AddValue( "AvailableResoutionsCaptureReverse", AvailableResoutionsCaptureReverse );
			info.AddValue( "CapabilitySizeCapture", CapabilitySizeCapture );

			info.AddValue( "AvailableResoutionsPreview", AvailableResoutionsPreview );
			info.AddValue( "AvailableResoutionsPreviewReverse", AvailableResoutionsPreviewReverse );
			info.AddValue( "CapabilitySizePreview", CapabilitySizePreview );

			info.AddValue( "ZoomSupport", ZoomSupport );
			info.AddValue( "ZoomMin", ZoomMin );
			info.AddValue( "ZoomMax", ZoomMax );
			info.AddValue( "ZoomStepping", ZoomStepping );
			info.AddValue( "ZoomDefault", ZoomDefault );
			info.AddValue( "ZoomCameraControlFlags", ZoomCameraControlFlags );

			info.AddValue( "ExposureSupport", ExposureSupport );
			info.AddValue( "ExposureMin", ExposureMin );
			info.AddValue( "ExposureMax", ExposureMax );
			info.AddValue( "ExposureStepping", ExposureStepping );
			info.AddValue( "ExposureDefault", ExposureDefault );
			info.AddValue( "ExposureCameraControlFlags", ExposureCameraControlFlags );

			info.AddValue( "FocusSupport", FocusSupport );
			info.AddValue( "FocusMin", FocusMin );
			info.AddValue( "FocusMax", FocusMax );
			info.AddValue( "FocusStepping", FocusStepping );
			info.AddValue( "FocusDefault", FocusDefault );
			info.AddValue( "FocusCameraControlFlags", FocusCameraControlFlags );
		}

		/// <summary>
		/// Opens the device as a source filter in a new graph and reads the IAMCameraControl
		/// ranges. The three properties are independent. A failing GetRange leaves its Support flag
		/// false and its values at 0, and so does a filter without IAMCameraControl.
		/// </summary>
		private void SetCameraControl( DsDevice pDevice )
		{
			// Each call makes its own graph and source filter just to query the ranges. Neither is
			// stored in a field.
			var captureFilterGraph	= (IFilterGraph2)new FilterGraph();
			var monikerVideoDevice	= pDevice.Mon;

			IBaseFilter cameraFilter;					// Get an IBaseFilter from the moniker
			captureFilterGraph.AddSourceFilterForMoniker( monikerVideoDevice, null, pDevice.Name, out cameraFilter );

			// **************************************************************************
			// Query for zoom, exposure and focus controls via IAMCameraControl
			// **************************************************************************
			var cameraControl			= cameraFilter as IAMCameraControl;
			if ( cameraControl == null ) return;		// no camera controls: all Support flags stay false

			// Zoom
			var resultZoom				= cameraControl.GetRange( CameraControlProperty.Zoom,
																  out int minimum,
																  out int maximum,
																  out int step,
																  out int systemDefaultValue,
																  out CameraControlFlags capsFlags );
			// The out values are copied into the properties only here, so a failed query keeps the
			// values at 0.
			if ( resultZoom == 0 ) // success when 0, no success otherwhise
			{
				ZoomSupport				= true;
				ZoomMin					= minimum;
				ZoomMax					= maximum;
				ZoomStepping			= step;
				ZoomDefault				= systemDefaultValue;
				ZoomCameraControlFlags	= capsFlags;
			}

			// Exposure
			var resultExposure			= cameraControl.GetRange( CameraControlProperty.Exposure,
																  out int minimumExp,
																  out int maximumExp,
																  out int stepExp,
																  out int systemDefaultValueExp,
																  out CameraControlFlags capsFlagsExp );

			if ( resultExposure == 0 ) // success when 0, no success otherwhise
			{
				ExposureSupport			= true;
				ExposureMin				= minimumExp;
				ExposureMax				= maximumExp;
				ExposureStepping		= stepExp;
				ExposureDefault			= systemDefaultValueExp;
				ExposureCameraControlFlags = capsFlagsExp;
			}

			// Focus
			var resultFocus				= cameraControl.GetRange( CameraControlProperty.Focus,
																  out int minimumFocus,
																  out int maximumFocus,
																  out int stepFocus,
																  out int systemDefaultValueFocus,
																  out CameraControlFlags capsFlagsFocus );

			if ( resultFocus == 0 ) // success when 0, no success otherwhise
			{
				FocusSupport			= true;
				FocusMin				= minimumFocus;
				FocusMax				= maximumFocus;
				FocusStepping			= stepFocus;
				FocusDefault			= systemDefaultValueFocus;
				FocusCameraControlFlags = capsFlagsFocus;
			}
		}
	}
}
