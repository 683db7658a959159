/*
 * Declares the connection kinds and the error codes that the Bluetooth framework stores in
 * ErrorCode alongside its true or false results.
 */
namespace CommunicationsFrameWork
{
    /// <summary>
    /// Values are fixed explicitly and stored as a byte; the Bluetooth framework sets Bluetooth in
    /// its constructor.
    /// </summary>
    public enum EnumConnectionType : byte
	{
		Serial = 0,
		Bluetooth = 1,
		Socket = 2,
        Transfer = 3,
        DotNetSerial = 4
	};

    /// <summary>
    /// Members have no explicit values, so each takes its position counting from 0, with OK as 0;
    /// inserting or reordering members changes the numbers of all those after it.
    /// WARNING_BLUETOOTH_ALREADY_CONNECTED is set alongside a true result from Connect.
    /// </summary>
    public enum ErrorType : byte
    {
        OK,
        WARNING_COM_PORT_ALREADY_OPEN,
        WARNING_BLUETOOTH_ALREADY_CONNECTED,

        ERROR_BLUETOOTH_CLIENT_NOT_INITIALIZED,
        ERROR_BLUETOOTH_ADDRESS_NOT_SET,
        ERROR_UNABLE_TO_FIND_BLUETOOTH_DEVICES,
        ERROR_UNABLE_TO_CONNECT_TO_BLUETOOTH_DEVICE,

        ERROR_FRAMEWORK_NOT_INITIALIZED,
        ERROR_UNABLE_TO_START_THREAD,
        ERROR_INVALID_REPLY_FORMAT,

        ERROR_INVALID_TCP_IP_ADDRESS_OR_PORT_SPECIFIED,
        ERROR_UNABLE_TO_OPEN_SOCKET_CONNECTION,
        ERROR_UNABLE_TO_SEND_SOCKET_FRAME,
        ERROR_RECEIVE_SOCKET_FRAME_UNKNOWN,
        ERROR_RECEIVE_SOCKET_FRAME_TIMEOUT,
        ERROR_RECEIVE_SOCKET_FRAME_INVALID,
        ERROR_RECEIVE_SOCKET_FRAME_MAX_LENGTH_EXCEEDED,
        ERROR_RECEIVE_SOCKET_FRAME_BAD_CRC,
        ERROR_RECEIVE_SOCKET_FRAME_NAK,

        ERROR_COM_PORT_CLOSED,
        ERROR_COM_PORT_ALREADY_IN_USE,
        ERROR_COM_PORT_INVALID,
        ERROR_COM_PORT_UNABLE_TO_OPEN,
        ERROR_COM_PORT_UNKNOWN,

        ERROR_SEND_DATA_UNKNOWN,
        ERROR_SEND_DATA_TIMEOUT,
        ERROR_SEND_DATA_INVALID,
        ERROR_RECEIVE_DATA_UNKNOWN,
        ERROR_RECEIVE_DATA_TIMEOUT,
        ERROR_RECEIVE_DATA_INVALID,
        ERROR_RECEIVE_DATA_CHECKSUM_ERROR,
        ERROR_RECEIVE_DATA_MAX_LENGTH_EXCEEDED,
        ERROR_SEND_ECHO_ON_COMMAND_TIMEOUT,
        ERROR_SEND_ECHO_ON_COMMAND_INCORRECT,

        ERROR_USER_CANCEL,

        ERROR_CONTROLLER_ERROR_MESSAGE,

        ERROR_UNABLE_TO_PRELOAD_FIRMWARE_HEX_FILE,
        ERROR_UNABLE_TO_PRELOAD_ASCII_DATA_FILE,
        ERROR_UNABLE_TO_PRELOAD_BINARY_DATA_FILE,

        ERROR_HP_CURRENT_LIMIT_EXCEEDED,
        ERROR_HP_UNABLE_TO_SET_CURRENT_LIMIT,
        ERROR_HP_UNABLE_TO_SET_PWR_STATE,
        ERROR_HP_UNABLE_TO_SET_COIL_DIR,

        ERROR_TOOL_NOT_FOUND,

        ERROR_UNKNOWN_COMMAND
    };
}
