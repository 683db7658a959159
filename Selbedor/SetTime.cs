/*
 * Carries a single value, a millisecond timestamp, as one packed 64-bit field of the set-time
 * packet.
 */
using System.Runtime.InteropServices;

namespace Selbedor
{
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public class SetTime : Packet
	{
		public PacketType type { get { return PacketType.SetTime; } }
		public byte version { get { return 1; } }

		/// <summary>Milliseconds since 1970-01-01.</summary>
		public ulong time;
	}
}
