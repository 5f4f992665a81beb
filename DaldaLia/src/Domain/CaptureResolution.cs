/*
 * Describes one video format of a capture device by its pixel size, its frame-rate range and a
 * flat copy of the DirectShow VideoInfoHeader it came from. The header constructors set the size,
 * copy the header through setVideoInfoHeader and derive the frame rates. getVideoInfoHeader builds
 * an equivalent header back from those copied fields. Setting Size also recomputes the greatest
 * common divisor that ToString uses for the aspect ratio. Equality and hashing look only at Size,
 * while ordering uses pixel area and then width, so a list of formats sorts from smallest to
 * largest.
 */
using System;
using System.Drawing;
using System.Runtime.Serialization;
using DirectShowLib;

namespace DaldaLia.Domain
{
	[Serializable]
	public class CaptureResolution : IComparable, IComparable<CaptureResolution>, ISerializable
	{
		/// <summary>
		/// The _bi and _vi fields hold a flat copy of a VideoInfoHeader and its BmiHeader.
		/// setVideoInfoHeader fills them and getVideoInfoHeader reads them back. An instance built
		/// from a Size, or from a width and height, leaves them all at zero.
		/// </summary>
		private short												_biBitCount;
		private int													_biCompression;
		private int													_biHeight;
		private int													_biImageSize;
		private short												_biPlanes;
		private int													_biSize;
		private int													_biWidth;
		private int													_biXPelsPerMeter;
		private int													_biYPelsPerMeter;
		private Size												_size;
		private long												_viAvgTimePerFrame;
		private int													_viBitErrorRate;
		private int													_viBitRate;
		private Rectangle											_viSrcRect;
		private Rectangle											_viTargetRect;

		public CaptureResolution( Size s )
		{
			// Goes through the Size setter, so gCD is computed together with the size.
			this.Size = s;
		}
		public CaptureResolution( int width, int height ) : this( new Size( width, height ) ) { }
		public CaptureResolution( VideoInfoHeader videoInfoHeader ) : this( new Size( videoInfoHeader.BmiHeader.Width, videoInfoHeader.BmiHeader.Height ) )
		{
			this.setVideoInfoHeader( videoInfoHeader );

			// AvgTimePerFrame is in 100 ns units, so 10,000,000 divided by it gives frames per
			// second. For example, 333,333 gives 30. The long division truncates, so 30.00003
			// becomes 30. Min and max are equal because one header describes one rate. A header
			// without a frame time gives 0.
			MaxFrameRate = MinFrameRate = videoInfoHeader.AvgTimePerFrame != 0 ? 10000000L / videoInfoHeader.AvgTimePerFrame : 0;
		}
		/// <summary>
		/// The rates come from a range of intervals, and the longest interval gives the lowest
		/// rate. For example, a MaxFrameInterval of 666,666 gives a MinFrameRate of 15, and a
		/// MinFrameInterval of 333,333 gives a MaxFrameRate of 30. A zero interval gives 0 instead
		/// of a division by zero.
		/// </summary>
		protected CaptureResolution( VideoInfoHeader		videoInfoHeader,
									 VideoStreamConfigCaps	videoStreamConfigCaps,
									 int					iStreamCapabilityIndex )
			: this( new Size( videoInfoHeader.BmiHeader.Width, videoInfoHeader.BmiHeader.Height ) )
		{
			this.setVideoInfoHeader( videoInfoHeader );
			MinFrameRate			= videoStreamConfigCaps.MaxFrameInterval != 0 ? 10000000L / videoStreamConfigCaps.MaxFrameInterval : 0;
			MaxFrameRate			= videoStreamConfigCaps.MinFrameInterval != 0 ? 10000000L / videoStreamConfigCaps.MinFrameInterval : 0;
			CapabilityIndex			= iStreamCapabilityIndex;
		}

		/// <summary>
		/// Assigns _size and gCD directly instead of using the Size setter, so gCD is taken from
		/// the stream as it was written. Every key read here must match a key written by
		/// GetObjectData, or reading fails.
		/// </summary>
		protected CaptureResolution( SerializationInfo info, StreamingContext ctxt )
		{
			_size							= (Size)info.GetValue( "_size", typeof( Size ) );
			gCD								= (int)info.GetValue( "gCD", typeof( int ) );
			_viAvgTimePerFrame				= (long)info.GetValue( "_viAvgTimePerFrame", typeof( long ) );
			_viBitErrorRate					= (int)info.GetValue( "_viBitErrorRate", typeof( int ) );
			_viBitRate						= (int)info.GetValue( "_viBitRate", typeof( int ) );
			_viSrcRect						= (Rectangle)info.GetValue( "_viSrcRect", typeof( Rectangle ) );
			_viTargetRect					= (Rectangle)info.GetValue( "_viTargetRect", typeof( Rectangle ) );
			_biBitCount						= (short)info.GetValue( "_biBitCount", typeof( short ) );
			_biCompression					= (int)info.GetValue( "_biCompression", typeof( int ) );
			_biHeight						= (int)info.GetValue( "_biHeight", typeof( int ) );
			_biImageSize					= (int)info.GetValue( "_biImageSize", typeof( int ) );
			_biPlanes						= (short)info.GetValue( "_biPlanes", typeof( short ) );
			_biSize							= (int)info.GetValue( "_biSize", typeof( int ) );
			_biWidth						= (int)info.GetValue( "_biWidth", typeof( int ) );
			_biXPelsPerMeter				= (int)info.GetValue( "_biXPelsPerMeter", typeof( int ) );
			_biYPelsPerMeter				= (int)info.GetValue( "_biYPelsPerMeter", typeof( int ) );
			MinFrameRate					= (double)info.GetValue( "MinFrameRate", typeof( double ) );
			MaxFrameRate					= (double)info.GetValue( "MaxFrameRate", typeof( double ) );
			CapabilityIndex					= (int)info.GetValue( "CapabilityIndex", typeof( int ) );
		}

		/// <summary>
		/// Stays 0 unless the stream-capability constructor sets it or it is read from a stream.
		/// </summary>
		public int CapabilityIndex { get; private set; }
		public int Height => Size.Height;
		public double MaxFrameRate { get; private set; }

		public double MinFrameRate { get; private set; }

		/// <summary>
		/// Height divided by width, so 640 x 480 gives 480 / 640 = 0.75. A zero width gives 0
		/// instead of a division by zero.
		/// </summary>
		public double Ratio
		{
			get
			{
				if ( Width == 0 ) return 0;

				return (double)Height / Width;
			}
		}

		public string ShortDescription => $"{Width} x {Height}";

		public Size Size
		{
			get => _size;
			// _size must be assigned before GCD runs, because Height and Width read from it.
			set
			{
				_size	= value;
				gCD		= GCD( Height, Width );
			}
		}

		public int Width => Size.Width;
		/// <summary>
		/// Greatest common divisor of height and width, for example 160 for 640 x 480. It is 0 only
		/// when both are 0.
		/// </summary>
		protected int gCD { get; set; }

		/// <summary>
		/// Height reduced by gCD, for example 480 / 160 = 3. The guard covers a 0 x 0 size.
		/// </summary>
		protected int RatioHeight
		{
			get
			{
				if ( gCD == 0 ) return 0;

				return Height / gCD;
			}
		}

		/// <summary>
		/// Width reduced by gCD, for example 640 / 160 = 4.
		/// </summary>
		protected int RatioWidth
		{
			get
			{
				if ( gCD == 0 ) return 0;

				return Width / gCD;
			}
		}

		/// <summary>
		/// Puts null first. A null left against an instance gives -1, and an instance against null
		/// gives 1 through CompareTo. The same reference, including two nulls, gives 0.
		/// </summary>
		public static int Compare( CaptureResolution left, CaptureResolution right )
		{
			if ( ReferenceEquals( left, right ) ) return 0;

			if ( ReferenceEquals( left, null ) ) return -1;

			return left.CompareTo( right );
		}

		/// <summary>
		/// Handles a null left side itself and otherwise uses Equals(CaptureResolution). Two
		/// separate instances with the same Size are therefore equal even if their frame rates or
		/// headers differ.
		/// </summary>
		public static bool operator !=( CaptureResolution left, CaptureResolution right )
		{
			if ( ReferenceEquals( left, null ) ) return !ReferenceEquals( right, null );

			return !left.Equals( right );
		}

		public static bool operator <( CaptureResolution left, CaptureResolution right )
		{
			return Compare( left, right ) < 0;
		}

		public static bool operator ==( CaptureResolution left, CaptureResolution right )
		{
			if ( ReferenceEquals( left, null ) ) return ReferenceEquals( right, null );

			return left.Equals( right );
		}

		public static bool operator >( CaptureResolution left, CaptureResolution right )
		{
			return Compare( left, right ) > 0;
		}

		/// <summary>
		/// Null sorts before any instance, so null gives 1. A value of any other type throws
		/// ArgumentException.
		/// </summary>
		public int CompareTo( object obj )
		{
			if ( obj == null ) return 1;

			if ( !( obj is CaptureResolution other ) ) throw new ArgumentException( "Object is not a CaptureResolution", nameof( obj ) );

			return this.CompareTo( other );
		}

		/// <summary>
		/// Compares pixel area first and breaks ties by width. For example, 640 x 480 and 480 x 640
		/// both have 307,200 pixels, and the 480-wide one sorts first. 800 x 600 (480,000 pixels)
		/// sorts after both.
		/// </summary>
		public int CompareTo( CaptureResolution other )
		{
			if ( other == null ) return 1;

			var leftDim  = Width * Height;
			var rightDim = other.Width * other.Height;

			if ( leftDim == rightDim ) return this.Width.CompareTo( other.Width );

			return leftDim.CompareTo( rightDim );
		}

		/// <summary>
		/// Requires the exact same runtime type, so through this overload a derived instance never
		/// equals a base instance, even with the same Size.
		/// </summary>
		public override bool Equals( object obj )
		{
			if ( obj == null || GetType() != obj.GetType() ) return false;

			return this.Equals( (CaptureResolution)obj );
		}

		/// <summary>
		/// Only Size takes part, which matches GetHashCode, so equal instances hash alike.
		/// </summary>
		public bool Equals( CaptureResolution other )
		{
			if ( other is null ) return false;

			return this.Size == other.Size;
		}

		public override int GetHashCode()
		{
			return this.Size.GetHashCode();
		}

		/// <summary>
		/// Key names and value types must match those read by the serialization constructor.
		/// </summary>
		public virtual void GetObjectData( SerializationInfo info, StreamingContext context )
		{
			info.AddValue( "_size", _size );
			info.AddValue( "gCD", gCD );
			info.AddValue( "_viAvgTimePerFrame", _viAvgTimePerFrame );
			info.AddValue( "_viBitErrorRate", _viBitErrorRate );
			info.AddValue( "_viBitRate", _viBitRate );
			info.AddValue( "_viSrcRect", _viSrcRect );
			info.AddValue( "_viTargetRect", _viTargetRect );
			info.AddValue( "_biBitCount", _biBitCount );
			info.AddValue( "_biCompression", _biCompression );
			info.AddValue( "_biHeight", _biHeight );
			info.AddValue( "_biImageSize", _biImageSize );
			info.AddValue( "_biPlanes", _biPlanes );
			info.AddValue( "_biSize", _biSize );
			info.AddValue( "_biWidth", _biWidth );
			info.AddValue( "_biXPelsPerMeter", _biXPelsPerMeter );
			info.AddValue( "_biYPelsPerMeter", _biYPelsPerMeter );
			info.AddValue( "MinFrameRate", MinFrameRate );
			info.AddValue( "MaxFrameRate", MaxFrameRate );
			info.AddValue( "CapabilityIndex", CapabilityIndex );
		}

		/// <summary>
		/// Builds a new header from the stored fields, so changing the returned header does not
		/// change this instance. For an instance built from a Size alone, every field of the header
		/// is zero.
		/// </summary>
		public VideoInfoHeader getVideoInfoHeader()
		{
			var videoInfoHeader = new VideoInfoHeader
								  {
									  AvgTimePerFrame     = _viAvgTimePerFrame,
									  BitErrorRate        = _viBitErrorRate,
									  BitRate             = _viBitRate,
									  SrcRect             = new DsRect( _viSrcRect ),
									  TargetRect          = new DsRect( _viTargetRect ),
									  BmiHeader           = new BitmapInfoHeader()
															{
																BitCount = _biBitCount,
																Compression = _biCompression,
																Height = _biHeight,
																ImageSize = _biImageSize,
																Planes = _biPlanes,
																Size = _biSize,
																Width = _biWidth,
																XPelsPerMeter = _biXPelsPerMeter,
																YPelsPerMeter = _biYPelsPerMeter
															}
								  };

			return videoInfoHeader;
		}

		/// <summary>
		/// Zero or negative sizes fail. This includes a header whose BmiHeader height is negative,
		/// because Size takes that height as it is.
		/// </summary>
		public bool IsValid()
		{
			return Width > 0 && Height > 0;
		}

		/// <summary>
		/// For example, 640 x 480 gives "Width: 640, Height: 480 (4:3)", and a 0 x 0 size shows
		/// (0:0).
		/// </summary>
		public override string ToString()
		{
			return $"Width: {Width}, Height: {Height} ({RatioWidth}:{RatioHeight})";
		}

		/// <summary>
		/// Euclid's algorithm by remainders, applied after taking absolute values. For GCD(480,
		/// 640), b becomes 640 % 480 = 160, then a becomes 480 % 160 = 0, so 160 is returned. If
		/// one argument is 0 the other is returned, so GCD(0, 0) is 0.
		/// </summary>
		protected int GCD( int a, int b )
		{
			if ( a < 0 ) a = -a;
			if ( b < 0 ) b = -b;

			while ( a != 0 && b != 0 )
			{
				if ( a > b )	a %= b;
				else			b %= a;
			}

			if ( a == 0 ) return b;

			return a;
		}

		/// <summary>
		/// Copies primitive values and converts each DsRect to a Rectangle, so the caller may reuse
		/// the header object afterwards. It does not touch Size; the constructors set Size first.
		/// </summary>
		protected void setVideoInfoHeader( VideoInfoHeader info )
		{
			_viAvgTimePerFrame		= info.AvgTimePerFrame;
			_viBitErrorRate			= info.BitErrorRate;
			_viBitRate				= info.BitRate;
			_viSrcRect				= info.SrcRect.ToRectangle();
			_viTargetRect			= info.TargetRect.ToRectangle();
			_biBitCount				= info.BmiHeader.BitCount;
			_biCompression			= info.BmiHeader.Compression;
			_biHeight				= info.BmiHeader.Height;
			_biImageSize			= info.BmiHeader.ImageSize;
			_biPlanes				= info.BmiHeader.Planes;
			_biSize					= info.BmiHeader.Size;
			_biWidth				= info.BmiHeader.Width;
			_biXPelsPerMeter		= info.BmiHeader.XPelsPerMeter;
			_biYPelsPerMeter		= info.BmiHeader.YPelsPerMeter;
		}
	}
}
