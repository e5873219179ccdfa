/*
 * Lists the machine's COM ports by querying WMI for plug-and-play devices whose caption contains
 * "(COM", then taking each port name out of that caption. Each result carries the port name, the
 * device's PNP ID and the full caption.
 */
using System.Collections.Generic;
using System.Management;
using System.Text.RegularExpressions;

namespace DiagProtocol
{
    /// <summary>A serial port found by <see cref="SerialPort_Enum"/>: its name and whether it is the on-board device.</summary>
    public class PortDesc
    {
        public string name = string.Empty;
        public bool onBoard;
    }

    public static partial class SerialPort_Enum
    {
        /// <summary>Lists the COM ports through WMI (Win32_PnPEntity), the slower path beside the SetupAPI one.</summary>
        public static class ManagementObject_SerialPortEnumerator
        {
            public static List<SerialPortInfo> GetSerialPorts()
            {
                var ports = new List<SerialPortInfo>();
                using var searcher = new ManagementObjectSearcher("SELECT Caption, PNPDeviceID FROM Win32_PnPEntity WHERE Caption LIKE '%(COM%'");
                using var results = searcher.Get();
                foreach (ManagementObject device in results)
                {
                    // Disposes each ManagementObject as soon as its fields have been read.
                    using (device)
                    {
                        // A device with no Caption gets an empty string, which fails the match
                        // below, so the device is skipped.
                        string caption = device["Caption"]?.ToString() ?? string.Empty;
                        // Only the first match counts: a caption such as "USB Serial Device
                        // (COM7)" gives "COM7".
                        Match m = Regex.Match(caption, @"COM\d+");
                        if (!m.Success) continue;
                        ports.Add(new SerialPortInfo
                        {
                            PortName = m.Value,
                            DeviceID = device["PNPDeviceID"]?.ToString() ?? string.Empty,
                            Description = caption
                        });
                    }
                }
                return ports;
            }
        }
    }
}
