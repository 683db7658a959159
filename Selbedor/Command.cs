using System.Runtime.InteropServices;

namespace Selbedor
{
	/// <summary>
	/// A command to the device, or its answer. ENABLE_OUTPUT takes arg 1 to enable and 0 to
	/// disable; an ERROR answer carries a ResponseErrorCode in arg.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public class Command : Packet
	{
		public PacketType type { get { return PacketType.Command; } }
		public byte version { get { return 1; } }

		public CommandCode commandCode;
		public ushort arg;
	}
}
