/*
 * Command codes: RESET and ENABLE_OUTPUT are 0 and 1, the rest sit at 0xff00 and above.
 */
namespace Selbedor {
	public enum CommandCode {
		RESET = 0,
		ENABLE_OUTPUT,
		STARTUP = 0xff00,
		ERROR = 0xff01,
		UNKNOWN = 0xffff,
	}
}
