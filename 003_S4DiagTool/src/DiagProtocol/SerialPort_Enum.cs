/*
 * Finds serial ports that belong to known USB devices. Get lists ports through the SetupAPI
 * enumerator or the ManagementObject one. It matches each port's hardware ID against every search
 * entry's regex and compares the two captured IDs with the entry's vendor and product values. Each
 * hit becomes a PortDesc holding the port name and the entry's OnBoard flag. The SetupAPI path
 * opens a device information set for present COM-port interfaces, reads each device's friendly
 * name and hardware ID, and frees the set in a finally block.
 */
using System.Collections.Generic;
using System;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Management;
using System.Text;
using System.Runtime.InteropServices;

namespace DiagProtocol
{
    public static partial class SerialPort_Enum
    {
        /// <summary>
        /// A null searchList falls back to DefaultSearchList. The result holds one entry per port
        /// and search-item match, so a port that fits two entries is listed twice.
        /// </summary>
        public static List<PortDesc> Get(List<PortSearchDefn>? searchList = null, bool UseWin32API = true)
        {
            if (searchList == null) searchList = DefaultSearchList;
            List<PortDesc> portList = new List<PortDesc>();

            var ports = UseWin32API ? FastSerialPortEnumerator.GetSerialPorts() : ManagementObject_SerialPortEnumerator.GetSerialPorts();

            foreach (var s in ports)
            {
                foreach (var searchItem in searchList)
                {
                    // The match must occur exactly once and have three groups: the whole match
                    // plus the vendor and product captures. For example, "USB\VID_0483&PID_5740"
                    // gives "0483" and "5740".
                    MatchCollection matches = Regex.Matches(s.DeviceID, searchItem.regexStr);
                    if (matches.Count == 1 && matches[0].Groups.Count == 3)
                    {
                        String vId = matches[0].Groups[1].ToString();
                        String pId = matches[0].Groups[2].ToString();

                        // string.Equals compares case-sensitively, so a lowercase hex ID such as
                        // "374b" does not match "374B" even though the regex accepts it.
                        if ((vId.Equals(searchItem.VendorID)) && (pId.Equals(searchItem.ProductID)))
                        {
                            PortDesc pd = new PortDesc();
                            pd.name = s.PortName;
                            pd.onBoard = searchItem.OnBoard;
                            portList.Add(pd);
                        }
                    }
                }
            }

            return portList;
        }

        /// <summary>
        /// One entry in the search list. regexStr must have exactly two capture groups, vendor
        /// first and then product.
        /// </summary>
        public class PortSearchDefn
        {
            public String regexStr { get; set; } = String.Empty;
            public String VendorID { get; set; } = String.Empty;
            public String ProductID { get; set; } = String.Empty;
            public bool OnBoard { get; set; }
        }

        /// <summary>
        /// The first and last entries need the literal "USB\VID_xxxx&amp;PID_xxxx" form. The other
        /// entries allow any run of characters other than 'P' between the VID and PID fields.
        /// </summary>
        public static List<PortSearchDefn> DefaultSearchList = new List<PortSearchDefn>
        {
            new PortSearchDefn() { regexStr = @"USB\\VID_([0-9A-Fa-f]{4})&PID_([0-9A-Fa-f]{4})", VendorID = "0483", ProductID = "374B" }, // For the OTA1000
            new PortSearchDefn() { regexStr = @"VID_([0-9A-Fa-f]{4})[^P]*PID_([0-9A-Fa-f]{4})", VendorID = "0403", ProductID = "6001" }, // For FT232 USB converter
            new PortSearchDefn() { regexStr = @"VID_([0-9A-Fa-f]{4})[^P]*PID_([0-9A-Fa-f]{4})", VendorID = "0403", ProductID = "6014" }, // For FT232 USB converter
            new PortSearchDefn() { regexStr = @"VID_([0-9A-Fa-f]{4})[^P]*PID_([0-9A-Fa-f]{4})", VendorID = "0403", ProductID = "6015" }, // For FT232 USB converter
            new PortSearchDefn() { regexStr = @"USB\\VID_([0-9A-Fa-f]{4})&PID_([0-9A-Fa-f]{4})", VendorID = "0483", ProductID = "5740", OnBoard = true }, // For the on-board device

        };

        /// <summary>
        /// Raw data for one enumerated port. PortName and DeviceID stay empty when the matching
        /// device property is missing.
        /// </summary>
        public class SerialPortInfo
        {
            public string PortName { get; set; } = string.Empty;
            public string DeviceID { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
        }

        /// <summary>
        /// Enumerates COM ports by calling SetupAPI through P/Invoke directly.
        /// </summary>
        public static class FastSerialPortEnumerator
        {
            // Constants
            private const int DIGCF_PRESENT = 0x00000002;
            /// <summary>
            /// Passed together with DIGCF_PRESENT, so only devices now connected and exposing the
            /// COM-port interface are returned. BUFFER_SIZE limits every property read to 1024
            /// bytes.
            /// </summary>
            private const int DIGCF_DEVICEINTERFACE = 0x00000010;
            private const int BUFFER_SIZE = 1024;

            // The GUID for COM ports in the Registry/SetupAPI
            private static readonly Guid GUID_DEVINTERFACE_COMPORT = new Guid("86E0D1E0-8089-11D0-9CE4-08003E301F73");

            // SetupAPI Functions
            [DllImport("setupapi.dll", SetLastError = true)]
            private static extern IntPtr SetupDiGetClassDevs(
                ref Guid ClassGuid,
                IntPtr Enumerator,
                IntPtr hwndParent,
                uint Flags);

            /// <summary>
            /// Returns false once MemberIndex is past the last device, and the enumeration loop
            /// stops on that result.
            /// </summary>
            [DllImport("setupapi.dll", SetLastError = true)]
            private static extern bool SetupDiEnumDeviceInfo(
                IntPtr DeviceInfoSet,
                uint MemberIndex,
                ref SP_DEVINFO_DATA DeviceInfoData);

            /// <summary>
            /// No CharSet is given, so the default ANSI marshalling applies and each character
            /// comes back as single bytes.
            /// </summary>
            [DllImport("setupapi.dll", SetLastError = true)]
            private static extern bool SetupDiGetDeviceRegistryProperty(
                IntPtr DeviceInfoSet,
                ref SP_DEVINFO_DATA DeviceInfoData,
                uint Property,
                out uint PropertyRegDataType,
                byte[] PropertyBuffer,
                uint PropertyBufferSize,
                out uint RequiredSize);

            [DllImport("setupapi.dll", SetLastError = true)]
            private static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

            // Structures
            private struct SP_DEVINFO_DATA
            {
                /// <summary>
                /// cbSize must hold the structure's own size before the first enumeration call, or
                /// the call fails.
                /// </summary>
                public uint cbSize;
                public Guid ClassGuid;
                public uint DevInst;
                public IntPtr Reserved;
            }

            /// <summary>
            /// Returns only devices whose friendly name holds a COM name. Other devices are read
            /// and then dropped.
            /// </summary>
            public static List<SerialPortInfo> GetSerialPorts()
            {
                List<SerialPortInfo> ports = new List<SerialPortInfo>();
                IntPtr deviceInfoSet = IntPtr.Zero;

                try
                {
                    Guid classGuid = GUID_DEVINTERFACE_COMPORT;
                    deviceInfoSet = SetupDiGetClassDevs(ref classGuid, IntPtr.Zero, IntPtr.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
                    // SetupDiGetClassDevs signals failure with INVALID_HANDLE_VALUE (-1), not
                    // zero.
                    if (deviceInfoSet == new IntPtr(-1)) throw new Exception("Failed to get device information set");

                    SP_DEVINFO_DATA deviceInfoData = new SP_DEVINFO_DATA();
                    // The same structure is reused for every index. Only cbSize must be set, and
                    // each call overwrites the other fields.
                    deviceInfoData.cbSize = (uint)Marshal.SizeOf(deviceInfoData);

                    for (uint i = 0; SetupDiEnumDeviceInfo(deviceInfoSet, i, ref deviceInfoData); i++)
                    {
                        SerialPortInfo port = new SerialPortInfo();

                        // SPDRP_FRIENDLYNAME = 0x0000000C
                        string friendlyName = GetDeviceProperty(deviceInfoSet, deviceInfoData, 0x0000000C);
                        if (!string.IsNullOrEmpty(friendlyName))
                        {
                            port.Description = friendlyName;
                            // Takes the first "COM" plus digits in the name. For example, "USB
                            // Serial Device (COM7)" gives "COM7".
                            Match m = Regex.Match(friendlyName, @"COM\d+");
                            if (m.Success) port.PortName = m.Value;
                        }

                        // SPDRP_HARDWAREID = 0x00000001
                        string hardwareId = GetDeviceProperty(deviceInfoSet, deviceInfoData, 0x00000001);
                        if (!string.IsNullOrEmpty(hardwareId))
                        {
                            port.DeviceID = hardwareId;
                        }

                        // A device without a COM name in its friendly name is skipped, even if its
                        // hardware ID is present.
                        if (!string.IsNullOrEmpty(port.PortName))
                        {
                            ports.Add(port);
                        }
                    }
                }
                finally
                {
                    // Frees the device information set when the loop ends and also when an
                    // exception is thrown.
                    if (deviceInfoSet != IntPtr.Zero) SetupDiDestroyDeviceInfoList(deviceInfoSet);
                }

                return ports;
            }

            /// <summary>
            /// Returns an empty string if the call fails, for example when the property is larger
            /// than the buffer, or if the data type is neither REG_SZ nor REG_MULTI_SZ.
            /// </summary>
            private static string GetDeviceProperty(IntPtr deviceInfoSet, SP_DEVINFO_DATA deviceInfoData, uint property)
            {
                string result = string.Empty;
                byte[] buffer = new byte[BUFFER_SIZE];
                uint requiredSize;
                uint dataType;

                if (SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref deviceInfoData, property, out dataType, buffer, (uint)BUFFER_SIZE, out requiredSize))
                {
                    if (dataType == 1) // REG_SZ
                    {
                        // requiredSize counts the terminating zero byte, so one byte is dropped to
                        // keep it out of the string.
                        result = Encoding.UTF8.GetString(buffer, 0, (int)requiredSize - 1);
                    }
                    else if (dataType == 7) // REG_MULTI_SZ
                    {
                        // A multi-string ends in two zero bytes, which are dropped. The remaining
                        // strings are split on '\0' and only the first is kept, for example the
                        // most specific hardware ID.
                        string[] strings = Encoding.UTF8.GetString(buffer, 0, (int)requiredSize - 2).Split('\0');
                        if (strings.Length > 0) result = strings[0];
                    }
                }

                return result;
            }
        }
    }
}
