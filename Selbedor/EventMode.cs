/*
 * Three event modes, numbered 0 to 2 in declaration order.
 */
namespace Selbedor {
	public enum EventMode {
		DISABLE,
		LOG,
		L0G_AND_RELAY,
	}
}
