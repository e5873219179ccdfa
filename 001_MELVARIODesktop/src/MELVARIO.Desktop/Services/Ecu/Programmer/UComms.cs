/*
 * Defines the device's addressable blocks and the helpers that read or write them through
 * ProgrammerComms. Each block class ties a fixed address to serialised fields. Static instances of
 * these classes hold the last values read or written: getters refresh them in place, and setters
 * change a field and then write the whole object. Failed or out-of-range reads become sentinel
 * values (-1, 0 or a fresh object). The K-Line data buffers and the bootloader command block skip
 * the block classes and pass caller-sized or hand-packed byte arrays to Protocol directly.
 */
using System;
using DiagProtocol;

namespace MELVARIO.Desktop.Services.Ecu.Programmer
{
    /// <summary>
    /// Inheriting UComms makes the unqualified WriteBlock and ReadBlock calls below go through its
    /// open-connection check. A closed protocol therefore yields false without touching the bus.
    /// </summary>
    internal class UCommsMsg : UComms
    {
        #region Constants

        public const uint KlineMaxBlockSize = 2048;

        // VA addresses — must match device firmware
        private const uint VA_BOARDSTATUS          = 0x30003000u;
        /// <summary>
        /// Public, unlike the other addresses, so code outside this class can refer to the command
        /// block's address.
        /// </summary>
        public  const uint VA_BOOTLOADER_CMD       = 0x30008000u;
        private const uint VA_NO_INIT_BLOCK        = 0x30009000u;
        private const uint VA_VPP_CTRL             = 0x70001100u;
        private const uint VA_KLINE_BAUDRATE       = 0x70002000u;
        private const uint VA_KLINE_TX_ECHO_EN     = 0x70004000u;
        private const uint VA_KLINE_RX_FIFO_STATUS = 0x70011000u;
        private const uint VA_KLINE_TX_FIFO_STATUS = 0x70012000u;
        private const uint VA_KLINE_RX_BUFF        = 0x70040000u;
        private const uint VA_KLINE_TX_BUFF        = 0x70080000u;
        private const uint VA_DISPLAY_LINE3        = 0x70100300u;
        private const uint VA_DISPLAY_LINE4        = 0x70100400u;

        // -------------------------------------------------------
        // Enumerations — must match firmware values.
        // -------------------------------------------------------
        public enum VPP_STATES : int
        {
            eVPP_OFF = 0,
            eVPP_15V = 1,
            eVPP_GND = 2,
            /// <summary>
            /// Count of states, used as the exclusive upper bound in VppGet and VppSet, so only 0
            /// to 2 are accepted.
            /// </summary>
            eVPP_CNT = 3
        }

        public enum BootCmd : uint
        {
            Null                = 0u,
            ClearApplCache      = 1u,
            ResetMicro          = 2u,
            JumpToLoader        = 3u,
            JumpToApplication   = 4u,
            ChkAppBuffChecksum  = 5u,
        }

        #endregion

        #region Version / Status Blocks

        /// <summary>Device version info.</summary>
        public static DiagProtocol.VersionBlock versionBlock = new DiagProtocol.VersionBlock();

        /// <summary>No-init diagnostic block ($30009000). 192 bytes, 3 × 64-byte regions.</summary>
        public static no_init_block_t no_init_block             = new();

        /// <summary>
        /// Board status block ($30003000).
        /// Call ReadBlock(boardStatus) then read the properties.
        /// </summary>
        public static boardStatus_t boardStatus                 = new();

        #endregion

        #region Display Blocks (RLINE3 / RLINE4)

        /// <summary>Line 3, 20 chars. VA = VA_DISPLAY_LINE3 ($70100300).</summary>
        public static display_line3_t display_line3             = new();

        /// <summary>Line 4, 20 chars. VA = VA_DISPLAY_LINE4 ($70100400).</summary>
        public static display_line4_t display_line4             = new();

        /// <summary>Write RLINE3 to VA_DISPLAY_LINE3.</summary>
        public static bool DisplayLine3Set(string text)
        {
            // Null becomes an empty string. The shared instance keeps this text after the write,
            // whether or not the write succeeds.
            display_line3.text = text ?? "";
            return WriteBlock(display_line3);
        }

        /// <summary>Write RLINE4 to VA_DISPLAY_LINE4.</summary>
        public static bool DisplayLine4Set(string text)
        {
            display_line4.text = text ?? "";
            return WriteBlock(display_line4);
        }

        #endregion

        #region Init Operations

        /// <summary>
        /// Both refresh the shared static instances in place. On failure those instances keep their
        /// previous contents.
        /// </summary>
        public static bool VersionBlockGet()   => ReadBlock(versionBlock);
        public static bool NoInitBlockGet()    => ReadBlock(no_init_block);

        /// <summary>
        /// Read boardStatus_t from device. On failure `boardStatus` is
        /// replaced with a fresh instance.
        /// </summary>
        public static bool BoardStatusGet()
        {
            // On failure the static reference is swapped, so later readers of boardStatus see
            // default zeros. Code still holding the old instance keeps seeing its last values.
            if (ReadBlock(boardStatus))
                return true;

            boardStatus = new UCommsMsg.boardStatus_t();
            return false;
        }

        #endregion

        #region VPP Control  ($70001100)

        public static vpp_cfg_t vpp_cfg = new();

        public static int VppGet()
        {
            if (ReadBlock(vpp_cfg))
            {
                // A read can succeed yet carry an unknown state. For example, a stored 3
                // (eVPP_CNT) or -5 is reported as -1, the same value a failed read gives.
                if (vpp_cfg.vpp_state < 0 || vpp_cfg.vpp_state >= (int)VPP_STATES.eVPP_CNT)
                    vpp_cfg.vpp_state = -1;
            }
            else
            {
                vpp_cfg.vpp_state = -1;
            }
            return vpp_cfg.vpp_state;
        }

        public static bool VppSet(int newState)
        {
            bool result = false;
            // Out-of-range values leave vpp_cfg untouched and return false without any bus
            // traffic.
            if (newState >= 0 && newState < (int)VPP_STATES.eVPP_CNT)
            {
                vpp_cfg.vpp_state = newState;
                result = WriteBlock(vpp_cfg);
            }
            // The 2 ms pause runs on every path, including rejected values, so each call takes at
            // least that long.
            System.Threading.Thread.Sleep(2);
            return result;
        }

        #endregion

        #region KLINE Baudrate  ($70002000)

        public static KLINEbaudrate_cfg_t klineBaudrate_cfg = new();

        public static int KlineBaudrateGet()
        {
            if (ReadBlock(klineBaudrate_cfg))
            {
                // 0 doubles as the failure value. For example, a reading of 115200 is returned as
                // is, while 2000000 becomes 0. A stored 0 passes this check and cannot be told
                // apart from a failure.
                if (klineBaudrate_cfg.baudrate < 0 || klineBaudrate_cfg.baudrate > 1000000)
                    klineBaudrate_cfg.baudrate = 0;
            }
            else
            {
                klineBaudrate_cfg.baudrate = 0;
            }
            return klineBaudrate_cfg.baudrate;
        }

        public static bool KlineBaudrateSet(int newBaudrate)
        {
            bool result = false;
            // Unlike the read check, this rejects 0, so a set only writes a positive rate up to
            // 1000000.
            if (newBaudrate > 0 && newBaudrate <= 1000000)
            {
                klineBaudrate_cfg.baudrate = newBaudrate;
                result = WriteBlock(klineBaudrate_cfg);
            }
            System.Threading.Thread.Sleep(2);
            return result;
        }

        #endregion

        #region KLINE TX Echo Enable  ($70004000)

        public static KLINE_tx_echo_en_cfg_t kline_tx_echo_en_cfg = new();

        public static bool KlineTxEchoEnSet(bool enable)
        {
            // true maps to 1 and false to 0; no other value is written.
            kline_tx_echo_en_cfg.tx_echo_en = (uint)(enable ? 1 : 0);
            bool result = WriteBlock(kline_tx_echo_en_cfg);
            System.Threading.Thread.Sleep(2);
            return result;
        }

        #endregion

        #region KLINE FIFO Status  ($70011000 / $70012000)

        public static KLINE_RX_FIFO_STATUS_t kline_rx_fifo_status = new();
        public static KLINE_TX_FIFO_STATUS_t kline_tx_fifo_status = new();

        public static bool Kline_RX_fifo_status_get()
        {
            // Zeroing pend on failure makes callers see no pending bytes. flags, max_count and
            // fifo_size keep their earlier values.
            if (!ReadBlock(kline_rx_fifo_status))
            {
                kline_rx_fifo_status.pend = 0;
                return false;
            }
            return true;
        }

        public static bool Kline_TX_fifo_status_get()
        {
            if (!ReadBlock(kline_tx_fifo_status))
            {
                // Zeroing free on failure makes callers see no room to send. The other fields keep
                // their earlier values.
                kline_tx_fifo_status.free = 0;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Each reset writes the status object's current field values back to its address. What it
        /// sends therefore depends on the last successful get, a failed get's zeroing, or a manual
        /// assignment.
        /// </summary>
        public static bool Kline_RX_fifo_reset()  => WriteBlock(kline_rx_fifo_status);
        public static bool Kline_TX_fifo_reset()  => WriteBlock(kline_tx_fifo_status);

        #endregion

        #region KLINE Data Buffers  ($70040000 / $70080000)

        /// <summary>Read RX buffer. Uses raw read — variable-length, size known by caller.</summary>
        public static bool Read_Kline_Usart_RX_Q(byte[] rxBuff, uint rxLength)
        {
            if (!ProgrammerComms.Protocol.IsOpen())
                return false;
            // Reads rxLength bytes from the fixed RX address straight into rxBuff, with no
            // VA_Object sizing. The caller chooses the length and must supply a buffer at least
            // that long.
            return ProgrammerComms.Protocol.ReadData(ProgrammerComms.BusAddr, VA_KLINE_RX_BUFF, rxLength, rxBuff).Res;
        }

        /// <summary>Write TX buffer. Uses raw write — variable-length, size known by caller.</summary>
        public static bool Write_Kline_Usart_TX_Q(byte[] txBuff, uint txLength)
        {
            if (!ProgrammerComms.Protocol.IsOpen())
                return false;
            // Sends the first txLength bytes of txBuff to the fixed TX address. Choosing a length
            // that fits the device FIFO is left to the caller.
            return ProgrammerComms.Protocol.WriteData(ProgrammerComms.BusAddr, VA_KLINE_TX_BUFF, txLength, txBuff).Res;
        }

        #endregion

        #region Bootloader Commands  ($30008000)

        /// <summary>
        /// Send a bootloader command. 20-byte payload:
        ///   [0x00] no_autorun (1=noAutorun)
        ///   [0x04] boot_cmd (uint32)
        ///   [0x08] commandDone
        ///   [0x0C] error_result
        ///   [0x10] reserved
        /// </summary>
        public static bool SendBootCommand(BootCmd cmd, bool noAutorun = false)
        {
            if (!ProgrammerComms.Protocol.IsOpen())
                return false;

            // Five uint32 slots in host byte order fill exactly 20 bytes. Every TryWriteBytes call
            // therefore fits, and its result is not checked.
            byte[] buffer = new byte[20];
            BitConverter.TryWriteBytes(buffer.AsSpan(0), noAutorun ? 1u : 0u);
            BitConverter.TryWriteBytes(buffer.AsSpan(4), (uint)cmd);
            // The done flag and error result go out as zero. A non-zero value later read by
            // ReadBootStatus was not written by this call.
            BitConverter.TryWriteBytes(buffer.AsSpan(8), 0u);
            BitConverter.TryWriteBytes(buffer.AsSpan(12), 0u);
            BitConverter.TryWriteBytes(buffer.AsSpan(16), 0u);

            return ProgrammerComms.Protocol.WriteData(ProgrammerComms.BusAddr, VA_BOOTLOADER_CMD, (uint)buffer.Length, buffer).Res;
        }

        /// <summary>
        /// Poll the boot command block, returns (done, errorResult).
        ///   [0x08] commandDone  → done if non-zero
        ///   [0x0C] error_result
        /// </summary>
        public static bool ReadBootStatus(out bool done, out uint errorResult)
        {
            // Outputs are set before any early return, so a false result always leaves done false
            // and errorResult 0.
            done = false; errorResult = 0;
            if (!ProgrammerComms.Protocol.IsOpen())
                return false;

            byte[] buffer = new byte[20];
            if (!ProgrammerComms.Protocol.ReadData(ProgrammerComms.BusAddr, VA_BOOTLOADER_CMD, (uint)buffer.Length, buffer).Res)
                return false;

            // Only offsets 8 and 12 are decoded. The autorun flag and command slots read back are
            // ignored.
            done        = BitConverter.ToUInt32(buffer, 8) != 0;
            errorResult = BitConverter.ToUInt32(buffer, 12);
            return true;
        }

        #endregion

        #region VA Classes
        /// <summary>
        /// Each class below returns a fixed address from VA. The shared ReadBlock and WriteBlock
        /// helpers pass that address to Protocol together with the object's buffer.
        /// </summary>
        public class boardStatus_t : VA_Object
        {
            public override uint VA
            {
                get { return VA_BOARDSTATUS; }
            }

            [SerialisationField(0)]  public uint  upTime               { get; set; }
            [SerialisationField(1)]  public ushort v_in_mV              { get; set; }
            [SerialisationField(2)]  public ushort vpp_mV               { get; set; }
            [SerialisationField(3)]  public byte  DiagPortUSB_HostDetected { get; set; }
            [SerialisationField(4)]  public byte  DiagPortBLE_HostDetected { get; set; }
            [SerialisationField(5)]  public byte  DiagPortBLE_Is_Pwr_En    { get; set; }
        }

        public class vpp_cfg_t : VA_Object
        {
            public override uint VA { get { return VA_VPP_CTRL; } }
        [SerialisationField(0)] public int vpp_state { get; set; }
        }

        public class KLINEbaudrate_cfg_t : VA_Object
        {
            public override uint VA { get { return VA_KLINE_BAUDRATE; } }
        [SerialisationField(0)] public int baudrate { get; set; }
        }

        public class KLINE_tx_echo_en_cfg_t : VA_Object
        {
            public override uint VA { get { return VA_KLINE_TX_ECHO_EN; } }
        [SerialisationField(0)] public uint tx_echo_en { get; set; }
        }

        /// <summary>VA $70011000.</summary>
        public class KLINE_RX_FIFO_STATUS_t : VA_Object
        {
            public override uint VA { get { return VA_KLINE_RX_FIFO_STATUS; } }
        [SerialisationField(0)] public uint pend     { get; set; }
        [SerialisationField(1)] public uint flags    { get; set; }
        [SerialisationField(2)] public uint max_count { get; set; }
        [SerialisationField(3)] public uint fifo_size { get; set; }
        }

        /// <summary>VA $70012000.</summary>
        public class KLINE_TX_FIFO_STATUS_t : VA_Object
        {
            public override uint VA { get { return VA_KLINE_TX_FIFO_STATUS; } }
        [SerialisationField(0)] public uint free     { get; set; }
        [SerialisationField(1)] public uint flags    { get; set; }
        [SerialisationField(2)] public uint max_count { get; set; }
        [SerialisationField(3)] public uint fifo_size { get; set; }
        }

        // -------------------------------------------------------
        // no_init_block_t (VA $30009000)
        //   3 × 64-byte regions, each:
        //     [0-3]   magic (0xDEADCAFE when valid)
        //     [16-19] fw_version
        // -------------------------------------------------------
        public class no_init_block_t : VA_Object
        {
            public const int REGION_MCUBOOT = 0;
            public const int REGION_LOADER  = 1;
            public const int REGION_APP     = 2;

            public override uint VA { get { return VA_NO_INIT_BLOCK; } }

            /// <summary>
            /// The 192 bytes hold three 64-byte regions, indexed by the REGION_ constants above.
            /// </summary>
            [SerialisationField(0)]
            [FieldSizeAttribute(192)] // nbrNoInitBlocks * nbrBytesPerNoInitBlock
            public byte[] region_data { get; set; } = new byte[192];

            private const uint VALID_MAGIC = 0xDEADCAFEu;

            // Sub-block layout
            private const int OFF_MAGIC   = 0;  // 4 bytes
            private const int OFF_VERSION = 4;
            private const int OFF_FW_VER  = 16; // offset 16 (each sub-block)

            public uint GetRegionFwVersion(int regionIdx)
            {
                // Region 2 starts at byte 128: the length check needs 148 bytes, the magic is read
                // at 128 and the version at 144. Index 3 would need 212 bytes and returns 0. A
                // region whose magic differs from VALID_MAGIC also returns 0, so 0 means out of
                // range or invalid.
                int offset = regionIdx * 64;
                if (region_data.Length < offset + OFF_FW_VER + 4) return 0;
                uint magic = BitConverter.ToUInt32(region_data, offset);
                if (magic != VALID_MAGIC) return 0;
                return BitConverter.ToUInt32(region_data, offset + OFF_FW_VER);
            }
        }

        // -------------------------------------------------------
        // display_line3_t / display_line4_t
        // 20-byte text lines.
        // -------------------------------------------------------
        public class display_line3_t : VA_Object
        {
            public const int DISPLAY_LINE_LEN = 20;
            public override uint VA { get { return VA_DISPLAY_LINE3; } }
            [SerialisationField(0)]
            [FieldSizeAttribute(20)]
            public string text { get; set; } = "";
        }

        public class display_line4_t : VA_Object
        {
            public override uint VA { get { return VA_DISPLAY_LINE4; } }
            [SerialisationField(0)]
            [FieldSizeAttribute(20)]
            public string text { get; set; } = "";
        }
        #endregion
    }

    /// <summary>
    /// K-Line RX FIFO usage counters from the firmware.
    /// MaxRxCount = high-water mark.
    /// RxOverrun  = overrun detected.
    /// </summary>
    internal sealed class KlineFifoStats
    {
        public uint MaxRxCount;
        public uint RxFifoSize;
        public bool RxOverrun;

        /// <summary>
        /// For example, MaxRxCount 96 and RxFifoSize 128 give "RX FIFO max usage: 96/128 (75.0%)".
        /// The percentage is computed in double and left out when the size is 0. The overrun tag is
        /// appended only when RxOverrun is set.
        /// </summary>
        public override string ToString() =>
            $"RX FIFO max usage: {MaxRxCount}/{RxFifoSize}" +
            (RxFifoSize > 0 ? $" ({MaxRxCount * 100.0 / RxFifoSize:F1}%)" : "") +
            (RxOverrun ? "  [OVERRUN DETECTED]" : "");
    }
}
