/*
 * Reaches through SerialPort's base stream by reflection to get its private native handle, then
 * calls kernel32 directly, either to apply raw COMMTIMEOUTS values or to discard pending receive
 * data. Both extension methods need an opened port, because the base stream exists only then.
 * Security, out-of-memory and Win32 exceptions propagate unchanged. Any other exception, such as a
 * failed cast on a reflected field, is wrapped in ApplicationException with the original kept as
 * the inner exception. If a looked-up private field is absent, the method returns without touching
 * the port.
 */
using System;
using UT_Protocol;

namespace DiagProtocol;

internal static class SerialPortExtensions
{
    /// <summary>
    /// SetLastError is enabled so that Marshal.GetLastWin32Error can report why SetCommTimeouts or
    /// PurgeComm failed.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet=System.Runtime.InteropServices.CharSet.Auto, SetLastError=true)]
    private static extern bool SetCommTimeouts(Microsoft.Win32.SafeHandles.SafeFileHandle hFile, nint lpCommTimeouts);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet=System.Runtime.InteropServices.CharSet.Auto, SetLastError=true)]
    private static extern bool PurgeComm(Microsoft.Win32.SafeHandles.SafeFileHandle hFile, uint dwFlags);

    /// <summary>
    /// The five arguments are written one-to-one into the stream's own COMMTIMEOUTS object. The
    /// stream's cached copy therefore matches what is handed to the driver.
    /// </summary>
    public static void SetCommsTimeout(this System.IO.Ports.SerialPort port, int ReadIntervalTimeout, int ReadTotalTimeoutMultiplier, int ReadTotalTimeoutConstant, int WriteTotalTimeoutMultiplier, int WriteTotalTimeoutConstant)
    {
        if(port == null)
        {
            throw new NullReferenceException();
        }

        if(port.BaseStream == null)
        {
            throw new InvalidOperationException("Cannot change X chars until after the port has been opened.");
        }

        try
        {
            Stream baseStream = port.BaseStream;
            System.Type type = baseStream.GetType();
            // A missing field makes the cast operate on null, so sh is null and nothing is
            // changed. A field of another type throws InvalidCastException, which the general
            // catch wraps.
            Microsoft.Win32.SafeHandles.SafeFileHandle sh = (Microsoft.Win32.SafeHandles.SafeFileHandle)type.GetField("_handle", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(baseStream);
            object? commTimeouts = type.GetField("_commTimeouts", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(baseStream);
            if(sh != null && commTimeouts != null)
            {
                // commTimeouts holds a boxed struct, so SetValue below changes that boxed
                // instance, which is then marshalled as a whole.
                System.Type commTimeoutsType = commTimeouts.GetType();
                // Set the values of the commTimeouts object
                commTimeoutsType.GetField("ReadIntervalTimeout")?.SetValue(commTimeouts, ReadIntervalTimeout);
                commTimeoutsType.GetField("ReadTotalTimeoutMultiplier")?.SetValue(commTimeouts, ReadTotalTimeoutMultiplier);
                commTimeoutsType.GetField("ReadTotalTimeoutConstant")?.SetValue(commTimeouts, ReadTotalTimeoutConstant);
                commTimeoutsType.GetField("WriteTotalTimeoutMultiplier")?.SetValue(commTimeouts, WriteTotalTimeoutMultiplier);
                commTimeoutsType.GetField("WriteTotalTimeoutConstant")?.SetValue(commTimeouts, WriteTotalTimeoutConstant);

                // The unmanaged block is sized to the struct and released in the finally block
                // even when SetCommTimeouts fails.
                IntPtr pCommTimeouts = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(commTimeouts));
                try
                {
                    // fDeleteOld is false because the freshly allocated block holds no earlier
                    // structure that would need releasing.
                    System.Runtime.InteropServices.Marshal.StructureToPtr(commTimeouts, pCommTimeouts, false);

                    if (!SetCommTimeouts(sh, pCommTimeouts))
                    {
                        // The Win32 error code travels in the exception, and the catch clause
                        // further down rethrows it as is.
                        throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                    }
                }
                finally
                {
                    if(pCommTimeouts != IntPtr.Zero)
                    {
                        System.Runtime.InteropServices.Marshal.FreeHGlobal(pCommTimeouts);
                    }
                }
            }
        }
        catch(System.Security.SecurityException)
        {
            // These specific catches rethrow first so that the catch-all below does not wrap them.
            throw;
        }
        catch(OutOfMemoryException)
        {
            throw;
        }
        catch(System.ComponentModel.Win32Exception)
        {
            throw;
        }
        catch(Exception ex)
        {
            throw new ApplicationException("SetXonXoffChars has failed due to incorrect assumptions about System.IO.Ports.SerialStream which is an internal type.", ex);
        }
    }

    /// <summary>
    /// Aborts pending reads and empties the driver's input buffer, leaving transmit data alone. It
    /// uses the same handle lookup and exception mapping as SetCommsTimeout.
    /// </summary>
    public static void SerialPort_PurgeComms(this System.IO.Ports.SerialPort port)
    {
        if (port == null)
        {
            throw new NullReferenceException();
        }

        if (port.BaseStream == null)
        {
            throw new InvalidOperationException("Cannot change X chars until after the port has been opened.");
        }

        try
        {
            Stream baseStream = port.BaseStream;
            System.Type type = baseStream.GetType();
            Microsoft.Win32.SafeHandles.SafeFileHandle sh = (Microsoft.Win32.SafeHandles.SafeFileHandle)type.GetField("_handle", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(baseStream);
            if (sh != null)
            {
                if (!PurgeComm(sh, 0x00000002 | 0x00000008))  // PURGE_RXABORT | PURGE_RXCLEAR
                {
                    throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                }
            }
        }
        catch (System.Security.SecurityException)
        {
            throw;
        }
        catch (OutOfMemoryException)
        {
            throw;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new ApplicationException("SetXonXoffChars has failed due to incorrect assumptions about System.IO.Ports.SerialStream which is an internal type.", ex);
        }
    }
}
