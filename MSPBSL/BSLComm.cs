using System;
using System.Threading;

namespace MSPBSL {
    /// <summary>
    /// Issues BSL commands through SSP. Every command is preceded by a sync.
    /// </summary>
    class BSLComm {
        // BSL command definitions
        public const int BSL_TXPWORD = 0x10;	// 16
        public const int BSL_TXBLK = 0x12;	// 18
        public const int BSL_RXBLK = 0x14;	// 20
        public const int BSL_ERASE = 0x16;	// 22
        public const int BSL_MERAS = 0x18;	// 24
        public const int BSL_ECHECK = 0x1C;	// 28
        public const int BSL_SPEED = 0x20;	// 32
        public const int BSL_MEMOFFSET = 0x21;	// 33
        public const int BSL_SYNC = 0x80;	// 128

        private SSP ssp = null;
        
        public BSLComm( SSP ssp ) {
            this.ssp = ssp;
        }

        /// <summary>
        /// invertLogic swaps the levels written to both pins. With invokeBSL, TEST toggles while
        /// RST is held, and RST is released before TEST returns. The final purge discards anything
        /// received during the pin changes.
        /// </summary>
        public void bslReset( bool invokeBSL, bool invertLogic ) {
            bool normal = true;
            bool inverted = false;

            if( invertLogic ) {
                normal = false;
                inverted = true;
            }

            ssp.SetRSTPin(normal);
            ssp.SetTESTPin(normal);
            Thread.Sleep(250);
            if( invokeBSL ) {
                ssp.SetRSTPin(inverted);
                ssp.SetTESTPin(normal);
                Thread.Sleep(10);
                ssp.SetTESTPin(inverted);
                Thread.Sleep(10);
                ssp.SetTESTPin(normal);
                Thread.Sleep(10);
                ssp.SetTESTPin(inverted);
                Thread.Sleep(10);
                ssp.SetRSTPin(normal);
                Thread.Sleep(10);			/* allow RST/NMI to float high */
                ssp.SetTESTPin(normal);		/* TEST pin to 0, no signal change */
            } else {
                ssp.SetRSTPin(inverted);
                Thread.Sleep(10);			/* adapt to HW */
                ssp.SetRSTPin(normal);
            }
            Thread.Sleep(250);            // ...wait until embedded BSL transition complete

            ssp.PurgeTx();
            ssp.PurgeRx();
        }

        //-------------------- SYNC ---------------------------------
        public int bslSync() {
            int t;
            byte rx;

            // Three tries, each waiting 200 ms for DATA_ACK after the sync byte.
            for( t = 0; t < 3; t++ ) {
                ssp.PurgeRx();
                ssp.ComTxHeader( BSL_SYNC );

                if( ssp.ComRxByte( out rx, 200 ) == Error.NONE && rx == SSP.DATA_ACK )
                    return Error.NONE;

            }

            // failed
            return Error.BSL_SYNC;
        }

        //-------------------- TX / RX BLOCK/PWORD & SYNC ---------------------------------
        public int bslTxRx( byte cmd, ulong addr, ushort len, byte[] blkout, byte[] blkin ) {
            // Address and length go out as little-endian 16-bit fields, so only the low 16 bits of
            // addr reach the target. MSP430X callers set the upper bits with BSL_MEMOFFSET.
            byte[] outData = new byte[SSP.MAX_FRAME_SIZE];
            int retval;
            ushort length_with_hdr = 4;

            // preparation for odd address or odd number of bytes:
            // For an odd address the address is decremented and a 0xFF byte is
            // put in front of the data (or one more byte is requested).
            // An odd length is extended by one byte.
            if( cmd == BSL_TXBLK ) {
                // Example: addr 0x1001 with 3 bytes becomes 0x1000 with FF b0 b1 b2, length 4.
                // blkout is shifted in place and needs room for len + 2 bytes.
                if( ( addr % 2 ) != 0 ) {
                    addr--;

                    // All the data bytes in blkout are shifted by 1 byte.
                    Array.Copy( blkout, 0, blkout, 1, len );
                    blkout[0] = 0xFF;
                    len++;
                }

                if( ( len % 2 ) != 0 )
                    blkout[len++] = 0xFF;    // ...add an extra byte
            } else if( cmd == BSL_RXBLK ) {
                // For an odd read address, blkin[0] holds the byte at the even address below, so
                // the requested data starts at blkin[1].
                if( ( addr % 2 ) != 0 ) {
                    addr--;
                    len++;
                }

                if( ( len % 2 ) != 0 ) {
                    len++;	// ...one byte request is encoded as two
                }
            }

            // Only TXBLK and TXPWORD carry data. For other commands len is a parameter sent in the
            // length field, not a byte count. The cast below keeps only the low byte of 4 + len.
            if( cmd == BSL_TXBLK || cmd == BSL_TXPWORD )
                length_with_hdr += len;

            // copy address and length
            outData[0] = (byte) ( addr & 0xFF );
            outData[1] = (byte) ( ( addr >> 8 ) & 0xFF );
            outData[2] = (byte) ( len & 0xFF );
            outData[3] = (byte) ( ( len >> 8 ) & 0xFF );

            // copy data bytes
            if( blkout != null )
                Array.Copy( blkout, 0, outData, 4, len );

            // A failed sync returns BSL_SYNC without sending the command.
            if( ( retval = this.bslSync() ) != Error.NONE )
                return retval;

            // send command to BSL, wait ACK, and get data if expected
            if( ssp.ComTxRx( cmd, outData, (byte) length_with_hdr ) ) {
                retval = Error.NONE;

                if( blkin != null )
                    ssp.ComGetFrame( blkin, 0 );
            } else {
                retval = ssp.ComGetLastError();
            }

            return retval;
        }
    }
}
