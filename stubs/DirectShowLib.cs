// Stand-in for the DirectShowLib package (not served here). DirectShow, its filter graphs and the
// cameras behind them are a host and devices: this plain stand-in holds only the members that
// DaldaLia and JalleLix call. A filter graph opens any device as a plain source filter that has
// no pins and no camera controls.
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DirectShowLib
{
    /// <summary>A video input device: its friendly name and the moniker that opens it.</summary>
    public class DsDevice
    {
        public DsDevice(IMoniker mon, string name)
        {
            Mon = mon;
            Name = name;
        }

        public IMoniker Mon { get; }

        public string Name { get; }
    }

    public interface IBaseFilter
    {
        int Stop();
    }

    public interface IFilterGraph2
    {
        int AddSourceFilterForMoniker(IMoniker pMoniker, IBindCtx pCtx, string lpcwstrFilterName, out IBaseFilter ppFilter);
    }

    /// <summary>A filter graph with no device behind it: a source opens as a plain source filter.</summary>
    public class FilterGraph : IFilterGraph2
    {
        public int AddSourceFilterForMoniker(IMoniker pMoniker, IBindCtx pCtx, string lpcwstrFilterName, out IBaseFilter ppFilter)
        {
            ppFilter = new SourceFilter();
            return 0;
        }
    }

    /// <summary>A plain source filter: no pins, and every camera control property unsupported.</summary>
    public class SourceFilter : IBaseFilter, IAMCameraControl
    {
        public int Stop()
        {
            return 0;
        }

        public int GetRange(CameraControlProperty Property, out int pMin, out int pMax, out int pSteppingDelta, out int pDefault, out CameraControlFlags pCapsFlags)
        {
            pMin = pMax = pSteppingDelta = pDefault = 0;
            pCapsFlags = CameraControlFlags.None;
            return DsError.E_PROP_ID_UNSUPPORTED;
        }

        public int Set(CameraControlProperty Property, int lValue, CameraControlFlags Flags)
        {
            return DsError.E_PROP_ID_UNSUPPORTED;
        }

        public int Get(CameraControlProperty Property, out int lValue, out CameraControlFlags Flags)
        {
            lValue = 0;
            Flags = CameraControlFlags.None;
            return DsError.E_PROP_ID_UNSUPPORTED;
        }
    }

    public interface IPin
    {
        int EnumMediaTypes(out IEnumMediaTypes ppEnum);
    }

    public interface IEnumMediaTypes
    {
        int Next(int cMediaTypes, AMMediaType[] ppMediaTypes, IntPtr pcFetched);
    }

    public class AMMediaType
    {
        public IntPtr formatPtr;
    }

    public static class PinCategory
    {
        public static readonly Guid Capture = new Guid(0xfb6c4281, 0x0353, 0x11d1, 0x90, 0x5f, 0x00, 0x00, 0xc0, 0xcc, 0x16, 0xba);
        public static readonly Guid Preview = new Guid(0xfb6c4282, 0x0353, 0x11d1, 0x90, 0x5f, 0x00, 0x00, 0xc0, 0xcc, 0x16, 0xba);
    }

    public static class DsFindPin
    {
        /// <summary>Returns null when the filter has no pin of that category, as every filter here.</summary>
        public static IPin ByCategory(IBaseFilter vSource, Guid pinCategory, int iIndex)
        {
            return vSource as IPin;
        }
    }

    public static class DsUtils
    {
        /// <summary>Frees the format block that a media type holds.</summary>
        public static void FreeAMMediaType(AMMediaType mediaType)
        {
            if (mediaType.formatPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(mediaType.formatPtr);
                mediaType.formatPtr = IntPtr.Zero;
            }
        }
    }

    public static class DsError
    {
        public const int E_PROP_ID_UNSUPPORTED = unchecked((int)0x80070490);

        public static void ThrowExceptionForHR(int hr)
        {
            if (hr < 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public class DsRect
    {
        public int left;
        public int top;
        public int right;
        public int bottom;

        public DsRect()
        {
        }

        public DsRect(Rectangle rectangle)
        {
            left = rectangle.Left;
            top = rectangle.Top;
            right = rectangle.Right;
            bottom = rectangle.Bottom;
        }

        public Rectangle ToRectangle()
        {
            return new Rectangle(left, top, right - left, bottom - top);
        }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public class BitmapInfoHeader
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int ImageSize;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ClrUsed;
        public int ClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader
    {
        public DsRect SrcRect = new DsRect();
        public DsRect TargetRect = new DsRect();
        public int BitRate;
        public int BitErrorRate;
        public long AvgTimePerFrame;
        public BitmapInfoHeader BmiHeader = new BitmapInfoHeader();
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VideoStreamConfigCaps
    {
        public long MinFrameInterval;
        public long MaxFrameInterval;
    }

    public enum CameraControlProperty
    {
        Pan = 0,
        Tilt,
        Roll,
        Zoom,
        Exposure,
        Iris,
        Focus
    }

    [Flags]
    public enum CameraControlFlags
    {
        None = 0x0,
        Auto = 0x0001,
        Manual = 0x0002
    }

    public interface IAMCameraControl
    {
        int GetRange(CameraControlProperty Property, out int pMin, out int pMax, out int pSteppingDelta, out int pDefault, out CameraControlFlags pCapsFlags);

        int Set(CameraControlProperty Property, int lValue, CameraControlFlags Flags);

        int Get(CameraControlProperty Property, out int lValue, out CameraControlFlags Flags);
    }
}
