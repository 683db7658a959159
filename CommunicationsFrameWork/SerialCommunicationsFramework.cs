/*
 * Drives a line-oriented text exchange with an embedded controller over a serial port, using the
 * CommStudio SerialConnection. Connect opens the port either at the rate in Settings.PortOptions
 * or through AutoBaudConnect, which tries four rates and keeps the first one at which a carriage
 * return brings back a '>' prompt. Commands go out through SendCommand and SendData, and replies
 * come back through the Receive methods. Those methods poll one byte at a time against an
 * inactivity deadline and watch the inherited Cancel flag. SendCommandGetReply adds checksum
 * checking and parameter splitting on top of a sent command, and DataFileUpLoader sends a loaded
 * text file line by line, waiting for the prompt after each line. Failures are reported by a false
 * return and the inherited ErrorCode, and on most paths ErrorMessage.
 */
using System;
using System.Threading;
using System.Text;
using System.IO.Ports;
using CommStudio.Connections;

namespace CommunicationsFrameWork
{
    /// <summary>
    /// Implements the CommunicationsFrameWork interface for communication to embedded controllers or
    /// embedded controller emulators via a serial port connection using the CommStudio library 
    /// </summary>
    public class SerialCommunicationsFramework : CommunicationsFramework
    {
        /// private members
        private SerialConnection _serialClient;
        /// <summary>
        /// Lines of the data file, each ending in "\r", filled by FillUpLoadArray; only the first
        /// _numLines entries are sent by DataFileUpLoader.
        /// </summary>
        private String[] _textToUpload;
        /// <summary>
        /// Count of valid entries in _textToUpload from the last successful FillUpLoadArray load.
        /// </summary>
        private Int32 _numLines;

        /// <summary>
        /// SerialCommunicationsFramework constructor
        /// </summary>
        public SerialCommunicationsFramework()
        {
            ConnectionType = EnumConnectionType.Serial;
            // The connection object exists from construction but stays closed until Connect; 512
            // slots is only the starting size of the upload array, which grows when a longer file
            // is loaded.
            _serialClient = new SerialConnection();
            _textToUpload = new String[512];
        }

        /// <summary>
        /// Serial port is open
        /// </summary>
        /// <returns>True if serial port is open</returns>
        public override Boolean IsOpen()
        {
            Boolean retval = false;
            // IsOpen changes state as well as reporting it: a null client (after Dispose) sets
            // ERROR_FRAMEWORK_NOT_INITIALIZED, a closed port sets ERROR_COM_PORT_CLOSED, and an
            // open port leaves ErrorCode untouched.
            if (_serialClient == null)
            {
                ErrorCode = ErrorType.ERROR_FRAMEWORK_NOT_INITIALIZED;
                retval    = false;
            }
            else
            {
                retval = _serialClient.IsOpen;
                if (!retval) ErrorCode = ErrorType.ERROR_COM_PORT_CLOSED;
            }
            return retval;
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        public override void Dispose()
        {
            // Disconnect runs before the client is disposed, so an open port is closed and
            // reported first; nulling the field makes IsOpen report not-initialized afterwards,
            // and FixedBaudConnect creates a new client if Connect is called again.
            if (_serialClient != null)
            {
                Disconnect();
                _serialClient.Dispose();
                _serialClient = null;
            }
            base.Dispose();
        }

        /// <summary>
        /// Close serial port (disconnect from serial device)
        /// </summary>
        /// <returns>True if successful</returns>
        public override Boolean Disconnect()
        {
            if (_serialClient != null)
            {
                // The port is closed only when it is open, so calling Disconnect on a closed or
                // disposed port just resets the error state.
                if (_serialClient.IsOpen)
                {
                    if (StatusEvent != null) StatusEvent("Disconnecting from Serial Port ...");
                    _serialClient.Close();
                }
            }
            // ErrorCode and ErrorMessage are cleared on every call, so code that wants to keep an
            // error must set it after calling Disconnect, as the cancel branches in
            // AutoBaudConnect do.
            ErrorCode    = ErrorType.OK;
            ErrorMessage = "";
            return true;
        }

        /// <summary>
        /// Open serial port (connect to serial device)
        /// </summary>
        /// <returns>True if successful</returns>
        public override Boolean Connect()
        {
            if (StatusEvent != null) StatusEvent("Connecting to Serial Port ...");
            ErrorCode = ErrorType.OK;
            // An already open port makes Connect fail with a warning instead of reopening; when
            // the port is closed, IsOpen sets ERROR_COM_PORT_CLOSED here, and a successful open
            // later replaces it with OK.
            if (IsOpen())
            {
                ErrorCode = ErrorType.WARNING_COM_PORT_ALREADY_OPEN;
                return false;
            }
            Boolean retval;
            // With AutoBaud the rate is found by probing the device; otherwise the rate in
            // Settings.PortOptions is used as given.
            if (AutoBaud) retval = AutoBaudConnect(); else retval = FixedBaudConnect();
            if (retval)
            {
                // After a reported success the port is checked again, then flushed so bytes left
                // over from opening or probing are not read as the first reply.
                if (!IsOpen())
                {
                    ErrorCode    = ErrorType.ERROR_COM_PORT_UNABLE_TO_OPEN;
                    ErrorMessage = "Baud Rate test passed, but the Serial Port is still closed.";
                    return false;
                }
                _serialClient.Flush();
            }
            return retval;
        }

        /// <summary>
        /// Open serial port at up to four different baud rates to see if valid
        /// serial communications link can be made
        /// </summary>
        /// <returns>True if successful</returns>
        private Boolean AutoBaudConnect()
        {
            String data;
            Boolean success = false;
            // Starts from a closed port; each pass of the loop picks one rate from i, opens the
            // port, probes, and closes it again if the probe fails.
            Disconnect();
            for (Int32 i = 0;; i++)
            {
                // A 250 ms pause comes before every attempt, so trying all four rates spends at
                // least one second sleeping on top of the prompt timeouts.
                Thread.Sleep(250);
                if (Cancel)
                {
                    Disconnect();
                    ErrorCode    = ErrorType.ERROR_USER_CANCEL;
                    ErrorMessage = "Connection cancelled by the User.";
                    return false;
                }
                // Rates are tried in the order 9600, 57600, 38400, 19200 and written into
                // Settings.PortOptions.BaudRate, so the rate that works stays in the settings; at
                // i = 4 all have failed, a receive timeout is reported and 19200 is left in the
                // settings.
                switch (i)
                {
                    case 0:
                        Settings.PortOptions.BaudRate = 9600;
                        break;
                    case 1:
                        Settings.PortOptions.BaudRate = 57600;
                        break;
                    case 2:
                        Settings.PortOptions.BaudRate = 38400;
                        break;
                    case 3:
                        Settings.PortOptions.BaudRate = 19200;
                        break;
                    default:
                        ErrorCode    = ErrorType.ERROR_RECEIVE_DATA_TIMEOUT;
                        ErrorMessage = "Receive data operation timed out.";
                        return false;
                }
                if (StatusEvent != null) StatusEvent("Attempting AutoBaud @ " + Settings.PortOptions.BaudRate + " ...");
                // If the port cannot be opened at this rate, the search ends here with
                // FixedBaudConnect's error code, and the remaining rates are not tried.
                success = FixedBaudConnect();
                if (!success)
                {
                    if (Cancel)
                    {
                        Disconnect();
                        ErrorCode    = ErrorType.ERROR_USER_CANCEL;
                        ErrorMessage = "Connection cancelled by the User.";
                        return false;
                    }
                    return false;
                }
                // The probe sends a bare carriage return and waits up to MEDIUM_TIMEOUT for text
                // ending in '>'; success is decided by ReceivePrompt alone.
                ReceiveTimeOut = MEDIUM_TIMEOUT;
                success        = SendData("\r");
                success        = ReceivePrompt(out data);
                if (success)
                {
                    if (StatusEvent != null) StatusEvent("Baud Rate Success @ " + Settings.PortOptions.BaudRate + " ...");
                    ErrorCode    = ErrorType.OK;
                    ErrorMessage = "";
                    return true;
                }
                // A cancel makes ReceivePrompt fail with ERROR_USER_CANCEL; this branch closes the
                // port first and then sets the cancel error and message, because Disconnect would
                // clear them.
                if (Cancel)
                {
                    Disconnect();
                    ErrorCode    = ErrorType.ERROR_USER_CANCEL;
                    ErrorMessage = "Connection cancelled by the User.";
                    return false;
                }
                // Closes the port before the next rate; this also clears the error left by the
                // failed prompt.
                Disconnect();
            }
        }

        /// <summary>
        /// Open serial port at fixed baud rate
        /// </summary>
        /// <returns>True if successful</returns>
        private Boolean FixedBaudConnect()
        {
            // Closing first means the options below are always applied to a freshly opened port;
            // the client is recreated if Dispose released it.
            Disconnect();
            if (_serialClient == null) _serialClient = new SerialConnection();
            // Every port option is copied from Settings.PortOptions, which is how AutoBaudConnect
            // changes the rate: it edits the settings before each call here.
            var options = new SerialOptions
                              {
                                  PortName           = Settings.PortOptions.PortName,
                                  BaudRate           = Settings.PortOptions.BaudRate,
                                  Parity             = Settings.PortOptions.Parity,
                                  DataBits           = Settings.PortOptions.DataBits,
                                  StopBits           = Settings.PortOptions.StopBits,
                                  EnableDtr          = Settings.PortOptions.EnableDtr,
                                  EnableRts          = Settings.PortOptions.EnableRts,
                                  FlowControlDsrDtr  = Settings.PortOptions.FlowControlDsrDtr,
                                  FlowControlCtsRts  = Settings.PortOptions.FlowControlCtsRts,
                                  FlowControlXonXoff = Settings.PortOptions.FlowControlXonXoff,
                                  FlowControlRs485   = Settings.PortOptions.FlowControlRs485
                              };
            _serialClient.SetOptions(options);
            // Both timeouts start short at open; SendData sets SendTimeOut before each write, and
            // the Receive methods set a 100 ms read timeout before each read.
            _serialClient.ReadTimeOut  = SHORT_TIMEOUT;
            _serialClient.WriteTimeOut = SHORT_TIMEOUT;
            try
            {
                _serialClient.Open();
            }
            catch (System.IO.IOException ex)
            {
                // An IOException is reported as unable-to-open, and any other exception as
                // unknown; both messages carry the port name, the rate and the exception text.
                ErrorCode = ErrorType.ERROR_COM_PORT_UNABLE_TO_OPEN;
                ErrorMessage = "Unable to open the Serial Port!\n\nPort Name: " + options.PortName 
                    + "\nBaud Rate: " + options.BaudRate + "\nException: " + ex.Message;
                return false;
            }
            catch (Exception ex)
            {
                ErrorCode = ErrorType.ERROR_COM_PORT_UNKNOWN;
                ErrorMessage = "Unable to open the Serial Port!\n\nPort Name: " + options.PortName 
                    + "\nBaud Rate: " + options.BaudRate + "\nException: " + ex.Message;
                return false;
            }
            // An Open that returns without throwing is still checked, and a port that reports
            // closed counts as a failure to open.
            if (!IsOpen())
            {
                ErrorCode = ErrorType.ERROR_COM_PORT_UNABLE_TO_OPEN;
                ErrorMessage = "Unable to open the Serial Port!\n\nPort Name: " + options.PortName 
                    + "\nBaud Rate: " + options.BaudRate;
                return false;
            }
            ErrorCode = ErrorType.OK;
            return true;
        }

        /// <summary>
        /// Flush contents of receive buffer
        /// </summary>
        public void FlushBuffer()
        {
            // Does nothing after Dispose, when the client is null.
            if (_serialClient != null)
                _serialClient.Flush();
        }

        #region Methods that send commands or data through the serial port.

        /// <summary>
        /// Method that sends a message to the host to a device and waits for the reply
        /// </summary>
        /// <param name="cmd">Command to be sent</param>
        /// <param name="reply">Reply (data) received from the device</param>
        /// <param name="param">Array of parameters (data) that may be included in the reply, decoded from the reply</param>
        /// <returns></returns>
        public override Boolean SendCommandGetReply(String cmd, out String reply, out String[] param)
        {
            // param stays null on every failure path and is set only on success.
            param        = null;
            Boolean ok   = SendCommand(cmd);
            if (!ok)
            {
                reply = "";
                return false;
            }
            // A failed read keeps ReceiveLine's ErrorCode, and reply then holds whatever untrimmed
            // text arrived before the failure.
            ok = ReceiveLine(out reply);
            if (!ok) return false;

            Boolean chk = false;
            // IsValidLine strips the frame and checks the checksum; for example, "xx#GET 1@1A2B"
            // becomes "GET 1" if the CRC of "#GET 1" formats as "1A2B". chk separates a bad
            // checksum from a reply that is not framed at all.
            ok = IsValidLine(ref reply, ref chk);
            if (!ok)
            {
                if (chk)
                {
                    ErrorCode    = ErrorType.ERROR_RECEIVE_DATA_CHECKSUM_ERROR;
                    ErrorMessage = "Receive data checksum error.";
                    return false;
                }
                ErrorCode    = ErrorType.ERROR_RECEIVE_DATA_INVALID;
                ErrorMessage = "Received data is invalid.";
                return false;
            }

            // The controller's error text after the six-character "ERROR:" prefix becomes
            // ErrorMessage; for example, "ERROR:Bad value" gives "Bad value".
            if (reply.StartsWith("ERROR:"))
            {
                ErrorCode    = ErrorType.ERROR_CONTROLLER_ERROR_MESSAGE;
                ErrorMessage = reply.Substring(6);
                return false;
            }
            // The reply must start with the command word: for cmd "GET 5", cmdOnly is "GET", so
            // the reply "GET 5,12" passes and "SET 5" is rejected.
            String cmdOnly = cmd;
            var    i           = cmd.IndexOf(" ");
            if (i != -1) cmdOnly = cmd.Substring(0, i);
            if (!reply.StartsWith(cmdOnly.Trim()))
            {
                ErrorCode    = ErrorType.ERROR_RECEIVE_DATA_INVALID;
                ErrorMessage = "Received data is invalid.";
                return false;
            }
            var delimiters = new[] {' ', ',', ':'};
            // Splitting keeps empty entries between adjacent delimiters: "GET 5,12" gives
            // {"GET","5","12"}, while "T: 4" gives {"T","","4"}; param[0] is always the command
            // word.
            param          = reply.Split(delimiters);
            ErrorCode      = ErrorType.OK;
            ErrorMessage   = "";
            return true;
        }
    
        /// <summary>
        /// Sends a text command (cmd) to a serial device 
        /// </summary>
        /// <param name="cmd">Command to be sent</param>
        /// <returns>True if successful</returns>
        public override Boolean SendCommand(String cmd)
        {
            return SendCommand(cmd, false);
        }

        /// <summary>
        /// Sends a text command (cmd) to a serial device and checks for echo if set
        /// </summary>
        /// <param name="cmd">Command to be sent</param>
        /// <param name="echoCmd">Echo received from serial device (caution, command should not
        ///                       contain NON-Printable characters)</param>
        /// <returns>True if successful</returns>
        public override Boolean SendCommand(String cmd, Boolean echoCmd)
        {
            // Flushing before the send discards unread bytes, so the echo or reply read next
            // belongs to this command.
            FlushBuffer();
            Boolean ok = SendData(cmd);
            if (!ok) return false;
            if (echoCmd)
            {
                String data;
                ok = ReceiveLine(out data);
                if (!ok)
                {
                    // On a timeout, data holds the untrimmed bytes received before the deadline:
                    // none means no echo came back, and some means only part of a line arrived.
                    // Other ReceiveLine errors, such as a user cancel, pass through unchanged.
                    if (ErrorCode == ErrorType.ERROR_RECEIVE_DATA_TIMEOUT)
                    {
                        if (data.Length == 0)
                        {
                            ErrorCode    = ErrorType.ERROR_SEND_ECHO_ON_COMMAND_TIMEOUT;
                            ErrorMessage = "Send echo on command timed out.";
                        }
                        else
                        {
                            ErrorCode    = ErrorType.ERROR_SEND_ECHO_ON_COMMAND_INCORRECT;
                            ErrorMessage = "Send echo on command incorrect.";
                        }
                    }
                    return false;
                }
                // The comparison ignores case and control characters: sending "get 1\r" accepts
                // the echo "GET 1" or "get 1 OK", since both start with "GET 1".
                var echo = data.ToUpper().Trim();
                if (!echo.StartsWith(TrimNonPrintables(cmd.ToUpper())))
                {
                    ErrorCode    = ErrorType.ERROR_SEND_ECHO_ON_COMMAND_INCORRECT;
                    ErrorMessage = "Send echo on command incorrect.";
                    return false;
                }
            }
            ErrorCode    = ErrorType.OK;
            ErrorMessage = "";
            return true;
        }

        /// <summary>
        /// Send text string over serial port, blocking until string sent (with timeout)
        /// </summary>
        /// <param name="data">String to be sent</param>
        /// <returns>True if successful</returns>
        public override Boolean SendData(String data)
        {
            // Null or empty strings fail before the port is touched.
            if (String.IsNullOrEmpty(data))
            {
                ErrorCode    = ErrorType.ERROR_SEND_DATA_INVALID;
                ErrorMessage = "Send Data - Data is invalid.";
                return false;
            }
            try
            {
                // The write timeout is reset to SendTimeOut on every call, replacing the
                // SHORT_TIMEOUT set when the port was opened.
                _serialClient.WriteTimeOut = SendTimeOut;
                _serialClient.Write(data);
            }
            catch(TimeoutException)
            {
                ErrorCode    = ErrorType.ERROR_SEND_DATA_TIMEOUT;
                ErrorMessage = "Send Data - Operation timed out.";
                return false;
            }
            catch (Exception)
            {
                ErrorCode    = ErrorType.ERROR_SEND_DATA_UNKNOWN;
                ErrorMessage = "Send Data - Unknown error.";
                return false;
            }
            ErrorCode    = ErrorType.OK;
            ErrorMessage = "";
            return true;
        }

        /// <summary>
        /// Send buffer of data over serial port.
        /// </summary>
        /// <param name="data">Byte array containing data</param>
        /// <param name="offset">Offset to first byte</param>
        /// <param name="count">Total number of bytes to send</param>
        /// <returns>True if successful</returns>
        public override Boolean SendData(Byte[] data, Int32 offset, Int32 count)
        {
            // These failure paths set only ErrorCode, so ErrorMessage keeps whatever text it held
            // before.
            if (data == null || data.Length <= 0 || offset < 0 || count <= 0)
            {
                ErrorCode    = ErrorType.ERROR_SEND_DATA_INVALID;
                return false;
            }
            try
            {
                _serialClient.WriteTimeOut = SendTimeOut;
                _serialClient.Write(data, offset, count);
            }
            catch(TimeoutException)
            {
                ErrorCode    = ErrorType.ERROR_SEND_DATA_TIMEOUT;
                return false;
            }
            catch (Exception)
            {
                ErrorCode = ErrorType.ERROR_SEND_DATA_UNKNOWN;
                return false;
            }
            ErrorCode    = ErrorType.OK;
            ErrorMessage = "";
            return true;
        }

        /// <summary>
        /// Send an individual byte over the serial port.
        /// </summary>
        /// <param name="data">Byte data to send</param>
        /// <returns>True if successful</returns>
        public override Boolean SendData(Byte data)
        {
            // Wraps the byte in a one-element array so the buffer overload does the write and the
            // error mapping.
            Byte[] temp = {data};
            return SendData(temp, 0, 1);
        }

        #endregion

        #region Methods that recieve and process commands or data through the serial port.

        /// <summary>
        /// Receives a text line from serial device response (which can also be an error, see ErrorCode)
        /// </summary>
        /// <param name="data">String read from serial device</param>
        /// <returns>True if successful</returns>
        public override Boolean ReceiveLine(out String data)
        {
            Int32      n         = 0;
            Byte[]     buffer    = new Byte[1];
            var        bytesRead = -1;
            data                 = "";
            // Each pass reads at most one byte with a 100 ms read timeout. A zero count means
            // nothing has arrived yet, and the call fails with ERROR_RECEIVE_DATA_TIMEOUT only
            // after ReceiveTimeOut ms pass with no byte.
            DateTime   endTime   = DateTime.Now.AddMilliseconds(ReceiveTimeOut);
            while (true)
            {
                // The 10 ms sleep before every read means each received byte costs at least 10 ms.
                Thread.Sleep(10);
                try
                {
                    _serialClient.ReadTimeOut = 100;
                    bytesRead                 = _serialClient.Read(buffer, 0, 1);
                }
                catch (Exception)
                {
                    ErrorCode = ErrorType.ERROR_RECEIVE_DATA_UNKNOWN;
                    return false;
                }
                // Cancel is checked after every read attempt, whether or not a byte arrived.
                if (Cancel)
                {
                    ErrorCode = ErrorType.ERROR_USER_CANCEL;
                    return false;
                }
                if (bytesRead == 0)
                {
                    if (DateTime.Now <= endTime) continue;
                    ErrorCode = ErrorType.ERROR_RECEIVE_DATA_TIMEOUT;
                    return false;
                }
                if (bytesRead != 1) continue;
                // The deadline moves forward with each byte, so ReceiveTimeOut limits the gap
                // between bytes, not the whole line: with 1000 ms, a line arriving one byte every
                // 500 ms never times out.
                endTime = DateTime.Now.AddMilliseconds(ReceiveTimeOut);
                data    = data + (Char)buffer[0];
                n++;
                // The length check comes before the terminator test, so a line whose carriage
                // return is byte number MAX_REPLY_LENGTH still fails.
                if (n >= MAX_REPLY_LENGTH)
                {
                    ErrorCode = ErrorType.ERROR_RECEIVE_DATA_MAX_LENGTH_EXCEEDED;
                    return false;
                }
                // The '\r' stays in data until TrimNonPrintables removes it along with other
                // control characters, so "\nOK\r" comes back as "OK"; failure paths return data
                // untrimmed.
                if (buffer[0] == '\r') break;
            }
            data = TrimNonPrintables(data);
            ErrorCode = ErrorType.OK;
            ErrorMessage = "";
            return true;
        }

        /// <summary>
        /// Receives a single character or byte from the serial device response (which can be an error,
        /// see ErrorCode)
        /// </summary>
        /// <param name="datastr">Character returned as a string</param>
        /// <param name="databyte">Character returned as a byte</param>
        /// <returns>True if successful</returns>
        public override Boolean ReceiveChar(out String datastr, out Byte databyte)
        {
            Int32    n         = 0;
            Byte[]   buffer    = new Byte[1];
            var      bytesRead = -1;
            datastr            = "";
            databyte           = 0x00;
            // Control characters are read and dropped; the loop ends at the first printable
            // character or at a byte above 0x7F. databyte always holds the last byte read.
            DateTime endTime   = DateTime.Now.AddMilliseconds(ReceiveTimeOut);
            while (true)
            {
                try
                {
                    _serialClient.ReadTimeOut = 100;
                    bytesRead                 = _serialClient.Read(buffer, 0, 1);
                }
                catch (Exception)
                {
                    ErrorCode = ErrorType.ERROR_RECEIVE_DATA_UNKNOWN;
                    return false;
                }
                if (Cancel)
                {
                    ErrorCode = ErrorType.ERROR_USER_CANCEL;
                    return false;
                }
                if (bytesRead == 0)
                {
                    if (DateTime.Now <= endTime) continue;
                    ErrorCode = ErrorType.ERROR_RECEIVE_DATA_TIMEOUT;
                    return false;
                }
                if (bytesRead != 1)
                {
                    Thread.Sleep(10);
                    continue;
                }
                endTime   = DateTime.Now.AddMilliseconds(ReceiveTimeOut);
                databyte  = buffer[0];
                datastr  += (Char)buffer[0];
                n++;
                // n counts every byte, including dropped control bytes, so a long run of them can
                // reach MAX_REPLY_LENGTH without any character being returned.
                if (n >= MAX_REPLY_LENGTH)
                {
                    ErrorCode = ErrorType.ERROR_RECEIVE_DATA_MAX_LENGTH_EXCEEDED;
                    return false;
                }
                datastr = TrimNonPrintables(datastr);
                // Bytes 0x80 to 0x9F map to control characters and are trimmed away, which is why
                // the byte value is also tested: 0x85 leaves datastr empty, but databyte > 0x7F
                // still ends the loop.
                if (datastr != "" || databyte > 0x7F) break;
                Thread.Sleep(10);
            }
            ErrorCode    = ErrorType.OK;
            ErrorMessage = "";
            return true;
        }

        /// <summary>
        /// Receive a single byte from serial device
        /// </summary>
        /// <param name="data">Byte returned from serial device</param>
        /// <returns>True if successful</returns>
        public override Boolean ReceiveData(out Byte data)
        {
            Byte[]   buffer    = new Byte[1];
            var      bytesRead = -1;
            data               = 0x00;
            // Returns the first byte of any value, control bytes included, without trimming; the
            // deadline is never moved because one byte ends the call.
            DateTime endTime   = DateTime.Now.AddMilliseconds(ReceiveTimeOut);
            while (true)
            {
                try
                {
                    _serialClient.ReadTimeOut = 100;
                    bytesRead                 = _serialClient.Read(buffer, 0, 1);
                }
                catch (Exception)
                {
                    ErrorCode = ErrorType.ERROR_RECEIVE_DATA_UNKNOWN;
                    return false;
                }
                if (Cancel)
                {
                    ErrorCode = ErrorType.ERROR_USER_CANCEL;
                    return false;
                }
                if (bytesRead == 0)
                {
                    if (DateTime.Now <= endTime) continue;
                    ErrorCode = ErrorType.ERROR_RECEIVE_DATA_TIMEOUT;
                    return false;
                }
                if (bytesRead != 1)
                {
                    Thread.Sleep(10);
                    continue;
                }
                data = buffer[0];
                break;
            }
            ErrorCode    = ErrorType.OK;
            ErrorMessage = "";
            return true;
        }

        /// <summary> 
        /// Receive prompt response from device, read up to and including the ">" character.
        /// </summary>
        /// <param name="data">Received string</param>
        /// <returns></returns>
        public override Boolean ReceivePrompt(out String data)
        {
            Int32    n         = 0;
            Byte[]   buffer    = new Byte[1];
            var      bytesRead = -1;
            data               = "";
            // Same reading loop as ReceiveLine but ends at '>', which is printable and so stays in
            // data: "\r\nOK>" comes back as "OK>". AutoBaudConnect and DataFileUpLoader use it to
            // wait for the device's prompt.
            DateTime endTime   = DateTime.Now.AddMilliseconds(ReceiveTimeOut);
            while (true)
            {
                Thread.Sleep(10);
                try
                {
                    _serialClient.ReadTimeOut = 100;
                    bytesRead                 = _serialClient.Read(buffer, 0, 1);
                }
                catch (Exception)
                {
                    ErrorCode = ErrorType.ERROR_RECEIVE_DATA_UNKNOWN;
                    return false;
                }
                if (Cancel)
                {
                    ErrorCode = ErrorType.ERROR_USER_CANCEL;
                    return false;
                }
                if (bytesRead == 0)
                {
                    if (DateTime.Now <= endTime) continue;
                    ErrorCode = ErrorType.ERROR_RECEIVE_DATA_TIMEOUT;
                    return false;
                }
                if (bytesRead != 1) continue;
                endTime = DateTime.Now.AddMilliseconds(ReceiveTimeOut);
                data    = data + (Char)buffer[0];
                n++;
                if (n >= MAX_REPLY_LENGTH)
                {
                    ErrorCode = ErrorType.ERROR_RECEIVE_DATA_MAX_LENGTH_EXCEEDED;
                    return false;
                }
                if (buffer[0] == '>') break;
            }
            data = TrimNonPrintables(data);
            ErrorCode = ErrorType.OK;
            ErrorMessage = "";
            return true;
        }

        #endregion

       
        #region Methods that deal with uploading an ASCII data file to the device.

        /// <summary>
        /// Upload ASCII data file by sending and receiving responses line-by-line
        /// </summary>
        /// <returns></returns>
        public override Boolean DataFileUpLoader()
        {
            // The whole file is loaded into _textToUpload before any line is sent, so an
            // unreadable file fails before anything goes to the device.
            Boolean ok = FillUpLoadArray();
            if (!ok)
            {
                ErrorCode = ErrorType.ERROR_UNABLE_TO_PRELOAD_ASCII_DATA_FILE;
                return false;
            }
            if (StatusEvent != null) StatusEvent("Uploading Data File ...");
            int iLine;
            for (iLine = 0; iLine < _numLines; iLine++)
            {
                String data;
                if (MessageEvent != null) MessageEvent(TrimNonPrintables(_textToUpload[iLine]));
                // Each line is sent without echo checking and retried once; a second failure ends
                // the upload with ProgressEvent(1, 0) and SendCommand's ErrorCode left in place,
                // and earlier lines are not resent.
                ok = SendCommand(_textToUpload[iLine]);
                if (!ok)
                {
                    ok = SendCommand(_textToUpload[iLine]);
                    if (!ok)
                    {
                        if (StatusEvent != null) StatusEvent("Data File Upload Failure");
                        if (ProgressEvent != null) ProgressEvent(1, 0);
                        return false;
                    }
                }
                data = "";
                ok = ReceivePrompt(out data);
                data = TrimNonPrintables(data);
                if (data.Length > 0 && !data.StartsWith(">"))
                {
                    if (MessageEvent != null) MessageEvent(data);
                }
                // index is zero-based: a 4-line file produces (4,0), (4,1), (4,2), (4,3), and the
                // loop is followed by (1, 0).
                if (ProgressEvent != null) ProgressEvent(_numLines, iLine);
            }
            if (ProgressEvent != null) ProgressEvent(1, 0);
            if (StatusEvent != null)   StatusEvent("Data File Upload Successful");
            return true;            
        }

        #endregion

        #region Private methods to translate data into different formats or types.

        /// <summary>
        /// Remove non-printable characters from string
        /// </summary>
        /// <param name="str">String to be processed</param>
        /// <returns>String with non-printable characters removed</returns>
        private static String TrimNonPrintables(String str)
        {
            // Char.IsControl covers U+0000 to U+001F and U+007F to U+009F, so tabs, CR, LF and DEL
            // are removed while spaces stay: "\tOK \r\n" becomes "OK ".
            if (str.Length == 0) return str;
            String trimStr = "";
            for (Int32 i = 0; i < str.Length; i++) if (!Char.IsControl(str, i)) trimStr += str[i];
            return trimStr;
        }

        /// <summary>
        /// Convert string to byte array in ASCII
        /// </summary>
        /// <param name="s">String to be converted</param>
        /// <returns>Byte array containing converted characters</returns>
        private Byte[] StringToByte(String s)
        {
            // ASCII encoding gives one byte per character, and any non-ASCII character becomes
            // '?', so the CRC in IsValidLine sees '?' for such characters.
            Byte[] values = Encoding.ASCII.GetBytes(s);
            return values;
        }

        /// <summary>
        /// Determine if checksum is present and OK
        /// </summary>
        /// <param name="reply">String to be checked</param>
        /// <param name="chksumErrorsFound">True if errors were found</param>
        /// <returns></returns>
        private Boolean IsValidLine(ref String reply, ref Boolean chksumErrorsFound)
        {
            String checksum, message;
            chksumErrorsFound = false;
            // The checked message runs from the first '#' up to the "\t@" or '@' found after it,
            // and the four characters after that position are the checksum; a reply with no '#' or
            // no '@' is unframed and returns false with chksumErrorsFound still false.
            var f = reply.IndexOf("#", 0);
            if (f == -1) return false;
            var s = reply.IndexOf("\t@", f);
            if (s == -1)
            {
                s = reply.IndexOf("@", f);
                if (s == -1) return false;
            }
            message = reply.Substring(f, s - f);
            // At least four characters must follow position s, otherwise the reply counts as
            // unframed and the caller reports invalid data, not a checksum error.
            if (s + 4 >= reply.Length) return false;
            checksum = reply.Substring(s + 1, 4);
            var data  = StringToByte(message);
            var chk   = new CRC16();
            // The CRC is computed over the message including the leading '#', with the length cast
            // to Int16. It is compared as four uppercase hex digits by exact string match, so a
            // lowercase checksum such as "1a2b" fails.
            var calculatedSum = chk.CalculateCRC16(data, (Int16)data.Length);
            if (calculatedSum.ToString("X4") != checksum)
            {
                chksumErrorsFound = true;
                return false;
            }
            // On success reply is replaced by the payload alone: the '#', any text before it, and
            // everything from the '@' on are dropped.
            message = message.Remove(0, 1);
            reply   = message;
            return true;
        }

        /// <summary>
        /// Fill array with data file text lines
        /// </summary>
        /// <returns></returns>
        private Boolean FillUpLoadArray()
        {
            System.IO.StreamReader reader = null;
            String line = String.Empty;
            try
            {
                // Any exception while opening the file, such as a missing file or denied access,
                // makes the load return false before any StatusEvent is raised.
                var fs = new System.IO.FileStream(DataFileNameHex, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                reader = new System.IO.StreamReader(fs);
            }
            catch
            {
                return false;
            }
            if (reader != System.IO.StreamReader.Null)
            {
                if (StatusEvent != null) StatusEvent("Loading Data File ...");
                _numLines = 0;
                // The first 512 slots are reset to a bare "\r"; entries past _numLines are never
                // sent, whatever an earlier file left there.
                for (Int32 i = 0; i < 512; i++) _textToUpload[i] = "\r";
                try
                {
                    while(true)
                    {
                        line = reader.ReadLine();
                        if (line == null) break;
                        // A file longer than the array doubles it.
                        if (_numLines == _textToUpload.Length) Array.Resize(ref _textToUpload, _numLines * 2);
                        // ReadLine removes the file's own line ending and a "\r" is added, so a
                        // file with lines "A" and "B" loads as "A\r", "B\r" with _numLines 2; a
                        // 513th line grows the array from 512 to 1024 slots.
                        _textToUpload[_numLines] = line + "\r";
                        _numLines++;
                    }
                }
                finally
                {
                    // The reader and its file stream are closed even if ReadLine throws, although
                    // the exception itself still leaves the method.
                    reader.Close();
                }
                if (StatusEvent != null) StatusEvent("Data File Loaded OK (" + _numLines + " Lines)");
                return true;
            }
            return false;
        }
                
        #endregion
    }
}
