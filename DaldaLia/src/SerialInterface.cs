namespace DaldaLia
{
    #region Using Directives

    using System;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;

    #endregion Using Directives

    /// <summary>
    /// Serial Port interface
    /// </summary>
    public class SerialInterface : IDisposable
    {
        /// <summary>
        ///  Parity options
        /// </summary>
        public enum Parity
        {
            /// <summary>
            /// The numbers are not passed to Windows; ConfigureSerialPort maps each name to its
            /// native constant.
            /// </summary>
            None = 0,
            Odd   ,
            Even  ,
            Mark  ,
            Space ,
        }
        /// <summary>
        /// Stop bits options
        /// </summary>
        public enum StopBits
        {
            /// <summary>
            /// None exists only so it can be rejected; a port always has at least one stop bit.
            /// </summary>
            None = 0,
            One   ,
            Two   ,
            OnePointFive,
        }

        private bool disposed;
        private readonly byte byteSize;
        private readonly int iBaudRate;
        private readonly SerialInterface.Parity parity;
        private readonly string sPortName;
        /// <summary>
        /// IntPtr.Zero means closed; FailIfNotConnected, ReadString and Flush all rely on this.
        /// </summary>
        private IntPtr pHandle = IntPtr.Zero;
        private readonly SerialInterface.StopBits stopBits;

        #region Public Methods
        /// <summary>
        /// Initializes a new instance of the SerialInterface class using the specified port name, baud rate, parity bit, data bits, and stop bit.
        /// </summary>
        /// <param name="portName">The port to use (for example, COM1).</param>
        /// <param name="baudRate">The baud rate.</param>
        /// <param name="stopBits">One of the SerialInterface.StopBits values.</param>
        /// <param name="parity">One of the SerialInterface.Parity values.</param>
        /// <param name="byteSize">The data bits value.</param>
        public SerialInterface(string portName, int baudRate, SerialInterface.StopBits stopBits, SerialInterface.Parity parity, byte byteSize)
        {
            // Rejected here as well as in ConfigureSerialPort, so a bad stop-bit choice fails at
            // construction rather than as a false result from Open.
            if (stopBits == StopBits.None)
            {
                throw new System.ArgumentException("stopBits cannot be StopBits.None", nameof(stopBits));
            }

            if (byteSize < 5 || byteSize > 8)
            {
                throw new System.ArgumentOutOfRangeException(nameof(byteSize), @"The number of data bits must be 5 to 8 bits.");
            }

            if (baudRate < 110 || baudRate > 256000)
            {
                throw new System.ArgumentOutOfRangeException(nameof(baudRate), @"Invalid baud rate specified.");
            }

            // && binds tighter than ||, so this rejects two cases: 5 data bits with two stop bits,
            // and 1.5 stop bits with 6 to 8 data bits. 1.5 stop bits is therefore accepted only
            // with 5 data bits.
            if (byteSize == 5 && stopBits == StopBits.Two || stopBits == StopBits.OnePointFive && byteSize > 5)
            {
                throw new System.ArgumentException(@"The use of 5 data bits with 2 stop bits is an invalid combination, as is 6, 7, or 8 data bits with 1.5 stop bits.");
            }


            this.sPortName = portName;
            this.iBaudRate = baudRate;
            this.byteSize = byteSize;
            this.stopBits = stopBits;
            this.parity = parity;
        }

        /// <summary>
        /// Initializes a new instance of the SerialInterface class using the specified port name, baud rate, and parity bit.
        /// </summary>
        /// <param name="portName">The port to use (for example, COM1).</param>
        /// <param name="baudRate">The baud rate.</param>
        /// <param name="stopBits">One of the SerialInterface.StopBits values.</param>
        /// <param name="parity">One of the SerialInterface.Parity values.</param>
        public SerialInterface(string portName, int baudRate, StopBits stopBits, Parity parity) : this(portName, baudRate, stopBits, parity, 8)
        {
        }

        /// <summary>
        /// Opens the serial port for communication
        /// </summary>
        /// <returns>True if open, false if failed.</returns>
        public bool Open()
        {
            bool bSuccess = false;
            try
            {
                // A handle from an earlier Open is closed first, so it cannot leak.
                this.CloseSerialCom();
                pHandle = NativeMethods.CreateFile(this.sPortName,
                                                   System.IO.FileAccess.ReadWrite,
                                                   System.IO.FileShare.Read,
                                                   IntPtr.Zero,
                                                   System.IO.FileMode.Open,
                                                   0,
                                                   IntPtr.Zero);
                if (pHandle != IntPtr.Zero)
                {
                    if (ConfigureSerialPort())
                    {
                        bSuccess = true;
                    }
                    else
                    {
                        // A port that opened but could not be configured is closed again, so Open
                        // never leaves a half-set-up handle. The object is not disposed, so a later
                        // Open and Dispose still work.
                        this.CloseSerialCom();
                    }
                }

            }
            catch
            {
            }
            return bSuccess;
        }


        /// <summary>
        /// Writes data to the serial buffer
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public int Write(byte[] data)
        {
            this.FailIfNotConnected();

            // null writes nothing and returns 0; -1 means the write call failed.
            if (data == null)
            {
                return 0;
            }

            uint numBytes;
            NativeOverlapped overlapped;
            overlapped = new NativeOverlapped();
            if (NativeMethods.WriteFile(this.pHandle, data, Convert.ToUInt32(data.Length), out numBytes, ref overlapped))
            {
                return Convert.ToInt32(numBytes);
            }

            return -1;
        }

        /// <summary>
        /// Writes data to the buffer as a string
        /// </summary>
        /// <param name="data">Data to write</param>
        /// <returns>Number of bytes written</returns>
        public int Write(string data)
        {
            // This throws on a closed port even when data is null.
            this.FailIfNotConnected();
            // UTF-8 is used, so the count returned is bytes, not characters; "é" writes 2 bytes.
            var bytes = data == null ? null : Encoding.UTF8.GetBytes(data);
            return this.Write(bytes);
        }

        /// <summary>
        /// Writes a single line, terminated by carriage return and line feed, to the buffer
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public int WriteLine(string data)
        {
            // CRLF is appended only when it is not already the ending; "abc\n" becomes
            // "abc\n\r\n". null is passed on and returns 0.
            if (data != null && !data.EndsWith("\r\n"))
            {
                data += "\r\n";
            }
            return this.Write(data);
        }

        /// <summary>
        /// Closes the break state between the current line and the serial port
        /// </summary>
        /// <returns>True if successful</returns>
        public bool ClearBreaks()
        {
            bool bSuccess = false;
            try
            {
                // Any exception is reported as false.
                bSuccess = NativeMethods.ClearCommBreak(this.pHandle);
            }
            catch
            {
            }
            return bSuccess;
        }

        /// <summary>
        /// Clears any pending errors on the serial port, as well as reporting the status of the port
        /// </summary>
        /// <returns>True if no errors, false if any errors detected.</returns>
        public bool ClearErrors()
        {
            int DWErrors;
            int LPSTAT;
            // The error mask and status are read and dropped; the result only says whether the
            // call succeeded.
            return NativeMethods.ClearCommError(this.pHandle, out DWErrors, out LPSTAT);
        }


        /// <summary>
        /// Retrieve last Win32 error as it occurred in this calling thread
        /// </summary>
        /// <returns></returns>
        public string GetLastError()
        {
            string sLastError = null;
            // This must run right after the failing call on the same thread, before any other call
            // can overwrite the error code.
            int DWLastError = Marshal.GetLastWin32Error();
            // Returns null when no error is recorded.
            if (DWLastError != 0)
            {
                IntPtr pBuffer = IntPtr.Zero;
                _ = NativeMethods.FormatMessage(NativeMethods.FORMAT_MESSAGE_ALLOCATE_BUFFER |
                                  NativeMethods.FORMAT_MESSAGE_FROM_SYSTEM |
                                  NativeMethods.FORMAT_MESSAGE_IGNORE_INSERTS,
                                  IntPtr.Zero,
                                  (uint)DWLastError,
                                  0,
                                  ref pBuffer,
                                  0,
                                  IntPtr.Zero);
                if (pBuffer != IntPtr.Zero)
                {
                    sLastError = Marshal.PtrToStringAnsi(pBuffer);
                    NativeMethods.LocalFree(pBuffer);
                }
            }

            return sLastError;
        }

        /// <summary>
        /// Read from the serial port buffer
        /// </summary>
        /// <param name="data">Data to be read</param>
        /// <returns>Number of bytes read</returns>
        public int Read(byte[] data)
        {
            this.FailIfNotConnected();
            // null reads nothing and returns 0; -1 means the read call failed.
            if (data == null)
            {
                return 0;
            }

            uint numBytes;
            NativeOverlapped overlapped;
            overlapped = new NativeOverlapped();
            if (NativeMethods.ReadFile(this.pHandle, data, Convert.ToUInt32(data.Length), out numBytes, ref overlapped))
            {
                return Convert.ToInt32(numBytes);
            }

            return -1;
        }

        /// <summary>
        /// Read string from buffer
        /// </summary>
        /// <param name="maxBytesToRead">Max number of bytes to read</param>
        /// <returns>String of actual bytes read</returns>
        public string ReadString(int maxBytesToRead)
        {
            string str = null;

            // Every failure returns null: a closed port, maxBytesToRead below 1, or a failed read,
            // where the count of -1 makes GetString throw.
            if (this.pHandle != IntPtr.Zero)
            {
                try
                {

                    if(maxBytesToRead < 1)
                    {
                        throw new System.ArgumentOutOfRangeException(nameof(maxBytesToRead));
                    }

                    byte[] data = new byte[maxBytesToRead];
                    int iBytesRead = this.Read(data);
                    // Only the bytes actually received are decoded. A multi-byte character cut off
                    // at the buffer end decodes as a replacement character.
                    str = Encoding.UTF8.GetString(data, 0, iBytesRead);
                }
                catch
                {
                }
            }

            return str;
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~SerialInterface()
        {
            // This runs only when Dispose was not called, because Dispose suppresses finalization.
            this.Dispose(false);
        }
        #endregion Public Methods

        #region IDisposable Members

        /// <summary>
        /// Closes the serial port if it is currently open
        /// </summary>
        public void CloseSerialCom()
        {
            try
            {
                if (this.pHandle != IntPtr.Zero)
                {
                    NativeMethods.CloseHandle(this.pHandle);
                }
            }
            catch
            {
            }
            finally
            {
                // The handle is reset even if CloseHandle throws, so a later close is a no-op and
                // other methods see the port as closed.
                this.pHandle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Release all resources used by the serial port
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Drop all data in serial port buffers
        /// </summary>
        /// <returns>True if successful</returns>
        public bool Flush()
        {
            bool bSuccess = false;
            // Returns false without calling Windows when the port is not open.
            if (this.pHandle != IntPtr.Zero)
            {
                try
                {
                    // Both directions are purged, so unsent output is discarded along with unread
                    // input.
                    const int FLAGS = NativeMethods.PURGE_TXCLEAR | NativeMethods.PURGE_RXCLEAR;
                    bSuccess = NativeMethods.PurgeComm(this.pHandle, FLAGS);
                }
                catch
                {
                }
            }
            return bSuccess;
        }
        #endregion IDisposable Members

        #region Private Methods
        protected virtual void Dispose(bool disposing)
        {
            // The flag makes the close happen at most once, even when Dispose is called repeatedly.
            // The handle is native, so the finalizer closes it too.
            if (!this.disposed)
            {
                this.CloseSerialCom();

                this.disposed = true;
            }
        }

        private bool ConfigureSerialPort()
        {
            NativeMethods.DCB Dcb;
            Dcb = new NativeMethods.DCB();
            // The current state is read first so every DCB field not set below keeps the port's
            // existing value.
            if (NativeMethods.GetCommState(this.pHandle, ref Dcb))
            {
                Dcb.BaudRate = (uint)this.iBaudRate;
                Dcb.ByteSize = this.byteSize;
                // Windows supports only binary mode for serial ports.
                Dcb.fBinary = NativeMethods.TRUE;
                Dcb.fDtrControl = NativeMethods.DTR_CONTROL_ENABLE;
                Dcb.fAbortOnError = NativeMethods.FALSE; //note: to be safe     
                Dcb.fTXContinueOnXoff = NativeMethods.FALSE; //stop transmission when receive buffer is full     
                // Parity checking is switched on, but with PARITY_NONE there is no parity bit to
                // check.
                Dcb.fParity = NativeMethods.TRUE;

                switch (this.parity)
                {
                    case SerialInterface.Parity.None:
                        Dcb.Parity = NativeMethods.PARITY_NONE;
                        break;
                    case SerialInterface.Parity.Even:
                        Dcb.Parity = NativeMethods.PARITY_EVEN;
                        break;
                    case SerialInterface.Parity.Mark:
                        Dcb.Parity = NativeMethods.PARITY_MARK;
                        break;
                    case SerialInterface.Parity.Odd:
                        Dcb.Parity = NativeMethods.PARITY_ODD;
                        break;
                    case SerialInterface.Parity.Space:
                        Dcb.Parity = NativeMethods.PARITY_SPACE;
                        break;
                    // Values outside the enum fall back to no parity instead of failing.
                    default:
                        Dcb.Parity = NativeMethods.PARITY_NONE;
                        break;
                }

                switch (this.stopBits)
                {
                    case SerialInterface.StopBits.One:
                        Dcb.StopBits = NativeMethods.ONESTOPBIT;
                        break;
                    case SerialInterface.StopBits.OnePointFive:
                        Dcb.StopBits = NativeMethods.ONE5STOPBITS;
                        break;
                    case SerialInterface.StopBits.Two:
                        Dcb.StopBits = NativeMethods.TWOSTOPBITS;
                        break;
                    // Reached only by StopBits values outside the enum, since None is rejected in
                    // the constructor. Open catches this exception and returns false.
                    default:
                        throw new System.ArgumentException(@"stopBits cannot be StopBits.None");
                }

                //now set settings
                if (NativeMethods.SetCommState(this.pHandle, ref Dcb))
                {
                    NativeMethods.COMMTIMEOUTS timeouts;
                    timeouts = new NativeMethods.COMMTIMEOUTS();
                    // With all values at 1 ms, a read waits at most bytes × 1 + 1 ms. For a
                    // 64-byte buffer that is 65 ms, and it ends earlier once a 1 ms gap follows a
                    // received byte. Reads can return fewer bytes than asked for, including none.
                    timeouts.ReadIntervalTimeout = 1;
                    timeouts.ReadTotalTimeoutMultiplier = 1;
                    timeouts.ReadTotalTimeoutConstant = 1;
                    // Writes allow one 11-bit frame per byte at the baud rate, rounded down, plus 1
                    // ms: at 4800 baud a 64-byte write may take up to 64 × 3 + 1 = 193 ms.
                    timeouts.WriteTotalTimeoutMultiplier = (uint)(11000 / this.iBaudRate) + 1;
                    timeouts.WriteTotalTimeoutConstant = 1;
                    if (NativeMethods.SetCommTimeouts(this.pHandle, ref timeouts))
                    {
                        return true;

                    }
                }
                else
                {
                    return false;
                }
                return false;

            }
            return false;
        }

        private void FailIfNotConnected()
        {
            if (this.pHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException(@"You must be connected to the serial port before performing this operation.");
            }
        }
        #endregion Private Methods
    }
}
