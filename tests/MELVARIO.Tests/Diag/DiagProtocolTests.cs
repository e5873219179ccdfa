/*
 * Exercises the framing layers and protocol stacks over ScriptPhy lines, whose scripted replies
 * let each test build a good, corrupted, misaddressed or empty answer. The SLIP variants must
 * round-trip bytes and report checksum or timeout errors, and their async path must send the same
 * bytes as the sync one. The V2 and V2.3 tests build replies with WithSum to check address,
 * sequence and checksum handling. The rest run a whole protocol against ProgrammerStandIn through
 * MemoryPhy, the layerless default, version block parsing and the V1 protocols.
 */
using DiagProtocol;
using ProgrammerDevice;
using Xunit;
using static I_UT_Protocol.OpResult;

namespace MELVARIO.Tests.Diag;

/// <summary>
/// xUnit runs the tests of one collection one at a time; ProgrammerPathTests shares this collection
/// and swaps the static ProgrammerComms.Protocol.
/// </summary>
[Collection("Programmer")]
public class DiagProtocolTests
{
    /// <summary>
    /// 0xC0 and 0xDB are the SLIP END and ESC bytes, so this payload forces escaping in every SLIP
    /// variant.
    /// </summary>
    private static readonly byte[] Payload = [0x01, 0xC0, 0xDB, 0x07, 0x08, 0x09];

    [Fact]
    public void Slip_frames_round_trip_and_a_corrupted_reply_fails_its_check()
    {
        foreach (var dll in new UT_DLL_Slip[] { new(), new UT_DLL_Slip_V0(), new UT_DLL_Slip_V1(), new UT_DLL_Slip_LS() })
        {
            dll.RESP_TIMEOUT = 50;
            // The echo line answers with the sent frame itself, so a pass means the reader undoes
            // the writer's framing exactly.
            var echo = dll.SendAndReceive(new ScriptPhy(f => f), 1u, Payload);
            Assert.True(echo, dll.GetType().Name);
            Assert.Equal(Payload, echo.ResponseFrame);

            // The base UT_DLL_Slip is left out here; only the three variants are expected to
            // report a checksum failure on a flipped bit.
            if (dll.GetType() != typeof(UT_DLL_Slip))
            {
                var corrupted = dll.SendAndReceive(new ScriptPhy(f => { var c = (byte[])f.Clone(); c[1] ^= 0x02; return c; }), 1u, Payload);
                Assert.Equal(DLL_ErrorType.eChecksumFailure, corrupted.DLL_Error);
            }
            Assert.False(dll.SendAndReceive(new ScriptPhy(_ => []), 1u, Payload));
        }
        Assert.Equal(DLL_ErrorType.eTimeout, new UT_DLL_Slip { RESP_TIMEOUT = 50 }.SendAndReceive(new ScriptPhy(_ => []), 1u, Payload).DLL_Error);
    }

    [Fact]
    public async Task Slip_async_path_reads_the_same_frame()
    {
        foreach (var dll in new UT_DLL_Slip[] { new UT_DLL_Slip_V0(), new UT_DLL_Slip_LS() })
        {
            dll.RESP_TIMEOUT = 50;
            var (sync, async) = (new ScriptPhy(f => f), new ScriptPhy(f => f));
            dll.SendAndReceive(sync, 1u, Payload);
            var res = await ((I_UT_DLL)dll).SendAndReceiveAsync(async, 1u, Payload);
            // Both lines record what they were sent, so this proves the async path puts the same
            // bytes on the line as the sync one.
            Assert.Equal(sync.Sent, async.Sent);
            Assert.Equal(Payload, res.ResponseFrame);
        }
    }

    /// <summary>
    /// A reply is a header of zero, the slave address and a big-endian payload length with its own
    /// sum, then the payload and a sum over all before it; V2Reply(1, [0x82, 0x00]) gives 00 01 00
    /// 02 00 03 82 00 00 88.
    /// </summary>
    private static byte[] V2Reply(byte slave, byte[] payload) =>
        ScriptPhy.WithSum([.. ScriptPhy.WithSum(0, slave, (byte)(payload.Length >> 8), (byte)payload.Length), .. payload]);

    private static byte[] V23Reply(byte slave, byte seq, byte[] payload) =>
        ScriptPhy.WithSum([.. ScriptPhy.WithSum(0, slave, seq, (byte)(payload.Length >> 8), (byte)payload.Length), .. payload]);

    [Fact]
    public void V2_frames_carry_the_request_and_read_the_reply()
    {
        var phy = new ScriptPhy(_ => V2Reply(1, [0x82, 0x00]));
        var res = new UT_DLL_V2().SendAndReceive(phy, 1u, [0x02, 0xAA]);
        Assert.True(res);
        Assert.Equal([0x82, 0x00], res.ResponseFrame);
        // The request header puts the address first and a zero second, the reverse of the reply's.
        Assert.Equal(ScriptPhy.WithSum([.. ScriptPhy.WithSum(1, 0, 0, 2), 0x02, 0xAA]), phy.Sent.Single());

        Assert.Equal(DLL_ErrorType.eAddrMismatch, new UT_DLL_V2().SendAndReceive(new ScriptPhy(_ => V2Reply(3, [0])), 1u, [0]).DLL_Error);
    }

    [Fact]
    public void V2_3_frames_check_sums_address_and_sequence()
    {
        var dll = new UT_DLL_V2_3();
        // f[2] is the request's sequence byte, so echoing it makes a matching reply; the cases
        // below shift it, change the address, send nothing, or flip the last sum byte.
        var ok = dll.SendAndReceive(new ScriptPhy(f => V23Reply(1, f[2], [0x81, 0x00, 0x42])), 1u, [0x01]);
        Assert.Equal([0x81, 0x00, 0x42], ok.ResponseFrame);

        Assert.Equal(DLL_ErrorType.eSequenceFailure, dll.SendAndReceive(new ScriptPhy(f => V23Reply(1, (byte)(f[2] + 1), [0])), 1u, [0]).DLL_Error);
        Assert.Equal(DLL_ErrorType.eAddrMismatch, dll.SendAndReceive(new ScriptPhy(f => V23Reply(2, f[2], [0])), 1u, [0]).DLL_Error);
        Assert.Equal(DLL_ErrorType.eTimeout, dll.SendAndReceive(new ScriptPhy(_ => []), 1u, [0]).DLL_Error);
        Assert.Equal(DLL_ErrorType.eChecksumFailure, dll.SendAndReceive(new ScriptPhy(f =>
        {
            var reply = V23Reply(1, f[2], [0x81, 0x00]);
            reply[^1] ^= 1;
            return reply;
        }), 1u, [0]).DLL_Error);
    }

    [Fact]
    public void Encrypted_session_unlocks_a_locked_programmer_then_writes_and_reads()
    {
        var device = new ProgrammerStandIn { Locked = true };
        var proto = new UT_Protocol_Basic { phy = new MemoryPhy(device), dll = new UT_DLL_V2_3(), service = new UT_Service_32Bit() };
        proto.service.SetAESKey(new byte[16]);
        Assert.True(proto.Open("memory"));
        byte[] data = [1, 2, 3, 4, 5];

        // The first write to the locked device fails with service error 2 yet leaves it unlocked,
        // so the retry below succeeds.
        var locked = proto.WriteData(1u, 0x20000000, 5, data);
        Assert.False(locked);
        Assert.Equal(2, locked.Service_Error);
        Assert.False(device.Locked);

        Assert.True(proto.WriteData(1u, 0x20000000, 5, data));
        var back = new byte[5];
        Assert.True(proto.ReadData(1u, 0x20000000, 5, back));
        Assert.Equal(data, back);

        // An address outside the device's memory gives service error 1; the failure counters then
        // hold this read and the refused first write.
        var unmapped = proto.ReadData(1u, 0x40000000, 4, back);
        Assert.Equal(1, unmapped.Service_Error);
        Assert.Equal(1, proto.ReadFailed);
        Assert.Equal(1, proto.WriteFailed);
    }

    [Fact]
    public void The_not_connected_protocol_is_closed_and_refuses_io()
    {
        var none = new UT_Default();
        Assert.False(none.IsOpen());
        Assert.Equal(Protocol_ErrorType.eLayerMissing, none.ReadData(1u, 0, 4, new byte[4]).Protocol_Error);
    }

    [Fact]
    public void VersionBlock_serialises_and_parses_its_fields()
    {
        var block = new VersionBlock { ApplicationName = "PROG", ApplicationVerStr = "V02.01.07", CommitID = "abcdef123", ApplicationIFCfgVer = 7 }.Block;
        // The serialised block is a fixed 152 bytes; parsing builds ApplicationVer from the
        // version string, carrying the first five characters of the commit id.
        Assert.Equal(152, block.Length);
        var read = new VersionBlock();
        read.ProcessReadBuffer(block);
        Assert.Equal("PROG", read.ApplicationName);
        Assert.Equal(7u, read.ApplicationIFCfgVer);
        Assert.Equal(new U_SemVer(2, 1, 7, null, "abcde"), read.ApplicationVer);
    }

    [Fact]
    public void UnitestV1_protocols_read_and_write_and_check_the_reply()
    {
        // A read request has 0x01 at index 2 and its count at index 6; the reply echoes bytes 4
        // and 5, repeats 0x5A count times and gives a length of 2 + count. Any other request gets
        // a bare 0x82 reply.
        byte[] Device16(byte[] f) => f[2] == 0x01
            ? ScriptPhy.WithSum([1, 0, 0x81, (byte)(2 + f[6]), f[4], f[5], .. Enumerable.Repeat((byte)0x5A, f[6])])
            : ScriptPhy.WithSum(1, 0, 0x82, 0);
        var v1 = new UT_V1 { phy = new ScriptPhy(Device16) };
        var rx = new byte[3];
        Assert.True(v1.ReadData(1u, 0x0102, 3, rx));
        Assert.Equal([0x5A, 0x5A, 0x5A], rx);
        Assert.True(v1.WriteData(1u, 0x0102, 3, rx));

        // The 32-bit form uses 0x03, echoes four bytes and takes its count from index 8, so the
        // length byte is 4 + count.
        byte[] Device32(byte[] f) => f[2] == 0x03
            ? ScriptPhy.WithSum([1, 0, 0x83, (byte)(4 + f[8]), f[4], f[5], f[6], f[7], .. Enumerable.Repeat((byte)0xA5, f[8])])
            : ScriptPhy.WithSum(1, 0, 0x84, 0);
        var v32 = new UT_V1_32bit { phy = new ScriptPhy(Device32) };
        Assert.True(v32.ReadData(1u, 0x30000000, 3, rx));
        Assert.Equal([0xA5, 0xA5, 0xA5], rx);
        Assert.True(v32.WriteData(1u, 0x30000000, 3, rx));

        var badSum = new UT_V1 { phy = new ScriptPhy(f => { var r = Device16(f); r[^1] ^= 1; return r; }) };
        Assert.Equal(DLL_ErrorType.eChecksumFailure, badSum.ReadData(1u, 0, 1, rx).DLL_Error);
        // With the line marked closed, WriteData fails at the physical layer instead of opening
        // it.
        var closed = new UT_V1_32bit { phy = new ScriptPhy(Device32) { Opened = false } };
        Assert.Equal(Phy_ErrorType.eClosed, closed.WriteData(1u, 0, 1, rx).Phy_Error);
    }
}
