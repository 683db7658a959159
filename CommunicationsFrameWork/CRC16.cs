/*
 * Computes a 16-bit check value over a byte buffer four bits at a time, with the running value
 * split into a high and a low byte held in public fields. The constructor fills two 16-entry
 * lookup tables once. CalculateCRC16 resets the register, feeds each byte high nibble first
 * through CRC16_Update4Bits, and combines the two halves into the result.
 */
namespace CommunicationsFrameWork
{
    public class CRC16
    {
        /// <summary>
        /// Running register halves; they persist between calls and are reset only at the start of
        /// CalculateCRC16.
        /// </summary>
        public byte CRC16_High;
        public byte CRC16_Low;
        /// <summary>
        /// Both tables are indexed by a 4-bit value, so entries 0 to 15 are the only valid indexes.
        /// </summary>
        public byte[] CRC16_LookupHigh = new byte[16];
        public byte[] CRC16_LookupLow = new byte[16];

        public CRC16()
        {
            ConstructTable();
        }

        private void ConstructTable()
        {
            CRC16_LookupHigh[0] = 0;
            CRC16_LookupHigh[1] = 16;
            CRC16_LookupHigh[2] = 32;
            CRC16_LookupHigh[3] = 48;
            CRC16_LookupHigh[4] = 64;
            CRC16_LookupHigh[5] = 80;
            CRC16_LookupHigh[6] = 96;
            CRC16_LookupHigh[7] = 112;
            CRC16_LookupHigh[8] = 129;
            CRC16_LookupHigh[9] = 145;
            CRC16_LookupHigh[10] = 161;
            CRC16_LookupHigh[11] = 177;
            CRC16_LookupHigh[12] = 193;
            CRC16_LookupHigh[13] = 209;
            CRC16_LookupHigh[14] = 225;
            CRC16_LookupHigh[15] = 241;

            CRC16_LookupLow[0] = 0;
            CRC16_LookupLow[1] = 33;
            CRC16_LookupLow[2] = 66;
            CRC16_LookupLow[3] = 99;
            CRC16_LookupLow[4] = 132;
            CRC16_LookupLow[5] = 165;
            CRC16_LookupLow[6] = 198;
            CRC16_LookupLow[7] = 231;
            CRC16_LookupLow[8] = 8;
            CRC16_LookupLow[9] = 41;
            CRC16_LookupLow[10] = 74;
            CRC16_LookupLow[11] = 107;
            CRC16_LookupLow[12] = 140;
            CRC16_LookupLow[13] = 173;
            CRC16_LookupLow[14] = 206;
            CRC16_LookupLow[15] = 239;
        }

        /// <summary>
        /// Shifts the 16-bit register left by four bits across both bytes, then XORs each half with
        /// the table entry chosen by the old top nibble XOR val. val must be 0 to 15, otherwise t
        /// can exceed 15 and the table lookup throws.
        /// </summary>
        public void CRC16_Update4Bits(byte val)
        {
            byte t = (byte)(CRC16_High >> 4);
            t = (byte)(t ^ val);
            CRC16_High = (byte)((CRC16_High << 4) | (CRC16_Low >> 4));
            CRC16_Low = (byte)(CRC16_Low << 4);
            CRC16_High = (byte)(CRC16_High ^ CRC16_LookupHigh[t]);
            CRC16_Low = (byte)(CRC16_Low ^ CRC16_LookupLow[t]);
        }

        /// <summary>
        /// Seeds the register with 0xFFFF and reads dataLength bytes from the start of dataFrame.
        /// With a length of zero or less the loop is skipped and the result is the seed, 65535.
        /// </summary>
        public long CalculateCRC16(byte[] dataFrame, short dataLength)
        {
            CRC16_High = 0xFF;
            CRC16_Low = 0xFF;

            for (short i = 0; i <= (dataLength - 1); i++)
            {
                CRC16_Update4Bits((byte)(dataFrame[i] >> 4));
                CRC16_Update4Bits((byte)(dataFrame[i] & 0x0F));
            }

            // A zero half is forced to 1, so neither byte of the result is ever zero: a register
            // of 0x1200 is returned as 0x1201.
            if (CRC16_Low == 0)
            {
                CRC16_Low = 1;
            }

            if (CRC16_High == 0)
            {
                CRC16_High = 1;
            }

            return (CRC16_High * 256) + CRC16_Low;
        }
    }
}
