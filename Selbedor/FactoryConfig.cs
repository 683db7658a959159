/*
 * Holds the factory packet: a product ID and a serial number as fixed-length strings, eleven
 * Calibration scale and offset pairs, and three float constants, all laid out in declaration order
 * with no padding.
 */
using System.Runtime.InteropServices;

namespace Selbedor
{
	/// <summary>
	/// Identity and calibration set at the factory.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public class FactoryConfig : Packet
	{
		/// <summary>
		/// type and version are properties, not fields, so they take no space in the sequential
		/// layout; only the fields below do, in this order.
		/// </summary>
		public PacketType type { get { return PacketType.Factory; } }
		public byte version { get { return 1; } }

		/// <summary>
		/// ByValTStr with SizeConst keeps each string inline in a slot of fixed length, 8 here and
		/// 16 below, so the layout does not change with the string's length.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
		public string productID;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
		public string serialNumber;
		/// <summary>
		/// Each calibration is created with its field and starts with scale and offset 0, so none
		/// is null before the packet is filled.
		/// </summary>
		public Calibration outVoltAdcCal = new Calibration();
		public Calibration pvVoltAdcCal = new Calibration();
		public Calibration outCurrentAdcCal = new Calibration();
		public Calibration pvCurrentAdcCal = new Calibration();
		public Calibration mpptSamplePointDacCal = new Calibration();
		public Calibration pwmErrorMinusAdcCal = new Calibration();
		public Calibration rail12VoltAdcCal = new Calibration();
		public Calibration floatSetSenseAdcCal = new Calibration();
		public Calibration floatTrimDacCal = new Calibration();
		public Calibration tmpCmpSenseAdcCal = new Calibration();
		public Calibration vinLimDacCal = new Calibration();
		public float thermRinf;
		public float thermBeta;
		public float overCurrentSetPoint;
	}

	/// <summary>A linear calibration: a scale and an offset.</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public class Calibration
	{
		public float scale;
		public float offset;

		public Calibration()
		{
		}

		public Calibration(float scale, float offset)
		{
			this.scale = scale;
			this.offset = offset;
		}
	}
}
