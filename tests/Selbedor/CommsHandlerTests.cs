/*
 * Drives CommsHandler end to end over a serial pair against ChargerDevice. It covers requests,
 * writes with echo validation, commands, setting the time, XML backup and fault codes. Each
 * Session points Settings.PortOptions at the pair's port, connects a
 * SerialCommunicationsFramework, and builds the handler while a UiContext is current, so posted
 * callbacks run in order on one background thread. A Recorder gathers those callbacks, and its
 * Wait must return before a test reads the lists or starts another operation. Packets are compared
 * by their marshalled bytes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CommStudio.Connections;
using CommunicationsFrameWork;
using Selbedor;
using Xunit;

/// <summary>Runs posted callbacks in order on one thread, as the window's dispatcher does.</summary>
public sealed class UiContext : SynchronizationContext
{
    private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

    public UiContext()
    {
        // A background thread drains the queue forever in posting order, and being a background
        // thread it never keeps the process alive.
        new Thread(() => { foreach (Action action in queue.GetConsumingEnumerable()) action(); }) { IsBackground = true }.Start();
    }

    public override void Post(SendOrPostCallback d, object state)
    {
        queue.Add(() => d(state));
    }
}

/// <summary>Records what a CommsHandler reports, as MainWindow's callbacks receive it.</summary>
public class Recorder : CommsCallback
{
    private readonly ManualResetEventSlim done = new ManualResetEventSlim();
    public readonly List<ErrorCode> Sent = new List<ErrorCode>();
    public readonly List<Tuple<Packet, ErrorCode>> Received = new List<Tuple<Packet, ErrorCode>>();
    public int ReceiveProgress;
    public ErrorCode Result;
    private CommsHandler handler;

    public void PacketSent(CommsHandler handler, ErrorCode errorCode) { Sent.Add(errorCode); }
    public void PacketReceived(CommsHandler handler, Packet packet, ErrorCode errorCode) { Received.Add(Tuple.Create(packet, errorCode)); }
    public void SendProgress(CommsHandler handler, int value) { }
    /// <summary>
    /// Implemented explicitly because the public field ReceiveProgress has the same name; it keeps
    /// only the last value reported.
    /// </summary>
    void CommsCallback.ReceiveProgress(CommsHandler handler, int value) { ReceiveProgress = value; }
    /// <summary>
    /// The handler is saved so Wait can poll IsBusy, and the event is set last so Wait sees Result
    /// already stored.
    /// </summary>
    public void Complete(CommsHandler handler, ErrorCode errorCode) { Result = errorCode; this.handler = handler; done.Set(); }

    /// <summary>
    /// Waits for Complete, then for the handler to be free: the worker posts Complete before it
    /// clears its thread, so a next operation started at once could be refused.
    /// </summary>
    public ErrorCode Wait()
    {
        // Fails the test if Complete has not come within 60 seconds, instead of blocking forever.
        Assert.True(done.Wait(60000), "no Complete");
        while (handler.IsBusy)
            Thread.Sleep(10);
        return Result;
    }
}

public class CommsHandlerTests
{
    private static ChargerDevice Device()
    {
        Telemetry telemetry = new Telemetry { time = 1000, pvVoltage = 80.5f, outputVoltage = 52.25f };
        telemetry.status.control.outputEnabled = 1;
        // The request test below reads this value as lowOutVoltWarn and solarPanelMissing set and
        // lowOutVoltGenset clear, and the XML test checks that it survives a round trip.
        telemetry.eventFlags.value = 0x10002;
        UserConfig user = new UserConfig { lowOutVoltGenset = new GensetEventParams(EventMode.L0G_AND_RELAY, 38f, 55f, 10000u, 3600000u) };
        return new ChargerDevice(telemetry, new FactoryConfig { productID = "A001", serialNumber = "0042" }, user, new EventConfig(),
            new SysInfo { modelType = "AV", fwVersion = "V1.14" }, new MiscState { outVoltCutoffScale = 1f });
    }

    /// <summary>A handler joined as connectButton_Click joins it, on one end of a serial pair.</summary>
    private sealed class Session : IDisposable
    {
        private readonly SerialPair pair = new SerialPair();
        public readonly ChargerDevice Device = CommsHandlerTests.Device();
        public readonly CommsHandler Handler;

        public Session()
        {
            pair.Serve(System.IO.Ports.Parity.None, Device.Run);
            // PortOptions must name the pair's port before SerialCommunicationsFramework connects,
            // since Connect takes its port from Settings.
            Settings.PortOptions = new SerialOptions(pair.A, 1200, Parity.NONE, 8, CommStopBits.One, false, false, false, false, false, false);
            CommunicationsFramework cf = new SerialCommunicationsFramework();
            Assert.True(cf.Connect());
            // The UiContext is current only while the handler is built, so anything the handler
            // takes from the current context is the UiContext, and the test thread gets its
            // previous context back.
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new UiContext());
            Handler = new CommsHandler(cf);
            SynchronizationContext.SetSynchronizationContext(previous);
        }

        public void Dispose()
        {
            // The handler is shut down before the pair, so its port closes while the far end is
            // still present.
            Handler.Shutdown();
            pair.Dispose();
        }
    }

    private static byte[] Bin(Packet packet)
    {
        // Marshalled bytes compare every field at once, including nested structures and strings.
        return ConversionUtil.SerializeBin(packet);
    }

    [Fact]
    public void RequestsTelemetryUserDeviceInformationAndMiscPackets()
    {
        using (var session = new Session())
        {
            var recorder = new Recorder();
            PacketType[] types = { PacketType.Telemetry, PacketType.User, PacketType.SysInfo, PacketType.Misc };
            Assert.True(session.Handler.RequestPacket(types, recorder));
            Assert.Equal(ErrorCode.SUCCESS, recorder.Wait());
            // Each of the four requests reports its send as NONE before the replies are checked.
            Assert.Equal(new[] { ErrorCode.NONE, ErrorCode.NONE, ErrorCode.NONE, ErrorCode.NONE }, recorder.Sent);
            Assert.Equal(types, recorder.Received.Select(r => r.Item1.type));
            Assert.All(recorder.Received, r => Assert.Equal(session.Device.Stored[r.Item1.type], Bin(r.Item1)));
            Telemetry telemetry = (Telemetry)recorder.Received[0].Item1;
            Assert.Equal(80.5f, telemetry.pvVoltage);
            Assert.Equal(1u, telemetry.eventFlags.lowOutVoltWarn);
            Assert.Equal(1u, telemetry.eventFlags.solarPanelMissing);
            Assert.Equal(0u, telemetry.eventFlags.lowOutVoltGenset);
            Assert.Equal("V1.14", ((SysInfo)recorder.Received[2].Item1).fwVersion);
            // After the last packet of the operation, receive progress reads 100.
            Assert.Equal(100, recorder.ReceiveProgress);
        }
    }

    [Fact]
    public void SendsSettingsPacketsAndValidatesTheirEcho()
    {
        using (var session = new Session())
        {
            var recorder = new Recorder();
            UserConfig user = new UserConfig { setPointsConfig = new SetPointsConfig(120f, 96f, 56.4f, 60.9f, 1u, 50.4f, 0f, 48f) };
            MiscState misc = new MiscState { toggleSwitchMode = 1, outVoltCutoffOffset = 0.5f };
            FactoryConfig factory = new FactoryConfig { productID = "B002", overCurrentSetPoint = 50f };
            Packet[] packets = { factory, user, new EventConfig { logFull = new EnableEventParams(EventMode.LOG) }, misc };
            Assert.True(session.Handler.SendPackets(packets, recorder));
            Assert.Equal(ErrorCode.SUCCESS, recorder.Wait());
            Assert.Equal(4, recorder.Received.Count);
            Assert.All(recorder.Received, r => Assert.Equal(ErrorCode.NONE, r.Item2));
            // The device stores what it received, so matching bytes show that each packet reached
            // it unchanged as well as being echoed.
            Assert.All(packets, p => Assert.Equal(Bin(p), session.Device.Stored[p.type]));
        }
    }

    [Fact]
    public void ResetWaitsForStartup()
    {
        using (var session = new Session())
        {
            var recorder = new Recorder();
            Assert.True(session.Handler.SendCommand(CommandCode.RESET, 0, recorder));
            Assert.Equal(ErrorCode.SUCCESS, recorder.Wait());
            // The device answers RESET with STARTUP, and exactly one packet is reported received.
            Assert.Equal(CommandCode.STARTUP, ((Command)recorder.Received.Single().Item1).commandCode);
        }
    }

    [Fact]
    public void EnablesAndDisablesTheOutput()
    {
        using (var session = new Session())
        {
            // Runs twice on one session, which also shows the handler is free again once Wait
            // returns.
            foreach (ushort arg in new ushort[] { 1, 0 })
            {
                var recorder = new Recorder();
                Assert.True(session.Handler.SendCommand(CommandCode.ENABLE_OUTPUT, arg, recorder));
                Assert.Equal(ErrorCode.SUCCESS, recorder.Wait());
                Command answer = (Command)recorder.Received.Single().Item1;
                Assert.Equal(CommandCode.ENABLE_OUTPUT, answer.commandCode);
                Assert.Equal(arg, answer.arg);
            }
        }
    }

    [Fact]
    public void SetsTheTimeInMillisecondsSince1970()
    {
        using (var session = new Session())
        {
            var recorder = new Recorder();
            // One day and one second after the epoch is 86400 + 1 = 86401 seconds, or 86401000 ms.
            Assert.True(session.Handler.SendTime(new DateTime(1970, 1, 2, 0, 0, 1), recorder));
            Assert.Equal(ErrorCode.SUCCESS, recorder.Wait());
            // SetTime gets no reply, so the operation succeeds with nothing received.
            Assert.Empty(recorder.Received);
            // The device stores the time on its own thread, so this polls for up to 100 × 20 ms.
            for (int i = 0; i < 100 && !session.Device.Stored.ContainsKey(PacketType.SetTime); i++)
                Thread.Sleep(20);
            Assert.Equal(86401000UL, BitConverter.ToUInt64(session.Device.Stored[PacketType.SetTime], 0));
        }
    }

    [Fact]
    public void BacksUpSelectedPacketsToXmlAndLoadsTheFileBack()
    {
        using (var session = new Session())
        {
            var recorder = new Recorder();
            PacketType[] types = { PacketType.Telemetry, PacketType.Factory, PacketType.User, PacketType.Events, PacketType.SysInfo };
            Assert.True(session.Handler.RequestPacket(types, recorder));
            Assert.Equal(ErrorCode.SUCCESS, recorder.Wait());
            SelbedorXML backup = new SelbedorXML();
            recorder.Received.ForEach(r => backup.SetPacket(r.Item1));
            StringWriter writer = new StringWriter();
            ConversionUtil.SerializeXML(backup, writer);

            SelbedorXML loaded = ConversionUtil.DeserializeXML(new StringReader(writer.ToString()));
            // Misc was not requested, so it is absent from the XML and loads as null.
            Assert.Null(loaded.miscState);
            Packet[] read = { loaded.telemetry, loaded.factory, loaded.user, loaded.events, loaded.sysInfo };
            Assert.All(read, p => Assert.Equal(session.Device.Stored[p.type], Bin(p)));
            Assert.Equal(0x10002u, loaded.telemetry.eventFlags.value);
            Assert.Equal(EventMode.L0G_AND_RELAY, loaded.user.lowOutVoltGenset.mode);

            // Loading from XML sends the writable packets and validates each echo.
            loaded.user.lowOutVoltGenset.threshold = 40f;
            recorder = new Recorder();
            Assert.True(session.Handler.SendPackets(new Packet[] { loaded.factory, loaded.user, loaded.events }, recorder));
            Assert.Equal(ErrorCode.SUCCESS, recorder.Wait());
            Assert.Equal(40f, session.Device.Packet<UserConfig>(PacketType.User).lowOutVoltGenset.threshold);
        }
    }

    [Fact]
    public void FaultyRepliesGiveTheirErrorCodes()
    {
        var cases = new[]
        {
            Tuple.Create(ChargerDevice.Fault.ChangeEcho, ErrorCode.FAILED_VALIDATION),
            Tuple.Create(ChargerDevice.Fault.Error, ErrorCode.ERROR_RESPONSE),
            Tuple.Create(ChargerDevice.Fault.OtherType, ErrorCode.UNEXPECTED_TYPE),
            Tuple.Create(ChargerDevice.Fault.BadCrc, ErrorCode.BAD_CRC),
            Tuple.Create(ChargerDevice.Fault.OtherVersion, ErrorCode.UNKNOWN_VERSION),
            Tuple.Create(ChargerDevice.Fault.LongFrame, ErrorCode.BAD_DATA),
        };
        using (var session = new Session())
        {
            foreach (var c in cases)
            {
                session.Device.NextFault = c.Item1;
                var recorder = new Recorder();
                // Two packets are queued, but the fault on the first reply ends the operation, so
                // exactly one received packet carries the error code.
                Assert.True(session.Handler.SendPackets(new Packet[] { new MiscState(), new UserConfig() }, recorder));
                Assert.Equal(c.Item2, recorder.Wait());
                Assert.Equal(c.Item2, recorder.Received.Single().Item2);
            }
        }
    }

    [Fact]
    public void OneOperationAtATimeAndNoneAfterShutdown()
    {
        using (var session = new Session())
        {
            var recorder = new Recorder();
            Assert.True(session.Handler.RequestPacket(new[] { PacketType.Telemetry }, recorder));
            // A second operation started while one is running is refused with false rather than
            // thrown.
            Assert.False(session.Handler.SendCommand(CommandCode.RESET, 0, new Recorder()));
            Assert.Equal(ErrorCode.SUCCESS, recorder.Wait());
            session.Handler.Shutdown();
            Assert.False(session.Handler.CommunicationsFramework.IsOpen());
            // After Shutdown the framework is closed and a new request throws instead of returning
            // false.
            Assert.Throws<InvalidOperationException>(() => session.Handler.RequestPacket(new[] { PacketType.Telemetry }, new Recorder()));
        }
    }

    [Fact]
    public void DataHoldingStuffedDleStxAndDleEtxIsEchoedAndValidated()
    {
        using (var session = new Session())
        {
            var recorder = new Recorder();
            // Each value holds a DLE byte next to an STX or an ETX byte, so the frame is correct
            // only if stuffing keeps these from being read as frame start or end.
            MiscState misc = new MiscState { toggleSwitchMode = 0x0210, enableSmartShutdown = 0x0310 };
            Assert.True(session.Handler.SendPackets(new Packet[] { misc }, recorder));
            Assert.Equal(ErrorCode.SUCCESS, recorder.Wait());
            Assert.Equal(0x0310, ((MiscState)recorder.Received.Single().Item1).enableSmartShutdown);
        }
    }
}
