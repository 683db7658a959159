/*
 * Frames, sends and receives byte-stuffed, CRC16-checked packets over an open
 * CommunicationsFramework link, and runs each request, write, command, time-set or firmware flash
 * on one background worker thread at a time. Each public starter takes lockObj, refuses when a
 * worker is already running, stores the callback and starts a thread that pairs Send with Receive.
 * Progress and results are posted through an AsyncOperation to the context captured at
 * construction. The thread, cancelled and shutdown fields and the callback are shared between
 * caller and worker under lockObj, and each worker clears thread and callback after posting
 * Complete so the next operation can start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Text.RegularExpressions;

using CommunicationsFrameWork;
using MSPBSL;

namespace Selbedor
{
	/// <summary>
	/// Only one operation runs at a time: the thread field doubles as the busy flag, and every
	/// starter returns false instead of queueing when it is set.
	/// </summary>
	public class CommsHandler
	{
		private readonly CommunicationsFrameWork.CommunicationsFramework commsFramework;
		private Thread thread;
		private bool cancelled;
		private bool shutdown;
		readonly private AsyncOperation asyncOperation;
		private CommsCallback commsCallback;

		readonly private object lockObj = new object();
		private static readonly byte PACKET_LENGTH = 254;
		private static readonly byte FOOTER_LENGTH = 6;
		private static readonly byte DLE = 0x10;
		private static readonly byte STX = 0x02;
		private static readonly byte ETX = 0x03;
		private static readonly int RESPONSE_WAIT = 12000; //ms
		/// <summary>
		/// Maps packet type, then version, to the class used to deserialize a received payload;
		/// every type registers only version 1, so a reply with any other version is rejected with
		/// UNKNOWN_VERSION.
		/// </summary>
		private static readonly Dictionary<PacketType, Dictionary<byte, Type>> typeDictionary = new Dictionary<PacketType, Dictionary<byte, Type>>();

		private static readonly byte[] PASSWORD_1_13 = new byte[32];

		private static readonly byte[] PASSWORD_1_14 = new byte[32];

		/// <summary>
		/// Address inside a firmware image whose byte names the model the image is built for;
		/// FirmwareThreadStart compares it with the device's SysInfo.
		/// </summary>
		private static readonly UInt16 TYPE_ADDRESS = 0xFFDB;
		/// <summary>
		/// Start and length of the information region; a firmware region overlapping this span
		/// switches flashing to the mass-erase path.
		/// </summary>
		private static readonly UInt16 INFO_ADDRESS = 0x10C0;
		private static readonly UInt16 INFO_LENGTH = 0x40;

		static CommsHandler()
		{
			typeDictionary[PacketType.Telemetry] = new Dictionary<byte, Type>();
			typeDictionary[PacketType.Telemetry][1] = typeof(Telemetry);
			typeDictionary[PacketType.Factory] = new Dictionary<byte, Type>();
			typeDictionary[PacketType.Factory][1] = typeof(FactoryConfig);
			typeDictionary[PacketType.User] = new Dictionary<byte, Type>();
			typeDictionary[PacketType.User][1] = typeof(UserConfig);
			typeDictionary[PacketType.Events] = new Dictionary<byte, Type>();
			typeDictionary[PacketType.Events][1] = typeof(EventConfig);
			typeDictionary[PacketType.SysInfo] = new Dictionary<byte, Type>();
			typeDictionary[PacketType.SysInfo][1] = typeof(SysInfo);
			typeDictionary[PacketType.Command] = new Dictionary<byte, Type>();
			typeDictionary[PacketType.Command][1] = typeof(Command);
			typeDictionary[PacketType.Password] = new Dictionary<byte, Type>();
			typeDictionary[PacketType.Password][1] = typeof(Password);
			typeDictionary[PacketType.SetTime] = new Dictionary<byte, Type>();
			typeDictionary[PacketType.SetTime][1] = typeof(SetTime);
			typeDictionary[PacketType.Misc] = new Dictionary<byte, Type>();
			typeDictionary[PacketType.Misc][1] = typeof(MiscState);
		}

		public CommsHandler(CommunicationsFrameWork.CommunicationsFramework cf)
		{
			// A null argument is reported with NullReferenceException rather than
			// ArgumentNullException.
			if (cf == null)
			{
				throw new NullReferenceException("cf must not be null");
			}

			if (!cf.IsOpen())
			{
				throw new ArgumentException("The CommunicationsFramework must be open");
			}

			this.commsFramework = cf;
			// CreateOperation captures the caller's current SynchronizationContext, so every
			// callback posted later runs there (for example on a UI thread), not on the worker.
			this.asyncOperation = AsyncOperationManager.CreateOperation(null);
		}

		public CommunicationsFrameWork.CommunicationsFramework CommunicationsFramework
		{
			get
			{
				return commsFramework;
			}
		}

		protected void OnPacketReceived(CommsHandler handler, Packet packet, ErrorCode errorCode)
		{
			lock (lockObj)
			{
				if (!cancelled)
				{
					// The callback is copied to a local before posting because the worker sets
					// commsCallback to null right after OnComplete, which can happen before the
					// posted delegate runs.
					CommsCallback cb = commsCallback;
					this.asyncOperation.Post(delegate(object state)
					{
						cb.PacketReceived(handler, packet, errorCode);
					}, null);
				}
			}
		}

		protected void OnPacketSent(CommsHandler handler, ErrorCode errorCode)
		{
			lock (lockObj)
			{
				if (!cancelled)
				{
					CommsCallback cb = commsCallback;
					this.asyncOperation.Post(delegate(object state)
					{
						cb.PacketSent(handler, errorCode);
					}, null);
				}
			}
		}

		protected void OnSendProgress(CommsHandler handler, int value)
		{
			lock (lockObj)
			{
				if (!cancelled)
				{
					CommsCallback cb = commsCallback;
					this.asyncOperation.Post(delegate(object state)
					{
						cb.SendProgress(handler, value);
					}, null);
				}
			}
		}

		protected void OnReceiveProgress(CommsHandler handler, int value)
		{
			lock (lockObj)
			{
				if (!cancelled)
				{
					CommsCallback cb = commsCallback;
					this.asyncOperation.Post(delegate(object state)
					{
						cb.ReceiveProgress(handler, value);
					}, null);
				}
			}
		}

		/// <summary>
		/// Unlike the other notifiers this one ignores cancelled, so Complete is still delivered
		/// after Shutdown cancels a worker.
		/// </summary>
		protected void OnComplete(CommsHandler handler, ErrorCode errorCode)
		{
			lock (lockObj)
			{
				CommsCallback cb = commsCallback;
				this.asyncOperation.Post(delegate(object state)
				{
					cb.Complete(handler, errorCode);
				}, null);
			}
		}

		public bool IsBusy
		{
			get
			{
				bool isBusy;
				lock (lockObj)
				{
					// True from the moment a starter creates the thread until the worker's final
					// lock block clears it.
					isBusy = thread != null;
				}
				return isBusy;
			}
		}

		public bool IsCancelled
		{
			get
			{
				bool res;
				lock (lockObj)
				{
					res = cancelled;
				}
				return res;
			}
		}

		public bool IsShutdown
		{
			get
			{
				bool res;
				lock (lockObj)
				{
					res = shutdown;
				}
				return res;
			}
		}

		/// <summary>
		/// Validates the CRC of a complete frame, then unstuffs and deserializes its payload. The
		/// footer always takes six bytes after the payload, so payloadEnd is where the CRC begins;
		/// for a 14-byte frame it is 8, and the CRC sits at 8 and 9 unless a stuffing DLE precedes
		/// either byte.
		/// </summary>
		protected ErrorCode ProcessPacket(byte[] buffer, int length, out Packet packet)
		{
			int payloadEnd = length - FOOTER_LENGTH;
			int index = payloadEnd;

			packet = null;

			//CRC16
			if (buffer[index] == DLE)
			{
				index++;
			}
			byte CRC16_High = buffer[index++];
			if (buffer[index] == DLE)
			{
				index++;
			}
			byte CRC16_Low = buffer[index];

			// The CRC is computed over the first payloadEnd bytes, still stuffed, matching Send,
			// which computes it before adding the CRC and end bytes.
			CRC16 calculatedCRC = new CRC16();

			//format is  DLE | STX | LEN | LEN COMPLEMENT | PACKET TYPE | DATA | DLE | CRC_H | DLE | CRC_L | DLE | ETX
			calculatedCRC.CalculateCRC16(buffer, (short)payloadEnd);

			ErrorCode errorCode;
			if ((calculatedCRC.CRC16_High == CRC16_High) && (calculatedCRC.CRC16_Low == CRC16_Low))
			{
				// The length occupies bytes 2 and 3, so the packet identifier starts at byte 4,
				// after a stuffing DLE if the identifier equals DLE.
				index = 4;
				if (buffer[index] == DLE)
				{
					index++;
				}
				PacketIdentifier identifier = new PacketIdentifier();
				//packet type
				identifier.value = buffer[index++];

				Type type;
				Dictionary<byte, Type> packetDictionary;
				// An unknown type returns UNKNOWN_PACKET_TYPE and a known type with an
				// unregistered version returns UNKNOWN_VERSION, both before any data is read.
				if (typeDictionary.TryGetValue((PacketType)identifier.type, out packetDictionary))
				{
					if (!packetDictionary.TryGetValue(identifier.version, out type))
					{
						return ErrorCode.UNKNOWN_VERSION;
					}
				}
				else
				{
					return ErrorCode.UNKNOWN_PACKET_TYPE;
				}

				byte[] dataBuffer;
				int dataIndex;
				//process the data while removing the DLEs inserted for byte-stuffing
				dataIndex = 0;
				dataBuffer = new byte[length];
				while (index < payloadEnd)
				{
					if (buffer[index] == DLE)
					{
						index++;
					}

					// A stuffing DLE as the last payload byte leaves nothing to copy, so the frame
					// is BAD_DATA.
					if (index >= payloadEnd)
					{
						return ErrorCode.BAD_DATA;
					}

					dataBuffer[dataIndex++] = buffer[index++];
				}

				//deserialize the data
				try
				{
					// Deserialization failures other than ArgumentOutOfRangeException propagate
					// out of the worker thread.
					packet = ConversionUtil.DeserializeBin(dataBuffer, 0, dataIndex, type);
					errorCode = ErrorCode.NONE;
				}
				catch (ArgumentOutOfRangeException)
				{
					errorCode = ErrorCode.BAD_DATA;
				}
			}
			else
			{
				return ErrorCode.BAD_CRC;
			}

			return errorCode;
		}

		/// <summary>
		/// Waits up to RESPONSE_WAIT for one frame and hands it to ProcessPacket. Bytes before DLE
		/// STX are ignored, and a new DLE STX restarts the frame. Cancellation returns NONE with a
		/// null packet, which callers tell apart by checking IsCancelled.
		/// </summary>
		protected ErrorCode Receive(out Packet packet)
		{
			packet = null;

			byte[] buffer = new byte[PACKET_LENGTH];
			int count = 0;
			int length = 0;

			//for detecting <DLE><STX> and <DLE><DLE>
			byte lastByte = 0;

			// The deadline is set once, so the whole frame, not just its first byte, must arrive
			// within 12 seconds.
			DateTime receiveEnd = DateTime.Now.AddMilliseconds(RESPONSE_WAIT);
			bool receiving = false;
			byte bt = 0;

			do
			{
				if (IsCancelled)
				{
					return ErrorCode.NONE;
				}

				// Once a frame has started, any failed read ends the receive with COMMS_ERROR.
				// Before that, failed reads just keep polling until the deadline.
				if (commsFramework.ReceiveData(out bt))
				{
					if (bt == STX && lastByte == DLE)
					{
						//detect the start of the packet
						buffer[0] = DLE;
						buffer[1] = STX;
						count = 2;
						length = 0;
						receiving = true;
					}
					else if (receiving)
					{
						// A frame longer than the buffer is BAD_DATA, like a late end.
						if (count == buffer.Length)
						{
							return ErrorCode.BAD_DATA;
						}
						buffer[count++] = bt;
						//packet length
						if (count <= 4)
						{
							// The length is byte 2, unless byte 2 is DLE; then byte 3 is its
							// stuffed copy, and the length is taken there. Example: a 16-byte
							// frame sends DLE DLE in bytes 2 and 3, so length becomes 16 at count
							// 4.
							if ((count == 3 && bt != DLE) || (count == 4 && lastByte == DLE))
							{
								length = bt;
							}
						}
						else if (count <= length)
						{
							// Progress is the share of the announced length received; at count 7
							// of a 14-byte frame it reports 50.
							OnReceiveProgress(this, (count * 100) / length);

							//detect the end of the packet
							if (lastByte == DLE && bt == ETX)
							{
								// DLE ETX must be exactly the last byte that the length announces.
								// An earlier end, or a byte beyond the length, is BAD_DATA.
								if (count == length)
								{
									return ProcessPacket(buffer, count, out packet);
								}
								else
								{
									return ErrorCode.BAD_DATA;
								}
							}
						}
						else
						{
							return ErrorCode.BAD_DATA;
						}
					}
					// Inside or outside a frame, a DLE DLE pair is stuffing. The second DLE is
					// masked so it cannot combine with a following STX or ETX into a false start
					// or end.
					if (bt == DLE && lastByte == DLE)
					{
						//byte stuffing
						//the next byte should not be treated as DLE
						bt = byte.MaxValue;
					}
					// lastByte feeds the start, end and stuffing checks on the next byte.
					lastByte = bt;
				}
				else if (receiving)
				{
					// only terminate if the packet has already started, keep looking for the starting sequence
					return ErrorCode.COMMS_ERROR;
				}
			}
			while (DateTime.Now <= receiveEnd);

			return ErrorCode.COMMS_ERROR;
		}

		/// <summary>
		/// Builds one frame from a packet identifier and raw payload, drains stale input, then
		/// writes the frame byte by byte with progress. Layout: DLE STX, total length, length
		/// stuffing slot, identifier, stuffed data, stuffed CRC, zero padding, DLE ETX. Returns
		/// TOO_MUCH_DATA when the stuffed payload would leave less than the six footer bytes in the
		/// 254-byte buffer.
		/// </summary>
		protected ErrorCode Send(PacketIdentifier packetID, byte[] data)
		{
			byte[] buffer = new byte[PACKET_LENGTH];
			buffer[0] = DLE; //DLE
			buffer[1] = STX;  //STX

			// Bytes 2 and 3 are left for the length, which is known only after the data has been
			// stuffed.
			Int16 index = 4;
			if (packetID.value == DLE)
			{
				buffer[index++] = DLE; //byte-stuffing
			}
			buffer[index++] = packetID.value;

			//package is DLE(1) STX(1) LEN(1) DLE(1) PACKET_TYPE (1) DATA LEN DLE(1) CRC(2) DLE(1) ETX(1) 
			foreach (byte bt in data)
			{
				if (bt == DLE)
				{
					if (index >= (PACKET_LENGTH - FOOTER_LENGTH))
					{
						return ErrorCode.TOO_MUCH_DATA;
					}
					buffer[index++] = DLE; //byte-stuffing
				}

				if (index >= (PACKET_LENGTH - FOOTER_LENGTH))
				{
					return ErrorCode.TOO_MUCH_DATA;
				}
				buffer[index++] = bt;
			}

			//the length of the total packet
			byte tempLength = (byte)(index + FOOTER_LENGTH);
			buffer[2] = tempLength;
			// Byte 3 is DLE only to stuff a length equal to DLE; otherwise it is sent as 0, and
			// Receive ignores it.
			if (tempLength == DLE)
			{
				buffer[3] = DLE;
			}
			else
			{
				buffer[3] = 0;
			}

			CRC16 crcCalculator = new CRC16();
			crcCalculator.CalculateCRC16(buffer, index);

			if (crcCalculator.CRC16_High == DLE)
			{
				buffer[index++] = DLE; //byte-stuffing
			}
			buffer[index++] = crcCalculator.CRC16_High;

			if (crcCalculator.CRC16_Low == DLE)
			{
				buffer[index++] = DLE; //byte-stuffing
			}
			buffer[index++] = crcCalculator.CRC16_Low;

			//pad the remainder of the packet
			for (; index < tempLength - 2; index++)
			{
				buffer[index] = 0;
			}

			buffer[index++] = DLE;
			buffer[index++] = ETX;

			//clear the RX buffer for 4 seconds
			bool firstCheck = true;
			DateTime start = DateTime.Now;
			DateTime end = start.AddSeconds(4);
			byte rxByte = 0;

			// Discards incoming bytes so a stale reply is not taken as the answer to this frame.
			// The first failed read is allowed; the loop ends at the next failed read or after
			// four seconds of steady input.
			while (System.DateTime.Now < end)
			{
				//rx will stay true so long as it receives bytes even for 4 seconds.
				if (!commsFramework.ReceiveData(out rxByte) && !firstCheck)
				{
					break;
				}
				firstCheck = false;
			}

			OnSendProgress(this, 0);
			for (int i = 0; i < index; i++)
			{
				// A cancel stops the write part-way but still returns NONE; callers check
				// IsCancelled right after Send.
				if (IsCancelled)
				{
					break;
				}

				if (commsFramework.SendData(buffer[i]))
				{
					OnSendProgress(this, ((i + 1) * 100) / index);
				}
				else
				{
					return ErrorCode.COMMS_ERROR;
				}
			}

			return ErrorCode.NONE;
		}

		/// <summary>
		/// Worker for RequestPacket: for each type, sends an empty request (request flag 1, version
		/// 0) and waits for the matching reply. It stops at the first error, and the last error
		/// code is what Complete reports.
		/// </summary>
		protected void RequestThreadStart(object obj)
		{
			ErrorCode errorCode = ErrorCode.NONE;
			PacketType[] packetTypes = (PacketType[])obj;

			foreach (PacketType type in packetTypes)
			{
				if (IsCancelled)
				{
					break;
				}

				PacketIdentifier packetID = new PacketIdentifier();
				packetID.type = (byte)type;
				packetID.request = 1;
				packetID.version = 0;
				errorCode = Send(packetID, new byte[] { });
				OnPacketSent(this, errorCode);
				if (IsCancelled)
				{
					break;
				}

				if (errorCode == ErrorCode.NONE)
				{
					Packet packet;
					errorCode = Receive(out packet);

					if ((packet != null) && (errorCode == ErrorCode.NONE))
					{
						// A Command reply to a request means the device answered with an error
						// rather than the requested data.
						if (packet.type == PacketType.Command)
						{
							errorCode = ErrorCode.ERROR_RESPONSE;
						}
						else if (packet.type != type)
						{
							//wrong packet
							packet = null;
							errorCode = ErrorCode.UNEXPECTED_TYPE;
						}
					}

					OnPacketReceived(this, packet, errorCode);
				}

				if (errorCode != ErrorCode.NONE)
				{
					break;
				}
			}

			// Complete is posted and the busy state cleared in one locked step, so a new starter
			// cannot run between them.
			lock (lockObj)
			{
				OnComplete(this, errorCode);
				thread = null;
				commsCallback = null;
			}
		}

		/// <summary>
		/// Returns false without side effects when busy. It throws after Shutdown or if the link
		/// has been closed. Notifications reach commsCallback in the context captured by the
		/// constructor.
		/// </summary>
		public bool RequestPacket(PacketType[] packetTypes, CommsCallback commsCallback)
		{
			lock (lockObj)
			{
				if (thread != null)
				{
					return false;
				}
				if (shutdown)
				{
					throw new System.InvalidOperationException("This CommsHandler has been shutdown");
				}
				if (!this.commsFramework.IsOpen())
				{
					throw new System.InvalidOperationException("The CommunicationsFramework has been closed");
				}

				this.commsCallback = commsCallback;
				cancelled = false;
				thread = new Thread(RequestThreadStart);
				thread.Start(packetTypes);
				return true;
			}
		}

		/// <summary>
		/// Worker for SendPackets: serializes and sends each packet in turn. The device must echo a
		/// packet of the same type whose serialized bytes equal what was sent; a mismatch gives
		/// FAILED_VALIDATION, and the first error stops the loop.
		/// </summary>
		protected void SendThreadStart(object obj)
		{
			ErrorCode errorCode = ErrorCode.NONE;
			Packet[] packets = (Packet[])obj;

			foreach (Packet packet in packets)
			{
				if (IsCancelled)
				{
					break;
				}

				byte[] data = ConversionUtil.SerializeBin(packet);
				PacketIdentifier packetID = new PacketIdentifier();
				packetID.type = (byte)packet.type;
				packetID.request = 0;
				packetID.version = packet.version;
				errorCode = Send(packetID, data);
				OnPacketSent(this, errorCode);
				if (IsCancelled)
				{
					break;
				}

				if (errorCode == ErrorCode.NONE)
				{
					Packet response;
					errorCode = Receive(out response);

					if ((response != null) && (errorCode == ErrorCode.NONE))
					{
						if (response.type == PacketType.Command)
						{
							errorCode = ErrorCode.ERROR_RESPONSE;
						}
						else if (response.type != packet.type)
						{
							//wrong packet
							response = null;
							errorCode = ErrorCode.UNEXPECTED_TYPE;
						}
						else
						{
							byte[] responseData = ConversionUtil.SerializeBin(response);

							//validate the information sent against the response
							if (!responseData.SequenceEqual(data))
							{
								errorCode = ErrorCode.FAILED_VALIDATION;
							}
						}
					}

					OnPacketReceived(this, response, errorCode);
				}

				if (errorCode != ErrorCode.NONE)
				{
					break;
				}
			}

			lock (lockObj)
			{
				OnComplete(this, errorCode);
				thread = null;
				commsCallback = null;
			}
		}

		public bool SendPackets(Packet[] packets, CommsCallback commsCallback)
		{
			lock (lockObj)
			{
				if (thread != null)
				{
					return false;
				}
				if (shutdown)
				{
					throw new System.InvalidOperationException("This CommsHandler has been shutdown");
				}
				if (!this.commsFramework.IsOpen())
				{
					throw new System.InvalidOperationException("The CommunicationsFramework has been closed");
				}

				this.commsCallback = commsCallback;
				cancelled = false;
				thread = new Thread(SendThreadStart);
				thread.Start(packets);
				return true;
			}
		}

		/// <summary>
		/// Worker for SendCommand: sends one Command packet with the code and argument. Only a
		/// Command reply is accepted, and a reply carrying CommandCode.ERROR becomes
		/// ERROR_RESPONSE.
		/// </summary>
		protected void CommandThreadStart(object obj)
		{
			Tuple<CommandCode, UInt16> payload = (Tuple<CommandCode, UInt16>)obj;
			Command command = new Command();
			command.commandCode = payload.Item1;
			command.arg = payload.Item2;

			byte[] data = ConversionUtil.SerializeBin(command);
			PacketIdentifier packetID = new PacketIdentifier();
			packetID.type = (byte)command.type;
			packetID.request = 0;
			packetID.version = command.version;
			ErrorCode errorCode = Send(packetID, data);
			OnPacketSent(this, errorCode);

			if (!IsCancelled)
			{
				if (errorCode == ErrorCode.NONE)
				{
					Packet response;
					errorCode = Receive(out response);

					if ((response != null) && (errorCode == ErrorCode.NONE))
					{
						if (response.type == PacketType.Command)
						{
							command = (Command)response;
							if (command.commandCode == CommandCode.ERROR)
							{
								errorCode = ErrorCode.ERROR_RESPONSE;
							}
						}
						else
						{
							response = null;
							errorCode = ErrorCode.UNEXPECTED_TYPE;
						}
					}

					OnPacketReceived(this, response, errorCode);
				}
			}

			lock (lockObj)
			{
				OnComplete(this, errorCode);
				thread = null;
				commsCallback = null;
			}
		}

		public bool SendCommand(CommandCode commandCode, UInt16 arg, CommsCallback commsCallback)
		{
			lock (lockObj)
			{
				if (thread != null)
				{
					return false;
				}
				if (shutdown)
				{
					throw new System.InvalidOperationException("This CommsHandler has been shutdown");
				}
				if (!this.commsFramework.IsOpen())
				{
					throw new System.InvalidOperationException("The CommunicationsFramework has been closed");
				}

				this.commsCallback = commsCallback;
				cancelled = false;
				thread = new Thread(CommandThreadStart);
				thread.Start(Tuple.Create(commandCode, arg));
				return true;
			}
		}

		/// <summary>
		/// Worker for SendTime: sends a SetTime packet and waits for no reply. The time is
		/// milliseconds since 1970-01-01, taken from the DateTime as given. Earlier times are
		/// clamped to 0; for example 1970-01-01 00:00:01 gives 1000.
		/// </summary>
		protected void TimeThreadStart(object obj)
		{
			DateTime time = (DateTime)obj;
			SetTime packet = new SetTime();
			DateTime epoch = new DateTime(1970, 1, 1);
			if (time < epoch)
			{
				time = epoch;
			}
			TimeSpan diff = time - epoch;
			packet.time = (UInt64)(diff.TotalMilliseconds);
			byte[] data = ConversionUtil.SerializeBin(packet);
			PacketIdentifier packetID = new PacketIdentifier();
			packetID.type = (byte)packet.type;
			packetID.request = 0;
			packetID.version = packet.version;
			ErrorCode errorCode = Send(packetID, data);
			OnPacketSent(this, errorCode);

			lock (lockObj)
			{
				OnComplete(this, errorCode);
				thread = null;
				commsCallback = null;
			}
		}

		public bool SendTime(DateTime time, CommsCallback commsCallback)
		{
			lock (lockObj)
			{
				if (thread != null)
				{
					return false;
				}
				if (shutdown)
				{
					throw new System.InvalidOperationException("This CommsHandler has been shutdown");
				}
				if (!this.commsFramework.IsOpen())
				{
					throw new System.InvalidOperationException("The CommunicationsFramework has been closed");
				}

				this.commsCallback = commsCallback;
				cancelled = false;
				thread = new Thread(TimeThreadStart);
				thread.Start(time);
				return true;
			}
		}

		/// <summary>
		/// Worker for WriteFirmware. It asks for confirmation if the image touches the information
		/// region, reads SysInfo to check the model, then reflashes through the MSP BSL on the
		/// given port. The main link is disconnected during flashing and reconnected afterwards.
		/// </summary>
		protected void FirmwareThreadStart(object obj)
		{
			Tuple<FWRegion[], string, Progress> payload = (Tuple<FWRegion[], string, Progress>)obj;
			FWRegion[] fwRegion = payload.Item1;
			string port = payload.Item2;
			Progress writeProgress = payload.Item3;

			bool infoRegion = false;
			foreach (FWRegion region in fwRegion)
			{
				// Overlap test of the half-open ranges: a region at 0x1000 with 0x100 bytes ends
				// at 0x1100, which is past 0x10C0 and starts before 0x1100, so it counts.
				if (region.StartAddr < (INFO_ADDRESS + INFO_LENGTH) && (region.StartAddr + region.Data.Length) > INFO_ADDRESS)
				{
					infoRegion = true;
					// The dialog is shown from the worker thread and blocks it until answered.
					MessageBoxResult answer = MessageBox.Show("This firmware contains recovery information. It can only be used on the device that it targets. Loading this firmware on the wrong device may cause instability issues. Please confirm that this is the firmware you want to load. Do you want to continue?", "Flash recovery firmware", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
					if (answer == MessageBoxResult.No)
					{
						lock (lockObj)
						{
							OnComplete(this, ErrorCode.CANCELLED);
							thread = null;
							commsCallback = null;
						}
						return;
					}
					break;
				}
			}

			ErrorCode errorCode = ErrorCode.NONE;
			SysInfo sysInfo = null;
			if (!IsCancelled)
			{
				PacketIdentifier packetID = new PacketIdentifier();
				packetID.type = (byte)PacketType.SysInfo;
				packetID.request = 1;
				packetID.version = 0;
				errorCode = Send(packetID, new byte[] { });
				OnPacketSent(this, errorCode);

				if (!IsCancelled)
				{
					if (errorCode == ErrorCode.NONE)
					{
						Packet packet;
						errorCode = Receive(out packet);

						if ((packet != null) && (errorCode == ErrorCode.NONE))
						{
							if (packet.type == PacketType.Command)
							{
								errorCode = ErrorCode.ERROR_RESPONSE;
							}
							else if (packet.type != PacketType.SysInfo)
							{
								//wrong packet
								packet = null;
								errorCode = ErrorCode.UNEXPECTED_TYPE;
							}
							else
							{
								sysInfo = (SysInfo)packet;

								//make sure that the model types match
								foreach (FWRegion region in fwRegion)
								{
									//verify that its loading the right kind of firmware
									if (region.StartAddr <= TYPE_ADDRESS && (region.StartAddr + region.Data.Length) > TYPE_ADDRESS)
									{
										string fwType = Encoding.ASCII.GetString(region.Data, (int)(TYPE_ADDRESS - region.StartAddr), 1) + "V";

										if (fwType != sysInfo.modelType)
										{
											errorCode = ErrorCode.DIFFERENT_TYPE;
											MessageBox.Show("This firmware can not be loaded onto the device.\nThis firmware is for " + fwType + " models but the device is a " + sysInfo.modelType + " model.", "Different model type", MessageBoxButton.OK, MessageBoxImage.Error);
											break;
										}
									}
								}
							}
						}

						OnPacketReceived(this, packet, errorCode);
					}
				}
			}

			if (!IsCancelled)
			{
				// The information-region path runs after any SysInfo outcome except
				// DIFFERENT_TYPE. It mass-erases and calls Init with a null password, and its
				// result replaces any earlier error code.
				if (infoRegion && errorCode != ErrorCode.DIFFERENT_TYPE)
				{
					//always target a special bootloader firmware upgrade if the information region is being overwritten. its not a valid fw typically.
					commsFramework.Disconnect();
					BSL bsl = new BSL();
					int bslError = bsl.Connect(port, true, false);
					if (bslError == Error.NONE)
					{
						bslError = bsl.MassErase();
					}
					if (bslError == Error.NONE)
					{
						bslError = bsl.Init(null);
					}
					if (bslError == Error.NONE)
					{
						bslError = bsl.Write(fwRegion, true, writeProgress);
					}

					if (bslError == Error.NONE)
					{
						errorCode = ErrorCode.NONE;
					}
					else
					{
						errorCode = ErrorCode.FIRMWARE_ERROR;
					}

					bsl.Close();
					commsFramework.Connect();

					// On OSX, need to switch ports, and it's not going to be instant. Sleep to give it time to do so.
					System.Threading.Thread.Sleep(500);
				}
				else if (errorCode == ErrorCode.NONE && sysInfo != null)
				{
					//the default loader password
					byte[] password = null;

					// A version such as "V1.13" yields major 1 and minor 13. Major 0 and 1.0 to
					// 1.12 are rejected as old. 1.13 and 1.14 use stored passwords. Any other
					// version, or text not matching the pattern, leaves the password null, so it
					// is asked from the device.
					Match match = Regex.Match(sysInfo.fwVersion, @"^V(\d+)\.(\d+)$");

					if (match.Success)
					{
						int major = Convert.ToInt32(match.Groups[1].Value);
						int minor = Convert.ToInt32(match.Groups[2].Value);
						if (major <= 0)
						{
							errorCode = ErrorCode.OLD_FIRMWARE;
						}
						else if (major == 1)
						{
							if (minor == 13)
							{
								password = PASSWORD_1_13;
							}
							else if (minor == 14)
							{
								password = PASSWORD_1_14;
							}
							else if (minor <= 12)
							{
								errorCode = ErrorCode.OLD_FIRMWARE;
							}
						}

						if (errorCode == ErrorCode.OLD_FIRMWARE)
						{
							MessageBox.Show("The device is loaded with old firmware(" + sysInfo.fwVersion + ") and can not be updated.");
						}
					}

					// The Password packet from the device provides the BSL password when no stored
					// one applies.
					if (!IsCancelled && errorCode == ErrorCode.NONE && password == null)
					{
						//there is no easy way to query the BSL password so ask.
						PacketIdentifier packetID = new PacketIdentifier();
						packetID.type = (byte)PacketType.Password;
						packetID.request = 1;
						packetID.version = 0;
						errorCode = Send(packetID, new byte[] { });
						OnPacketSent(this, errorCode);

						if (!IsCancelled)
						{
							if (errorCode == ErrorCode.NONE)
							{
								Packet packet;
								errorCode = Receive(out packet);

								if ((packet != null) && (errorCode == ErrorCode.NONE))
								{
									if (packet.type == PacketType.Command)
									{
										errorCode = ErrorCode.ERROR_RESPONSE;
									}
									else if (packet.type != PacketType.Password)
									{
										//wrong packet
										packet = null;
										errorCode = ErrorCode.UNEXPECTED_TYPE;
									}
									else
									{
										Password passwordPacket = (Password)packet;
										password = passwordPacket.password;
									}

								}

								OnPacketReceived(this, packet, errorCode);
							}
						}
					}

					// Unlike the information-region path, this one unlocks with the password and
					// erases a section instead of the whole device.
					if (!IsCancelled && errorCode == ErrorCode.NONE && password != null)
					{
						commsFramework.Disconnect();
						BSL bsl = new BSL();
						int bslError = bsl.Connect(port, true, false);
						if (bslError == Error.NONE)
						{
							bslError = bsl.Init(password);
						}
						if (bslError == Error.NONE)
						{
							bslError = bsl.EraseSection(0x8000);
						}
						if (bslError == Error.NONE)
						{
							bslError = bsl.Write(fwRegion, true, writeProgress);
						}

						if (bslError != Error.NONE)
						{
							errorCode = ErrorCode.FIRMWARE_ERROR;
						}

						bsl.Close();
						commsFramework.Connect();

						// On OSX, need to switch ports, and it's not going to be instant. Sleep to give it time to do so.
						System.Threading.Thread.Sleep(500);
					}
				}
			}

			lock (lockObj)
			{
				OnComplete(this, errorCode);
				thread = null;
				commsCallback = null;
			}
		}

		public bool WriteFirmware(FWRegion[] fwRegion, string port, CommsCallback commsCallback, Progress writeProgress)
		{
			lock (lockObj)
			{
				if (thread != null)
				{
					return false;
				}
				if (shutdown)
				{
					throw new System.InvalidOperationException("This CommsHandler has been shutdown");
				}
				if (!this.commsFramework.IsOpen())
				{
					throw new System.InvalidOperationException("The CommunicationsFramework has been closed");
				}

				this.commsCallback = commsCallback;
				cancelled = false;
				thread = new Thread(FirmwareThreadStart);
				Tuple<FWRegion[], string, Progress> payload = new Tuple<FWRegion[], string, Progress>(fwRegion, port, writeProgress);
				thread.Start(payload);
				return true;
			}
		}

		/// <summary>
		/// Idempotent. It marks the handler shut down and cancels any running worker. It waits up
		/// to 100 seconds for the worker, then disconnects the link and completes the
		/// AsyncOperation, so no later posts are expected.
		/// </summary>
		public void Shutdown()
		{
			Thread thread = null;

			lock (lockObj)
			{
				if (shutdown)
				{
					//already shutdown
					return;
				}

				if (this.thread != null)
				{
					cancelled = true;
					// The thread is copied under the lock because the worker sets this.thread to
					// null when it finishes.
					thread = this.thread;
				}
				shutdown = true;
			}

			if (thread != null)
			{
				thread.Join(100000);
			}

			commsFramework.Disconnect();
			this.asyncOperation.OperationCompleted();
		}
	}
}
