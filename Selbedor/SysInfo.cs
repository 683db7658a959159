using System.Runtime.InteropServices;

namespace Selbedor
{
	/// <summary>
	/// Device information. modelType is the model letter followed by "V"; fwVersion reads like
	/// "V1.14".
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public class SysInfo : Packet
	{
		public PacketType type { get { return PacketType.SysInfo; } }
		public byte version { get { return 1; } }

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
		public string modelType;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
		public string fwVersion;
	}
}
