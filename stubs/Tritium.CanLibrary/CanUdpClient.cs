// Stand-in for the CAN-over-UDP receiver library, which no registry serves. It receives UDP
// datagrams on 127.0.0.1, on the port that the environment variable CAN_UDP_PORT names (4700 when
// unset), and raises packetReceived once per datagram.
// Datagram layout: bytes 0-3 the CAN identifier, big-endian; the bytes after them the CAN data
// (0 to 8 bytes).
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tritium.CanLibrary
{
    public abstract class UdpPacket
    {
    }

    public class CanPacket : UdpPacket
    {
        private readonly uint id;
        private readonly byte[] data;

        public CanPacket(uint id, byte[] data)
        {
            this.id = id;
            this.data = data;
        }

        public uint getId()
        {
            return id;
        }

        public byte[] getDataArray()
        {
            return data;
        }
    }

    public class CanUdpClient
    {
        public delegate void PacketReceivedEvent(UdpPacket packet);

        public event PacketReceivedEvent packetReceived;

        private UdpClient udpClient;

        public void open()
        {
            int port;
            if (!int.TryParse(Environment.GetEnvironmentVariable("CAN_UDP_PORT"), out port))
                port = 4700;
            udpClient = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            UdpClient client = udpClient;
            Thread thread = new Thread(() => ReceiveLoop(client));
            thread.IsBackground = true;
            thread.Start();
        }

        public void close()
        {
            if (udpClient != null)
                udpClient.Close();
            udpClient = null;
        }

        private void ReceiveLoop(UdpClient client)
        {
            IPEndPoint sender = null;
            while (true)
            {
                byte[] datagram;
                try
                {
                    datagram = client.Receive(ref sender);
                }
                catch (Exception)
                {
                    return; // closed
                }
                if (datagram.Length < 4)
                    continue;
                uint id = (uint)(datagram[0] << 24 | datagram[1] << 16 | datagram[2] << 8 | datagram[3]);
                byte[] data = new byte[datagram.Length - 4];
                Array.Copy(datagram, 4, data, 0, data.Length);
                PacketReceivedEvent handler = packetReceived;
                if (handler != null)
                    handler(new CanPacket(id, data));
            }
        }
    }
}
