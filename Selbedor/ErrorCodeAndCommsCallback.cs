/*
 * Defines the result codes used by packet handling, device control and editing, and the callback
 * interface through which a CommsHandler reports sent and received packets, send and receive
 * progress values and completion, with an ErrorCode attached where one applies.
 */
namespace Selbedor
{
	public enum ErrorCode {
		// general
		NONE,
		/// <summary>
		/// SUCCESS is an alias of NONE, both zero, so either name tests for no error.
		/// </summary>
		SUCCESS = NONE,
		UNKNOWN_PACKET_TYPE,
		UNKNOWN_VERSION,
		BAD_CRC,
		BAD_DATA,
		UNEXPECTED_TYPE,
		TOO_MUCH_DATA,

		// control-specific
		COMMS_ERROR,
		ERROR_RESPONSE,
		FAILED_VALIDATION,
		FIRMWARE_ERROR,
		OLD_FIRMWARE,

		// editor
		DIFFERENT_TYPE,

		// other
		CANCELLED,
	}

	public interface CommsCallback {
		void PacketSent(CommsHandler handler, ErrorCode errorCode);
		void PacketReceived(CommsHandler handler, Packet packet, ErrorCode errorCode);
		void SendProgress(CommsHandler handler, int value);
		void ReceiveProgress(CommsHandler handler, int value);
		void Complete(CommsHandler handler, ErrorCode errorCode);
	}
}
