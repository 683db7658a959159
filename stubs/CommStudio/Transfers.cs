// Stand-in for the CommStudio transfer classes (namespace CommStudio.Transfers), which no registry
// serves. A Transfer only carries its Connection here; no file-transfer protocol is implemented,
// since no caller runs one.
using System;
using CommStudio.Connections;

namespace CommStudio.Transfers
{
    /// <summary>A file-transfer protocol that a Transfer can be set to.</summary>
    public abstract class TransferProtocol
    {
    }

    public class Transfer : IDisposable
    {
        public Connection Connection { get; set; }

        public TransferProtocol Protocol { get; set; }

        /// <summary>The port under a serial Connection, else null.</summary>
        public System.IO.Ports.SerialPort SerialPort
        {
            get
            {
                SerialConnection serial = Connection as SerialConnection;
                return serial == null ? null : serial.Port;
            }
        }

        public void Dispose()
        {
            IDisposable connection = Connection as IDisposable;
            if (connection != null)
                connection.Dispose();
        }
    }
}
