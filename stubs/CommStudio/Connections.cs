// Stand-in for the CommStudio serial library (namespace CommStudio.Connections), which no
// registry serves. Only the members that the project calls are here, and they hand on to
// System.IO.Ports.SerialPort.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using IO = System.IO.Ports;

namespace CommStudio.Connections
{
    /// <summary>Both spellings of "no parity" are used by the callers.</summary>
    public enum Parity { None = 0, NONE = 0, EVENPARITY = 2 }

    public enum CommStopBits { One = 1, ONESTOPBIT = 1 }

    public class SerialOptions
    {
        public SerialOptions()
        {
        }

        public SerialOptions(string portName, int baudRate, Parity parity, int dataBits, CommStopBits stopBits,
            bool flowControlDsrDtr, bool flowControlCtsRts, bool flowControlXonXoff, bool flowControlRs485,
            bool enableDtr, bool enableRts)
        {
            PortName = portName;
            BaudRate = baudRate;
            Parity = parity;
            DataBits = dataBits;
            StopBits = stopBits;
            FlowControlDsrDtr = flowControlDsrDtr;
            FlowControlCtsRts = flowControlCtsRts;
            FlowControlXonXoff = flowControlXonXoff;
            FlowControlRs485 = flowControlRs485;
            EnableDtr = enableDtr;
            EnableRts = enableRts;
        }

        public string PortName { get; set; }
        public int BaudRate { get; set; }
        public Parity Parity { get; set; }
        public int DataBits { get; set; }
        public CommStopBits StopBits { get; set; }
        public bool EnableDtr { get; set; }
        public bool EnableRts { get; set; }
        public bool FlowControlDsrDtr { get; set; }
        public bool FlowControlCtsRts { get; set; }
        public bool FlowControlXonXoff { get; set; }
        public bool FlowControlRs485 { get; set; }
    }

    public class SerialPortInfo
    {
        public string Name { get; private set; }
        public string Description { get; private set; }

        public static SerialPortInfo[] Ports
        {
            get
            {
                return IO.SerialPort.GetPortNames()
                    .Select(name => new SerialPortInfo { Name = name, Description = "Serial Port" }).ToArray();
            }
        }
    }

    public abstract class Connection
    {
        public abstract bool IsOpen { get; }
        /// <summary>Milliseconds; a WriteTimeOut of 0 waits without limit.</summary>
        public int ReadTimeOut { get; set; }
        public int WriteTimeOut { get; set; }
        public abstract void Open();
        public abstract void Close();
        /// <summary>Discards pending input.</summary>
        public abstract void Flush();
        /// <summary>Waits up to ReadTimeOut for count bytes and returns how many came, 0 on a timeout.</summary>
        public abstract int Read(byte[] buffer, int offset, int count);
        public abstract void Write(string text);
        public abstract void Write(byte[] buffer, int offset, int count);
    }

    public class SerialConnection : Connection, IDisposable
    {
        private readonly IO.SerialPort port = new IO.SerialPort();

        public SerialOptions Options { get; private set; }

        /// <summary>The port under this connection, for Transfer.SerialPort.</summary>
        internal IO.SerialPort Port
        {
            get { return port; }
        }

        public override bool IsOpen
        {
            get { return port.IsOpen; }
        }

        /// <summary>Applies the options at once, also to an open port.</summary>
        public void SetOptions(SerialOptions options)
        {
            Options = options;
            if (port.IsOpen)
                ApplyOptions();
        }

        private void ApplyOptions()
        {
            if (!port.IsOpen)
                port.PortName = Options.PortName;
            port.BaudRate = Options.BaudRate;
            port.Parity = Options.Parity == Parity.EVENPARITY ? IO.Parity.Even : IO.Parity.None;
            port.DataBits = Options.DataBits;
            port.StopBits = IO.StopBits.One;
            if (Options.FlowControlCtsRts)
                port.Handshake = Options.FlowControlXonXoff ? IO.Handshake.RequestToSendXOnXOff : IO.Handshake.RequestToSend;
            else
                port.Handshake = Options.FlowControlXonXoff ? IO.Handshake.XOnXOff : IO.Handshake.None;
        }

        public override void Open()
        {
            ApplyOptions();
            try
            {
                port.Open();
            }
            catch (ArgumentException) when (port.Parity != IO.Parity.None)
            {
                // A pseudo-terminal keeps no parity bit, and its next open with parity is refused;
                // it carries the bytes the same way without one.
                port.Parity = IO.Parity.None;
                port.Open();
            }
            Dtr = Options.EnableDtr;
            if (!Options.FlowControlCtsRts)
                Rts = Options.EnableRts;
        }

        public override void Close()
        {
            port.Close();
        }

        /// <summary>A pseudo-terminal has no modem lines; the level is then left unset.</summary>
        public bool Dtr
        {
            set
            {
                try { port.DtrEnable = value; }
                catch (IOException) { }
            }
        }

        public bool Rts
        {
            set
            {
                try { port.RtsEnable = value; }
                catch (IOException) { }
            }
        }

        /// <summary>One byte, or -1 once ReadTimeOut passes.</summary>
        public int Read()
        {
            byte[] one = new byte[1];
            return Read(one, 0, 1) == 1 ? one[0] : -1;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ReadTimeOut);
            int total = 0;
            while (total < count)
            {
                int left = (int)(end - DateTime.Now).TotalMilliseconds;
                if (left <= 0)
                    break;
                port.ReadTimeout = left;
                try
                {
                    total += port.Read(buffer, offset + total, count - total);
                }
                catch (TimeoutException)
                {
                    break;
                }
            }
            return total;
        }

        public override void Write(string text)
        {
            port.WriteTimeout = WriteTimeOut > 0 ? WriteTimeOut : IO.SerialPort.InfiniteTimeout;
            port.Write(text);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            port.WriteTimeout = WriteTimeOut > 0 ? WriteTimeOut : IO.SerialPort.InfiniteTimeout;
            port.Write(buffer, offset, count);
        }

        public void Write(byte value)
        {
            Write(new[] { value }, 0, 1);
        }

        public override void Flush()
        {
            port.DiscardInBuffer();
        }

        /// <summary>Waits up to timeout ms for pending output to go out.</summary>
        public void Flush(bool waitForOutput, int timeout)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            while (waitForOutput && port.IsOpen && port.BytesToWrite > 0 && DateTime.Now < end)
                Thread.Sleep(1);
        }

        public void Dispose()
        {
            port.Dispose();
        }
    }
}
