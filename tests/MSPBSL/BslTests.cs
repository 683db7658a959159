/*
 * Tests the BSL client against a BslTarget served on the far end of a serial pair, reading and
 * writing the target's memory array directly to check each effect. BslSession owns the pair, the
 * target and the BSL object, and Dispose closes the BSL before tearing down the pair. Ready runs
 * the required order: Connect, then MassErase, then Init with the default password. That password
 * only passes because mass erase has already set the vectors to 0xFF. Together the tests show
 * which calls need Connect, which need Init, and what older loader versions change.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using Devices;
using MSPBSL;
using Xunit;

/// <summary>A BSL on one end of a serial pair, the BSL target stand-in on the other.</summary>
public sealed class BslSession : IDisposable
{
    private readonly SerialPair pair = new SerialPair();
    public readonly BslTarget Target;
    public readonly BSL Bsl = new BSL();

    /// <summary>
    /// The version is handed to the target; tests pass 0x0150 to lose FastEraseCheck and 0x0130 for
    /// an older loader, and otherwise use 0x0161.
    /// </summary>
    public BslSession(ushort version = 0x0161)
    {
        Target = new BslTarget(version);
        // The target's end of the pair is served with even parity, and Target.Run answers whatever
        // the BSL sends on port A.
        pair.Serve(Parity.Even, Target.Run);
    }

    public string Port
    {
        get { return pair.A; }
    }

    /// <summary>Connect, mass erase and init with the default password, as the firmware job does.</summary>
    public BslSession Ready(bool msp430x = false)
    {
        Assert.Equal(Error.NONE, Bsl.Connect(Port, true, msp430x));
        Assert.Equal(Error.NONE, Bsl.MassErase());
        // Passing null selects the default password, which the target accepts only once MassErase
        // has cleared the vector area.
        Assert.Equal(Error.NONE, Bsl.Init(null));
        return this;
    }

    public byte[] Memory(int address, int length)
    {
        // Returns a copy, so changing the result never touches the target; a range that runs past
        // the end of memory yields fewer bytes.
        return Target.Memory.Skip(address).Take(length).ToArray();
    }

    public void Dispose()
    {
        // Closing the BSL before disposing the pair lets it leave the loader while the far end is
        // still being served.
        Bsl.Close();
        pair.Dispose();
    }
}

public class BslTests
{
    private static byte[] Bytes(int length, int seed)
    {
        // Each byte is (i * 7 + seed) truncated to 8 bits; with seed 1 this gives 1, 8, 15, ….
        // Because 7 is odd, the pattern repeats only every 256 bytes.
        return Enumerable.Range(0, length).Select(i => (byte)(i * 7 + seed)).ToArray();
    }

    [Fact]
    public void ConnectEntersTheLoader()
    {
        using (var session = new BslSession())
        {
            // MassErase succeeds straight after Connect, without Init, which is what lets Ready
            // erase before giving the default password.
            Assert.Equal(Error.NONE, session.Bsl.Connect(session.Port, false, false));
            Assert.Equal(Error.NONE, session.Bsl.MassErase());
        }
    }

    [Fact]
    public void MassEraseClearsMainMemoryAndVectorsSoTheDefaultPasswordPasses()
    {
        using (var session = new BslSession())
        {
            // 0x8000 lies in main memory and 0x1000 in the area the mass erase leaves alone; the
            // asserts check both sides.
            session.Target.Memory[0x8000] = 0x12;
            session.Target.Memory[0x1000] = 0x34;
            session.Ready();
            Assert.Equal(0xFF, session.Target.Memory[0x8000]);
            Assert.Equal(0x34, session.Target.Memory[0x1000]);
        }
    }

    [Fact]
    public void InitTakesTheDevicePasswordAndARefusedPasswordLeavesItClosed()
    {
        using (var session = new BslSession())
        {
            Assert.Equal(Error.NONE, session.Bsl.Connect(session.Port, false, false));
            // A fresh target's vectors are not erased, so the default password is refused with
            // RX_NAK, and the refusal leaves the object closed.
            Assert.Equal(Error.RX_NAK, session.Bsl.Init(null));
            session.Bsl.Close();
            Assert.Throws<InvalidOperationException>(() => session.Bsl.MassErase());

            Assert.Equal(Error.NONE, session.Bsl.Connect(session.Port, false, false));
            // The real password is the 32 bytes of the vector table at 0xFFE0.
            Assert.Equal(Error.NONE, session.Bsl.Init(session.Memory(0xFFE0, 32)));
        }
    }

    [Fact]
    public void EraseSegmentAndSectionEraseOnlyTheSegmentThatHoldsTheAddress()
    {
        using (var session = new BslSession().Ready())
        {
            // Zeroes 0x8000 bytes from 0x1000, that is 0x1000 through 0x8FFF, so any erased byte
            // shows up as 0xFF.
            Array.Fill(session.Target.Memory, (byte)0, 0x1000, 0x8000);
            // 0x8010 falls in the 512-byte segment 0x8000–0x81FF; the asserts check that segment
            // and that 0x7FFF and 0x8200 are untouched.
            Assert.Equal(Error.NONE, session.Bsl.EraseSegment(0x8010));
            // 0x1050 falls in the 64-byte segment 0x1040–0x107F; 0x103F and 0x1080 must keep their
            // zero.
            Assert.Equal(Error.NONE, session.Bsl.EraseSection(0x1050));
            Assert.All(session.Memory(0x8000, 512), b => Assert.Equal(0xFF, b));
            Assert.All(session.Memory(0x1040, 64), b => Assert.Equal(0xFF, b));
            Assert.Equal(0, session.Target.Memory[0x7FFF]);
            Assert.Equal(0, session.Target.Memory[0x8200]);
            Assert.Equal(0, session.Target.Memory[0x103F]);
            Assert.Equal(0, session.Target.Memory[0x1080]);
        }
    }

    [Fact]
    public void ReadVerifyAndEraseCheckSeeTheTargetMemory()
    {
        using (var session = new BslSession().Ready())
        {
            byte[] data = Bytes(300, 1);
            data.CopyTo(session.Target.Memory, 0xC000);
            byte[] read = new byte[310];
            // The destination offset of 10 proves Read fills from that index, leaving the first
            // ten bytes of the buffer untouched.
            Assert.Equal(Error.NONE, session.Bsl.Read(0xC000, read, 10, 300, null));
            Assert.Equal(data, read.Skip(10));
            Assert.Equal(Error.NONE, session.Bsl.Verify(0xC000, data, 0, 300, null));
            // 0xD000 is still erased after Ready, so both the plain and the fast check pass.
            Assert.Equal(Error.NONE, session.Bsl.EraseCheck(0xD000, 500, null));
            Assert.Equal(Error.NONE, session.Bsl.FastEraseCheck(0xD000, 500));

            // Flipping one bit of the last byte checks that Verify compares the whole range and
            // not just its start.
            data[299] ^= 1;
            Assert.Equal(Error.VERIFY_FAILED, session.Bsl.Verify(0xC000, data, 0, 300, null));
            // 0xBFF0 + 17 reaches exactly 0xC000, which holds data[0] = 1, so one non-0xFF byte at
            // the very end fails the check; 0xBF00 + 257 below does the same for the fast check.
            Assert.Equal(Error.ERASE_CHECK_FAILED, session.Bsl.EraseCheck(0xBFF0, 17, null));
            Assert.Equal(Error.ERASE_CHECK_FAILED, session.Bsl.FastEraseCheck(0xBF00, 257));
        }
    }

    [Fact]
    public void FastEraseCheckIsRefusedBelowVersion160()
    {
        // 0x0150 is below 0x0160, so the call throws instead of sending a command.
        using (var session = new BslSession(0x0150).Ready())
            Assert.Throws<InvalidOperationException>(() => session.Bsl.FastEraseCheck(0xD000, 16));
    }

    [Fact]
    public void WriteRegionsReportsProgressOverTheirCombinedSizeAndVerifiesOnOldLoaders()
    {
        using (var session = new BslSession(0x0130).Ready())
        {
            FWRegion[] regions = { new FWRegion(0xE000, Bytes(300, 3)), new FWRegion(0xFFE0, Bytes(32, 5)) };
            var progress = new List<long>();
            // The total is the size of both regions together, 300 + 32 = 332.
            Assert.Equal(Error.NONE, session.Bsl.Write(regions, true, (done, total) => { Assert.Equal(332, total); progress.Add(done); }));
            // Progress starts at 0, then advances by 240 and by the remaining 60 bytes of the
            // first region, then by the 32-byte second region.
            Assert.Equal(new long[] { 0, 240, 300, 332 }, progress);
            Assert.Equal(regions[0].Data, session.Memory(0xE000, 300));
            Assert.Equal(regions[1].Data, session.Memory(0xFFE0, 32));
            Assert.Equal(Error.NONE, session.Bsl.Verify(0xE000, regions[0].Data, 0, 300, null));

            // Flash only clears bits, so writing other bytes over them fails the read-back.
            Assert.Equal(Error.VERIFY_FAILED, session.Bsl.Write(0xE000, Bytes(8, 200), 0, 8, true, null));
        }
    }

    [Fact]
    public void CloseLeavesTheLoaderAndTheObjectCanConnectAgain()
    {
        using (var session = new BslSession().Ready())
        {
            // Close works twice in a row; Read in between throws because the session is closed.
            session.Bsl.Close();
            Assert.Throws<InvalidOperationException>(() => session.Bsl.Read(0xC000, new byte[2], 0, 2, null));
            session.Bsl.Close();
            Assert.Equal(Error.NONE, session.Bsl.Connect(session.Port, false, false));
            // Init(null) passes again because the target's vectors are still erased from Ready.
            Assert.Equal(Error.NONE, session.Bsl.Init(null));
        }
    }

    [Fact]
    public void Msp430xReadsWritesAndErasesAbove64KThroughTheMemoryOffset()
    {
        // Passing true as the third Connect argument selects the MSP430X path that reaches
        // addresses above 0xFFFF.
        using (var session = new BslSession().Ready(true))
        {
            byte[] data = Bytes(100, 9);
            // 0x1FFD0 + 100 crosses 0x20000, with 48 bytes below the boundary and 52 above it.
            Assert.Equal(Error.NONE, session.Bsl.Write(0x1FFD0, data, 0, 100, true, null));
            Assert.Equal(data, session.Memory(0x1FFD0, 100));
            // 0xFFD0 stays erased, so the address was not cut down to 16 bits.
            Assert.All(session.Memory(0xFFD0, 100), b => Assert.Equal(0xFF, b));
            byte[] read = new byte[100];
            Assert.Equal(Error.NONE, session.Bsl.Read(0x1FFD0, read, 0, 100, null));
            Assert.Equal(data, read);

            // Only the 512-byte segment 0x1FE00–0x1FFFF is erased; the 52 bytes written from
            // 0x20000 keep data.Skip(48).
            Assert.Equal(Error.NONE, session.Bsl.EraseSegment(0x1FFD0));
            Assert.All(session.Memory(0x1FE00, 512), b => Assert.Equal(0xFF, b));
            Assert.Equal(data.Skip(48), session.Memory(0x20000, 52));
        }
    }

    [Fact]
    public void OddAddressesAndLengthsReachExactlyTheBytesAskedFor()
    {
        using (var session = new BslSession(0x0130).Ready())
        {
            session.Target.Memory[0xC000] = 0x11;
            session.Target.Memory[0xC004] = 0x22;
            // A three-byte write at an odd address changes exactly 0xC001–0xC003, and the marker
            // bytes at 0xC000 and 0xC004 survive.
            Assert.Equal(Error.NONE, session.Bsl.Write(0xC001, new byte[] { 1, 2, 3 }, 0, 3, true, null));
            Assert.Equal(new byte[] { 0x11, 1, 2, 3, 0x22 }, session.Memory(0xC000, 5));

            byte[] data = Bytes(240, 11);
            session.Target.Memory[0xC100] = 0x11;
            session.Target.Memory[0xC1F1] = 0x22;
            session.Target.Memory[0xC1F2] = 0x33;
            // 0xC101 + 240 ends at 0xC1F0, so the odd start and the block length together still
            // stop before the marker at 0xC1F1.
            Assert.Equal(Error.NONE, session.Bsl.Write(0xC101, data, 0, 240, true, null));
            Assert.Equal(new byte[] { 0x11 }.Concat(data).Concat(new byte[] { 0x22 }), session.Memory(0xC100, 242));

            byte[] read = new byte[240];
            Assert.Equal(Error.NONE, session.Bsl.Read(0xC101, read, 0, 240, null));
            Assert.Equal(data, read);
            Assert.Equal(Error.NONE, session.Bsl.Verify(0xC101, data, 0, 240, null));
            // 0xC0FF with length 2 covers 0xC100, which holds 0x11, so the check fails.
            Assert.Equal(Error.ERASE_CHECK_FAILED, session.Bsl.EraseCheck(0xC0FF, 2, null));
            // 0xC1F3 through 0xC1FF, 13 bytes, was never written, and the range starts just past
            // the 0x33 at 0xC1F2.
            Assert.Equal(Error.NONE, session.Bsl.EraseCheck(0xC1F3, 13, null));
        }
    }

    [Fact]
    public void CallsBeforeConnectOrInitThrowAndAMissingPortGivesOpenComm()
    {
        // A BSL that was never connected throws for MassErase and Init, while Connect reports a
        // port it cannot open as OPEN_COMM instead of throwing.
        BSL bsl = new BSL();
        Assert.Throws<InvalidOperationException>(() => bsl.MassErase());
        Assert.Throws<InvalidOperationException>(() => bsl.Init(null));
        Assert.Equal(Error.OPEN_COMM, bsl.Connect("/dev/no-such-port", false, false));
        using (var session = new BslSession())
        {
            Assert.Equal(Error.NONE, session.Bsl.Connect(session.Port, false, false));
            // After Connect but before Init, memory access and erase throw, and a second Connect
            // on an open object throws as well.
            Assert.Throws<InvalidOperationException>(() => session.Bsl.Read(0xC000, new byte[2], 0, 2, null));
            Assert.Throws<InvalidOperationException>(() => session.Bsl.Write(0xC000, new byte[2], 0, 2, false, null));
            Assert.Throws<InvalidOperationException>(() => session.Bsl.EraseSegment(0xC000));
            Assert.Throws<InvalidOperationException>(() => session.Bsl.Connect(session.Port, false, false));
        }
    }
}
