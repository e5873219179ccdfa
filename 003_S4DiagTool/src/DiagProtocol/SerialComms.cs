/*
 * Wraps one SerialPort so callers get plain bool results instead of exceptions. The port is opened
 * as 8N1 at the stored baud rate, then written to and read from in fixed-length blocks. Timeouts
 * are set through SerialPortExtensions on Windows and through the port's own properties elsewhere.
 * SerialPort_OpenPort must succeed before writes or reads can return true.
 */
using System;
using System.IO.Ports;

namespace DiagProtocol
{
    public class SerialComms
    {
        SerialPort comPort; //!< Object for comPort.

        /// <summary>
        /// Kept apart from the port so that every SerialPort_OpenPort call applies it again.
        /// </summary>
        public int baudRate = 115200; //!< For internal value store of baud rate.

        public SerialComms()
        {
            comPort = new SerialPort();
        }
        public string GetBaudRate()
        {
            return comPort.BaudRate.ToString();
        }

        public string GetCommPort()
        {
            return comPort.PortName;
        }

        public bool PortClosed()
        {
            return !comPort.IsOpen;
        }

        public void SetBaudRate(int nextBaudRate)
        {
            baudRate = nextBaudRate;
            // Takes effect at once on an open port and is reused at the next open.
            comPort.BaudRate = baudRate;
        }

        public void SerialPort_ClosePort()
        {
            comPort.Close();
        }

        public bool SerialPort_OpenPort(string port)
        {
            try
            {
                // SerialPort rejects a new PortName while the port is open, so closing first lets
                // this call switch ports.
                if (comPort.IsOpen)
                {
                    comPort.Close();
                }

                comPort.BaudRate = baudRate;
                comPort.DataBits = 8;
                comPort.StopBits = StopBits.One;
                comPort.Parity = Parity.None;
                comPort.PortName = port;
                // A later SerialPort_SetCommsTimeout call can replace this value.
                comPort.ReadTimeout = 100; //!< We set a min read timeout to ensure our read thread doesn't hang.
                comPort.Open();
            }
            catch (Exception)
            {
            }
            // Any failure is swallowed, such as an unknown port name or a port in use, so the
            // caller only sees false.
            return comPort.IsOpen;
        }

        public void SerialPort_FlushRxQ()
        {
            try
            {
                // Errors are ignored here too, for example when the port is closed.
                comPort.DiscardInBuffer();
                SerialPortExtensions.SerialPort_PurgeComms(comPort);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// These fields hold the last values given to SerialPort_SetCommsTimeout.
        /// </summary>
        public int ReadIntervalTimeout;        //!< Interval timeout.
        public int ReadTotalTimeoutMultiplier; //!< Read timeout multiplier.
        public int ReadTotalTimeoutConstant;   //!< Read timeout constant.

        public int WriteTotalTimeoutMultiplier; //!< Write timeout multiplier.
        public int WriteTotalTimeoutConstant;   //!< Write timeout constant.

        public void SerialPort_SetCommsTimeout(int _ReadIntervalTimeout, int _ReadTotalTimeoutMultiplier, int _ReadTotalTimeoutConstant, int _WriteTotalTimeoutMultiplier, int _WriteTotalTimeoutConstant)
        {
            ReadIntervalTimeout = _ReadIntervalTimeout;
            ReadTotalTimeoutMultiplier = _ReadTotalTimeoutMultiplier;
            ReadTotalTimeoutConstant = _ReadTotalTimeoutConstant;
            WriteTotalTimeoutMultiplier = _WriteTotalTimeoutMultiplier;
            WriteTotalTimeoutConstant = _WriteTotalTimeoutConstant;
            if (OperatingSystem.IsWindows())
            {
                SerialPortExtensions.SetCommsTimeout(comPort, ReadIntervalTimeout, ReadTotalTimeoutMultiplier, ReadTotalTimeoutConstant, WriteTotalTimeoutMultiplier, WriteTotalTimeoutConstant);
            }
            else
            {
                // The Win32 timeouts reach into SerialStream internals; elsewhere the port's own timeouts do.
                comPort.ReadTimeout = ReadTotalTimeoutConstant;
                comPort.WriteTimeout = WriteTotalTimeoutConstant;
            }
        }

        public bool SerialPort_Write(byte[] txBuffer, int txLength)
        {
            try
            {
                comPort.Write(txBuffer, 0, txLength);
                return true;
            }
            catch (Exception)
            {
                // Closed, disconnected or timed out: nothing was sent, and the caller must not wait for a reply.
                return false;
            }
        }

        public bool SerialPort_ReadWithTimeout(byte[] rxBuffer, int rxLength)
        {
            int offset = 0;
            int bytesToRead = rxLength;

            try
            {
                // Read may return fewer bytes than asked, so the loop continues at the new offset.
                // For example, with rxLength 8 and a first read of 3, the next call asks for 5 at
                // offset 3. A timeout returns false and leaves the partial bytes in rxBuffer. An
                // rxLength of 0 returns true at once.
                while (bytesToRead > 0)
                {
                    int bytesRead = comPort.Read(rxBuffer, offset, bytesToRead);
                    offset += bytesRead;
                    bytesToRead -= bytesRead;
                }
            }
            catch (TimeoutException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }
}
