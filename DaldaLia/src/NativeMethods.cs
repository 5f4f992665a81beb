/*
 * Declares the platform calls the library makes: kernel32 serial-port functions with the DCB and
 * COMMTIMEOUTS structures they fill, FormatMessage for error text, and the connection manager's
 * MCMAPI functions, which report GPS values through ref parameters. The structures are laid out
 * sequentially, so their fields map one to one onto the native ones. DCB packs its flags into one
 * private field that is reached through bit-range properties.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace DaldaLia
{
    /// <summary>
    /// Win32 serial-port calls used by SerialInterface, and the connection manager's MCMAPI calls
    /// used by MotionCM (the vendor's DLL is installed with the connection manager).
    /// </summary>
    internal static class NativeMethods
    {
        private const string KERNEL32 = "kernel32.dll";
        private const string MCMAPI = "MCMAPI.dll";

        /// <summary>
        /// FALSE and TRUE are plain numbers meant for the uint bit-field properties of DCB, such as
        /// fBinary.
        /// </summary>
        internal const uint FALSE = 0;
        internal const uint TRUE = 1;
        internal const uint DTR_CONTROL_ENABLE = 1;

        /// <summary>
        /// The parity and stop-bit numbers are the values Win32 expects in DCB.Parity and
        /// DCB.StopBits; ONE5STOPBITS means one and a half stop bits.
        /// </summary>
        internal const byte PARITY_NONE = 0;
        internal const byte PARITY_ODD = 1;
        internal const byte PARITY_EVEN = 2;
        internal const byte PARITY_MARK = 3;
        internal const byte PARITY_SPACE = 4;

        internal const byte ONESTOPBIT = 0;
        internal const byte ONE5STOPBITS = 1;
        internal const byte TWOSTOPBITS = 2;

        /// <summary>
        /// These flags are passed to PurgeComm to discard the port's output and input buffers, and
        /// they can be combined with |.
        /// </summary>
        internal const int PURGE_TXCLEAR = 0x0004;
        internal const int PURGE_RXCLEAR = 0x0008;

        /// <summary>
        /// With FORMAT_MESSAGE_ALLOCATE_BUFFER, FormatMessage allocates the text itself and returns
        /// its address through lpBuffer, which must then be released with LocalFree.
        /// </summary>
        internal const uint FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x00000100;
        internal const uint FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;
        internal const uint FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;

        /// <summary>
        /// The serial port settings. The flag members are the bits of one 32-bit field, set one by
        /// one through the properties.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct DCB
        {
            /// <summary>
            /// Win32 expects DCBlength to hold the size of the structure before GetCommState or
            /// SetCommState uses it.
            /// </summary>
            public uint DCBlength;
            public uint BaudRate;
            /// <summary>
            /// Holds all the one-bit and two-bit switches of the native bit field; only the bits
            /// reached by the properties below are exposed.
            /// </summary>
            private uint flags;
            public ushort wReserved;
            public ushort XonLim;
            public ushort XoffLim;
            public byte ByteSize;
            public byte Parity;
            public byte StopBits;
            public sbyte XonChar;
            public sbyte XoffChar;
            public sbyte ErrorChar;
            public sbyte EofChar;
            public sbyte EvtChar;
            public ushort wReserved1;

            public uint fBinary { get => GetBits(0, 1); set => SetBits(0, 1, value); }
            public uint fParity { get => GetBits(1, 1); set => SetBits(1, 1, value); }
            public uint fDtrControl { get => GetBits(4, 2); set => SetBits(4, 2, value); }
            public uint fTXContinueOnXoff { get => GetBits(7, 1); set => SetBits(7, 1, value); }
            public uint fAbortOnError { get => GetBits(14, 1); set => SetBits(14, 1, value); }

            /// <summary>
            /// Shifts the field down and masks width bits: with flags 0x30, GetBits(4, 2) gives
            /// (0x30 &gt;&gt; 4) &amp; 3 = 3.
            /// </summary>
            private uint GetBits(int shift, int width)
            {
                return (flags >> shift) & ((1u << width) - 1);
            }

            /// <summary>
            /// Clears the bit range, then ORs in the value cut to width. SetBits(4, 2, 1) uses mask
            /// 0x30 and sets bit 4 only. A value of 5 would be masked to 0x10, so higher bits never
            /// spill into the neighbouring flags.
            /// </summary>
            private void SetBits(int shift, int width, uint value)
            {
                uint mask = ((1u << width) - 1) << shift;
                flags = (flags & ~mask) | ((value << shift) & mask);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct COMMTIMEOUTS
        {
            /// <summary>
            /// All timeouts are in milliseconds; in Win32, a ReadIntervalTimeout of uint.MaxValue
            /// with both read totals 0 makes ReadFile return at once with whatever is already
            /// buffered.
            /// </summary>
            public uint ReadIntervalTimeout;
            public uint ReadTotalTimeoutMultiplier;
            public uint ReadTotalTimeoutConstant;
            public uint WriteTotalTimeoutMultiplier;
            public uint WriteTotalTimeoutConstant;
        }

        [DllImport(KERNEL32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ClearCommBreak(IntPtr hFile);

        /// <summary>
        /// The port status is not asked for (lpStat is passed as NULL), so stat is always 0.
        /// </summary>
        internal static bool ClearCommError(IntPtr hFile, out int errors, out int stat)
        {
            stat = 0;
            // The private overload is chosen by its IntPtr last parameter, which marshals
            // IntPtr.Zero as a null pointer.
            return ClearCommError(hFile, out errors, IntPtr.Zero);
        }

        [DllImport(KERNEL32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ClearCommError(IntPtr hFile, out int lpErrors, IntPtr lpStat);

        [DllImport(KERNEL32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool CloseHandle(IntPtr hObject);

        [DllImport(KERNEL32, SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern IntPtr CreateFile(string lpFileName, [MarshalAs(UnmanagedType.U4)] FileAccess dwDesiredAccess, [MarshalAs(UnmanagedType.U4)] FileShare dwShareMode,
            IntPtr lpSecurityAttributes, [MarshalAs(UnmanagedType.U4)] FileMode dwCreationDisposition, int dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport(KERNEL32, SetLastError = true)]
        internal static extern uint FormatMessage(uint dwFlags, IntPtr lpSource, uint dwMessageId, uint dwLanguageId, ref IntPtr lpBuffer, uint nSize, IntPtr Arguments);

        [DllImport(KERNEL32)]
        internal static extern IntPtr LocalFree(IntPtr hMem);

        [DllImport(KERNEL32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool GetCommState(IntPtr hFile, ref DCB lpDCB);

        [DllImport(KERNEL32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool PurgeComm(IntPtr hFile, int dwFlags);

        /// <summary>
        /// ReadFile and WriteFile take a NativeOverlapped by reference; for an overlapped
        /// operation, Win32 needs that structure and the buffer to stay valid until the operation
        /// completes.
        /// </summary>
        [DllImport(KERNEL32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ReadFile(IntPtr hFile, [Out] byte[] lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, ref NativeOverlapped lpOverlapped);

        [DllImport(KERNEL32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetCommState(IntPtr hFile, ref DCB lpDCB);

        [DllImport(KERNEL32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetCommTimeouts(IntPtr hFile, ref COMMTIMEOUTS lpCommTimeouts);

        [DllImport(KERNEL32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool WriteFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite, out uint lpNumberOfBytesWritten, ref NativeOverlapped lpOverlapped);

        // The connection manager: each call returns 1 on success and 0 on failure.
        [DllImport(MCMAPI)] internal static extern uint MCMAPI_Close();
        /// <summary>
        /// Each reading comes back through the ref parameter, and the value there is meaningful
        /// only when the call returns 1.
        /// </summary>
        [DllImport(MCMAPI)] internal static extern uint MCMAPI_GetDataCallStatus(ref uint status);
        [DllImport(MCMAPI)] internal static extern uint MCMAPI_GetGpsElevation(ref uint value);
        [DllImport(MCMAPI)] internal static extern uint MCMAPI_GetGpsHDOP(ref uint value);
        [DllImport(MCMAPI)] internal static extern uint MCMAPI_GetGpsHeading(ref uint value);
        [DllImport(MCMAPI)] internal static extern uint MCMAPI_GetGpsLastGoodFixTime(ref uint value);
        /// <summary>
        /// Latitude and longitude arrive as whole degrees plus minutes in ten-thousandths, the pair
        /// that GeoCoordinate's uint constructor combines; a south or west degree value is a
        /// negative number carried in the uint.
        /// </summary>
        [DllImport(MCMAPI)] internal static extern uint MCMAPI_GetGpsLatitudeDegrees(ref uint value);
        [DllImport(MCMAPI)] internal static extern uint MCMAPI_GetGpsLatitudeMinutes(ref uint value);
        [DllImport(MCMAPI)] internal static extern uint MCMAPI_GetGpsLongitudeDegrees(ref uint value);
        [DllImport(MCMAPI)] internal static extern uint MCMAPI_GetGpsLongitudeMinutes(ref uint value);
        [DllImport(MCMAPI)] internal static extern uint MCMAPI_GetGpsSatsAcquired(ref uint value);
        [DllImport(MCMAPI)] internal static extern uint MCMAPI_GetGpsSatsInRange(ref uint value);
        [DllImport(MCMAPI)] internal static extern uint MCMAPI_GetGpsSpeed(ref uint value);
        [DllImport(MCMAPI)] internal static extern uint MCMAPI_GetGpsStatus(ref uint status);
        [DllImport(MCMAPI)] internal static extern uint MCMAPI_GetVersion(ref uint version);
        [DllImport(MCMAPI)] internal static extern uint MCMAPI_GpsStart();
        [DllImport(MCMAPI)] internal static extern uint MCMAPI_GpsStop();
        [DllImport(MCMAPI)] internal static extern uint MCMAPI_Open(ref uint status);
    }
}
