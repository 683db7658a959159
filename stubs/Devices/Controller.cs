// Stand-in for the controller at the other end of a CommunicationsFrameWork link. A device is not
// rebuilt: this answers text commands with checksummed replies, so that the links can run here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CommunicationsFrameWork;

namespace Devices
{
    public class Controller
    {
        private readonly bool echo;
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public Controller(bool echo)
        {
            this.echo = echo;
        }

        /// <summary>"#" + reply + "\t@" + its CRC16 in four upper-case hex digits + "\r".</summary>
        public static string Frame(string reply)
        {
            byte[] text = Encoding.ASCII.GetBytes("#" + reply);
            return "#" + reply + "\t@" + new CRC16().CalculateCRC16(text, (short)text.Length).ToString("X4") + "\r";
        }

        private string Reply(string command)
        {
            string[] words = command.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            lock (values)
            {
                if (words.Length == 3 && words[0] == "SET")
                {
                    values[words[1]] = words[2];
                    return "SET " + words[1] + " " + words[2];
                }
                string value;
                if (words.Length == 2 && words[0] == "GET")
                    return "GET " + words[1] + ":" + (values.TryGetValue(words[1], out value) ? value : "");
            }
            return "ERROR:Unknown command " + command.Trim();
        }

        /// <summary>Answers each line ending in "\r" until the stream ends; a bare "\r" gets the prompt.</summary>
        public void Run(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            try
            {
                int b;
                while ((b = stream.ReadByte()) >= 0)
                {
                    if (b == '\n')
                        continue;
                    if (b != '\r')
                    {
                        line.Append((char)b);
                        continue;
                    }
                    string command = line.ToString();
                    line.Clear();
                    string answer = command.Trim().Length == 0 ? ">" : (echo ? command + "\r" : "") + Frame(Reply(command)) + ">";
                    byte[] bytes = Encoding.Latin1.GetBytes(answer);
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            catch (IOException)
            {
                // the link went away
            }
        }

        /// <summary>Listens on 127.0.0.1 and serves each connection on its own thread.</summary>
        public TcpListener Listen(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => { using (client) Run(client.GetStream()); }) { IsBackground = true }.Start();
                    }
                }
                catch (Exception e) when (e is SocketException || e is InvalidOperationException)
                {
                    // stopped, while waiting or before
                }
            }) { IsBackground = true }.Start();
            return listener;
        }
    }
}
