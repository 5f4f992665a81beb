// Stand-in for the WPFMediaKit package (not served here). The camera list and renderer are a
// device host: this plain stand-in finds no video input device.
using DirectShowLib;

namespace WPFMediaKit.DirectShow.Controls
{
    public static class MultimediaUtil
    {
        /// <summary>The video input devices of this machine: none here.</summary>
        public static DsDevice[] VideoInputDevices { get; } = new DsDevice[0];
    }
}
