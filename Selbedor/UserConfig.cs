/*
 * Describes the user packet as three nested parts in a fixed order: the low-output-voltage genset
 * event, the CAN communications settings and the charge set points. Each part is a sequential,
 * Pack = 1 class. Each has an empty constructor for filling field by field and a full constructor
 * that copies every argument in declaration order. The packet creates all three with their fields,
 * so none is null.
 */
using System.Runtime.InteropServices;

namespace Selbedor
{
	/// <summary>
	/// Settings that the user edits: the genset event, communications and charge set points.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public class UserConfig : Packet
	{
		public PacketType type { get { return PacketType.User; } }
		public byte version { get { return 1; } }

		public GensetEventParams lowOutVoltGenset = new GensetEventParams();
		public CommsConfig commsConfig = new CommsConfig();
		public SetPointsConfig setPointsConfig = new SetPointsConfig();
	}

	/// <summary>
	/// An event that starts a genset below threshold and stops it above reset, running it for at
	/// least minRunTime ms.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public class GensetEventParams : EventParams
	{
		public uint minRunTime;

		public GensetEventParams()
		{
		}

		/// <summary>
		/// mode, threshold, reset and delay go to the EventParams base constructor; only minRunTime
		/// is stored here, and the sequential layout places it after the base class's fields.
		/// </summary>
		public GensetEventParams(EventMode mode, float threshold, float reset, uint delay, uint minRunTime)
			: base(mode, threshold, reset, delay)
		{
			this.minRunTime = minRunTime;
		}
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public class CommsConfig
	{
		public ushort canEnabled;
		/// <summary>kbit/s</summary>
		public ushort canBitRate;
		public ushort canBaseId;
		public ushort slave;

		public CommsConfig()
		{
		}

		public CommsConfig(ushort canEnabled, ushort canBitRate, ushort canBaseId, ushort slave)
		{
			this.canEnabled = canEnabled;
			this.canBitRate = canBitRate;
			this.canBaseId = canBaseId;
			this.slave = slave;
		}
	}

	/// <summary>Voltages in V.</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public class SetPointsConfig
	{
		public float maxPvVoltage;
		public float vinLimit;
		public float floatVoltage;
		public float bulkVoltage;
		/// <summary>
		/// bulkEnabled is a uint among floats; both types take four bytes, so with Pack = 1 the
		/// fields follow one another without gaps.
		/// </summary>
		public uint bulkEnabled;
		public float bulkResetVoltage;
		public float tempCompensation;
		public float outVoltCutoff;

		public SetPointsConfig()
		{
		}

		public SetPointsConfig(float maxPvVoltage, float vinLimit, float floatVoltage, float bulkVoltage, uint bulkEnabled, float bulkResetVoltage, float tempCompensation, float outVoltCutoff)
		{
			this.maxPvVoltage = maxPvVoltage;
			this.vinLimit = vinLimit;
			this.floatVoltage = floatVoltage;
			this.bulkVoltage = bulkVoltage;
			this.bulkEnabled = bulkEnabled;
			this.bulkResetVoltage = bulkResetVoltage;
			this.tempCompensation = tempCompensation;
			this.outVoltCutoff = outVoltCutoff;
		}
	}
}
