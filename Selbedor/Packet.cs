/*
 * Defines packet types numbered 0 to 8, and the Packet interface, which exposes each packet's type
 * and version byte.
 */
namespace Selbedor {
	public enum PacketType
	{
		Telemetry = 0,
		Factory,
		User,
		Events,
		SysInfo,
		Command,
		Password,
		SetTime,
		Misc,
	}

	public interface Packet {
		PacketType type { get; }
		byte version { get; }
	}

	public enum ResponseErrorCode {
		PACKET_TYPE,
		VERSION,
	}
}
