using System.Runtime.InteropServices;

namespace Selbedor
{
	/// <summary>The 32-byte password of the device's bootstrap loader.</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public class Password : Packet
	{
		public PacketType type { get { return PacketType.Password; } }
		public byte version { get { return 1; } }

		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
		public byte[] password = new byte[32];
	}
}
