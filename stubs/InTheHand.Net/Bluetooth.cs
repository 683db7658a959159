// Stand-in for the InTheHand.Net Bluetooth library. The served package lacks members that the
// project calls, and this machine has no radio, so a "Bluetooth" link here is a TCP connection to
// 127.0.0.1. The environment variable BLUETOOTH_STANDIN names the one device in range and the port
// that carries its link, as ADDRESS=PORT, e.g. 00:11:22:33:44:55=5001.
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace InTheHand.Net
{
    public class BluetoothAddress
    {
        private readonly ulong value;

        private BluetoothAddress(ulong value)
        {
            this.value = value;
        }

        /// <summary>Accepts six bytes in hex, bare or separated by ':' or '-'.</summary>
        public static bool TryParse(string text, out BluetoothAddress address)
        {
            address = null;
            if (text == null)
                return false;
            string hex = text.Trim().Replace(":", "").Replace("-", "");
            ulong value;
            if (hex.Length != 12 || !ulong.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value))
                return false;
            address = new BluetoothAddress(value);
            return true;
        }

        public override string ToString()
        {
            return value.ToString("X12");
        }

        public override bool Equals(object obj)
        {
            BluetoothAddress other = obj as BluetoothAddress;
            return other != null && other.value == value;
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }
    }

    public class BluetoothEndPoint
    {
        public BluetoothEndPoint(BluetoothAddress address, Guid service)
        {
            Address = address;
        }

        public BluetoothAddress Address { get; private set; }
    }
}

namespace InTheHand.Net.Bluetooth
{
    public enum RadioMode { PowerOff, Connectable, Discoverable }

    /// <summary>One radio, held in memory.</summary>
    public class BluetoothRadio
    {
        private static readonly BluetoothRadio primary = new BluetoothRadio();

        public static BluetoothRadio PrimaryRadio
        {
            get { return primary; }
        }

        public RadioMode Mode { get; set; } = RadioMode.Connectable;
    }

    public static class BluetoothService
    {
        /// <summary>The Serial Port Profile UUID.</summary>
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        public BluetoothDeviceInfo(BluetoothAddress address)
        {
            DeviceAddress = address;
        }

        public BluetoothAddress DeviceAddress { get; private set; }
    }

    public class BluetoothClient : IDisposable
    {
        private Socket socket = NewSocket();

        private static Socket NewSocket()
        {
            return new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        }

        public Socket Client
        {
            get { return socket; }
        }

        public bool Connected
        {
            get { return socket.Connected; }
        }

        public BluetoothEndPoint RemoteEndPoint { get; private set; }

        /// <summary>The device that BLUETOOTH_STANDIN names, and its port; null when unset.</summary>
        private static Tuple<BluetoothAddress, int> StandInDevice()
        {
            string[] setting = (Environment.GetEnvironmentVariable("BLUETOOTH_STANDIN") ?? "").Split('=');
            BluetoothAddress address;
            int port;
            if (setting.Length != 2 || !BluetoothAddress.TryParse(setting[0], out address) || !int.TryParse(setting[1], out port))
                return null;
            return Tuple.Create(address, port);
        }

        /// <summary>
        /// Connects to the named device only; any other address is not in range, and nothing is
        /// while the radio is off.
        /// </summary>
        public void Connect(BluetoothEndPoint remoteEP)
        {
            if (Bluetooth.BluetoothRadio.PrimaryRadio.Mode == Bluetooth.RadioMode.PowerOff)
                throw new SocketException((int)SocketError.NetworkDown);
            Tuple<BluetoothAddress, int> device = StandInDevice();
            if (device == null || !device.Item1.Equals(remoteEP.Address))
                throw new SocketException((int)SocketError.HostNotFound);
            socket.Connect(IPAddress.Loopback, device.Item2);
            RemoteEndPoint = remoteEP;
        }

        public NetworkStream GetStream()
        {
            return new NetworkStream(socket, false);
        }

        /// <summary>Lists the named device when its port answers.</summary>
        public BluetoothDeviceInfo[] DiscoverDevices(int maxDevices)
        {
            Tuple<BluetoothAddress, int> device = StandInDevice();
            if (device == null || maxDevices < 1)
                return new BluetoothDeviceInfo[0];
            using (Socket probe = NewSocket())
            {
                try
                {
                    probe.Connect(IPAddress.Loopback, device.Item2);
                }
                catch (SocketException)
                {
                    return new BluetoothDeviceInfo[0];
                }
            }
            return new[] { new BluetoothDeviceInfo(device.Item1) };
        }

        /// <summary>Ends the link and releases the client, which cannot connect again.</summary>
        public void Close()
        {
            socket.Close();
            RemoteEndPoint = null;
        }

        public void Dispose()
        {
            socket.Close();
        }
    }
}
