/*
 * Drives a serial link through the CommStudio Transfer client: it opens the port at a fixed or
 * auto-detected baud rate, sends commands that the device echoes back, and reads replies one byte
 * at a time until a terminator. Replies read by SendCommandGetReply are framed between '#' and '@'
 * followed by four hex digits of CRC16, which IsValidLine checks before the command name is
 * matched and the reply is split into parameters. DataFileUpLoader loads a text file into a line
 * array and sends each line as a command, waiting for the '>' prompt after each one. Results go
 * through the inherited ErrorCode and ErrorMessage, and the read loops stop when the inherited
 * Cancel flag is set.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;

using CommStudio;
using CommStudio.Connections;
using CommStudio.Transfers;

namespace CommunicationsFrameWork
{
    public class TransferCommunicationsFramework : CommunicationsFramework
    {
        /// <summary>
        /// Owns the connection. Dispose releases it and sets it to null, after which
        /// TransferConnection returns null.
        /// </summary>
        CommStudio.Transfers.Transfer _transferClient = null;

        /// <summary>
        /// Holds the loaded data file, one line per slot with '\r' appended; only the first
        /// _numLines entries are sent.
        /// </summary>
        string[] _textToUpload;
        int _numLines;

        /**************************************************************************************************/
        /**************************************************************************************************/
        public Connection TransferConnection
        {
            get
            {
                // Returns null once Dispose has cleared the client.
                if (_transferClient == null)
                {
                    return (null);
                }

                return (_transferClient.Connection);
            }
        }
        /**************************************************************************************************/
        public Transfer TransferClient { get { return (_transferClient); } }
        /**************************************************************************************************/
        public TransferCommunicationsFramework()
        {
            ConnectionType = EnumConnectionType.Transfer;

            // The serial connection is only created here; the port is not opened until Connect.
            _transferClient = new CommStudio.Transfers.Transfer();
            _transferClient.Connection = new CommStudio.Connections.SerialConnection();

            _textToUpload = new string[512];
        }
        /**************************************************************************************************/
        public override bool IsOpen()
        {
            // Checks the client and its connection before touching them, so this can be called
            // after Dispose without throwing.
            if ((_transferClient == null) || (_transferClient.Connection == null))
            {
                return (false);
            }

            return (_transferClient.Connection.IsOpen);
        }
        /**************************************************************************************************/
        public override void Dispose()
        {
            // The port is closed before the client is disposed, and the base class is disposed
            // last.
            Disconnect();

            if (_transferClient != null)
            {
                _transferClient.Dispose();
                _transferClient = null;
            }

            base.Dispose();
        }
        /**************************************************************************************************/
        /**************************************************************************************************/
        public override bool Disconnect()
        {
            // Closes both the connection and the client's SerialPort when each is open. It always
            // returns true and sets ErrorCode to OK with an empty ErrorMessage, so any earlier
            // error is cleared.
            if (_transferClient != null)
            {
                if (this.StatusEvent != null)
                {
                    this.StatusEvent("Disconnecting from Transfer Serial Port ...");
                }

                if (_transferClient.Connection != null)
                {
                    if (_transferClient.Connection.IsOpen)
                    {
                        _transferClient.Connection.Close();
                    }
                }

                if (_transferClient.SerialPort != null)
                {
                    if (_transferClient.SerialPort.IsOpen)
                    {
                        _transferClient.SerialPort.Close();
                    }
                }
            }

            ErrorCode = ErrorType.OK;
            ErrorMessage = "";

            return (true);
        }
        /**************************************************************************************************/
        public bool SetProtocol(TransferProtocol protocol)
        {
            // Returns false only once the client has been disposed; otherwise the protocol is
            // stored on the client.
            if (_transferClient == null)
            {
                return (false);
            }

            _transferClient.Protocol = protocol;
            return (true);
        }
        /**************************************************************************************************/
        /**************************************************************************************************/
        public override bool Connect()
        {
            if (this.StatusEvent != null)
            {
                this.StatusEvent("Connecting to Serial Port ...");
            }

            ErrorCode = ErrorType.OK;

            // An already open port is reported as a warning and left as it is.
            if (IsOpen())
            {
                ErrorCode = ErrorType.WARNING_COM_PORT_ALREADY_OPEN;
                return (false);
            }
            
            bool ret;

            // AutoBaud selects between probing several rates and opening once at the configured
            // rate.
            if (this.AutoBaud == true)
            {
                ret = AutoBaudConnect();
            }
            else
            {
                ret = FixedBaudConnect();
            }

            if (ret)
            {
                // Guards against a connect path that reports success while the port has still not
                // opened.
                if (IsOpen() == false)
                {
                    ErrorCode = ErrorType.ERROR_COM_PORT_UNABLE_TO_OPEN;
                    ErrorMessage = "Baud Rate test passed, but the Serial Port is still closed.";
                    return (false);
                }

                // Clears the connection's buffers before the first command is sent.
                TransferConnection.Flush();
            }

            return (ret);
        }
        /**************************************************************************************************/
        private bool AutoBaudConnect()
        {
            // Tries 9600, 57600, 38400 and 19200 in that order. For each rate it opens the port,
            // sends a bare carriage return and waits for a '>' prompt. On success the port is left
            // open and Settings.PortOptions.BaudRate keeps the working rate. When the port cannot
            // be opened at all, it returns at once with FixedBaudConnect's error and does not try
            // the other rates.
            string buf;

            Disconnect();

            int index = 0;
            
            while (true)
            {
                // The 250 ms pause comes before every attempt, including the first one.
                System.Threading.Thread.Sleep(250);

                if (this.Cancel == true)
                {
                    Disconnect();

                    ErrorCode = ErrorType.ERROR_USER_CANCEL;
                    ErrorMessage = "Connection cancelled by the User.";
                    return (false);
                }
            
                switch (index)
                {
                    case 0:
                    {
                        // The chosen rate is written into the shared settings because
                        // FixedBaudConnect reads it from there.
                        Settings.PortOptions.BaudRate = 9600;
                        break;
                    }

                    case 1:
                    {
                        Settings.PortOptions.BaudRate = 57600;
                        break;
                    }

                    case 2:
                    {
                        Settings.PortOptions.BaudRate = 38400;
                        break;
                    }

                    case 3:
                    {
                        Settings.PortOptions.BaudRate = 19200;
                        break;
                    }

                    // Reached only after all four rates have failed, when index reaches 4.
                    default:
                    {
                        ErrorCode = ErrorType.ERROR_RECEIVE_DATA_TIMEOUT;
                        ErrorMessage = "Receive data operation timed out.";
                        return (false);
                    }
                }

                if (this.StatusEvent != null)
                {
                    this.StatusEvent("Attempting AutoBaud @ " + Settings.PortOptions.BaudRate.ToString() + " ...");
                }
            
                bool isSuccess = FixedBaudConnect();

                if (isSuccess == false)
                {
                    if (this.Cancel == true)
                    {
                        Disconnect();

                        ErrorCode = ErrorType.ERROR_USER_CANCEL;
                        ErrorMessage = "Connection cancelled by the User.";
                        return (false);
                    }

                    return (false);
                }

                // Stays at MEDIUM_TIMEOUT after return, so later reads use it too.
                ReceiveTimeOut = MEDIUM_TIMEOUT;

                // The send result is overwritten; only the prompt read decides whether this rate
                // works.
                isSuccess = SendData("\r");
                isSuccess = ReceivePrompt(out buf);
                if (isSuccess == true)
                {
                    if (this.StatusEvent != null)
                    {
                        this.StatusEvent("Baud Rate Success @ " + Settings.PortOptions.BaudRate.ToString() + " ...");
                    }

                    ErrorCode = ErrorType.OK;
                    ErrorMessage = "";
                    return (true);                    
                }
                else
                {
                    if (this.Cancel == true)
                    {
                        Disconnect();

                        ErrorCode = ErrorType.ERROR_USER_CANCEL;
                        ErrorMessage = "Connection cancelled by the User.";
                        return (false);
                    }

                    // Disconnect also resets ErrorCode to OK, so the failed read's error is not
                    // carried into the next attempt.
                    Disconnect();
                    index++;
                }
            }
        }
        /**************************************************************************************************/
        private bool FixedBaudConnect()
        {
            // Closes first so the new options are applied to a closed port. Every port setting is
            // copied from Settings.PortOptions, and SetOptions is called only when the connection
            // is a SerialConnection.
            Disconnect();

            if (_transferClient == null)
            {
                _transferClient = new CommStudio.Transfers.Transfer();
            }

            SerialOptions options = new SerialOptions();

            options.PortName            = Settings.PortOptions.PortName;
            options.BaudRate            = Settings.PortOptions.BaudRate;
            options.Parity              = Settings.PortOptions.Parity;
            options.DataBits            = Settings.PortOptions.DataBits;
            options.StopBits            = Settings.PortOptions.StopBits;
            options.EnableDtr           = Settings.PortOptions.EnableDtr;
            options.EnableRts           = Settings.PortOptions.EnableRts;
            options.FlowControlDsrDtr   = Settings.PortOptions.FlowControlDsrDtr;
            options.FlowControlCtsRts   = Settings.PortOptions.FlowControlCtsRts;
            options.FlowControlXonXoff  = Settings.PortOptions.FlowControlXonXoff;
            options.FlowControlRs485    = Settings.PortOptions.FlowControlRs485;

            SerialConnection serialConnection = this.TransferConnection as SerialConnection;

            if (serialConnection != null)
            {
                serialConnection.SetOptions(options);
            }

            // These short timeouts apply while opening; SendData later replaces WriteTimeOut, and
            // the receive methods replace ReadTimeOut.
            this.TransferConnection.ReadTimeOut   = SHORT_TIMEOUT;
            this.TransferConnection.WriteTimeOut  = SHORT_TIMEOUT;

            try
            {
                this.TransferConnection.Open();
            }

            catch (System.IO.IOException e)
            {
                // An IOException while opening gives UNABLE_TO_OPEN and any other exception gives
                // UNKNOWN. Both messages include the port name and baud rate.
                ErrorCode = ErrorType.ERROR_COM_PORT_UNABLE_TO_OPEN;

                ErrorMessage = "Unable to open the Serial Port!" +
                               "\n\nPort Name: " + options.PortName +
                               "\nBaud Rate: " + options.BaudRate.ToString() + 
                               "\nException: " + e.Message;
                return (false);
            }

            catch (System.Exception e)
            {
                ErrorCode = ErrorType.ERROR_COM_PORT_UNKNOWN;

                ErrorMessage = "Unable to open the Serial Port!" +
                               "\n\nPort Name: " + options.PortName +
                               "\nBaud Rate: " + options.BaudRate.ToString() + 
                               "\nException: " + e.Message;
                return (false);
            }

            // Open may return without an exception and still leave the port closed.
            if (IsOpen() == false)
            {
                ErrorCode = ErrorType.ERROR_COM_PORT_UNABLE_TO_OPEN;

                ErrorMessage = "Unable to open the Serial Port!" +
                               "\n\nPort Name: " + options.PortName +
                               "\nBaud Rate: " + options.BaudRate.ToString();
                return (false);
            }

            ErrorCode = ErrorType.OK;
            return (true);
        }
        /**************************************************************************************************/
        /**************************************************************************************************/
        public void FlushBuffer()
        {
            // Does nothing when there is no connection.
            if (TransferConnection != null)
            {
                TransferConnection.Flush();
            }
        }
        /**************************************************************************************************/
        /**************************************************************************************************/
        public override bool SendCommandGetReply(string cmd, out string reply, out string [] param)
        {
            // Sends cmd with echo checking, reads one reply line, then validates its frame and
            // checksum. Validation also strips the '#' and the trailer.
            param = null;
            
            bool isSuccess = SendCommand(cmd);

            if (isSuccess == false)
            {
                // An out parameter must be assigned before returning; on a read failure, reply
                // keeps whatever ReceiveLine collected.
                reply = "";
                return (false);
            }

            isSuccess = ReceiveLine(out reply);

            if (isSuccess == false)
            {
                // ErrorCode is left as ReceiveLine set it.
                return (false);
            }

            bool chksumErrorsFound = false;

            isSuccess = IsValidLine(ref reply, ref chksumErrorsFound);

            if (isSuccess == false)
            {
                if (chksumErrorsFound == true)
                {
                    ErrorCode = ErrorType.ERROR_RECEIVE_DATA_CHECKSUM_ERROR;
                    ErrorMessage = "Receive data checksum error.";
                    return (false);
                }
            
                ErrorCode = ErrorType.ERROR_RECEIVE_DATA_INVALID;
                ErrorMessage = "Received data is invalid.";
                return (false);
            }

            // The controller's error text is checked only after validation, so it must arrive
            // framed and checksummed too; ErrorMessage gets the text after "ERROR:".
            if (reply.StartsWith("ERROR:") == true)
            {
                ErrorCode = ErrorType.ERROR_CONTROLLER_ERROR_MESSAGE;
                ErrorMessage = reply.Substring(6);
                return (false);
            }
        
            // The reply must start with the command word, which is the text before the first
            // space. For "GET X" the word is "GET".
            string cmdOnly = cmd;
            int spaceIndex = cmd.IndexOf(" ");
            
            if (spaceIndex != -1)
            {
                cmdOnly = cmd.Substring(0, spaceIndex);
            }

            if (reply.StartsWith(cmdOnly.Trim()) == false)
            {
                ErrorCode = ErrorType.ERROR_RECEIVE_DATA_INVALID;
                ErrorMessage = "Received data is invalid.";
                return (false);
            }
        
            // Empty entries are kept where delimiters are adjacent: "GET X: 12" splits into "GET",
            // "X", "", "12".
            char[] delimiters = new char[] { ' ', ',', ':'};
            param = reply.Split(delimiters);

            ErrorCode = ErrorType.OK;
            ErrorMessage = "";
            return (true);
        }
        /**************************************************************************************************/
        public override bool SendCommand(string cmd)
        {
            // Echo checking is on by default.
            return (SendCommand(cmd, true));
        }
        /**************************************************************************************************/
        public override bool SendCommand(string cmd, bool echoCmd)
        {
            // Flushes before writing so that the echo read next comes from this command.
            FlushBuffer();
        
            bool isSuccess = SendData(cmd);

            if (isSuccess == false)
            {
                return (false);
            }

            if (echoCmd == true)
            {
                string buf;

                isSuccess = ReceiveLine(out buf);
                if (isSuccess == false)
                {
                    // A timeout with nothing received means no echo arrived, and a timeout after
                    // some bytes means a wrong echo. Other errors, such as cancel, an overlong
                    // reply or a read exception, are passed through unchanged.
                    if (ErrorCode == ErrorType.ERROR_RECEIVE_DATA_TIMEOUT)
                    {
                        if (buf.Length == 0)
                        {
                            ErrorCode = ErrorType.ERROR_SEND_ECHO_ON_COMMAND_TIMEOUT;
                            ErrorMessage = "Send echo on command timed out.";
                        }
                        else
                        {
                            ErrorCode = ErrorType.ERROR_SEND_ECHO_ON_COMMAND_INCORRECT;
                            ErrorMessage = "Send echo on command incorrect.";
                        }
                    }
                
                    return (false);
                }

                string send, echo;
            
                // Both sides are upper-cased and the echo only needs to start with the command.
                // For example, cmd "set 1\r" becomes "SET 1", and the echo "SET 1 OK" passes.
                echo = buf.ToUpper().Trim();
                send = TrimNonPrintables(cmd.ToUpper());
            
                if (echo.StartsWith(send) == false)
                {
                    ErrorCode = ErrorType.ERROR_SEND_ECHO_ON_COMMAND_INCORRECT;
                    ErrorMessage = "Send echo on command incorrect.";
                    return (false);
                }
            }

            ErrorCode = ErrorType.OK;
            ErrorMessage = "";
            return (true);
        }
        /**************************************************************************************************/
        /**************************************************************************************************/
        public override bool SendData(string data)
        {
            // A null or empty string is rejected and nothing is written.
            if (string.IsNullOrEmpty(data) == true)
            {
                ErrorCode = ErrorType.ERROR_SEND_DATA_INVALID;
                ErrorMessage = "Send Data - Data is invalid.";
                return (false);
            }
        
            try
            {
                // SendTimeOut replaces the SHORT_TIMEOUT set at open on every send.
                TransferConnection.WriteTimeOut = SendTimeOut;
                TransferConnection.Write(data);
            }

            catch (TimeoutException)
            {
                ErrorCode = ErrorType.ERROR_SEND_DATA_TIMEOUT;
                ErrorMessage = "Send Data - Operation timed out.";
                return (false);
            }

            catch (Exception)
            {
                ErrorCode = ErrorType.ERROR_SEND_DATA_UNKNOWN;
                ErrorMessage = "Send Data - Unknown error.";
                return (false);
            }

            ErrorCode = ErrorType.OK;
            ErrorMessage = "";
            return (true);
        }
        /**************************************************************************************************/
        public override bool SendData(byte[] data, int offset, int count)
        {
            // Only the signs of offset and count are checked, not whether offset plus count fits
            // in data. The failure paths of this overload do not change ErrorMessage.
            if ((data == null) || (data.Length <= 0) || (offset < 0) || (count <= 0))
            {
                ErrorCode = ErrorType.ERROR_SEND_DATA_INVALID;
                return (false);
            }

            try
            {
                TransferConnection.WriteTimeOut = SendTimeOut;
                TransferConnection.Write(data, offset, count);
            }

            catch (TimeoutException)
            {
                ErrorCode = ErrorType.ERROR_SEND_DATA_TIMEOUT;
                return (false);
            }

            catch (Exception)
            {
                ErrorCode = ErrorType.ERROR_SEND_DATA_UNKNOWN;
                return (false);
            }

            ErrorCode = ErrorType.OK;
            ErrorMessage = "";
            return (true);
        }
        /**************************************************************************************************/
        public override bool SendData(byte data)
        {
            byte[] buf = new byte[1];
            buf[0] = data;

            // A single byte is sent through the array overload.
            return (SendData(buf, 0, 1));
        }
        /**************************************************************************************************/
        /**************************************************************************************************/
        public override bool ReceiveLine(out string data)
        {
            // Polls one byte at a time, using a 100 ms read timeout and a 10 ms sleep per pass.
            // ReceiveTimeOut measures inactivity: the deadline is pushed back after every byte, so
            // a slow but steady stream never times out. The loop ends at '\r'. On failure, data
            // keeps the raw bytes collected so far, and SendCommand relies on its length.
            int index = 0;
            byte[] buf = new byte[1];
            int bytesRead = -1;
            data = "";

            DateTime timeout = System.DateTime.Now.AddMilliseconds(ReceiveTimeOut);

            while (true)
            {
                System.Threading.Thread.Sleep(10);

                try
                {
                    TransferConnection.ReadTimeOut = 100;
                    bytesRead = this.TransferConnection.Read(buf, 0, 1);
                }

                catch (Exception)
                {
                    ErrorCode = ErrorType.ERROR_RECEIVE_DATA_UNKNOWN;
                    return (false);
                }

                // Cancel is checked after every read, so a byte that has just arrived is dropped.
                if (Cancel == true)
                {
                    ErrorCode = ErrorType.ERROR_USER_CANCEL;
                    return (false);
                }

                if (bytesRead == 0)
                {
                    if (System.DateTime.Now > timeout)
                    {
                        ErrorCode = ErrorType.ERROR_RECEIVE_DATA_TIMEOUT;
                        return (false);
                    }

                    continue;
                }

                if (bytesRead == 1)
                {
                    timeout = System.DateTime.Now.AddMilliseconds(ReceiveTimeOut);
                    // Each byte is widened straight to a char, with no text decoding.
                    data += (char)(buf[0]);
                    index++;

                    // The length check comes before the '\r' test, so a line whose terminator is
                    // the MAX_REPLY_LENGTH-th byte still fails.
                    if (index >= MAX_REPLY_LENGTH)
                    {
                        ErrorCode = ErrorType.ERROR_RECEIVE_DATA_MAX_LENGTH_EXCEEDED;
                        return (false);
                    }

                    if (buf[0] == '\r')
                    {
                        break;
                    }
                }
            }

            // Strips every control character, including the '\r' terminator and any tabs or line
            // feeds.
            data = TrimNonPrintables(data);

            ErrorCode = ErrorType.OK;
            ErrorMessage = "";
            return (true);
        }
        /**************************************************************************************************/
        public override bool ReceiveChar(out string datastr, out byte databyte)
        {
            // Reads until one printable character arrives, or a byte above 127. Control bytes are
            // read and dropped along the way: receiving 0x0D then 0x41 gives datastr "A" and
            // databyte 0x41. Unlike the other readers, it sleeps after each read, so the first
            // byte is read without delay.
            int index = 0;
            byte[] buf = new byte[1];
            int bytesRead = -1;
            datastr = "";
            databyte = 0;

            DateTime timeout = System.DateTime.Now.AddMilliseconds(ReceiveTimeOut);

            while (true)
            {
                try
                {
                    TransferConnection.ReadTimeOut = 100;
                    bytesRead = this.TransferConnection.Read(buf, 0, 1);
                }

                catch (Exception)
                {
                    ErrorCode = ErrorType.ERROR_RECEIVE_DATA_UNKNOWN;
                    return (false);
                }

                if (Cancel == true)
                {
                    ErrorCode = ErrorType.ERROR_USER_CANCEL;
                    return (false);
                }

                if (bytesRead == 0)
                {
                    if (System.DateTime.Now > timeout)
                    {
                        ErrorCode = ErrorType.ERROR_RECEIVE_DATA_TIMEOUT;
                        return (false);
                    }

                    continue;
                }

                if (bytesRead == 1)
                {
                    timeout = System.DateTime.Now.AddMilliseconds(ReceiveTimeOut);
                    
                    databyte = buf[0];
                    datastr += (char)(buf[0]);

                    index++;

                    if (index >= MAX_REPLY_LENGTH)
                    {
                        ErrorCode = ErrorType.ERROR_RECEIVE_DATA_MAX_LENGTH_EXCEEDED;
                        return (false);
                    }

                    // Trimming after each byte keeps datastr empty while only control bytes
                    // arrive, so MAX_REPLY_LENGTH limits how many can be skipped.
                    datastr = TrimNonPrintables(datastr);

                    // Bytes 128 to 159 map to control characters and are trimmed away, so the
                    // databyte test is what ends the loop for them.
                    if ((datastr != "") || (databyte > 127))
                    {
                        break;
                    }
                }

                System.Threading.Thread.Sleep(10);
            }

            ErrorCode = ErrorType.OK;
            ErrorMessage = "";
            return (true);
        }
        /**************************************************************************************************/
        public override bool ReceivePrompt(out string data)
        {
            // Works like ReceiveLine but ends at '>'. Because '>' is printable, it stays in the
            // returned text.
            int index = 0;
            byte[] buf = new byte[1];
            int bytesRead = -1;
            data = "";

            DateTime timeout = System.DateTime.Now.AddMilliseconds(ReceiveTimeOut);

            while (true)
            {
                System.Threading.Thread.Sleep(10);

                try
                {
                    TransferConnection.ReadTimeOut = 100;
                    bytesRead = this.TransferConnection.Read(buf, 0, 1);
                }

                catch (Exception)
                {
                    ErrorCode = ErrorType.ERROR_RECEIVE_DATA_UNKNOWN;
                    return (false);
                }

                if (Cancel == true)
                {
                    ErrorCode = ErrorType.ERROR_USER_CANCEL;
                    return (false);
                }

                if (bytesRead == 0)
                {
                    if (System.DateTime.Now > timeout)
                    {
                        ErrorCode = ErrorType.ERROR_RECEIVE_DATA_TIMEOUT;
                        return (false);
                    }

                    continue;
                }

                if (bytesRead == 1)
                {
                    timeout = System.DateTime.Now.AddMilliseconds(ReceiveTimeOut);
                    data += (char)(buf[0]);
                    index++;

                    if (index >= MAX_REPLY_LENGTH)
                    {
                        ErrorCode = ErrorType.ERROR_RECEIVE_DATA_MAX_LENGTH_EXCEEDED;
                        return (false);
                    }

                    if (buf[0] == '>')
                    {
                        break;
                    }
                }
            }

            data = TrimNonPrintables(data);

            ErrorCode = ErrorType.OK;
            ErrorMessage = "";
            return (true);
        }
        /**************************************************************************************************/
        /**************************************************************************************************/
        public override bool DataFileUpLoader()
        {
            // Loads the file, then for each line reports it through MessageEvent and sends it as a
            // command with echo checking, retrying once. A second failure reports progress (1, 0)
            // and returns false, so the remaining lines are not sent.
            bool ret = FillUpLoadArray();
            if (ret == false)
            {
                // Replaces the cause of the load failure with a single preload error.
                ErrorCode = ErrorType.ERROR_UNABLE_TO_PRELOAD_ASCII_DATA_FILE;
                return (false);
            }

            if (this.StatusEvent != null)
            {
                this.StatusEvent("Uploading Data File ...");
            }
            
            string data;
            for (int index = 0; index < _numLines; index++)
            {
                if (this.MessageEvent != null)
                {
                    this.MessageEvent(TrimNonPrintables(_textToUpload[index]));                    
                }

                // Each line already ends in '\r'; SendCommand drops control characters before
                // comparing the echo.
                ret = SendCommand(_textToUpload[index]);

                if (ret == false)
                {
                    ret = SendCommand(_textToUpload[index]);
                    if (ret == false)
                    {
                        if (this.StatusEvent != null)
                        {
                            this.StatusEvent("Data File Upload Failure");
                        }

                        if (this.ProgressEvent != null)
                        {
                            this.ProgressEvent(1, 0);
                        }

                        return (false);
                    }
                }

                data = "";
                // The prompt read's result is not checked. Any text received before the prompt,
                // such as "OK\r\n>" trimmed to "OK>", does not start with '>' and is passed to
                // MessageEvent.
                ret = ReceivePrompt(out data);
                data = TrimNonPrintables(data);

                if ((data.Length > 0) && (data.StartsWith(">") == false))
                {
                    if (this.MessageEvent != null)
                    {
                        this.MessageEvent(data);
                    }
                }

                if (this.ProgressEvent != null)
                {
                    // The index is zero-based, so the last report is (_numLines, _numLines - 1);
                    // the (1, 0) call after the loop follows it.
                    this.ProgressEvent(_numLines, index);
                }
            }

            if (this.ProgressEvent != null)
            {
                this.ProgressEvent(1, 0);
            }

            if (this.StatusEvent != null)
            {
                this.StatusEvent("Data File Upload Successful");
            }

            return (true);
        }
        /**************************************************************************************************/
        /**************************************************************************************************/
        private string TrimNonPrintables(string str)
        {
            // Removes every character that Char.IsControl reports and keeps spaces. An empty
            // string is returned as it is; a null string throws on the Length access.
            if (str.Length == 0)
            {
                return (str);
            }
            
            string ret = "";
        
            for (int index = 0; index < str.Length; index++)
            {
                if (Char.IsControl(str, index) == false)
                {
                    ret += str[index];
                }
            }
        
            return (ret);
        }
        /**************************************************************************************************/
        /**************************************************************************************************/
        private byte[] StringToByte(string s)
        {
            // ASCII encoding turns any character above 127 into '?', so the checksum is computed
            // over that substitute.
            System.Text.ASCIIEncoding enc = new System.Text.ASCIIEncoding();

            Byte[] byteString;
            byteString = enc.GetBytes(s);

            return (byteString);
        }
        /**************************************************************************************************/
        private bool IsValidLine(ref string reply, ref bool chksumErrorsFound)
        {
            // Looks for a '#', then the message, then a footer, then four hex digits. The CRC
            // covers the text from '#' up to the footer, including the '#'. For "#A@12AB" the
            // message is "#A", the checksum text is "12AB", and on a match reply becomes "A".
            chksumErrorsFound = false;

            string message, checksum;

            int headerIndex = reply.IndexOf("#", 0);

            if (headerIndex == -1)
            {
                return (false);
            }

            // ReceiveLine has already stripped tabs from replies read through SendCommandGetReply,
            // so there only the bare '@' search matches. The first '@' after the '#' ends the
            // message.
            int footerIndex = reply.IndexOf("\t@", headerIndex);
                
            if (footerIndex == -1)
            {
                footerIndex = reply.IndexOf("@", headerIndex);

                if (footerIndex == -1)
                {
                    return (false);
                }
            }

            message = reply.Substring(headerIndex, footerIndex - headerIndex);

            // At least four characters must follow the footer; anything after those four is
            // ignored.
            if ((footerIndex + 4) >= reply.Length)
            {
                return (false);
            }             

            checksum = reply.Substring(footerIndex + 1, 4);

            byte[] messageBytes;
            long calculatedSum;
            CRC16 crc = new CRC16();

            messageBytes = StringToByte(message);
            calculatedSum = crc.CalculateCRC16(messageBytes, (short)messageBytes.Length);

            // X4 gives four upper-case hex digits and the comparison is exact, so a lower-case
            // checksum in the reply does not match.
            if (calculatedSum.ToString("X4") != checksum)
            {
                chksumErrorsFound = true;
                return (false);
            }

            // Drops the leading '#'; any text before the '#' is discarded with it.
            message = message.Remove(0, 1);

            reply = message;
            return (true);
        }
        /**************************************************************************************************/
        private bool FillUpLoadArray()
        {
            // Opens DataFileNameHex read-only and returns false if it cannot be opened. On success
            // it replaces the contents of the line array and sets _numLines to the number of lines
            // read.
            StreamReader _sr = null;

            string sText = string.Empty;
            
            try
            {
                _sr = new StreamReader(new FileStream(this.DataFileNameHex, FileMode.Open, FileAccess.Read)); 
            }
            catch
            {
                return (false);
            }

            // A newly constructed reader is never the shared StreamReader.Null instance, so this
            // branch runs whenever the open succeeded.
            if (_sr != StreamReader.Null)
            {
                if (this.StatusEvent != null)
                {
                    this.StatusEvent("Loading Data File ...");
                }

                int index = 0;

                // The first 512 slots are reset to a bare carriage return; slots past _numLines
                // are never sent.
                for (int j = 0; j < 512; j++)
                {
                    _textToUpload[j] = "\r";
                }

                // The finally block closes the file, but an exception from ReadLine still
                // propagates to the caller.
                try
                {
                    while(true)
                    {
                        sText = _sr.ReadLine();
                        if (sText == null)
                        {
                            break;
                        }

                        // A file longer than the array doubles it.
                        if (index == _textToUpload.Length)
                        {
                            // For example, the 513th line grows the array from 512 to 1024 slots.
                            Array.Resize(ref _textToUpload, index * 2);
                        }

                        _textToUpload[index] = sText + "\r";
                         
                        index++;
                    }
                }
                finally
                {
                    _sr.Close();
                }

                // Only set after the whole file has been read, so a failed read leaves the
                // previous count in place.
                _numLines = index;

                if (this.StatusEvent != null)
                {
                    this.StatusEvent("Data File Loaded OK (" + _numLines.ToString() + " Lines)");
                }

                return (true);
            }

            return (false);
        }
    }
}
