/*
 * Describes the telemetry packet: a timestamp, a 32-bit event word, nine float measurements and a
 * tree of status bytes, all laid out in field order with Pack = 1. EventFlags stores only the raw
 * word and derives each named event as a 0-or-1 bit through Flag. The status classes are plain
 * byte fields grouped by area. Every nested object is created with its field, so none is null when
 * a packet is read into it.
 */
using System.Runtime.InteropServices;

namespace Selbedor
{
	/// <summary>
	/// Measurements and state that the device reports. Read-only on the device.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public class Telemetry : Packet
	{
		public PacketType type { get { return PacketType.Telemetry; } }
		public byte version { get { return 1; } }

		/// <summary>Milliseconds since 1970-01-01.</summary>
		public ulong time;
		public EventFlags eventFlags = new EventFlags();
		public float pvVoltage;
		public float pvCurrent;
		public float outputVoltage;
		public float outputCurrent;
		public float ocVoltage;
		public float outputCharge;
		public float pvPower;
		public float caseTemp;
		public TelemetryStatus status = new TelemetryStatus();
	}

	/// <summary>
	/// One bit per event that EventConfig and UserConfig configure, in their order from bit 0.
	/// Only value is stored; each event reads as 0 or 1.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public class EventFlags
	{
		/// <summary>
		/// The only field, so the raw word is all that EventFlags holds; every named event below
		/// reads from it.
		/// </summary>
		private uint flags;

		public uint value
		{
			get { return flags; }
			set { flags = value; }
		}

		/// <summary>
		/// Shifts the bit down and masks it, so each result is 0 or 1; for example, with flags =
		/// 0x5, Flag(0) = 1, Flag(1) = 0 and Flag(2) = 1. C# takes a uint shift count modulo 32.
		/// </summary>
		private uint Flag(int bit)
		{
			return (flags >> bit) & 1u;
		}

		/// <summary>
		/// Only bits 0 to 16 have a named property; bits 17 to 31 stay in value but nothing reads
		/// them by name.
		/// </summary>
		public uint lowOutVoltGenset { get { return Flag(0); } }
		public uint lowOutVoltWarn { get { return Flag(1); } }
		public uint lowOutVoltFault { get { return Flag(2); } }
		public uint highOutVoltFault { get { return Flag(3); } }
		public uint highOutCurrentFault { get { return Flag(4); } }
		public uint highDischargeCurrentFault { get { return Flag(5); } }
		public uint highBatteryTempFault { get { return Flag(6); } }
		public uint inputBreakerOpen { get { return Flag(7); } }
		public uint outputBreakerOpen { get { return Flag(8); } }
		public uint tempSensorFault { get { return Flag(9); } }
		public uint pvNegativeCurrentShutdown { get { return Flag(10); } }
		public uint pvHighCurrentShutdown { get { return Flag(11); } }
		public uint pvHighVoltShutdown { get { return Flag(12); } }
		public uint highOutCurrentShutdown { get { return Flag(13); } }
		public uint highOutVoltShutdown { get { return Flag(14); } }
		public uint logFull { get { return Flag(15); } }
		public uint solarPanelMissing { get { return Flag(16); } }
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public class TelemetryStatus
	{
		public ConfigStatus config = new ConfigStatus();
		public byte statistics;
		public byte flags;
		public byte telemetry;
		public byte communications;
		public byte flash;
		public ControlStatus control = new ControlStatus();
		public SafetyStatus safety = new SafetyStatus();
	}

	/// <summary>The CRC and check state of each stored configuration.</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public class ConfigStatus
	{
		public byte factoryCRC;
		public byte factoryCheck;
		public byte userCRC;
		public byte userCheck;
		public byte eventCRC;
		public byte eventCheck;
		/// <summary>
		/// miscCheck comes before miscCRC, the reverse order of the pairs above; with the
		/// sequential layout, this declaration order is the byte order.
		/// </summary>
		public byte miscCheck;
		public byte miscCRC;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public class ControlStatus
	{
		public byte isSlave;
		public byte usingBulk;
		public byte mode;
		public byte outputEnabled;
		public byte remoteShutdown;
		public byte smartShutdown;
		public byte autoOn;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public class SafetyStatus
	{
		public byte operation;
	}
}
