/*
 * Holds the misc packet: two 0-or-1 switches stored as ushort and an output cutoff offset and
 * scale, laid out in field order with no padding.
 */
using System.Runtime.InteropServices;

namespace Selbedor
{
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public class MiscState : Packet
	{
		public PacketType type { get { return PacketType.Misc; } }
		public byte version { get { return 1; } }

		/// <summary>0 or 1.</summary>
		public ushort toggleSwitchMode;
		/// <summary>0 or 1.</summary>
		public ushort enableSmartShutdown;
		public float outVoltCutoffOffset;
		public float outVoltCutoffScale;
	}
}
