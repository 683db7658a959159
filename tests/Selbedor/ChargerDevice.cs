/*
 * Run scans the stream for DLE STX and rebuilds each frame from its length byte. Answer then
 * removes the stuffing, reads the identifier and chooses a reply. Requests return the stored
 * bytes, SetTime is stored without any reply, commands are echoed with RESET turned into STARTUP,
 * and other writes are stored and echoed. A fault set in NextFault changes only that one reply,
 * and Frame encodes the result the same way the handler does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommunicationsFrameWork;
using Selbedor;

/// <summary>
/// Test-side stand-in for the charger device on the far end of a serial pair. It reads and writes
/// CommsHandler's frames: DLE STX, the length and its DLE slot, the identifier, the DLE-stuffed
/// data, CRC16, zero padding, DLE ETX.
/// </summary>
public class ChargerDevice
{
    private const byte DLE = 0x10, STX = 0x02, ETX = 0x03;

    public enum Fault { None, ChangeEcho, Error, OtherType, BadCrc, OtherVersion, LongFrame }

    /// <summary>Applied to the next reply only.</summary>
    public volatile Fault NextFault;

    /// <summary>The stored packets, as their marshalled bytes.</summary>
    public readonly Dictionary<PacketType, byte[]> Stored = new Dictionary<PacketType, byte[]>();

    /// <summary>
    /// Packets are keyed by their type, so a later packet of the same type replaces an earlier one.
    /// </summary>
    public ChargerDevice(params Packet[] packets)
    {
        foreach (Packet packet in packets)
            Stored[packet.type] = ConversionUtil.SerializeBin(packet);
    }

    public T Packet<T>(PacketType type) where T : Packet
    {
        // Deserializes the stored bytes each time, so the caller gets a new object that reflects
        // any write the handler made.
        return (T)ConversionUtil.DeserializeBin(Stored[type], 0, Stored[type].Length, typeof(T));
    }

    public void Run(Stream stream)
    {
        // last holds the byte before b, so a frame starts only where a DLE is directly followed by
        // an STX.
        for (int last = 0, b; (b = stream.ReadByte()) >= 0; last = b)
        {
            if (last != DLE || b != STX)
                continue;
            // The byte after DLE STX is the whole frame length, header included, so the array is
            // sized by it and the remaining Length − 3 bytes are read.
            byte[] frame = new byte[stream.ReadByte()];
            frame[0] = DLE;
            frame[1] = STX;
            frame[2] = (byte)frame.Length;
            for (int i = 3; i < frame.Length; i++)
                frame[i] = (byte)stream.ReadByte();
            Answer(stream, frame);
            // Resetting b clears last, so the frame's final byte cannot pair with the next byte
            // read as a DLE STX.
            b = 0;
        }
    }

    private void Answer(Stream stream, byte[] frame)
    {
        // The last six bytes of the length hold the CRC and padding and DLE ETX. For example, 10
        // stuffed payload bytes give length 20, so the payload spans indexes 4 to 13.
        int payloadEnd = frame.Length - 6;
        var bytes = new List<byte>();
        for (int i = 4; i < payloadEnd; i++)
        {
            // A doubled DLE stands for one data byte, so the first copy is skipped.
            if (frame[i] == DLE)
                i++;
            bytes.Add(frame[i]);
        }
        PacketIdentifier id = new PacketIdentifier { value = bytes[0] };
        PacketType type = (PacketType)id.type;
        byte[] data = bytes.Skip(1).ToArray();

        byte[] reply;
        if (id.request == 1)
            reply = Stored[type];
        else if (type == PacketType.SetTime)
        {
            Stored[type] = data;
            return;
        }
        else if (type == PacketType.Command)
        {
            Command command = (Command)ConversionUtil.DeserializeBin(data, 0, data.Length, typeof(Command));
            if (command.commandCode == CommandCode.RESET)
                command = new Command { commandCode = CommandCode.STARTUP };
            reply = ConversionUtil.SerializeBin(command);
        }
        else
            reply = Stored[type] = data;

        // The fault is read and cleared together, so it affects this reply only.
        Fault fault = NextFault;
        NextFault = Fault.None;
        if (fault == Fault.ChangeEcho)
            reply = reply.Select((x, i) => i == 0 ? (byte)(x ^ 1) : x).ToArray();
        if (fault == Fault.Error)
        {
            type = PacketType.Command;
            reply = ConversionUtil.SerializeBin(new Command { commandCode = CommandCode.ERROR, arg = (ushort)ResponseErrorCode.PACKET_TYPE });
        }
        if (fault == Fault.OtherType)
        {
            type = type == PacketType.SysInfo ? PacketType.Misc : PacketType.SysInfo;
            // Answers with the stored bytes of a different type, SysInfo or Misc, instead of the
            // type that was asked for.
            reply = Stored[type];
        }
        // LongFrame: a length byte of 255 and more bytes than any frame holds, with no end.
        byte[] answer = fault == Fault.LongFrame ? new byte[] { DLE, STX, 255 }.Concat(new byte[300]).ToArray() : Frame(new PacketIdentifier { type = (byte)type, version = (byte)(fault == Fault.OtherVersion ? 2 : 1) }.value, reply, fault == Fault.BadCrc);
        stream.Write(answer, 0, answer.Length);
    }

    /// <summary>A frame as CommsHandler.Send builds one.</summary>
    public static byte[] Frame(byte id, byte[] data, bool badCrc)
    {
        // The two zeros hold the place of the length byte and its DLE slot until the stuffed size
        // is known.
        var frame = new List<byte> { DLE, STX, 0, 0 };
        foreach (byte b in new[] { id }.Concat(data))
        {
            if (b == DLE)
                frame.Add(DLE);
            frame.Add(b);
        }
        // The length counts the header and stuffed payload plus six: two CRC bytes, room for
        // stuffing them, and DLE ETX.
        int length = frame.Count + 6;
        frame[2] = (byte)length;
        // When the length itself equals DLE, the slot repeats it, so the length byte is stuffed
        // like any other DLE.
        frame[3] = length == DLE ? DLE : (byte)0;
        CRC16 crc = new CRC16();
        crc.CalculateCRC16(frame.ToArray(), (short)frame.Count);
        // BadCrc XORs the low byte with 0x5A, which corrupts the checksum while the frame stays
        // well formed.
        foreach (byte b in new[] { crc.CRC16_High, (byte)(crc.CRC16_Low ^ (badCrc ? 0x5A : 0)) })
        {
            if (b == DLE)
                frame.Add(DLE);
            frame.Add(b);
        }
        // Zeros fill the room that unstuffed CRC bytes left, so the frame always ends exactly at
        // the stated length.
        while (frame.Count < length - 2)
            frame.Add(0);
        frame.Add(DLE);
        frame.Add(ETX);
        return frame.ToArray();
    }
}
