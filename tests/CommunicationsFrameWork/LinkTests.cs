/*
 * Runs each CommunicationsFramework link (serial, transfer, socket and Bluetooth) against a
 * Devices Controller or a scripted peer and checks replies, error codes, events and timeouts.
 * Serial peers are served on a SerialPair, and Connected opens the link on pair.A through the
 * shared static Settings. Socket and Bluetooth peers listen on a loopback TcpListener, and the
 * BLUETOOTH_STANDIN environment variable points the Bluetooth link at it. Converse is the common
 * exchange every link must pass, and it ends by disconnecting. xUnit runs the tests of one class
 * one after another, which the shared Settings and environment variable rely on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CommStudio.Connections;
using CommunicationsFrameWork;
using Devices;
using InTheHand.Net.Bluetooth;
using Xunit;
using Parity = CommStudio.Connections.Parity;

public class LinkTests
{
    /// <summary>
    /// Written with colons here, while the device search reports the same address as 001122334455.
    /// </summary>
    private const string BT_ADDRESS = "00:11:22:33:44:55";

    /// <summary>
    /// echo goes straight to the Controller. Transfer links are mostly paired with true and serial
    /// links with false; a false one makes the transfer link report a wrong echo.
    /// </summary>
    private static SerialPair Controller(bool echo)
    {
        SerialPair pair = new SerialPair();
        pair.Serve(System.IO.Ports.Parity.None, new Controller(echo).Run);
        return pair;
    }

    /// <summary>A peer that answers each line with the given text.</summary>
    private static SerialPair Peer(Func<string, string> answer)
    {
        SerialPair pair = new SerialPair();
        pair.Serve(System.IO.Ports.Parity.None, stream =>
        {
            // Bytes up to each carriage return form one line, without the carriage return;
            // answer(line) is then written back as ASCII and the line is cleared. An empty answer
            // writes nothing, which gives a silent peer. The loop ends when ReadByte returns -1 at
            // end of stream.
            StringBuilder line = new StringBuilder();
            for (int b; (b = stream.ReadByte()) >= 0;)
            {
                if (b != '\r')
                {
                    line.Append((char)b);
                    continue;
                }
                byte[] bytes = Encoding.ASCII.GetBytes(answer(line.ToString()));
                stream.Write(bytes, 0, bytes.Length);
                line.Clear();
            }
        });
        return pair;
    }

    /// <summary>
    /// Sets the shared PortOptions to 57600 baud with DTR on and then connects. ErrorMessage is
    /// passed to Assert.True, so a failed Connect shows its reason.
    /// </summary>
    private static T Connected<T>(string port, bool autoBaud = false) where T : CommunicationsFramework, new()
    {
        Settings.PortOptions = new SerialOptions(port, 57600, Parity.None, 8, CommStopBits.One, false, false, false, false, true, false);
        T link = new T();
        link.AutoBaud = autoBaud;
        Assert.True(link.Connect(), link.ErrorMessage);
        Assert.True(link.IsOpen());
        return link;
    }

    /// <summary>SET, GET and an unknown command, as every link must carry them; then disconnect.</summary>
    private static void Converse(CommunicationsFramework link)
    {
        // reply is the unframed answer text, such as SET speed 12, and param splits a reply into
        // words: GET, speed and 12 for the second command. An unknown command fails with the
        // controller-error code, and ErrorMessage adds the controller's own text in braces after
        // the code's string.
        string reply;
        string[] param;
        Assert.True(link.SendCommandGetReply("SET speed 12\r", out reply, out param), link.ErrorMessage);
        Assert.Equal("SET speed 12", reply);
        Assert.True(link.SendCommandGetReply("GET speed\r", out reply, out param), link.ErrorMessage);
        Assert.Equal(new[] { "GET", "speed", "12" }, param);

        Assert.False(link.SendCommandGetReply("FOO 1\r", out reply, out param));
        Assert.Equal(ErrorType.ERROR_CONTROLLER_ERROR_MESSAGE, link.ErrorCode);
        Assert.Equal("ERROR: Controller Error Message {Unknown command FOO 1}", link.ErrorMessage);

        Assert.True(link.Disconnect());
        Assert.False(link.IsOpen());
    }

    [Fact]
    public void SerialLinkAtAFixedBaudRate()
    {
        using (SerialPair pair = Controller(false))
            Converse(Connected<SerialCommunicationsFramework>(pair.A));
    }

    [Fact]
    public void SerialLinkByAutoBaudConnectsOnThePrompt()
    {
        using (SerialPair pair = Controller(false))
        {
            Converse(Connected<SerialCommunicationsFramework>(pair.A, true));
            // After autobaud, Settings.PortOptions holds the rate the link settled on, 9600, not
            // the 57600 that Connected set.
            Assert.Equal(9600, Settings.PortOptions.BaudRate);
        }
    }

    [Fact]
    public void TransferLinkChecksTheEcho()
    {
        using (SerialPair pair = Controller(true))
        {
            TransferCommunicationsFramework link = Connected<TransferCommunicationsFramework>(pair.A);
            // A second Connect on an open transfer link returns false with a warning code, and the
            // link stays usable, as Converse then shows.
            Assert.False(link.Connect());
            Assert.Equal(ErrorType.WARNING_COM_PORT_ALREADY_OPEN, link.ErrorCode);
            Converse(link);
        }
    }

    [Fact]
    public void SocketLink()
    {
        // Listen(0) lets the system choose a free port, which is read back from LocalEndpoint.
        TcpListener listener = new Controller(true).Listen(0);
        try
        {
            Settings.SocketOptions.IPAddress = "127.0.0.1";
            Settings.SocketOptions.IPPort = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            SocketCommunicationsFramework link = new SocketCommunicationsFramework();
            Assert.True(link.Connect());
            Assert.True(link.IsOpen());
            Converse(link);
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public void BluetoothLinkFindsTheDeviceSwitchesTheRadioAndConnects()
    {
        TcpListener listener = new Controller(true).Listen(0);
        // The variable pairs the Bluetooth address with the listener's port as address=port, so
        // the search finds the address and Connect reaches the listener.
        Environment.SetEnvironmentVariable("BLUETOOTH_STANDIN", BT_ADDRESS + "=" + ((IPEndPoint)listener.LocalEndpoint).Port);
        try
        {
            BluetoothCommunicationsFramework link = new BluetoothCommunicationsFramework();
            Assert.Equal("001122334455", Assert.Single(link.SearchBluetoothDevices(10)).DeviceAddress.ToString());
            // The radio is switched off first, so EnableBluetooth must turn it on, and it leaves
            // the radio Discoverable.
            BluetoothRadio.PrimaryRadio.Mode = RadioMode.PowerOff;
            link.EnableBluetooth();
            Assert.Equal(RadioMode.Discoverable, BluetoothRadio.PrimaryRadio.Mode);

            Settings.BluetoothOptions.BtAddress = BT_ADDRESS;
            Assert.True(link.Connect(), link.ErrorMessage);
            Assert.True(link.IsOpen());
            // Connecting again while connected returns true with a warning code, unlike the
            // transfer link, which returns false in the same case.
            Assert.True(link.Connect());
            Assert.Equal(ErrorType.WARNING_BLUETOOTH_ALREADY_CONNECTED, link.ErrorCode);
            Converse(link);
            // Disconnect in Converse turned the radio off, and Connect must still succeed after
            // that.
            Assert.Equal(RadioMode.PowerOff, BluetoothRadio.PrimaryRadio.Mode);
            Assert.True(link.Connect(), link.ErrorMessage);
            Assert.True(link.IsOpen());
            link.Dispose();
        }
        finally
        {
            listener.Stop();
            Environment.SetEnvironmentVariable("BLUETOOTH_STANDIN", null);
        }
        // With the variable cleared, a new link's search finds no device.
        Assert.Empty(new BluetoothCommunicationsFramework().SearchBluetoothDevices(10));
    }

    /// <summary>
    /// A peer that sends 0x85 and closes: the char and its byte arrive, then reads, prompts and
    /// an echoed command end in their timeouts instead of hanging.
    /// </summary>
    private static void PeerClosesTheLink(Func<int, CommunicationsFramework> connect)
    {
        // Port 0 picks a free port. The background thread accepts one connection, sends the single
        // byte and closes, so the link then meets end of stream.
        TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
        peer.Start();
        new Thread(() => { using (Socket s = peer.AcceptSocket()) s.Send(new byte[] { 0x85 }); }) { IsBackground = true }.Start();
        try
        {
            CommunicationsFramework link = connect(((IPEndPoint)peer.LocalEndpoint).Port);
            // The checks run on a task with a 60-second Wait, so a read that never returns fails
            // the test as hung instead of blocking the run.
            Assert.True(System.Threading.Tasks.Task.Run(() =>
            {
                string text;
                byte b;
                Assert.True(link.ReceiveChar(out text, out b));
                Assert.Equal(0x85, b);
                Assert.False(link.ReceiveChar(out text, out b));
                Assert.Equal(ErrorType.ERROR_RECEIVE_SOCKET_FRAME_TIMEOUT, link.ErrorCode);
                Assert.False(link.ReceivePrompt(out text));
                Assert.Equal(ErrorType.ERROR_RECEIVE_SOCKET_FRAME_TIMEOUT, link.ErrorCode);
                // SendCommand waits for an echo that cannot come, so it fails with the echo
                // timeout rather than a send error.
                Assert.False(link.SendCommand("GET x\r"));
                Assert.Equal(ErrorType.ERROR_SEND_ECHO_ON_COMMAND_TIMEOUT, link.ErrorCode);
                link.Dispose();
            }).Wait(60000), "hung");
        }
        finally
        {
            peer.Stop();
        }
    }

    [Fact]
    public void SocketAndBluetoothReadsEndWhenThePeerCloses()
    {
        PeerClosesTheLink(port =>
        {
            Settings.SocketOptions.IPAddress = "127.0.0.1";
            Settings.SocketOptions.IPPort = (ushort)port;
            SocketCommunicationsFramework link = new SocketCommunicationsFramework();
            Assert.True(link.Connect());
            return link;
        });
        PeerClosesTheLink(port =>
        {
            Environment.SetEnvironmentVariable("BLUETOOTH_STANDIN", BT_ADDRESS + "=" + port);
            Settings.BluetoothOptions.BtAddress = BT_ADDRESS;
            BluetoothCommunicationsFramework link = new BluetoothCommunicationsFramework();
            link.EnableBluetooth();
            Assert.True(link.Connect(), link.ErrorMessage);
            // The variable is needed only while connecting; clearing it right away keeps later
            // searches from finding the device.
            Environment.SetEnvironmentVariable("BLUETOOTH_STANDIN", null);
            return link;
        });
    }

    [Fact]
    public void RawDataLinesCharsPromptsAndBytes()
    {
        using (SerialPair pair = Controller(false))
        {
            SerialCommunicationsFramework link = Connected<SerialCommunicationsFramework>(pair.A);
            string text;
            byte b;
            // A bare carriage return makes the controller send only its prompt, which
            // ReceivePrompt returns as >.
            Assert.True(link.SendData("\r"));
            Assert.True(link.ReceivePrompt(out text));
            Assert.Equal(">", text);
            Assert.True(link.SendData(Encoding.ASCII.GetBytes("GET x\r"), 0, 6));
            Assert.True(link.ReceiveLine(out text));
            // The expected line is Frame of GET x:, with its trailing carriage return and any tab
            // removed; the prompt after it is left for ReceiveChar.
            Assert.Equal(Devices.Controller.Frame("GET x:").TrimEnd('\r').Replace("\t", ""), text);
            Assert.True(link.ReceiveChar(out text, out b));
            Assert.Equal(">", text);
            Assert.True(link.SendData((byte)'\r'));
            // ReceiveData gives the next prompt as a raw byte rather than as text.
            Assert.True(link.ReceiveData(out b));
            Assert.Equal((byte)'>', b);
            link.Dispose();
        }
    }

    [Fact]
    public void UploadsADataFileLineByLineWithStatusMessageAndProgress()
    {
        string file = Path.GetTempFileName();
        // Three lines; the controller does not know BAD, yet the upload still reports success.
        File.WriteAllLines(file, new[] { "SET a 1", "SET b 2", "BAD" });
        using (SerialPair pair = Controller(true))
        {
            TransferCommunicationsFramework link = Connected<TransferCommunicationsFramework>(pair.A);
            var status = new List<string>();
            var messages = new List<string>();
            var progress = new List<string>();
            link.Status += status.Add;
            link.Message += messages.Add;
            link.Progress += (max, val) => progress.Add(max + "/" + val);
            link.DataFileNameHex = file;
            Assert.True(link.DataFileUpLoader());
            File.Delete(file);

            Assert.Equal(new[] { "Loading Data File ...", "Data File Loaded OK (3 Lines)", "Uploading Data File ...", "Data File Upload Successful" }, status);
            Assert.Equal("SET a 1", messages[0]);
            // Each sent line becomes one message and the controller's framed reply with the prompt
            // appended becomes the next, so three lines give six messages.
            Assert.Equal(Devices.Controller.Frame("SET a 1").TrimEnd('\r').Replace("\t", "") + ">", messages[1]);
            Assert.Equal(6, messages.Count);
            // Progress receives max 3 with values 0 to 2 for the three lines, and then a last call
            // with max 1 and value 0.
            Assert.Equal(new[] { "3/0", "3/1", "3/2", "1/0" }, progress);

            string reply;
            string[] param;
            // The upload really set b to 2 on the controller.
            Assert.True(link.SendCommandGetReply("GET b\r", out reply, out param));
            Assert.Equal("GET b:2", reply);
            link.DataFileNameHex = file;
            // The temporary file was deleted after the first upload, so loading it again fails
            // with the preload error.
            Assert.False(link.DataFileUpLoader());
            Assert.Equal(ErrorType.ERROR_UNABLE_TO_PRELOAD_ASCII_DATA_FILE, link.ErrorCode);
            link.Dispose();
        }
    }

    [Fact]
    public void EveryLinkLoadsADataFileOfMoreThan512Lines()
    {
        string file = Path.GetTempFileName();
        // 513 lines, one more than 512, shows that loading keeps every line on each link kind.
        File.WriteAllLines(file, System.Linq.Enumerable.Repeat("SET a 1", 513));
        foreach (CommunicationsFramework link in new CommunicationsFramework[] { new SerialCommunicationsFramework(), new TransferCommunicationsFramework(), new SocketCommunicationsFramework(), new BluetoothCommunicationsFramework() })
        {
            var status = new List<string>();
            link.Status += status.Add;
            link.DataFileNameHex = file;
            // None of the links is connected, so only the status from loading is checked, not the
            // upload.
            try { link.DataFileUpLoader(); }
            catch (InvalidOperationException) { } // the serial port is not open; the file is loaded by then
            Assert.Contains(status, s => s.Contains("513 Lines"));
        }
        File.Delete(file);
    }

    /// <summary>The error of a serial SendCommandGetReply against a peer that answers so.</summary>
    private static ErrorType SerialReplyError(Func<string, string> answer)
    {
        // Connects a serial link to a Peer with the given answer, sends GET x, and returns the
        // code of the failure that the caller expects.
        using (SerialPair pair = Peer(answer))
        {
            SerialCommunicationsFramework link = Connected<SerialCommunicationsFramework>(pair.A);
            string reply;
            string[] param;
            Assert.False(link.SendCommandGetReply("GET x\r", out reply, out param));
            ErrorType error = link.ErrorCode;
            link.Dispose();
            return error;
        }
    }

    [Fact]
    public void BadRepliesGiveTheirErrorCodes()
    {
        // The first answer is framed by hand and fails the checksum test. The second is framed by
        // Frame, so its check passes, but it answers PUT x instead of GET x and is rejected as
        // invalid data.
        Assert.Equal(ErrorType.ERROR_RECEIVE_DATA_CHECKSUM_ERROR, SerialReplyError(line => "#GET x:1\t@0000\r>"));
        Assert.Equal(ErrorType.ERROR_RECEIVE_DATA_INVALID, SerialReplyError(line => Devices.Controller.Frame("PUT x") + ">"));
    }

    [Fact]
    public void AWrongOrMissingEchoGivesTheEchoErrors()
    {
        // A controller without echo replies at once, and the transfer link takes that reply as a
        // wrong echo; a peer that sends nothing gives the echo timeout instead.
        using (SerialPair pair = Controller(false))
        {
            TransferCommunicationsFramework link = Connected<TransferCommunicationsFramework>(pair.A);
            Assert.False(link.SendCommand("GET x\r"));
            Assert.Equal(ErrorType.ERROR_SEND_ECHO_ON_COMMAND_INCORRECT, link.ErrorCode);
            link.Dispose();
        }
        using (SerialPair pair = Peer(line => ""))
        {
            TransferCommunicationsFramework link = Connected<TransferCommunicationsFramework>(pair.A);
            Assert.False(link.SendCommand("GET x\r"));
            Assert.Equal(ErrorType.ERROR_SEND_ECHO_ON_COMMAND_TIMEOUT, link.ErrorCode);
            link.Dispose();
        }
    }

    [Fact]
    public void NoReplyGivesTheLinksTimeout()
    {
        // A serial link facing a silent peer times out waiting for the reply data.
        Assert.Equal(ErrorType.ERROR_RECEIVE_DATA_TIMEOUT, SerialReplyError(line => ""));
        string reply;
        string[] param;
        // The listener never accepts, yet Connect succeeds because the system completes the
        // connection into its backlog. The socket link then stops earlier, at the echo timeout.
        TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            Settings.SocketOptions.IPPort = (ushort)((IPEndPoint)silent.LocalEndpoint).Port;
            SocketCommunicationsFramework link = new SocketCommunicationsFramework();
            Assert.True(link.Connect());
            Assert.False(link.SendCommandGetReply("GET x\r", out reply, out param));
            Assert.Equal(ErrorType.ERROR_SEND_ECHO_ON_COMMAND_TIMEOUT, link.ErrorCode);
            link.Dispose();
        }
        finally
        {
            silent.Stop();
        }
    }

    [Fact]
    public void ConnectFailuresGiveEachLinksError()
    {
        Settings.PortOptions = new SerialOptions("/dev/no-such-port", 9600, Parity.None, 8, CommStopBits.One, false, false, false, false, false, false);
        // On Linux, SerialPort reports a missing port as UnauthorizedAccessException, not IOException.
        SerialCommunicationsFramework serial = new SerialCommunicationsFramework();
        // Serial and transfer links turn the failed open into the same unknown-port code.
        Assert.False(serial.Connect());
        Assert.Equal(ErrorType.ERROR_COM_PORT_UNKNOWN, serial.ErrorCode);
        TransferCommunicationsFramework transfer = new TransferCommunicationsFramework();
        Assert.False(transfer.Connect());
        Assert.Equal(ErrorType.ERROR_COM_PORT_UNKNOWN, transfer.ErrorCode);

        // Stopping the listener leaves a loopback port with nothing listening, so the socket
        // connection is refused.
        TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        Settings.SocketOptions.IPPort = (ushort)((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        SocketCommunicationsFramework socket = new SocketCommunicationsFramework();
        Assert.False(socket.Connect());
        Assert.Equal(ErrorType.ERROR_UNABLE_TO_OPEN_SOCKET_CONNECTION, socket.ErrorCode);
        // An address that cannot be parsed gives a different code from a refused connection.
        Settings.SocketOptions.IPAddress = "not an address";
        Assert.False(socket.Connect());
        Assert.Equal(ErrorType.ERROR_INVALID_TCP_IP_ADDRESS_OR_PORT_SPECIFIED, socket.ErrorCode);
        // Restored so that later socket tests reach the loopback controller.
        Settings.SocketOptions.IPAddress = "127.0.0.1";

        BluetoothCommunicationsFramework bluetooth = new BluetoothCommunicationsFramework();
        Settings.BluetoothOptions.BtAddress = "";
        Assert.False(bluetooth.Connect());
        Assert.Equal(ErrorType.ERROR_BLUETOOTH_ADDRESS_NOT_SET, bluetooth.ErrorCode);
        // A set address with no BLUETOOTH_STANDIN entry gives the connect error rather than the
        // address error.
        Settings.BluetoothOptions.BtAddress = BT_ADDRESS;
        Assert.False(bluetooth.Connect());
        Assert.Equal(ErrorType.ERROR_UNABLE_TO_CONNECT_TO_BLUETOOTH_DEVICE, bluetooth.ErrorCode);
    }

    [Fact]
    public void ListsSerialPortsWithTheirDescription()
    {
        string[] ports = CommunicationsFramework.GetAvailablePortNames();
        // Each system port appears once, with its description appended after a space.
        Assert.Equal(SerialPort.GetPortNames().Length, ports.Length);
        Assert.All(ports, port => Assert.EndsWith(" Serial Port", port));
    }

    [Fact]
    public void PauseReturnsFalseSoonAfterCancel()
    {
        SerialCommunicationsFramework link = new SerialCommunicationsFramework();
        // A short pause without Cancel returns true. The timer sets Cancel at 150 ms, and
        // Pause(50) must still be running then and return false within 1000 ms of start.
        Assert.True(link.Pause(2));
        DateTime start = DateTime.Now;
        using (new Timer(_ => link.Cancel = true, null, 150, Timeout.Infinite))
            Assert.False(link.Pause(50));
        Assert.InRange((DateTime.Now - start).TotalMilliseconds, 150, 1000);
    }
}
