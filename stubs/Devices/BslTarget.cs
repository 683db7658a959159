// Stand-in for an MSP430 target in its serial bootstrap loader (BSL). A device is not rebuilt:
// this keeps a memory image and answers the BSL frames that MSPBSL sends, so that the library can
// run here. A pty has no DTR or RTS, so the reset sequence is not seen.
using System;
using System.IO;
using System.Linq;

namespace Devices
{
    public class BslTarget
    {
        private const byte SYNC = 0x80, ACK = 0x90, NAK = 0xA0;
        private const byte TXPWORD = 0x10, TXBLK = 0x12, RXBLK = 0x14, ERASE = 0x16, MERAS = 0x18, ECHECK = 0x1C, MEMOFFSET = 0x21;
        private const int INFO_START = 0x1000, MAIN_START = 0x1100, VECTORS = 0xFFE0;

        /// <summary>20-bit address space; 0xFF where erased.</summary>
        public readonly byte[] Memory = Enumerable.Repeat((byte)0xFF, 0x100000).ToArray();
        private int memoryOffset;
        private bool unlocked;

        /// <param name="version">BSL version, high byte first: 0x0161 is 1.61.</param>
        public BslTarget(ushort version)
        {
            // A programmed device: its vectors, and so its password, are not all 0xFF.
            for (int i = 0; i < 32; i++)
                Memory[VECTORS + i] = (byte)i;
            // Device information at 0x0FF0: the device type, and the BSL version at bytes 10-11.
            Memory[0x0FF0] = 0xF1;
            Memory[0x0FF1] = 0x49;
            Memory[0x0FFA] = (byte)(version >> 8);
            Memory[0x0FFB] = (byte)version;
        }

        /// <summary>XOR of little-endian words, inverted.</summary>
        public static ushort Checksum(byte[] frame, int length)
        {
            int sum = 0;
            for (int i = 0; i < length; i += 2)
                sum ^= frame[i] | frame[i + 1] << 8;
            return (ushort)(sum ^ 0xFFFF);
        }

        /// <summary>Answers a sync, then a frame, in turn, until the stream ends.</summary>
        public void Run(Stream port)
        {
            bool synced = false;
            int b;
            while ((b = port.ReadByte()) >= 0)
            {
                if (b != SYNC)
                    continue;
                if (!synced)
                {
                    port.WriteByte(ACK);
                    synced = true;
                    continue;
                }
                synced = false;
                byte[] frame = new byte[4];
                frame[0] = SYNC;
                ReadFully(port, frame, 1, 3);
                Array.Resize(ref frame, 4 + frame[2] + 2);
                ReadFully(port, frame, 4, frame.Length - 4);
                ushort sum = Checksum(frame, frame.Length - 2);
                bool valid = frame[2] == frame[3] && frame[2] >= 4 && frame[frame.Length - 2] == (byte)sum && frame[frame.Length - 1] == (byte)(sum >> 8);
                byte[] reply = valid ? Execute(frame[1], frame) : null;
                if (reply == null)
                    port.WriteByte(NAK);
                else
                    port.Write(reply, 0, reply.Length);
            }
        }

        private static void ReadFully(Stream port, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int n = port.Read(buffer, offset, count);
                if (n <= 0)
                    throw new EndOfStreamException();
                offset += n;
                count -= n;
            }
        }

        /// <summary>The reply to a valid frame, or null for a NAK.</summary>
        private byte[] Execute(byte command, byte[] frame)
        {
            int address = memoryOffset + (frame[4] | frame[5] << 8);
            int length = frame[6] | frame[7] << 8;
            byte[] data = frame.Skip(8).Take(frame[2] - 4).ToArray();
            byte[] ack = { ACK };
            if (command == TXPWORD)
            {
                unlocked = data.Length == 32 && data.SequenceEqual(Memory.Skip(VECTORS).Take(32));
                return unlocked ? ack : null;
            }
            if (command == MERAS)
            {
                Array.Fill(Memory, (byte)0xFF, MAIN_START, Memory.Length - MAIN_START);
                return ack;
            }
            if (!unlocked)
                return null;
            switch (command)
            {
                case MEMOFFSET:
                    memoryOffset = length << 16;
                    return ack;
                case ERASE:
                    if (address >= MAIN_START)
                    {
                        int segment = address & ~511;
                        int start = Math.Max(segment, MAIN_START);
                        Array.Fill(Memory, (byte)0xFF, start, segment + 512 - start);
                    }
                    else if (address >= INFO_START)
                        Array.Fill(Memory, (byte)0xFF, address & ~63, 64);
                    else
                        return null;
                    return ack;
                case TXBLK:
                    if (address < INFO_START || address + data.Length > Memory.Length)
                        return null;
                    for (int i = 0; i < data.Length; i++)
                        Memory[address + i] &= data[i];   // flash only clears bits
                    return ack;
                case RXBLK:
                    if (address + length > Memory.Length || length > 250)
                        return null;
                    byte[] reply = new byte[4 + length + 2];
                    reply[0] = SYNC;
                    reply[2] = reply[3] = (byte)length;
                    Array.Copy(Memory, address, reply, 4, length);
                    ushort sum = Checksum(reply, 4 + length);
                    reply[4 + length] = (byte)sum;
                    reply[5 + length] = (byte)(sum >> 8);
                    return reply;
                case ECHECK:
                    return address + length <= Memory.Length && Memory.Skip(address).Take(length).All(m => m == 0xFF) ? ack : null;
                default:
                    return null;
            }
        }
    }
}
