// Stand-ins for the ExifLibrary and GeoUtility packages (not served here): only the two enums that
// DaldaLia and DalnoRia use.
namespace ExifLibrary
{
    /// <summary>The reference of a GPS direction; the value is the EXIF letter.</summary>
    public enum GPSDirectionRef : byte
    {
        TrueDirection = (byte)'T',
        MagneticDirection = (byte)'M'
    }
}

namespace GeoUtility.GeoSystem.MapService.Info
{
    /// <summary>The map services a position link can point to.</summary>
    public enum MapServer
    {
        VirtualEarth,
        YahooMaps,
        GoogleMaps
    }
}
