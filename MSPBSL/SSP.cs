/*
 * Frames BSL commands for a serial port and reads the replies, and also drives the reset and test
 * lines through DTR and RTS. ComTxRx builds a frame of header, command, doubled length, data and a
 * two-byte checksum, purges stale input, sends the frame and reads a single reply header. An ACK
 * or a valid data frame counts as success. A data frame is read by ComRxFrame into the shared
 * rxFrame buffer, which ComGetFrame then copies out, so ComGetFrame belongs after a successful
 * ComTxRx. Failures are kept in lastError for ComGetLastError.
 */
using System;


using CommStudio.Connections;

namespace MSPBSL {
    class SSP {
        // Server -> Client
        public const int CMD_FAILED = 0x70;
        // 0111 0000

        // Client -> Server
        public const int DATA_FRAME = 0x80;
        // 1000 0000

        // Server -> Client
        public const int DATA_ACK = 0x90;
        // 1001 0000
        public const int DATA_NAK = 0xA0;
        // 1010 0000

        private const int MODE_SSP = 0;
        private const int MODE_BSL = 1;

        /// <summary>
        /// Opened in the constructor and closed by ComDone; every read in this class treats a Read
        /// result of -1 as a timeout.
        /// </summary>
        private CommStudio.Connections.SerialConnection serialConnection = null;
        private int timeout = 0;
        /// <summary>
        /// Multiplies timeout while waiting for a reply header; with the 600 and 10 that
        /// BSL.Connect passes, ComTxRx waits 6000 for each header.
        /// </summary>
        private int prolongFactor = 0;
        
        /// <summary>
        /// Four-bit frame counters: seqNo goes into the low nibble of each sent header and reqNo is
        /// the number expected in the reply; in BSL mode ComRxHeader sets both back to zero.
        /// </summary>
        private byte seqNo = 0;
        private byte reqNo = 0;

        /// <summary>
        /// Read through ComGetLastError after ComTxRx returns false; ComDone resets it to NONE.
        /// </summary>
        private int lastError = Error.NONE;

        public const int MAX_FRAME_SIZE = 256;
        public const int MAX_FRAME_COUNT = 16;	// 4-bit packet No.
        public const int MAX_ERR_COUNT = 5;
        
        /// <summary>
        /// Holds the last received frame: byte 0 is the rebuilt header, bytes 2 and 3 the length,
        /// data from byte 4 and the checksum right after the data.
        /// </summary>
        private byte[] rxFrame = new byte[MAX_FRAME_SIZE];

        /// <summary>
        /// Exceptions from opening the port propagate out of here; BSL.Connect turns any of them
        /// into OPEN_COMM.
        /// </summary>
        public SSP( string port, int baudRate, int timeout, int prolongFactor ) {
            // create SerialOptions class
            SerialOptions serialOptions = new SerialOptions( port, baudRate, CommStudio.Connections.Parity.EVENPARITY, 8, CommStopBits.ONESTOPBIT, false, false, false, false, true, true);
            // setup the connection
            this.serialConnection = new SerialConnection();
            this.serialConnection.SetOptions( serialOptions );

            this.serialConnection.Open();

            this.timeout = timeout;
            this.prolongFactor = prolongFactor;
        }

        /// <summary>
        /// BSLComm.bslReset toggles this line (DTR) and the TEST line (RTS) in a fixed order to
        /// enter or leave the bootloader.
        /// </summary>
        public void SetRSTPin( bool level ) {
            this.serialConnection.Dtr = level;
        }

        public void SetTESTPin( bool level ) {
            this.serialConnection.Rts = level;
        }

        /// <summary>
        /// Milliseconds since startTime, truncated to uint.
        /// </summary>
        private static uint ElapsedTime( DateTime startTime ) {
            return (uint) DateTime.Now.Subtract( startTime ).TotalMilliseconds;
        }

        /// <summary>
        /// XOR of little-endian 16-bit words, then inverted. For bytes 80 10 04 04 the words are
        /// 0x1080 and 0x0404, their XOR is 0x1484 and the result is 0xEB7B. Length is walked in
        /// steps of two, so an even length covers whole words; a null array gives 0xFFFF.
        /// </summary>
        private static ushort CalcChecksum( byte[] data, ushort length ) {
            ushort chksum = 0;

            if( data == null )
                return 0xFFFF;

            for( ushort i = 0; i < length; i += 2 ) {
                ushort datai = (ushort) ( ( data[i + 1] << 8 ) | data[i] );
                chksum ^= datai;
            }

            return (ushort) ( chksum ^ 0xFFFF );
        }

        public int ComRxHeader( out byte rxHeader, out byte rxNum, int timeout ) {
            this.serialConnection.ReadTimeOut = timeout;
            int header_num = serialConnection.Read();
            if( header_num != (-1) ) {
                // The high nibble of the received byte is the header type and the low nibble the
                // frame number.
                rxHeader = (byte) ( header_num & 0xF0 );
                rxNum = (byte) ( header_num & 0x0F );

                // protocolMode is always MODE_BSL, so the counters and rxNum become zero on every
                // header and the number match in ComTxRx compares zero with zero.
                if( protocolMode == MODE_BSL ) {
                    this.reqNo = 0;
                    this.seqNo = 0;
                    rxNum = 0;
                }

                return Error.NONE;
            }
            rxHeader = 0;
            rxNum = 0;
            this.lastError = Error.RX_HDR_TIMEOUT;
            return this.lastError;
        }

        /// <summary>
        /// BSLComm.bslSync uses this with a timeout of 200 to wait for the sync ACK; a timeout is
        /// recorded as RX_HDR_TIMEOUT.
        /// </summary>
        public int ComRxByte( out byte rx, int timeout ) {
            this.serialConnection.ReadTimeOut = timeout;
            int b = serialConnection.Read();
            if( b != (-1) ) {
                rx = (byte) b;

                return Error.NONE;
            }
            rx = 0;
            this.lastError = Error.RX_HDR_TIMEOUT;
            return this.lastError;
        }

        public void ComTxHeader( byte txHeader ) {
            this.serialConnection.Write( txHeader );
        }

        public int ComGetLastError() {
            return this.lastError;
        }

        public int ComGetBaudrate() {
            return this.serialConnection.Options.BaudRate;
        }

        /// <summary>
        /// Applies the new rate to the open connection; any exception becomes CHANGE_BAUD.
        /// </summary>
        public int ComChangeBaudrate( int baudRate ) {
            SerialOptions options = this.serialConnection.Options;

            // update structure
            options.BaudRate = baudRate;
            
            try {
                // update configuration
                this.serialConnection.SetOptions( options );

                return Error.NONE;
            } catch( Exception ) {
                return Error.CHANGE_BAUD;
            }
        }

        public void ComDone() {
            // Purges the transmit side before closing the port.
            this.PurgeTx();

            this.serialConnection.Close();

            this.lastError = Error.NONE;
        }

        public int ComRxFrame( byte rxNum ) {
            // The header byte was already consumed by ComRxHeader; rebuilding it here lets the
            // checksum cover the whole frame from byte 0.
            this.rxFrame[0] = (byte) ( DATA_FRAME | rxNum );

            // blocking receive
            this.serialConnection.ReadTimeOut = this.timeout;

            if( this.serialConnection.Read( this.rxFrame, 1, 3 ) == 3 ) {
                // A valid frame has zero in byte 1 and the same length in bytes 2 and 3; anything
                // else returns COM.
                if( this.rxFrame[1] == 0 && this.rxFrame[2] == this.rxFrame[3] ) {
                    byte len = this.rxFrame[2];

                    // Reads len data bytes plus the two checksum bytes, which are compared low
                    // byte first.
                    if( this.serialConnection.Read( this.rxFrame, 4, len + 2 ) == ( len + 2 ) ) {
                        // checksum OK
                        ushort chksum = SSP.CalcChecksum( this.rxFrame, (ushort) ( len + 4 ) );

                        if( this.rxFrame[len + 4] == (byte) ( chksum ) && this.rxFrame[len + 5] == (byte) ( chksum >> 8 ) )
                            return Error.NONE;
                    }
                }
            }

            return Error.COM;
        }

        public void PurgeRx() {
            // purge the receive buffer
            this.serialConnection.ReadTimeOut = 100;
            // Reads and discards bytes until one read times out after 100, then restores the
            // normal timeout.
            do
                ;
            while( this.serialConnection.Read() != (-1) );

            this.serialConnection.ReadTimeOut = this.timeout;
        }

        public void PurgeTx() {
            // purge the transmit buffer
            this.serialConnection.Flush( true, this.timeout );
        }

        public bool ComTxRx( byte cmd, byte[] dataOut, byte length ) {
            byte[] txFrame = new byte[MAX_FRAME_SIZE];
            ushort txCheckSum = 0;

            int repeat = 0;
            byte rxHeader;
            byte rxNum;
            int done;

            // force stuff bytes to be even length
            if( ( length % 2 ) != 0 ) {
                // Padding writes into dataOut at index length, so the caller's array needs one
                // spare byte; in BSL mode the pad is 0xFF.
                if( protocolMode == MODE_BSL )
                    dataOut[length++] = 0xFF;
                else
                    dataOut[length++] = 0x00;
            }

            // construct data frame
            txFrame[0] = (byte) ( DATA_FRAME | this.seqNo );
            txFrame[1] = cmd;
            // The length is sent twice, matching the check that ComRxFrame applies to received
            // frames.
            txFrame[2] = length;
            txFrame[3] = length;

            // expecting ACK (SEQ.0)
            this.reqNo = (byte) ( ( this.seqNo + 1 ) % MAX_FRAME_COUNT );

            for( int i = 0; i < length; i++ ) {
                txFrame[i + 4] = dataOut[i];
            }

            // calculate checksum
            txCheckSum = SSP.CalcChecksum( txFrame, (ushort) ( length + 4 ) );
            // The checksum covers header, command, both length bytes and data, and is stored low
            // byte first. The frame is length + 6 bytes, so the 4 address and length bytes of an
            // RXBLK give a 10-byte frame.
            txFrame[length + 4] = (byte) txCheckSum;
            txFrame[length + 5] = (byte) ( txCheckSum >> 8 );

            // purge receive buffer
            this.PurgeRx();

            // transmit everything (with checksum)
            this.serialConnection.Write( txFrame, 0, length + 6 );

            /* clear RX frame */
            this.rxFrame[2] = 0;
            // Zeroing the length here means ComGetFrame copies nothing after a reply that was only
            // an ACK.
            this.rxFrame[3] = 0;

            do {
                this.lastError = Error.NONE;

                // Waits timeout * prolongFactor for the reply header; a timeout leaves
                // RX_HDR_TIMEOUT in lastError.
                if( this.ComRxHeader( out rxHeader, out rxNum, this.timeout * prolongFactor ) == Error.NONE ) {
                    do {
                        done = 0;

                        switch( rxHeader ) {
                            case DATA_ACK:
                                if( rxNum == reqNo ) {
                                    this.seqNo = this.reqNo;
                                    this.lastError = Error.NONE;
                                    return true;
                                }
                                break;
                            case DATA_NAK:
                                this.lastError = Error.RX_NAK;
                                return false;
                            case DATA_FRAME:
                                if( rxNum == reqNo ) {
                                    if( this.ComRxFrame( rxNum ) == Error.NONE ) {
                                        this.lastError = Error.NONE;
                                        return true;
                                    }
                                }
                                break;
                            case CMD_FAILED:
                                this.lastError = Error.CMD_FAILED;
                                return false;
                        }

                        // Every pass that does not return reaches this line, and done is always
                        // zero, so both loops end after one reply header.
                        repeat = MAX_ERR_COUNT;

                    } while( done != 0 && repeat < MAX_ERR_COUNT );
                } else
                    repeat = MAX_ERR_COUNT;

            } while( repeat < MAX_ERR_COUNT );

            if( lastError == Error.CMD_NOT_COMPLETED )
                this.seqNo = this.reqNo;
            // A mismatched ACK, a mismatched frame or a frame that failed ComRxFrame leave
            // lastError at NONE, which is reported as COM.
            if( lastError == Error.NONE )
                this.lastError = Error.COM;

            return false;
        }

        public void ComGetFrame( byte[] buffer, int offset ) {
            // Copies as many bytes as the last frame's length byte from the data part of rxFrame;
            // the caller's buffer must have room for them from offset onward.
            Array.Copy( this.rxFrame, 4, buffer, offset, this.rxFrame[2] );
        }

        /// <summary>
        /// Fixed to MODE_BSL, so every branch on protocolMode takes its BSL path.
        /// </summary>
        static readonly ushort protocolMode = MODE_BSL;
    }
}
