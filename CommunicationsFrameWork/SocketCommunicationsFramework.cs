/*
 * Talks to a controller over one client TCP socket using carriage-return-terminated text lines:
 * commands go out as one byte per character, and the controller's echo of each command is read
 * back and compared. SendCommandGetReply then reads a reply framed between '#' and '@', followed
 * by four hex digits of CRC16, and checks it before splitting the text into parameters.
 * ReceiveLine keeps any bytes read past a carriage return in lastRxData for its next call, while
 * SendCommand first drains the socket through FlushBuffer, which also empties that buffer. Connect
 * must succeed before any send or receive, because it creates the socket the other methods use.
 * DataFileUpLoader loads a schedule file into Schedule and sends it line by line, waiting after
 * each line for a '>' prompt.
 */
namespace CommunicationsFrameWork
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using System.Text;
    using System.IO;

    /// <summary>
    /// Overrides the transport members of CommunicationsFramework for TCP. ErrorCode, ErrorMessage,
    /// the timeouts, Settings, Cancel and the events used here are inherited. m_socClient holds the
    /// current connection and is null after Disconnect or Dispose.
    /// </summary>
    public class SocketCommunicationsFramework: CommunicationsFramework
    {
        // Instance data
        Socket m_socClient;

        /// <summary>
        /// Multiplies ReceiveTimeOut to give the idle deadline of every receive method. When
        /// ReceiveTimeOut is under 100, it also gives the per-read socket timeout.
        /// </summary>
        private const int DELAY_FACTOR = 2;

        /// <summary>
        /// Lines of the schedule file, each ending in a carriage return; FillUpLoadArray grows it,
        /// and it is reused between uploads.
        /// </summary>
        private string[] Schedule;
        /// <summary>
        /// Number of valid entries at the front of Schedule; DataFileUpLoader sends only these.
        /// </summary>
        private int ScheduleLinesInt;


        private object lockObject = new object { };
        /// <summary>
        /// Characters received past the last carriage return that ReceiveLine returned, one char
        /// per byte; ReceiveLine serves from it first and FlushBuffer clears it.
        /// </summary>
        private string lastRxData = "";

        /////////////////////////////////////////////////////////////////////
        // SocketCommunicationsFramework Constructor
        // -----------------------------------------
        // Initializes the TCP/IP Socket for connecting to the server...
        /////////////////////////////////////////////////////////////////////
        public SocketCommunicationsFramework()
        {
            ConnectionType = EnumConnectionType.Socket;

            // This socket only serves until Connect, which closes it through Disconnect and
            // creates a fresh one.
            m_socClient = new Socket(
                    AddressFamily.InterNetwork,
                    SocketType.Stream,
                    ProtocolType.Tcp
                    );

            // 512 matches the slots FillUpLoadArray presets; that method enlarges the array when a
            // file is longer.
            Schedule = new String[512];
           
        } // End SocketCommunicationsFramework



        public override void Dispose ()
        {
            // Disconnect closes and clears the socket, so a repeated Dispose goes straight to
            // base.Dispose.
            if(m_socClient != null)
            {
                Disconnect();
                m_socClient = null;
            }
            base.Dispose ();
        }

        public override bool IsOpen()
        {
            if (m_socClient == null) return false;
            // After Disconnect or Dispose the field is null and this reports false; otherwise it
            // reflects IsBound of the socket created by Connect.
            return m_socClient.IsBound;
        }

        /////////////////////////////////////////////////////////////////////
        // Connect
        // -------
        //  
        // Returns: true - successful
        //          false - fail
        /////////////////////////////////////////////////////////////////////
        public override Boolean Connect( )
        {
			IPAddress IPAdr;
			IPEndPoint endPoint;

            // Closes any current connection first; a closed Socket cannot connect again, which is
            // why a new one is built below.
            Disconnect();
 

            //---------------------
            // attempt to connect
            //---------------------
            try
            {
                if (StatusEvent != null)
                {
                    // The port is shown zero-padded to five digits, e.g. 502 appears as 00502.
                    StatusEvent("Connecting to Network Host (IpAddress: "
                          + Settings.SocketOptions.IPAddress   + " Port: "
                          + Settings.SocketOptions.IPPort.ToString("00000")
                          + ") ..."
                          );
                    // The pause happens only when a status listener is attached.
                    Thread.Sleep(200);
                }

                //--------------------
                // Reinit the Socket
                //--------------------
                m_socClient = new Socket(
                    AddressFamily.InterNetwork,
                    SocketType.Stream,
                    ProtocolType.Tcp
                    );


                // IPAddress.Parse throws FormatException for text that is not an address, and that
                // is mapped to the same error code as a socket failure here.
                IPAdr    = IPAddress.Parse(Settings.SocketOptions.IPAddress);
                endPoint = new IPEndPoint(IPAdr, Settings.SocketOptions.IPPort);
            }
            catch(SocketException)
            {
                ErrorCode = ErrorType.ERROR_INVALID_TCP_IP_ADDRESS_OR_PORT_SPECIFIED;
                return(false);
            }
            catch(FormatException)
            {
                ErrorCode = ErrorType.ERROR_INVALID_TCP_IP_ADDRESS_OR_PORT_SPECIFIED;
                return(false);
            }

            try
            {
                // Blocks until connected or failed; a refused or unreachable host raises
                // SocketException.
                m_socClient.Connect(endPoint);
                ErrorCode = ErrorType.OK;
                ErrorMessage = "";
                return(true);
            }
            catch (SocketException)
            {
                ErrorCode = ErrorType.ERROR_UNABLE_TO_OPEN_SOCKET_CONNECTION;
                return(false);
            }
        } // End Connect


        /////////////////////////////////////////////////////////////////////
        // Disconnect
        // ----------
        //  
        // Returns: true - successful
        //          false - fail
        /////////////////////////////////////////////////////////////////////
        public override Boolean Disconnect()
        {
            // Always reports success; with no socket it only resets the error state, so repeated
            // calls are harmless.
            if (m_socClient != null)
            {
                if(StatusEvent != null) StatusEvent("Disconnecting from Network Host ...");
                m_socClient.Close();
                m_socClient = null;
            }

            ErrorCode = ErrorType.OK;
            ErrorMessage = "";
			
            return(true);
        } // End Disconnect

        
        /////////////////////////////////////////////////////////////////////
        // SendCommandGetReply
        // -------------------
        //  
        // Returns: true - successful
        //          false - fail
        /////////////////////////////////////////////////////////////////////
        public override Boolean SendCommandGetReply(
            string cmd, 
            out string reply,
            out string[] param
            )
        {
            Boolean bResult = false;
            param = null;

            // Only this method takes the lock, so one caller's send, echo check and reply read
            // cannot interleave with another exchange through this method. Direct calls to
            // SendCommand or ReceiveLine are not serialized by it.
            lock (lockObject)
            {
                // send the command
                bResult = SendCommand(cmd);
                if (bResult == false)
                {
                    reply = "";
                    return(false);
                }

                // --------------------------------
                //  receive the confirmation reply
                // --------------------------------
                bResult = ReceiveLine(out reply);
                // Whatever ErrorCode ReceiveLine left is kept as the failure reason.
                if (bResult == false)
                {
                    return(false);
                }

                // --------------------------
                //  is this a valid reply ?
                // --------------------------
                Boolean chksumErrorsFound = false;
                // IsValidLine returns false both for a missing '#'/'@' frame and for a checksum
                // mismatch; the flag tells them apart. On success it replaces reply with the bare
                // message.
                bResult = IsValidLine(ref reply, ref chksumErrorsFound);
                if (bResult == false)
                {
                    if (chksumErrorsFound == true)
                    {
                        ErrorCode = ErrorType.ERROR_RECEIVE_DATA_CHECKSUM_ERROR;
                        ErrorMessage = "Receive data checksum error.";
                        return (false);
                    }
                    else
                    {
                        ErrorCode = ErrorType.ERROR_RECEIVE_DATA_INVALID;
                        ErrorMessage = "Received data is invalid.";
                        return (false);
                    }
                }

                // ---------------------------------
                //  remove any non-printable chars 
                // ---------------------------------
                reply = TrimNonPrintables(reply);

                // --------------------
                //  is this an ERROR ?
                // --------------------
                if (reply.StartsWith("ERROR:") == true)
                {
                    ErrorCode = ErrorType.ERROR_CONTROLLER_ERROR_MESSAGE;
                    // Substring(6) drops the six characters of "ERROR:", e.g. "ERROR:BAD ARG"
                    // gives the message "BAD ARG".
                    ErrorMessage = reply.Substring(6);
                    return (false);
                }


                // extract upto first space
                string cmdOnly = cmd;
                // Only the first word of the command must head the reply, e.g. cmd "SET 5\r" gives
                // "SET".
                int pos = cmd.IndexOf(" ");
                if (pos != -1) cmdOnly = cmd.Substring(0, pos);

                // Trim removes the trailing carriage return when the command has no space, e.g.
                // "STAT\r" is compared as "STAT".
                if (reply.StartsWith(cmdOnly.Trim()) == false)
                {
                    ErrorCode = ErrorType.ERROR_RECEIVE_DATA_INVALID;
                    ErrorMessage = "Received data is invalid.";
                    return (false);
                }

                // ---------------------------
                //  break line into paramters
                // ---------------------------
                char[] delimiters = new char[] { ' ', ',', ':', '/' };
                // Split keeps empty entries, so "POS 1, 2" yields "POS", "1", "", "2", and the
                // first element is the command word.
                param = reply.Split(delimiters);


            } // lock


            ErrorCode = ErrorType.OK;
            ErrorMessage = "";
            return (true);

        } // End SendCommandGetReply


        /////////////////////////////////////////////////////////////////////
        // SendCommand
        // -----------
        //  
        // Returns: true - successful
        //          false - fail
        /////////////////////////////////////////////////////////////////////
        public override Boolean SendCommand(string cmd)
        {
            // Echo checking is on by default.
            return SendCommand(cmd, true);
        }


        /////////////////////////////////////////////////////////////////////
        // SendCommand
        // -----------
        //  
        // Returns: true - successful
        //          false - fail
        /////////////////////////////////////////////////////////////////////
        public override Boolean SendCommand(string cmd, Boolean echoCmd)
        {
            // first flush any left over stuff in the read buffer
            FlushBuffer();
            
            // now send the request
            Boolean success = SendData(cmd);
            // FlushBuffer above discarded pending input and emptied lastRxData, so the echo line
            // read next comes from data arriving after the flush.
            if (success == false)
            {
                return false;
            }

            // receive the echo 
            if (echoCmd)
            {
                string reply;
                // The echo is read as a full carriage-return-terminated line through the same
                // buffer as replies.
                success = ReceiveLine(out reply);
                if (success == false)
                {
                    // Only a timeout is renamed to an echo error. Max-length, cancel and other
                    // receive errors pass through as ReceiveLine set them.
                    if (ErrorCode == ErrorType.ERROR_RECEIVE_SOCKET_FRAME_TIMEOUT)
                    {
                        if (reply.Length == 0)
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
                    return false;
                }

                // the echo may start with a prompt '>'
                if (reply.StartsWith(">"))
                    reply = reply.Remove(0, 1);

                // The comparison ignores case, control characters in the command and surrounding
                // whitespace in the echo; e.g. cmd "stat\r" and echo ">STAT\r" both reduce to
                // "STAT". The echo only has to start with the command.
                if (reply.ToUpper().Trim().StartsWith(TrimNonPrintables(cmd.ToUpper())) == false)
                {
                    ErrorCode = ErrorType.ERROR_SEND_ECHO_ON_COMMAND_INCORRECT;
                    ErrorMessage = "Send echo on command incorrect.";
                    return false;
                }

            }


            ErrorCode = ErrorType.OK;
            ErrorMessage = "";
            return true;
        } // End SendCommand

        public override bool SendData(string data)
        {
            // Each character is cast to its low byte, so only code points up to 255 go out
            // unchanged. An empty string sends nothing and still reports success.
            char[] chardata = data.ToCharArray();
            byte [] bytedata = new byte[chardata.Length];
            if (chardata.Length > 0)
            {
                for (int i = 0; i < chardata.Length; i++)
                {
                    bytedata[i] = (byte)chardata[i] ;
                }
               
                try
                {
                    // SendTimeOut is applied on every call, so a change between sends takes effect
                    // on the next send.
                    m_socClient.SendTimeout = SendTimeOut;
                    // new SocketFlags() is SocketFlags.None.
                    m_socClient.Send(bytedata, 0, bytedata.Length, new SocketFlags());
                }
                catch (SocketException )
                {
                    ErrorCode = ErrorType.ERROR_UNABLE_TO_SEND_SOCKET_FRAME;
                    return false;
                }
            }

            ErrorCode = ErrorType.OK;
            ErrorMessage = "";
            return true;
        }

        public override bool SendData(byte[] data, int offset, int count) 
        {

            // Only null, empty, a negative offset and a non-positive count are rejected here
            // before the range is handed to Socket.Send.
            if( (data == null) 
                || (data.Length <= 0)
                || (offset < 0)
                || (count <= 0) )
            {
                ErrorCode = ErrorType.ERROR_SEND_DATA_INVALID;
                return false;
            }

            try
            {
                m_socClient.SendTimeout = SendTimeOut;
                m_socClient.Send(data, offset, count, new SocketFlags());
            }
            catch (SocketException )
            {
                ErrorCode = ErrorType.ERROR_UNABLE_TO_SEND_SOCKET_FRAME;
                return false;
            }


            ErrorCode = ErrorType.OK;
            ErrorMessage = "";
            return true;
        }

        public override bool SendData(byte data)
        {
            byte[] bytedata = new byte[1];
            bytedata[0] = data;
            // A single byte, zero included, goes through the array overload and shares its checks
            // and error codes.
            return SendData(bytedata, 0, 1);
        }


        /////////////////////////////////////////////////////////////////////
        // ReceiveLine
        // -----------
        //  
        // Returns: true - successful
        //          false - fail
        /////////////////////////////////////////////////////////////////////
        public override Boolean  ReceiveLine(out String data)
        {
            int CharsReceived;
            // At most 64 bytes are taken per read.
            byte[] bData = new byte[64];

            int EOL_Found_at_Index = 0;



            int WaitForRequestedData_Milliseconds;
            // Per-read socket timeout: 200 ms once ReceiveTimeOut is 100 or more, otherwise twice
            // ReceiveTimeOut, e.g. 40 gives 80 ms.
            if (ReceiveTimeOut >= 100)
            {
                WaitForRequestedData_Milliseconds = 200;
            }
            else
            {
                WaitForRequestedData_Milliseconds = ReceiveTimeOut * DELAY_FACTOR;
            }

            data = "";


            // do we already have a line in the buffer
            EOL_Found_at_Index = lastRxData.IndexOf('\r');
            // A line left from an earlier read is served without touching the socket, and the
            // returned text keeps its carriage return. For example, buffer "OK\rNEXT" returns
            // "OK\r" and keeps "NEXT".
            if (EOL_Found_at_Index >= 0)
            {
                data = lastRxData.Substring(0, EOL_Found_at_Index + 1);
                lastRxData = lastRxData.Substring(EOL_Found_at_Index + 1);
                return true;
            }
            else if(lastRxData.Length >= MAX_REPLY_LENGTH)
            {
                // A buffered partial line that is already at MAX_REPLY_LENGTH is returned trimmed
                // as an error instead of being waited on.
                data = TrimNonPrintables(lastRxData);
                ErrorCode = ErrorType.ERROR_RECEIVE_SOCKET_FRAME_MAX_LENGTH_EXCEEDED;
                return false;
            }
            
            // if not, read new data
            DateTime EndTimeOUT = DateTime.Now.AddMilliseconds(ReceiveTimeOut * DELAY_FACTOR);
            

            // The idle deadline is ReceiveTimeOut × 2 ms and moves forward whenever bytes arrive,
            // so a slow but steady sender is not cut off. For example, ReceiveTimeOut 500 allows
            // 1000 ms of silence.
            while (true)
            {
                // ------------------------
                //  wait for data to come 
                // ------------------------
                try
                {
                    // receive whatever available
                    CharsReceived = 0;
                    // A socket cleared by Disconnect ends the read with false.
                    if (m_socClient == null) return (false);

                    m_socClient.ReceiveTimeout = WaitForRequestedData_Milliseconds;
                    // Reading only what Available reports keeps Receive from blocking; with
                    // nothing pending, the loop polls every 10 ms.
                    Int32 available = m_socClient.Available;
                    if (available > 0)
                    {
                        if (available > 64)
                        {
                            available = 64;
                        }
                        CharsReceived = m_socClient.Receive(bData, 0, available, new SocketFlags());
                    }
                    else
                    {
                        Thread.Sleep(10);
                    }


                }
                catch (SocketException e) //CPL Device returns errors when there is no data available.
                {
                    // Timeout and would-block count as no data until the deadline passes; any
                    // other socket error fails at once.
                    if ((e.SocketErrorCode == SocketError.TimedOut) 
                        || ( e.SocketErrorCode == SocketError.WouldBlock))
                    {
                        // give it some more time
                        if (DateTime.Now > EndTimeOUT)
                        {
                            ErrorCode = ErrorType.ERROR_RECEIVE_SOCKET_FRAME_TIMEOUT;
                            return false;
                        }
                        continue;
                    }
                    else
                    {
                        ErrorCode = ErrorType.ERROR_RECEIVE_SOCKET_FRAME_UNKNOWN;
                        return (false);
                    }
                }

                // User Cancel
                if (Cancel == true)
                {
                    // Cancel is checked once per pass that did not end in a socket exception.
                    ErrorCode = ErrorType.ERROR_USER_CANCEL;
                    return false;
                }

                // copy 
                for (int i = 0; i < CharsReceived; i++)
                {
                    // Each byte becomes the char with the same code, 0 to 255.
                    lastRxData += (char)bData[i];
                }


                // do we already have a line in the buffer
                EOL_Found_at_Index = lastRxData.IndexOf('\r');
                if (EOL_Found_at_Index >= 0)
                {
                    data = lastRxData.Substring(0, EOL_Found_at_Index + 1);
                    lastRxData = lastRxData.Substring(EOL_Found_at_Index + 1);
                    // A complete line that is itself too long is still removed from the buffer,
                    // but it is returned trimmed as an error.
                    if(data.Length >= MAX_REPLY_LENGTH)
                    {
                        data = TrimNonPrintables(data);
                        ErrorCode = ErrorType.ERROR_RECEIVE_SOCKET_FRAME_MAX_LENGTH_EXCEEDED;
                        return false;
                    }
                    return true;
                }
                else if(lastRxData.Length >= MAX_REPLY_LENGTH)
                {
                    // With no carriage return and a full buffer, the partial text is returned
                    // trimmed and stays in lastRxData. The next call then fails the same way until
                    // FlushBuffer empties it.
                    data = TrimNonPrintables(lastRxData);
                    ErrorCode = ErrorType.ERROR_RECEIVE_SOCKET_FRAME_MAX_LENGTH_EXCEEDED;
                    return false;
                }


                // otherwise give it some more time
                if (CharsReceived > 0)
                    EndTimeOUT = DateTime.Now.AddMilliseconds(ReceiveTimeOut * DELAY_FACTOR);
                // Reached only when this pass produced neither a line nor an overflow.
                if (DateTime.Now > EndTimeOUT)
                {
                    break;
                }


            } // loop

            ErrorCode = ErrorType.ERROR_RECEIVE_SOCKET_FRAME_TIMEOUT;
            return (false);
        } // End ReceiveLine

        
        /////////////////////////////////////////////////////////////////////
        // ReceiveChar
        // --------------
        //  
        // Returns: true - successful
        //          false - fail
        /////////////////////////////////////////////////////////////////////

        public override Boolean ReceiveChar(out string datastr, out byte databyte)
        {
            int count = 0;
            Int32 WaitForRequestedData_Milliseconds;
            byte[] byteData = new byte[1];
            int CharsReceived;

            datastr = "";
            databyte = 0;

            if (ReceiveTimeOut >= 100)
            {
                WaitForRequestedData_Milliseconds = 200;
            }
            else
            {
                WaitForRequestedData_Milliseconds = ReceiveTimeOut * DELAY_FACTOR;
            }

            count = 0;
            // Same timing rule as ReceiveLine: twice ReceiveTimeOut of silence, renewed on every
            // byte.
            DateTime EndTimeOUT = DateTime.Now.AddMilliseconds(ReceiveTimeOut * DELAY_FACTOR);
            while (true)
            {
                // receive next 1 byte
                try
                {
                    m_socClient.ReceiveTimeout = WaitForRequestedData_Milliseconds;
                    // Blocks up to the per-read timeout for one byte. Unlike ReceiveLine, it reads
                    // straight from the socket and does not consult lastRxData.
                    CharsReceived = m_socClient.Receive(byteData, 0, 1, new SocketFlags());
                }
                catch (SocketException exc) //CPL Device returns errors when there is no data available.
                {
                    if ((exc.SocketErrorCode == SocketError.TimedOut) 
                        || (exc.SocketErrorCode == SocketError.WouldBlock))
                    {
                        // give it some more time
                        CharsReceived = 0;
                        if (DateTime.Now > EndTimeOUT)
                        {
                            ErrorCode = ErrorType.ERROR_RECEIVE_SOCKET_FRAME_TIMEOUT;
                            return false;
                        }
                        
                        continue;
                    }
                    else
                    {
                        ErrorCode = ErrorType.ERROR_RECEIVE_SOCKET_FRAME_UNKNOWN;
                        return (false);
                    }
                }


                if (Cancel == true)
                {
                    ErrorCode = ErrorType.ERROR_USER_CANCEL;
                    return false;
                }


                // append  bytes
                if (CharsReceived == 1)
                {
                    // give it some more time
                    EndTimeOUT = DateTime.Now.AddMilliseconds(ReceiveTimeOut * DELAY_FACTOR);

                    // databyte always holds the latest byte, even one that trimming then drops
                    // from datastr.
                    databyte = byteData[0];
                    datastr += (char)byteData[0];

                    count += 1;


                    // to many chars , something wrong !
                    if (count >= MAX_REPLY_LENGTH)
                    {
                        // count includes discarded control bytes, so a long run of them can also
                        // reach MAX_REPLY_LENGTH.
                        ErrorCode = ErrorType.ERROR_RECEIVE_SOCKET_FRAME_MAX_LENGTH_EXCEEDED;
                        return (false);
                    }

                    // trim any non-printables
                    datastr = TrimNonPrintables(datastr);

                    // got some data , done for now
                    if (datastr != "" || databyte > 127)
                    {
                        // Stops at the first byte that survives trimming, or at any byte above
                        // 127. For example, a CR then 'A' returns "A" with databyte 65, while a
                        // byte from 128 to 159 ends the call with datastr empty.
                        break;
                    }
                }
                else if (DateTime.Now > EndTimeOUT)
                {
                    // A connection closed by the peer gives empty reads, not a timeout exception.
                    ErrorCode = ErrorType.ERROR_RECEIVE_SOCKET_FRAME_TIMEOUT;
                    return false;
                }

                // Pauses between reads, including after an empty read.
                Thread.Sleep(10);

            }

            return (true);

        } // ReceiveChar

        /////////////////////////////////////////////////////////////////////
        // ReceivePrompt
        // --------------
        //  
        // Returns: true - successful
        //          false - fail
        /////////////////////////////////////////////////////////////////////
        public override Boolean ReceivePrompt(out String data)
        {
            int count = 0;
            int WaitForRequestedData_Milliseconds;
            byte[] byteData = new byte[1];
            int CharsReceived;

            data = "";

            if (ReceiveTimeOut >= 100)
            {
                WaitForRequestedData_Milliseconds = 200;
            }
            else
            {
                WaitForRequestedData_Milliseconds = ReceiveTimeOut * DELAY_FACTOR;
            }

            DateTime EndTimeOUT = DateTime.Now.AddMilliseconds(ReceiveTimeOut * DELAY_FACTOR);

            while (true)
            {
                // Sleeps before every read, including retries after a timeout.
                Thread.Sleep(10);

                // receive next 1 byte
                try
                {
                    m_socClient.ReceiveTimeout = WaitForRequestedData_Milliseconds;
                    CharsReceived = m_socClient.Receive(byteData, 0, 1, new SocketFlags());
                }
                catch (SocketException exc) //CPL Device returns errors when there is no data available.
                {
                    if ((exc.SocketErrorCode == SocketError.TimedOut) 
                        || (exc.SocketErrorCode == SocketError.WouldBlock))
                    {
                        // give it some more time

                        CharsReceived = 0;
                        if (DateTime.Now > EndTimeOUT)
                        {
                            ErrorCode = ErrorType.ERROR_RECEIVE_SOCKET_FRAME_TIMEOUT;
                            return false;
                        }
                        continue;
                    }
                    else
                    {
                        ErrorCode = ErrorType.ERROR_RECEIVE_SOCKET_FRAME_UNKNOWN;
                        return (false);
                    }
                }


                if (Cancel == true)
                {
                    ErrorCode = ErrorType.ERROR_USER_CANCEL;
                    return false;
                }

                // append  bytes
                if (CharsReceived == 1)
                {
                    // give it some more time
                    EndTimeOUT = DateTime.Now.AddMilliseconds(ReceiveTimeOut * DELAY_FACTOR);

                    // Every byte, control characters included, is kept until the prompt arrives;
                    // trimming happens once at the end.
                    data += (char)byteData[0];

                    count += 1;

                    // to many chars , something wrong !
                    if (count >= MAX_REPLY_LENGTH)
                    {
                        ErrorCode = ErrorType.ERROR_RECEIVE_SOCKET_FRAME_MAX_LENGTH_EXCEEDED;
                        return (false);
                    }

                    // The '>' itself stays in data, so a bare prompt returns ">".
                    if (byteData[0] == '>')
                    {
                        break;
                    }
                }
                else if (DateTime.Now > EndTimeOUT)
                {
                    // A connection closed by the peer gives empty reads, not a timeout exception.
                    ErrorCode = ErrorType.ERROR_RECEIVE_SOCKET_FRAME_TIMEOUT;
                    return false;
                }
 
            }

            // trim any non-printables
            data = TrimNonPrintables(data);
            return (true);
        } // ReceivePrompt

        private void FlushBuffer()
        {
            byte[] byteData = new byte[1];

            // Reads one byte at a time until any SocketException, or an empty read, ends the
            // loop. With a 200 ms receive timeout, every flush costs at least about 200 ms even
            // when no data is waiting.
            while (true)
            {
                Thread.Sleep(1);
                try
                {
                    // This leaves the socket's ReceiveTimeout at 200 ms; each reader sets its own
                    // timeout before receiving.
                    m_socClient.ReceiveTimeout = 200;
                    // An empty read means the peer has closed the connection, so nothing is
                    // pending.
                    if (m_socClient.Receive(byteData, 0, 1, new SocketFlags()) == 0)
                    {
                        // lastRxData is cleared on both exits, so a partial line that ReceiveLine
                        // was holding is discarded as well.
                        lastRxData = "";
                        break;
                    }
               }
                catch (SocketException) //CPL Device returns errors when there is no data available.
                {
                    // finished
                    lastRxData = "";
                    break;
                }
            }
        } // FlushBuffer


        public override bool DataFileUpLoader()
        {

            int i = 0;
            bool bResult = false;

            // The whole file is loaded into Schedule before anything is sent; a file that cannot
            // be opened stops the upload with nothing transmitted.
            bResult = FillUpLoadArray();
            if (bResult == false)
            {
                ErrorCode = ErrorType.ERROR_UNABLE_TO_PRELOAD_ASCII_DATA_FILE;
                return false;
            }

            if(StatusEvent != null) StatusEvent("Uploading Schedule ...");

            string strData;
            i = 0;
            // Only the first ScheduleLinesInt slots are sent; later slots, preset or left from an
            // earlier larger file, are ignored.
            for (i = 0; i < ScheduleLinesInt; i++)
            {
                // send a line
                if(MessageEvent != null) MessageEvent(TrimNonPrintables(Schedule[i]));

                // Each line already ends in a carriage return and is sent with echo checking. On
                // failure the same line is sent once more, and a second failure abandons the
                // upload.
                bResult = SendCommand(Schedule[i]);
                if (bResult == false)
                {
                    bResult = SendCommand(Schedule[i]);
                    if (bResult == false)
                    {
                        if(StatusEvent != null) StatusEvent("Schedule Upload Failure");
                        // Both the failure path and the success path finish with ProgressEvent(1,
                        // 0).
                        if(ProgressEvent != null) ProgressEvent(1, 0);
                        return false;
                    }
                }

                // get the response
                strData = "";
                // The prompt read's return value does not stop the upload; its text, partial if it
                // timed out, is trimmed and possibly shown.
                bResult = ReceivePrompt(out strData);
                strData = TrimNonPrintables(strData);
                if (strData.Length > 0)
                {
                    // A reply that begins with the prompt is not reported, but text before the
                    // prompt is; e.g. "OK>" is shown and ">" is not.
                    if ((strData.StartsWith(">") == false) && (MessageEvent != null)) MessageEvent(strData);
                }
                // i is zero-based, so for n lines the last call passes n and n-1.
                if(ProgressEvent != null) ProgressEvent(ScheduleLinesInt, i);


            } // for

            if(ProgressEvent != null) ProgressEvent(1, 0);
            if(StatusEvent != null) StatusEvent("Schedule Upload Succesful");

            return true;
        }


        /////////////////////////////////////////////////////////////////////
        // TrimNonPrintables
        // -----------------
        // Remove backspace characters etc
        //  
        // Returns: the given string with any backspaces removed. 
        /////////////////////////////////////////////////////////////////////
        private string TrimNonPrintables(String s)
        {

            // Empty input is returned as is.
            if (s.Length == 0) return s;

            Int32 i;
            String sClean = "";

            for (i = 0; i < s.Length; i++)
            {
                // Char.IsControl covers U+0000 to U+001F and U+007F to U+009F, so CR, LF, tab and
                // backspace fall into the else branch.
                if (!Char.IsControl(s, i) == true)
                {
                    sClean += s[i];
                }
                else
                {
                    // do not trim the WPS off 
                    string ch = s.Substring(i, 1);
                    byte[] bytes = System.Text.Encoding.ASCII.GetBytes(ch);
                    // Only the control character with code 16 is kept; every other one, e.g. CR,
                    // tab or U+0085, is dropped, so "A\tB\r" becomes "AB".
                    if(bytes[0] == (byte)16)
                    {
                        sClean += s[i];
                    }
                }
            }
            return sClean;
        } // End TrimNonPrintables

        private byte[] StringToByte(String s)
        {
            // Encoding.ASCII turns any character above 127 into '?', so the CRC in IsValidLine is
            // computed over those substituted bytes.
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(s);
            return bytes;
        }

        /// <summary>
        /// On success, replaces reply with the framed text minus its '#' and returns true; on any
        /// failure, reply is left unchanged.
        /// </summary>
        private bool IsValidLine(ref String reply, ref Boolean chksumErrorsFound)
        {
            chksumErrorsFound = false;

            String message;
            String checksum;

            // The first '#' starts the frame; anything before it is ignored.
            Int32 start = reply.IndexOf("#", 0);
            if (start == -1)
                return false; // failed to get start '#'

            // get the terminator index "\t@" or "@"
            Int32 end = reply.IndexOf("\t@", start);
            // A tab directly before '@' belongs to the terminator and is therefore excluded from
            // the checksummed text.
            if (end == -1)
            {
                end = reply.IndexOf("@", start);
                if (end == -1)
                    return false; // failed to get end '@'
            }


            // message runs from '#' up to the character before the terminator, so the '#' is part
            // of the CRC input; e.g. "#ABC@1F2E" checksums "#ABC".
            message = reply.Substring(start, (end - start));

            //------------------
            //  get check sum
            //------------------

             String trimmed = TrimNonPrintables(reply);

             // The frame is found again in a copy without control characters, because the checksum
             // is read from that copy. There any tab before '@' is gone, so only the plain '@'
             // search can match.
             start = trimmed.IndexOf("#", 0);
             if (start == -1)
                 return false; // failed to get start '#'

             // get the terminator index "\t@" or "@"
             end = trimmed.IndexOf("\t@", start);
             if (end == -1)
             {
                 end = trimmed.IndexOf("@", start);
                 if (end == -1)
                     return false; // failed to get end '@'
             }


            // @ found at the last character
            if (end + 4 >= trimmed.Length)
                return false;

            // Exactly four characters after '@' are taken, and the check above ensures they exist.
            // For example, '@' at index 4 of the nine-character "#ABC@1F2E" gives "1F2E".
            checksum = trimmed.Substring(end + 1, 4);

            CRC16 crc16 = new CRC16();
            byte[] messageBytes = StringToByte(message);

            Int64 calculatedSum;

            calculatedSum = crc16.CalculateCRC16(messageBytes, (short)messageBytes.Length);
            // The check is case-sensitive against uppercase hex padded to four digits, so a
            // lowercase checksum counts as a mismatch.
            if (calculatedSum.ToString("X4") != checksum)
            {
                chksumErrorsFound = true;
                return (false);
            }

            // remove the starting #
            message = message.Remove(0, 1);
            // The returned text keeps everything between '#' and the terminator, including any
            // control characters other than a tab before '@'.
            reply = message;


            return (true);




        } // End IsValidString


        private bool FillUpLoadArray()
        {
            Int32 i, j;
            StreamReader inputStr;

            String sLine = "";
            try
            {
                // Any exception while opening, such as a missing file, yields false. StreamReader
                // decodes the file with its default UTF-8 handling.
                inputStr = new StreamReader(new FileStream(DataFileNameHex,
                                  FileMode.Open, FileAccess.Read));
            }
            catch 
            {
                return false;
            }

            if (inputStr != StreamReader.Null)
            {
                if(StatusEvent != null) StatusEvent("Open Schedule File");

                // initialize the Schedule
                i = 0;
                 // The first 512 Schedule slots are preset to "\r"; a longer file grows Schedule.
                 for (j = 0; j < 512; j++)
                {
                Schedule[j] = "\r";
                }


                // copy lines to Schedule
                try
                {
                    while (true)
                    {
                        // ReadLine strips CR, LF or CRLF, so each stored line ends with exactly
                        // the one carriage return appended below.
                        sLine = inputStr.ReadLine();
                        if (sLine == null)
                            break;
                        // The array doubles when the next slot is past its end; e.g. the 513th
                        // line grows 512 slots to 1024. Schedule never starts below 512 entries,
                        // so doubling never starts from zero.
                        if (i == Schedule.Length)
                            Array.Resize(ref Schedule, i * 2);
                        Schedule[i] = sLine + (char)13;
                        i++;
                    } // while
                }
                finally
                {
                    // close the file
                    inputStr.Close();
                }

                // Set only after the whole file was read. A read error propagates out after the
                // finally block closes the file, leaving the previous count in place.
                ScheduleLinesInt = i;

                if(StatusEvent != null) StatusEvent("Schedule File OK " + ScheduleLinesInt.ToString() + " Lines");

                return true;

            } // if inputStr

            return false;
        } // End FillUpLoadArray



    } // End class SocketCommunicationsFramework
    
}
