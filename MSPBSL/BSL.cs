using System;
using System.Collections.Generic;

namespace MSPBSL {
    /// <summary>
    /// Provides functionality for programming the Flash memory in processors with the Bootloader (BSL).
    /// </summary>
    public class BSL {
        private const string ALREADY_CONNECTED_ERROR = "Already connected.";
        private const string ALREADY_INITIALISED_ERROR = "Already initialised.";
        private const string NOT_CONNECTED_ERROR = "Not connected.";
        private const string NOT_INITIALISED_ERROR = "Not initialised.";
        private const string INVALID_BAUD_RATE = "Invalid baud rate.";

        /// <summary>
        /// A chunk of at most 240 bytes, plus up to 2 alignment bytes and the 4-byte address and
        /// length header, fits the frame's one-byte length.
        /// </summary>
        private const int MAX_DATA = 240;   // Auto-incrementation limits reads, writes and verifies to 255 bytes; 240 is a conservative value.
        /// <summary>
        /// Size of the buffer for the 14-byte device info read in Init.
        /// </summary>
        private const int MAX_DATA_BYTES = 250;

        /// <summary>
        /// With the prolong factor, SSP waits 600 ms × 10 = 6 s for a reply header.
        /// </summary>
        private const int DEFAULT_TIMEOUT = 600;
        private const int DEFAULT_PROLONG = 10;

        /// <summary>
        /// When set, an address above 0xFFFF goes out as a BSL_MEMOFFSET high word plus a 16-bit
        /// low address, and the offset is set back to 0 afterwards.
        /// </summary>
        private bool msp430x = false;
        private bool invertReset;
        private BaudRate baudRate;

        private SSP ssp;
        private BSLComm bslComm;
        private bool connected;
        private bool initialised;
        
        private byte devTypeHi, devTypeLo;    // only local storage; only VERSION is relevant 
        private ushort bslVer;               // BSL version

        /// <summary>
        /// Instantiate the BSL class.
        /// </summary>
        public BSL() {
        }

        /// <summary>
        /// Closes the serial port and resets the processor exiting the BSL.  It must be called before the BSL object is destroyed.
        /// </summary>
        public void Close() {
            // Does nothing when not connected. Otherwise sets the memory offset back to 0,
            // ignoring the result, then resets without entering the loader and closes the port.
            if(connected) {
                if(msp430x)
                    bslComm.bslTxRx(BSLComm.BSL_MEMOFFSET, 0, 0, null, null);
                bslComm.bslReset(false, invertReset);
                ssp.ComDone();
                bslComm = null;
                ssp = null;
                connected = false;
                initialised = false;
            }
        }

        /// <summary>
        /// Opens the serial port and resets the processor into the BSL.  Must be called first before any other methods.
        /// </summary>
        /// <param name="port">The serial port to open.</param>
        /// <param name="invertReset">Whether to invert the logic on the RESET/INVOKE signal.</param>
        /// <param name="msp430x">Whether the processor uses the extended (MSP430X) address space.</param>
        /// <returns>A value from the Error class.</returns>
        public int Connect(string port, bool invertReset, bool msp430x) {
            if(connected)
                throw new InvalidOperationException(ALREADY_CONNECTED_ERROR);

            this.invertReset = invertReset;
            // The connection always starts at 9600 baud.
            this.baudRate = BaudRate.CBR_9600;
            this.msp430x = msp430x;

            try {
                // Opening the port is the only step that can fail here. No reply from the target
                // is checked until the first command syncs.
                this.ssp = new SSP(port, (int) this.baudRate, DEFAULT_TIMEOUT, DEFAULT_PROLONG);
            } catch(Exception) {
                return Error.OPEN_COMM;
            }

            this.bslComm = new BSLComm(ssp);
            this.bslComm.bslReset(true, this.invertReset);

            this.connected = true;
            return Error.NONE;
        }

        /// <summary>
        /// Should be called when currently in BSL mode.
        /// </summary>
        /// <param name="password">The BSL password to use.  Leave null to use the default password.  When using the default password erasing the main memory will also erase the BSL.</param>
        /// <returns>A value from the Error class.</returns>
        public int Init(byte[] password) {
            if(!connected)
                throw new InvalidOperationException(NOT_CONNECTED_ERROR);
            if(initialised)
                throw new InvalidOperationException(ALREADY_INITIALISED_ERROR);

            // normalise the password
            if(password == null) {
                // The default password is 32 bytes of 0xFF.
                password = new byte[32];

                for(int i = 0; i < 32; i++)
                    password[i] = 0xFF;
            } else if(password.Length != 32)
                throw new ArgumentException("password must be 32 bytes long");

            // send the password
            int retVal;
            // The password covers the 32 bytes ending at 0xFFFF. On failure the target is reset
            // out of the loader, the port is closed and the error is returned.
            if((retVal = bslComm.bslTxRx(BSLComm.BSL_TXPWORD, 0xFFE0, 32, password, null)) != Error.NONE) {
                bslComm.bslReset(false, invertReset);
                ssp.ComDone();
                bslComm = null;
                ssp = null;
                connected = false;
                return retVal;
            }

            // MSP430X: Memory Offset
            if(msp430x) {
                // Offset 0 makes the 16-bit read below address the lowest 64 KB.
                if((retVal = bslComm.bslTxRx(BSLComm.BSL_MEMOFFSET, 0, 0, null, null)) != Error.NONE) {
                    return retVal;
                }
            }

            // try to obtain some infos about target device
            byte[] blk = new byte[MAX_DATA_BYTES];
            // Reads 14 bytes from 0x0FF0. Bytes 0-1 are the device type and bytes 10-11 the BSL
            // version, high byte first. Example: 0x01 and 0x61 give bslVer 0x0161.
            if((retVal = bslComm.bslTxRx(BSLComm.BSL_RXBLK, 0x0FF0, 14, null, blk)) == Error.NONE) {
                this.devTypeHi = blk[0];
                this.devTypeLo = blk[1];

                byte bslVerHi = blk[10];
                byte bslVerLo = blk[11];

                this.bslVer = (ushort)(bslVerHi << 8 | bslVerLo);

                // Set only when this read succeeds. On failure Init may be called again.
                this.initialised = true;
            }

            return retVal;
        }

        private void CheckConnectedState() {
            if(!connected)
                throw new InvalidOperationException(NOT_CONNECTED_ERROR);
        }

        private void CheckInitState() {
            if(!initialised)
                throw new InvalidOperationException(NOT_INITIALISED_ERROR);
        }

        /// <summary>
        /// Changing the baud rate is not supported; this method always throws an InvalidOperationException.
        /// </summary>
        /// <param name="baudRate">The baud rate to use.</param>
        /// <returns>A value from the Error class.</returns>
        public int ChangeBaudRate(BaudRate baudRate) {
            throw new InvalidOperationException("Not working");
        }

        /// <summary>
        /// Erases the main memory.  If the default password is used this will also erase the BSL!
        /// </summary>
        /// <returns>A value from the Error class.</returns>
        public int MassErase() {
            // Needs only Connect, not Init. 0xA506 travels in the length field as the erase
            // parameter.
            CheckConnectedState();
            return bslComm.bslTxRx(BSLComm.BSL_MERAS, 0xFF00, 0xA506, null, null);
        }

        /// <summary>
        /// Erases the specified segment.
        /// </summary>
        /// <param name="segmentAddr">Address of the segment to be erased.</param>
        /// <returns>A value from the Error class.</returns>
        public int EraseSegment(long segmentAddr) {
            CheckInitState();
            int retVal;
            // Example: 0x14400 sends offset 1, erases 0x4400, then sets the offset back to 0. An
            // erase error takes precedence over an error from resetting the offset.
            if(msp430x) {
                if((retVal = bslComm.bslTxRx(BSLComm.BSL_MEMOFFSET, 0, (ushort) ( segmentAddr >> 16 ), null, null)) != Error.NONE) {
                    return retVal;
                }
                segmentAddr &= 0xFFFF;
            }

            retVal = bslComm.bslTxRx(BSLComm.BSL_ERASE, (ulong) segmentAddr, 0xA502, null, null);

            if(msp430x) {
                int offsetBackRetVal = bslComm.bslTxRx(BSLComm.BSL_MEMOFFSET, 0, 0, null, null);
                if(retVal == Error.NONE) {
                    retVal = offsetBackRetVal;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Erases the specified information memory section.
        /// </summary>
        /// <param name="sectionAddr">Address of the section to be erased.</param>
        /// <returns>A value from the Error class.</returns>
        public int EraseSection(long sectionAddr) {
            CheckInitState();
            int retVal;
            // Same sequence as EraseSegment, with 0xA504 as the erase parameter.
            if(msp430x) {
                if((retVal = bslComm.bslTxRx(BSLComm.BSL_MEMOFFSET, 0, (ushort) ( sectionAddr >> 16 ), null, null)) != Error.NONE) {
                    return retVal;
                }
                sectionAddr &= 0xFFFF;
            }

            retVal = bslComm.bslTxRx(BSLComm.BSL_ERASE, (ulong) sectionAddr, 0xA504, null, null);

            if(msp430x) {
                int offsetBackRetVal = bslComm.bslTxRx(BSLComm.BSL_MEMOFFSET, 0, 0, null, null);
                if(retVal == Error.NONE) {
                    retVal = offsetBackRetVal;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Reads bytes from the processor's Flash.
        /// </summary>
        /// <param name="readAddr">The address to start reading.</param>
        /// <param name="buffer">Buffer receiving the data read.</param>
        /// <param name="offset">Offset into the buffer.</param>
        /// <param name="readLength">The quantity of data to read.</param>
        /// <param name="progress">Outputs the progress of this method.  Can be null.</param>
        /// <returns>A value from the Error class.</returns>
        public int Read(long readAddr, byte[] buffer, long offset, long readLength, Progress progress) {
            // Reads in chunks of at most MAX_DATA bytes. Progress gets 0 first, then the total
            // bytes done after each chunk. buffer needs offset + readLength bytes.
            CheckInitState();
            int retVal = Error.NONE;
            Nullable<ushort> currMemHigh = null;
            ushort memoryLow = 0;
            ushort lengthShort;
            long length = readLength;

            byte[] localBuffer = new byte[MAX_DATA + 2];

            if(progress != null)
                progress(0, readLength);

            while(length > 0) {
                if(msp430x) {
                    ushort memoryHigh = (ushort) ( readAddr >> 16 );
                    // HasValue forces the first offset to be sent, since GetValueOrDefault alone
                    // would match a high word of 0.
                    if(memoryHigh != currMemHigh.GetValueOrDefault() || !currMemHigh.HasValue) {
                        // change the memory offset, only if necessary
                        if((retVal = bslComm.bslTxRx(BSLComm.BSL_MEMOFFSET, 0, memoryHigh, null, null)) != Error.NONE) {
                            // A failure stops the loop. The offset reset below still runs, and the
                            // first error is kept.
                            break;
                        }
                        currMemHigh = memoryHigh;
                    }
                }

                memoryLow = (ushort) ( readAddr & 0xFFFF );

                if(length > MAX_DATA)
                    lengthShort = MAX_DATA;
                else
                    lengthShort = (ushort) length;

                if((retVal = bslComm.bslTxRx(BSLComm.BSL_RXBLK, memoryLow, lengthShort, null, localBuffer)) != Error.NONE) {
                    break;
                }

                Array.Copy(localBuffer, memoryLow % 2, buffer, offset, lengthShort);

                length -= lengthShort;
                readAddr += lengthShort;
                offset += lengthShort;

                if(progress != null)
                    progress((readLength - length), readLength);
            }

            // Runs even after an error, so the target is left at offset 0.
            if(msp430x) {
                int offsetBackRetVal = bslComm.bslTxRx(BSLComm.BSL_MEMOFFSET, 0, 0, null, null);
                if(retVal == Error.NONE)
                    retVal = offsetBackRetVal;
            }

            return retVal;
        }

        /// <summary>
        /// Verifies specified data in the processors Flash.
        /// </summary>
        /// <param name="verifyAddr">The address to start verifying.</param>
        /// <param name="expected">Provides data for verification.</param>
        /// <param name="offset">Offset into the expected buffer.</param>
        /// <param name="verifyLength">The quantity of data to verify.</param>
        /// <param name="progress">Outputs the progress of this method.  Can be null.</param>
        /// <returns>A value from the Error class.</returns>
        public int Verify(long verifyAddr, byte[] expected, long offset, long verifyLength, Progress progress) {
            // Same chunking and offset handling as Read. Stops at the first mismatching chunk with
            // VERIFY_FAILED. expected must hold offset + verifyLength bytes.
            CheckInitState();
            int retVal = Error.NONE;
            Nullable<ushort> currMemHigh = null;
            ushort memoryLow = 0;
            ushort lengthShort;
            long length = verifyLength;

            byte[] localBuffer = new byte[MAX_DATA + 2];

            if(progress != null)
                progress(0, verifyLength);

            while(length > 0) {
                if(msp430x) {
                    ushort memoryHigh = (ushort) ( verifyAddr >> 16 );
                    if(memoryHigh != currMemHigh.GetValueOrDefault() || !currMemHigh.HasValue) {
                        // change the memory offset, only if necessary
                        if((retVal = bslComm.bslTxRx(BSLComm.BSL_MEMOFFSET, 0, memoryHigh, null, null)) != Error.NONE) {
                            break;
                        }
                        currMemHigh = memoryHigh;
                    }
                }

                memoryLow = (ushort) ( verifyAddr & 0xFFFF );

                if(length > MAX_DATA)
                    lengthShort = MAX_DATA;
                else
                    lengthShort = (ushort) length;

                if((retVal = bslComm.bslTxRx(BSLComm.BSL_RXBLK, memoryLow, lengthShort, null, localBuffer)) != Error.NONE) {
                    break;
                }

                // verify it
                for(int i = 0; i < lengthShort; i++) {
                    if(localBuffer[i + memoryLow % 2] != expected[offset + i]) {
                        retVal = Error.VERIFY_FAILED;
                        break;
                    }
                }

                // The break above only leaves the byte loop. This check ends the chunk loop.
                if(retVal == Error.VERIFY_FAILED)
                    break;

                length -= lengthShort;
                verifyAddr += lengthShort;
                offset += lengthShort;

                if(progress != null)
                    progress((verifyLength - length), verifyLength);
            }

            if(msp430x) {
                int offsetBackRetVal = bslComm.bslTxRx(BSLComm.BSL_MEMOFFSET, 0, 0, null, null);
                if(retVal == Error.NONE)
                    retVal = offsetBackRetVal;
            }

            return retVal;
        }

        /// <summary>
        /// Checks that the specified data in the processors Flash has been erased.
        /// </summary>
        /// <param name="checkAddr">The address to start checking.</param>
        /// <param name="checkLength">The quantity of data to check.</param>
        /// <param name="progress">Outputs the progress of this method.  Can be null.</param>
        /// <returns>A value from the Error class.</returns>
        public int EraseCheck(long checkAddr, long checkLength, Progress progress) {
            // Same chunking as Read. Every byte must read 0xFF, the erased state.
            CheckInitState();
            int retVal = Error.NONE;
            Nullable<ushort> currMemHigh = null;
            ushort memoryLow = 0;
            ushort lengthShort;
            long length = checkLength;

            byte[] localBuffer = new byte[MAX_DATA + 2];

            if(progress != null)
                progress(0, checkLength);

            while(length > 0) {
                if(msp430x) {
                    ushort memoryHigh = (ushort) ( checkAddr >> 16 );
                    if(memoryHigh != currMemHigh.GetValueOrDefault() || !currMemHigh.HasValue) {
                        // change the memory offset, only if necessary
                        if((retVal = bslComm.bslTxRx(BSLComm.BSL_MEMOFFSET, 0, memoryHigh, null, null)) != Error.NONE) {
                            break;
                        }
                        currMemHigh = memoryHigh;
                    }
                }

                memoryLow = (ushort) ( checkAddr & 0xFFFF );

                if(length > MAX_DATA)
                    lengthShort = MAX_DATA;
                else
                    lengthShort = (ushort) length;

                if((retVal = bslComm.bslTxRx(BSLComm.BSL_RXBLK, memoryLow, lengthShort, null, localBuffer)) != Error.NONE) {
                    break;
                }

                // check it
                for(int i = 0; i < lengthShort; i++) {
                    if(localBuffer[i + memoryLow % 2] != 0xFF) {
                        retVal = Error.ERASE_CHECK_FAILED;
                        break;
                    }
                }

                if(retVal == Error.ERASE_CHECK_FAILED)
                    break;

                length -= lengthShort;
                checkAddr += lengthShort;

                if(progress != null)
                    progress((checkLength - length), checkLength);
            }

            if(msp430x) {
                int offsetBackRetVal = bslComm.bslTxRx(BSLComm.BSL_MEMOFFSET, 0, 0, null, null);
                if(retVal == Error.NONE)
                    retVal = offsetBackRetVal;
            }

            return retVal;
        }

        /// <summary>
        /// Checks that the specified data in the processors Flash has been erased.  This is done by the BSL and is faster than EraseCheck, but BSL version must be 1.6 or greater.
        /// </summary>
        /// <param name="checkAddr">The address to start checking.</param>
        /// <param name="length">The quantity of data to check.</param>
        /// <returns>A value from the Error class.</returns>
        public int FastEraseCheck(long checkAddr, long length) {
            CheckInitState();

            // bslVer is set by Init. 0x0160 here stands for version 1.60.
            if(bslVer < 0x0160)
                throw new InvalidOperationException("Fast erase check not supported on BSL version older than 1.60.");

            int retVal;
            if(msp430x) {
                if((retVal = bslComm.bslTxRx(BSLComm.BSL_MEMOFFSET, 0, (ushort) ( checkAddr >> 16 ), null, null)) != Error.NONE) {
                    return retVal;
                }
                checkAddr &= 0xFFFF;
            }

            // One command covers the whole range. length is cast to ushort, so only its low 16
            // bits are sent. A NAK is reported as ERASE_CHECK_FAILED.
            retVal = bslComm.bslTxRx(BSLComm.BSL_ECHECK, (ulong) checkAddr, (ushort) length, null, null);
            if(retVal == Error.RX_NAK)
                retVal = Error.ERASE_CHECK_FAILED;

            if(msp430x) {
                int offsetBackRetVal = bslComm.bslTxRx(BSLComm.BSL_MEMOFFSET, 0, 0, null, null);
                if(retVal == Error.NONE) {
                    retVal = offsetBackRetVal;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Writes data a single block of data to the processors Flash.  Write block must map to a single Flash block otherwise this operation will fail.
        /// </summary>
        /// <param name="writeAddr">The address to start writing.</param>
        /// <param name="buffer">Data supply buffer.</param>
        /// <param name="offset">Offset into the buffer.</param>
        /// <param name="writeLength">The quantity of data to write.</param>
        /// <param name="verify">Whether to also verify the critical data, as it is being written.</param>
        /// <param name="progress">Outputs the progress of this method.  Can be null.</param>
        /// <returns>A value from the Error class.</returns>
        public int Write(long writeAddr, byte[] buffer, long offset, long writeLength, bool verify, Progress progress) {
            // Writes in chunks of at most MAX_DATA bytes. Nothing is erased first.
            CheckInitState();
            int retVal = Error.NONE;
            Nullable<ushort> currMemHigh = null;
            ushort memoryLow = 0;
            ushort lengthShort;
            long length = writeLength;

            byte[] buff = new byte[MAX_DATA + 2], buff2 = new byte[MAX_DATA + 2];

            if(progress != null)
                progress(0, length);

            while(length > 0) {
                if(msp430x) {
                    ushort memHigh = (ushort) ( writeAddr >> 16 );
                    if(memHigh != currMemHigh.GetValueOrDefault() || !currMemHigh.HasValue) {
                        // change the memory offset, only if necessary
                        if((retVal = bslComm.bslTxRx(BSLComm.BSL_MEMOFFSET, 0, memHigh, null, null)) != Error.NONE) {
                            break;
                        }
                        currMemHigh = memHigh;
                    }
                }

                memoryLow = (ushort) ( writeAddr & 0xFFFF );

                if(length > MAX_DATA)
                    lengthShort = MAX_DATA;
                else
                    lengthShort = (ushort) length;

                // Copying into buff keeps the in-place padding done by bslTxRx away from the
                // caller's buffer.
                Array.Copy(buffer, offset, buff, 0, lengthShort);

                if((retVal = bslComm.bslTxRx(BSLComm.BSL_TXBLK, memoryLow, lengthShort, buff, null)) != Error.NONE) {
                    break;
                }
                // Read-back happens only for BSL versions below 1.40. For later versions, verify
                // has no effect here.
                if(verify && bslVer < 0x0140) {
                    // verify it
                    if((retVal = bslComm.bslTxRx(BSLComm.BSL_RXBLK, memoryLow, lengthShort, null, buff2)) != Error.NONE) {
                        break;
                    }

                    for(int i = 0; i < lengthShort; i++) {
                        if(buff2[i + memoryLow % 2] != buff[i + memoryLow % 2]) {
                            retVal = Error.VERIFY_FAILED;
                            break;
                        }
                    }

                    // Ends the chunk loop, since the inner break only left the byte loop.
                    if(retVal == Error.VERIFY_FAILED)
                        break;
                }

                length -= lengthShort;
                writeAddr += lengthShort;
                offset += lengthShort;

                if(progress != null)
                    progress((writeLength - length), writeLength);
            }

            if(msp430x) {
                int offsetBackRetVal = bslComm.bslTxRx(BSLComm.BSL_MEMOFFSET, 0, 0, null, null);
                if(retVal == Error.NONE)
                    retVal = offsetBackRetVal;
            }

            return retVal;
        }

        /// <summary>
        /// Writes longer quantities of data to the processors Flash.
        /// </summary>
        /// <param name="fwRegion">Data to write.</param>
        /// <param name="verify">Whether to also verify the critical data, as it is being written.</param>
        /// <param name="progress">Outputs the progress of this method.  Can be null.</param>
        /// <returns>A value from the Error class.</returns>
        public int Write(FWRegion[] fwRegion, bool verify, Progress progress) {
            // Regions are written in array order with the same verify flag. The first failure
            // returns, and earlier regions stay written.
            ProgressCombiner combiner = null;
            Progress combineProgress = null;

            // Progress is reported against the sum of all region sizes.
            if(progress != null) {
                long combinedTotal = 0;
                for(int i = 0; i < fwRegion.Length; i++)
                    combinedTotal += fwRegion[i].Data.Length;
                combiner = new ProgressCombiner(progress, combinedTotal);
                combineProgress = combiner.ProgressMethod;
            }

            // write first
            for(int i = 0; i < fwRegion.Length; i++) {
                int retVal = Write(fwRegion[i].StartAddr, fwRegion[i].Data, 0, fwRegion[i].Data.Length, verify, combineProgress);
                if(retVal != Error.NONE)
                    return retVal;
                // Moves the base past the finished region before the next region reports.
                if(combiner != null)
                    combiner.CurrentProgress += fwRegion[i].Data.Length;
            }

            // when write to whole file succeeds.
            return Error.NONE;
        }

        #region Helper class

        /// <summary>
        /// Turns each region's own progress into progress over all regions by adding the bytes of
        /// earlier regions.
        /// </summary>
        private class ProgressCombiner {
            private readonly Progress combinedProgress;
            private readonly long combinedTotal;

            public ProgressCombiner(Progress combinedProgress, long combinedTotal) {
                this.combinedProgress = combinedProgress;
                this.combinedTotal = combinedTotal;
                this.CurrentProgress = 0;
            }

            public void ProgressMethod(long progress, long total) {
                // Drops the 0 report that opens every region after the first, which would repeat
                // the previous total. Example: regions of 100 and 50 bytes report 0 to 100, then
                // 150, out of 150.
                if(progress != 0 || this.CurrentProgress == 0)
                    combinedProgress(this.CurrentProgress + progress, combinedTotal);
            }

            public long CurrentProgress { get; set; }
        }

        #endregion
    }
}
