/*
 * Carries the framework's command protocol over a Bluetooth serial-port link. Connect takes the
 * peer address from Settings.BluetoothOptions.BtAddress and opens a BluetoothClient to it on the
 * ServiceID GUID. Disconnect closes the link, powers the primary radio off and drops the client,
 * so the next Connect enables the radio and builds a new client. SendCommand flushes pending
 * input, writes the text and checks the echoed line, and SendCommandGetReply then reads a
 * '#'...'@' framed, CRC16-checked reply. Reads poll the socket one byte at a time against a
 * deadline that restarts with every byte, and failures are reported through ErrorCode and
 * ErrorMessage.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using InTheHand.Net.Sockets;
using InTheHand.Net.Bluetooth;
using InTheHand.Net;

namespace CommunicationsFrameWork
{
	public class BluetoothCommunicationsFramework : CommunicationsFramework
	{
		/// <summary>
		/// Scales ReceiveTimeOut into the receive deadline and, when ReceiveTimeOut is under 100,
		/// into the per-read socket timeout: ReceiveTimeOut 50 gives 100 ms reads and a 100 ms
		/// deadline, while 1000 gives 200 ms reads and a 2000 ms deadline.
		/// </summary>
		private const int DELAY_FACTOR = 2;

		/// <summary>
		/// Connect overwrites this with the address parsed from the settings, so assigning Address
		/// alone does not choose the device Connect dials.
		/// </summary>
		private BluetoothAddress _btAddr = null;
		private NetworkStream _btStream = null;
		private BluetoothClient _btClient = null;

		/// <summary>
		/// Defaults to the serial-port profile; Connect pairs it with the address to form the
		/// endpoint.
		/// </summary>
		private Guid _btService = BluetoothService.SerialPort;

		/// <summary>
		/// Lines of the data file, each ending in a carriage return; only the first _numLines
		/// entries are sent, and the array grows by doubling and never shrinks.
		/// </summary>
		private string[] _textToUpload;
		private int _numLines = 0;

		public BluetoothAddress Address
		{
			get { return _btAddr; }
			set { _btAddr = value; }
		}

		public Guid ServiceID
		{
			get { return _btService; }
			set { _btService = value; }
		}

		/// <summary>
		/// Only creates the client and leaves the radio as it is; Connect enables the radio only
		/// when the client is missing, as it is after Disconnect.
		/// </summary>
		public BluetoothCommunicationsFramework()
		{
			ConnectionType = EnumConnectionType.Bluetooth;
			_textToUpload = new string[512];

			InitBluetoothClient();
		}

		/// <summary>
		/// Reports whether the client's socket is bound, which is false once Disconnect or Dispose
		/// has released the client.
		/// </summary>
		public override bool IsOpen()
		{
			if (_btClient == null || _btClient.Client == null)
				return false;
            return _btClient.Client.IsBound;
		}

		/// <summary>
		/// Disconnect already powers off the radio and releases the client and stream, so the two
		/// calls that follow have nothing left to do.
		/// </summary>
		public override void Dispose()
		{
			Disconnect();
			DisableBluetooth();
			DisposeBluetooth();

			base.Dispose();
		}

		/// <summary>
		/// Always powers the radio off, releases the client so that the next Connect builds a
		/// fresh one, and reports success, even when nothing was connected.
		/// </summary>
		public override bool Disconnect()
		{
			if ((_btClient != null) && (_btClient.Connected))
			{
				if (StatusEvent != null)
					StatusEvent("Disconnecting from Bluetooth Client ...");

				_btClient.Close();
			}

			DisableBluetooth();
			DisposeBluetooth();

			ErrorCode = ErrorType.OK;
			ErrorMessage = "";

			return true;
		}

		/// <summary>
		/// Writes the address, or an empty string when none is set, and the service GUID into the
		/// shared settings that Connect reads the address from.
		/// </summary>
		private void SetBluetoothOptions()
		{
			if (_btAddr == null)
				Settings.BluetoothOptions.BtAddress = "";
			else
                Settings.BluetoothOptions.BtAddress = _btAddr.ToString();

			Settings.BluetoothOptions.GUID = _btService.ToString();
		}

		/// <summary>
		/// Keeps an existing client, so repeated calls reuse one instance; the error fields are set
		/// only on the failure branch and are left alone on success.
		/// </summary>
		private bool InitBluetoothClient()
		{
			if (_btClient == null)
				_btClient = new BluetoothClient();
			if (_btClient == null)
			{
				ErrorCode = ErrorType.ERROR_BLUETOOTH_CLIENT_NOT_INITIALIZED;
				ErrorMessage = "The Bluetooth client cannot be initialized!";

				return false;
			}

			return true;
		}

		/// <summary>
		/// Powers a switched-off primary radio up as discoverable but leaves any other mode as it
		/// is; with no radio present, only the client is ensured.
		/// </summary>
		public void EnableBluetooth()
		{
			{
                BluetoothRadio myRadio = BluetoothRadio.PrimaryRadio;
				if (myRadio != null)
				{
					if (myRadio.Mode == RadioMode.PowerOff)
						myRadio.Mode = RadioMode.Discoverable;
				}
			}

			InitBluetoothClient();
		}

		/// <summary>
		/// Switches the primary radio itself off, not just this connection's client, whenever it is
		/// in any mode other than off.
		/// </summary>
		public void DisableBluetooth()
		{
            BluetoothRadio myRadio = BluetoothRadio.PrimaryRadio;
			if (myRadio != null)
			{
                if (myRadio.Mode != RadioMode.PowerOff)
                    BluetoothRadio.PrimaryRadio.Mode = RadioMode.PowerOff;
			}
		}

		/// <summary>
		/// Nulls both fields after releasing them, so later calls see no client and EnableBluetooth
		/// or Connect builds a new one.
		/// </summary>
		public void DisposeBluetooth()
		{
			if (_btClient != null)
			{
				_btClient.Dispose();

				_btClient = null;
			}

			if (_btStream != null)
			{
				_btStream.Close();
				_btStream = null;
			}
		}

		/// <summary>
		/// Returns an empty array, not null, when there is no client or discovery throws, with the
		/// reason in the error fields; a successful search leaves those fields as they were.
		/// </summary>
		public BluetoothDeviceInfo[] SearchBluetoothDevices(ushort maxDevices)
		{
			BluetoothDeviceInfo[] btDevices = new BluetoothDeviceInfo[0];

			if (_btClient != null)
			{
				try
				{
					btDevices = _btClient.DiscoverDevices(maxDevices);
				}
				catch (Exception ex)
				{
					ErrorCode = ErrorType.ERROR_UNABLE_TO_FIND_BLUETOOTH_DEVICES;
					ErrorMessage = "Error discovering Bluetooth devices!\n\nException : " + ex.Message;
				}
			}
			else
			{
				ErrorCode = ErrorType.ERROR_BLUETOOTH_CLIENT_NOT_INITIALIZED;
				ErrorMessage = "Bluetooth Client has not been initialized!";
			}

			return btDevices;
		}

		/// <summary>
		/// Succeeds at once with a warning when already connected to the address in the settings;
		/// otherwise it opens a new link and gets its stream.
		/// </summary>
		public override bool Connect()
		{
			bool bOK = false;

			// After Disconnect the radio is off and there is no client.
			if (_btClient == null)
				EnableBluetooth();

			// A missing or unparsable address ends the call here before any connection attempt.
			bOK = BluetoothAddress.TryParse(Settings.BluetoothOptions.BtAddress, out _btAddr);
			if (!bOK || _btAddr == null)
			{
				ErrorCode = ErrorType.ERROR_BLUETOOTH_ADDRESS_NOT_SET;
				ErrorMessage = "Bluetooth Address has not been set!";

				return false;
			}

            if (_btClient.Connected)
			{
				// A live link to another device is dropped and the client rebuilt, so the attempt
				// below goes to the new address; a connected client with no remote endpoint counts
				// as already connected to the right device.
				if ((_btClient.RemoteEndPoint != null) && !_btClient.RemoteEndPoint.Address.Equals(_btAddr))
				{
					DisposeBluetooth();
					EnableBluetooth();
				}
				else
				{
					ErrorCode = ErrorType.WARNING_BLUETOOTH_ALREADY_CONNECTED;
					ErrorMessage = "";

					return true;
				}
			}

			try
			{
				if (StatusEvent != null)
					StatusEvent("Connecting to Bluetooth Client ...");

				BluetoothEndPoint end = new BluetoothEndPoint(_btAddr, _btService);
				BluetoothDeviceInfo dev = new BluetoothDeviceInfo(_btAddr);

				_btClient.Connect(end);

				do
				{
				} while (!_btClient.Connected);

				// The send and receive methods use _btClient.Client directly; the stream is kept
				// only so DisposeBluetooth can close it.
				_btStream = _btClient.GetStream();

				ErrorCode = ErrorType.OK;
				ErrorMessage = "";
				bOK = true;
			}
			catch (Exception ex)
			{
				// Any exception from building the endpoint, connecting or getting the stream
				// becomes a false result with its text appended to the message.
				ErrorCode = ErrorType.ERROR_UNABLE_TO_CONNECT_TO_BLUETOOTH_DEVICE;
				ErrorMessage = "Error connecting to Bluetooth Device!\n\nException : " + ex.Message;
				bOK = false;
			}

			return bOK;
		}

		/// <summary>
		/// Drops pending bytes one at a time until a 200 ms read times out or reads nothing, so
		/// stale bytes are not taken as the next echo. When nothing is pending this costs about
		/// 200 ms.
		/// </summary>
		private void FlushBuffer()
		{
			byte[] b = new byte[1];

			do
			{
				System.Threading.Thread.Sleep(1);
				try
				{
					_btClient.Client.ReceiveTimeout = 200;
					// An empty read means the peer has closed the link, so nothing is pending.
					if (_btClient.Client.Receive(b, 0, 1, SocketFlags.None) == 0)
						break;
				}
				catch (System.Net.Sockets.SocketException)
				{
					break;
				}
			} while (true);
		}

		/// <summary>
		/// Sends cmd with echo checking, then reads one more line as the reply. That line must pass
		/// IsValidLine, must not be an ERROR: report, and must begin with the command's first word.
		/// For cmd "GET 3" and a validated reply "GET 3,7", param becomes ["GET","3","7"];
		/// neighbouring separators yield empty entries.
		/// </summary>
		public override bool SendCommandGetReply(string cmd, out string reply, out string[] param)
		{
			param = null;

			bool bOK = SendCommand(cmd);
			if (!bOK)
			{
				reply = "";
				return false;
			}

			bOK = ReceiveLine(out reply);
			if (!bOK)
			{
				return false;
			}

			bool chksumError = false;

			// IsValidLine replaces reply with the frame's text stripped of '#', so the checks
			// below see only the message.
			bOK = IsValidLine(ref reply, ref chksumError);
			if (!bOK)
			{
				if (chksumError)
				{
					ErrorCode = ErrorType.ERROR_RECEIVE_DATA_CHECKSUM_ERROR;
					ErrorMessage = "Receive data checksum error.";
					return false;
				}

				ErrorCode = ErrorType.ERROR_RECEIVE_DATA_INVALID;
				ErrorMessage = "Received data is invalid.";
				return false;
			}

			// Checked after validation, so a controller error must itself arrive in a valid frame;
			// its text after the prefix becomes ErrorMessage.
			if (reply.StartsWith("ERROR:"))
			{
				ErrorCode = ErrorType.ERROR_CONTROLLER_ERROR_MESSAGE;
				ErrorMessage = reply.Substring(6);
				return false;
			}

			string cmdOnly = cmd;
			int sIdx = cmd.IndexOf(" ");
			if (sIdx != -1)
				cmdOnly = cmd.Substring(0, sIdx);

			// This comparison is case-sensitive, unlike the echo check in SendCommand.
			if (!reply.StartsWith(cmdOnly.Trim()))
			{
				ErrorCode = ErrorType.ERROR_RECEIVE_DATA_INVALID;
				ErrorMessage = "Received data is invalid.";
				return false;
			}

			char[] parse = { ' ', ',', ':' };
			param = reply.Split(parse);

			ErrorCode = ErrorType.OK;
			ErrorMessage = "";

			return true;
		}

		public override bool SendCommand(string cmd)
		{
			return SendCommand(cmd, true);
		}

		/// <summary>
		/// With echoCmd, the peer must send back a line whose uppercased, trimmed text starts with
		/// the command uppercased and without control characters: "ver\r" expects "VER", so an echo
		/// "ver 1.0" passes and "VE" fails.
		/// </summary>
		public override bool SendCommand(string cmd, bool echoCmd)
		{
			FlushBuffer();

			bool bOK = SendData(cmd);
			if (!bOK)
			{
				return false;
			}

			if (echoCmd)
			{
				string reply;

				bOK = ReceiveLine(out reply);
				if (!bOK)
				{
					// A timeout with nothing read means no echo came, and a timeout after part of
					// a line means a truncated echo; other receive failures keep ReceiveLine's
					// code.
					if (ErrorCode == ErrorType.ERROR_RECEIVE_SOCKET_FRAME_TIMEOUT)
					{
						if (reply.Length == 0)
						{
							ErrorCode = ErrorType.ERROR_SEND_ECHO_ON_COMMAND_TIMEOUT;
							ErrorMessage = "Send echo on command timed out.";
						}
						else
						{
							ErrorCode = ErrorType.ERROR_SEND_ECHO_ON_COMMAND_INCORRECT;
							ErrorMessage = "Send echo on command incorrect.";
						}
					}

					return false;
				}

				string rep = reply.ToUpper().Trim();

				if (!rep.StartsWith(TrimNonPrintables(cmd.ToUpper())))
				{
					ErrorCode = ErrorType.ERROR_SEND_ECHO_ON_COMMAND_INCORRECT;
					ErrorMessage = "Send echo on command incorrect.";
					return false;
				}
			}

			ErrorCode = ErrorType.OK;
			ErrorMessage = "";

			return true;
		}

		public override bool SendData(string data)
		{
			if (String.IsNullOrEmpty(data))
			{
				ErrorCode = ErrorType.ERROR_SEND_DATA_INVALID;
				ErrorMessage = "Send Data - Data is invalid.";
				return false;
			}

			char[] cArr = data.ToCharArray();
			if (cArr.Length <= 0)
			{
				ErrorCode = ErrorType.ERROR_SEND_DATA_INVALID;
				ErrorMessage = "Send Data - Data is invalid.";
				return false;
			}

			byte[] bArr = new byte[cArr.Length];

			// Each character keeps only its low byte: 'é' (U+00E9) goes out as 0xE9 and U+20AC as
			// 0xAC. Nothing is appended, so any line ending must already be in data.
			for (int i = 0; i < cArr.Length; i++)
			{
				bArr[i] = (byte)cArr[i];
			}

			try
			{
				// The send timeout is refreshed from SendTimeOut before every send, so a change
				// takes effect on the next call.
				_btClient.Client.SendTimeout = SendTimeOut;
				_btClient.Client.Send(bArr, 0, bArr.Length, SocketFlags.None);
			}
			catch (System.Net.Sockets.SocketException ex)
			{
				ErrorCode = ErrorType.ERROR_UNABLE_TO_SEND_SOCKET_FRAME;
				ErrorMessage = "Send Data - Unable to send Bluetooth frame.\n" + ex.Message;
				return false;
			}
			catch (TimeoutException)
			{
				ErrorCode = ErrorType.ERROR_SEND_DATA_TIMEOUT;
				ErrorMessage = "Send Data - Operation timed out.";
				return false;
			}
			catch (Exception)
			{
				ErrorCode = ErrorType.ERROR_SEND_DATA_UNKNOWN;
				ErrorMessage = "Send Data - Unknown error.";
				return false;
			}

			ErrorCode = ErrorType.OK;
			ErrorMessage = "";

			return true;
		}

		public override bool SendData(byte[] data, int offset, int count)
		{
			// Invalid arguments set only ErrorCode and leave ErrorMessage as it was.
			if (data == null || data.Length <= 0 || offset < 0 || count <= 0)
			{
				ErrorCode = ErrorType.ERROR_SEND_DATA_INVALID;
				return false;
			}

			try
			{
				_btClient.Client.SendTimeout = SendTimeOut;
				_btClient.Client.Send(data, offset, count, SocketFlags.None);
			}
			catch (System.Net.Sockets.SocketException ex)
			{
				ErrorCode = ErrorType.ERROR_UNABLE_TO_SEND_SOCKET_FRAME;
				ErrorMessage = "Send Data - Unable to send Bluetooth frame.\n" + ex.Message;
				return false;
			}
			catch (TimeoutException)
			{
				ErrorCode = ErrorType.ERROR_SEND_DATA_TIMEOUT;
				ErrorMessage = "Send Data - Operation timed out.";
				return false;
			}
			catch (Exception)
			{
				ErrorCode = ErrorType.ERROR_SEND_DATA_UNKNOWN;
				ErrorMessage = "Send Data - Unknown error.";
				return false;
			}

			ErrorCode = ErrorType.OK;
			ErrorMessage = "";

			return true;
		}

		public override bool SendData(byte data)
		{
			byte[] bArray = new byte[1];
			bArray[0] = data;

			return SendData(bArray, 0, 1);
		}

		/// <summary>
		/// Reads one byte per socket call, with a 10 ms sleep before each, until a carriage return,
		/// and returns the line with all control characters removed. The deadline restarts after
		/// every byte, so ReceiveTimeOut limits the silence between bytes rather than the whole
		/// line. On failure, data keeps the raw bytes read so far, which SendCommand uses to tell a
		/// missing echo from a partial one.
		/// </summary>
		public override bool ReceiveLine(out string data)
		{
			int i_bytesRead = 0;
			byte[] b = new byte[1];
			data = "";
			int readTimeOut;

			if (ReceiveTimeOut >= 100)
				readTimeOut = 200;
			else
				readTimeOut = ReceiveTimeOut * DELAY_FACTOR;

			DateTime endTime = DateTime.Now.AddMilliseconds(ReceiveTimeOut * DELAY_FACTOR);
			int length = 0;
			do
			{
				System.Threading.Thread.Sleep(10);
				try
				{
					_btClient.Client.ReceiveTimeout = readTimeOut;
					i_bytesRead = _btClient.Client.Receive(b, 0, 1, SocketFlags.None);
				}
				catch (SocketException ex)
				{
					// A timed-out read before the deadline just loops again; continue skips the
					// Cancel check, which runs only after a read that returned.
					if (ex.SocketErrorCode == SocketError.TimedOut || ex.SocketErrorCode == SocketError.WouldBlock)
					{
						i_bytesRead = 0;
						if (DateTime.Now > endTime)
						{
							ErrorCode = ErrorType.ERROR_RECEIVE_SOCKET_FRAME_TIMEOUT;
							return false;
						}
						continue;
					}
					else
					{
						ErrorCode = ErrorType.ERROR_RECEIVE_SOCKET_FRAME_UNKNOWN;
						return false;
					}
				}

				if (Cancel)
				{
					ErrorCode = ErrorType.ERROR_USER_CANCEL;
					return false;
				}

				if (i_bytesRead == 1)
				{
					endTime = DateTime.Now.AddMilliseconds(ReceiveTimeOut * DELAY_FACTOR);

					// Each byte becomes the char with the same code, 0x00 to 0xFF.
					data += (char)b[0];

					length++;
					// The count is checked before the carriage-return test, so a line whose bytes,
					// including the CR, reach MAX_REPLY_LENGTH fails instead of returning.
					if (length >= MAX_REPLY_LENGTH)
					{
						ErrorCode = ErrorType.ERROR_RECEIVE_SOCKET_FRAME_MAX_LENGTH_EXCEEDED;
						return false;
					}

					if (b[0] == 13)
						break;
				}
				else if (DateTime.Now > endTime)
				{
					// A link closed by the peer gives empty reads, not a timeout exception.
					ErrorCode = ErrorType.ERROR_RECEIVE_SOCKET_FRAME_TIMEOUT;
					return false;
				}
			} while (true);

			data = TrimNonPrintables(data);

			ErrorCode = ErrorType.OK;
			ErrorMessage = "";

			return true;
		}

		/// <summary>
		/// Returns at the first byte that is printable or above 0x7F, dropping control bytes before
		/// it. For CR, LF, 'A' it yields "A" and 0x41, while a lone 0x85 yields an empty string and
		/// 0x85, because char.IsControl treats 0x85 as a control character. Unlike the other reads,
		/// it sleeps after each read rather than before.
		/// </summary>
		public override bool ReceiveChar(out string datastr, out byte databyte)
		{
			int i_bytesRead = 0;
			byte[] b = new byte[1];
			datastr = "";
			databyte = 0;
			int readTimeOut;

			if (ReceiveTimeOut >= 100)
				readTimeOut = 200;
			else
				readTimeOut = ReceiveTimeOut * DELAY_FACTOR;

			DateTime endTime = DateTime.Now.AddMilliseconds(ReceiveTimeOut * DELAY_FACTOR);
			int length = 0;
			do
			{
				try
				{
					_btClient.Client.ReceiveTimeout = readTimeOut;
					i_bytesRead = _btClient.Client.Receive(b, 0, 1, SocketFlags.None);
				}
				catch (SocketException ex)
				{
					if (ex.SocketErrorCode == SocketError.TimedOut || ex.SocketErrorCode == SocketError.WouldBlock)
					{
						i_bytesRead = 0;
						if (DateTime.Now > endTime)
						{
							ErrorCode = ErrorType.ERROR_RECEIVE_SOCKET_FRAME_TIMEOUT;
							return false;
						}
						continue;
					}
					else
					{
						ErrorCode = ErrorType.ERROR_RECEIVE_SOCKET_FRAME_UNKNOWN;
						return false;
					}
				}

				if (Cancel)
				{
					ErrorCode = ErrorType.ERROR_USER_CANCEL;
					return false;
				}

				if (i_bytesRead == 1)
				{
					endTime = DateTime.Now.AddMilliseconds(ReceiveTimeOut * DELAY_FACTOR);

					databyte = b[0];
					datastr += (char)b[0];

					length++;
					if (length >= MAX_REPLY_LENGTH)
					{
						ErrorCode = ErrorType.ERROR_RECEIVE_SOCKET_FRAME_MAX_LENGTH_EXCEEDED;
						return false;
					}

					datastr = TrimNonPrintables(datastr);
					if (datastr != "" || databyte > 0x7F)
						break;
				}
				else if (DateTime.Now > endTime)
				{
					// A link closed by the peer gives empty reads, not a timeout exception.
					ErrorCode = ErrorType.ERROR_RECEIVE_SOCKET_FRAME_TIMEOUT;
					return false;
				}

				System.Threading.Thread.Sleep(10);
			} while (true);

			ErrorCode = ErrorType.OK;
			ErrorMessage = "";

			return true;
		}

		/// <summary>
		/// Reads until '&gt;' and returns everything up to and including it with control characters
		/// removed, so output printed before the prompt comes back in front of it: "OK\r\n&gt;"
		/// becomes "OK&gt;".
		/// </summary>
		public override bool ReceivePrompt(out string data)
		{
			int i_bytesRead = 0;
			byte[] b = new byte[1];
			data = "";
			int readTimeOut;

			if (ReceiveTimeOut >= 100)
				readTimeOut = 200;
			else
				readTimeOut = ReceiveTimeOut * DELAY_FACTOR;

			DateTime endTime = DateTime.Now.AddMilliseconds(ReceiveTimeOut * DELAY_FACTOR);
			int length = 0;
			do
			{
				System.Threading.Thread.Sleep(10);
				try
				{
					_btClient.Client.ReceiveTimeout = readTimeOut;
					i_bytesRead = _btClient.Client.Receive(b, 0, 1, SocketFlags.None);
				}
				catch (SocketException ex)
				{
					if (ex.SocketErrorCode == SocketError.TimedOut || ex.SocketErrorCode == SocketError.WouldBlock)
					{
						i_bytesRead = 0;
						if (DateTime.Now > endTime)
						{
							ErrorCode = ErrorType.ERROR_RECEIVE_SOCKET_FRAME_TIMEOUT;
							return false;
						}
						continue;
					}
					else
					{
						ErrorCode = ErrorType.ERROR_RECEIVE_SOCKET_FRAME_UNKNOWN;
						return false;
					}
				}

				if (Cancel)
				{
					ErrorCode = ErrorType.ERROR_USER_CANCEL;
					return false;
				}

				if (i_bytesRead == 1)
				{
					endTime = DateTime.Now.AddMilliseconds(ReceiveTimeOut * DELAY_FACTOR);

					data += (char)b[0];

					length++;
					if (length >= MAX_REPLY_LENGTH)
					{
						ErrorCode = ErrorType.ERROR_RECEIVE_SOCKET_FRAME_MAX_LENGTH_EXCEEDED;
						return false;
					}

					if (b[0] == 0x3E)
						break;
				}
				else if (DateTime.Now > endTime)
				{
					// A link closed by the peer gives empty reads, not a timeout exception.
					ErrorCode = ErrorType.ERROR_RECEIVE_SOCKET_FRAME_TIMEOUT;
					return false;
				}
			} while (true);

			data = TrimNonPrintables(data);

			ErrorCode = ErrorType.OK;
			ErrorMessage = "";

			return true;
		}

		/// <summary>
		/// Loads the data file, then sends each line as an echoed command, retrying a failed send
		/// once, and waits for the prompt before the next line. A second send failure aborts the
		/// upload, but the prompt read's result does not. An empty file sends nothing and reports
		/// success.
		/// </summary>
		public override bool DataFileUpLoader()
		{
			bool bOK = FillUpLoadArray();
			if( !bOK )
			{
				ErrorCode = ErrorType.ERROR_UNABLE_TO_PRELOAD_ASCII_DATA_FILE;
				return false;
			}

			if (StatusEvent != null)
				StatusEvent("Uploading Data File ...");

			int i = 0;
			string reply;

			for( i = 0; i < _numLines; i++ )
			{
				if (MessageEvent != null)
					MessageEvent(TrimNonPrintables(_textToUpload[i]));

				bOK = SendCommand(_textToUpload[i]);
				if (!bOK)
				{
					bOK = SendCommand(_textToUpload[i]);
					if (!bOK)
					{
						if (StatusEvent != null)
							StatusEvent("Data File Upload Failure");

						if (ProgressEvent != null)
							ProgressEvent(1, 0);

						return false;
					}
				}

				reply = "";
				bOK = ReceivePrompt(out reply);
				reply = TrimNonPrintables(reply);
				// A reply beginning with the prompt is not reported; anything else, such as text
				// printed before the prompt, goes to MessageEvent.
				if (reply.Length > 0)
				{
					if (!reply.StartsWith(">"))
						if (MessageEvent != null)
							MessageEvent(reply);
				}

				// i counts from 0, so the last per-line report is (_numLines, _numLines - 1); the
				// (1, 0) calls mark both the end and the failure path.
				if (ProgressEvent != null)
					ProgressEvent(_numLines, i);
			}

			if (ProgressEvent != null)
				ProgressEvent(1, 0);

			if (StatusEvent != null)
				StatusEvent("Data File Upload Successful");

			return true;
		}

		/// <summary>
		/// Drops every character that char.IsControl reports, which covers CR, LF, tab and 0x80 to
		/// 0x9F but keeps spaces: "OK\r\n" becomes "OK".
		/// </summary>
		private string TrimNonPrintables(string str)
		{
			if (str.Length == 0)
				return str;

			string trimStr = "";

			for (int i = 0; i < str.Length; i++)
			{
				if (!char.IsControl(str, i))
					trimStr += str[i];
			}

			return trimStr;
		}

		/// <summary>
		/// Encoding.ASCII turns any character above 0x7F into '?', so the CRC is computed over that
		/// substitute.
		/// </summary>
		private byte[] StringToByte(string s)
		{
            byte[] bArray = Encoding.ASCII.GetBytes(s);
			return bArray;
		}

		/// <summary>
		/// Accepts a frame of '#', the message, '@' and four hex digits. It computes CRC16 over the
		/// text from '#' up to the marker, '#' included, and compares the result with the digits in
		/// uppercase X4 form, so lowercase digits fail. On success, reply becomes the message
		/// without '#'; text before '#' and after the digits is discarded.
		/// </summary>
		private bool IsValidLine(ref string reply, ref bool chksumErrorsFound)
		{
			chksumErrorsFound = false;

			int sIdx = reply.IndexOf("#", 0);
			if (sIdx == -1)
				return false;

			// Replies arriving through ReceiveLine have had tabs removed, so for them the '@'
			// search below is the one that matches.
			int eIdx = reply.IndexOf("\t@", sIdx);
			if (eIdx == -1)
			{
				eIdx = reply.IndexOf("@", sIdx);
				if (eIdx == -1)
					return false;
			}

			string message = reply.Substring(sIdx, eIdx - sIdx);

			// At least four characters must follow the marker: for "#OK@1234", eIdx is 3, so the
			// reply needs length 8 or more, and the checksum read is "1234".
			if (eIdx + 4 >= reply.Length)
				return false;

			string checksum = reply.Substring(eIdx + 1, 4);

			byte[] messageBytes;
			long calculatedSum;
			CRC16 crc16 = new CRC16();

			messageBytes = StringToByte(message);
			calculatedSum = crc16.CalculateCRC16(messageBytes, (short)messageBytes.Length);

			if (calculatedSum.ToString("X4") != checksum)
			{
				chksumErrorsFound = true;
				return false;
			}

			message = message.Remove(0, 1);
			reply = message;

			return true;
		}

		/// <summary>
		/// Reads DataFileNameHex line by line into _textToUpload, appending the carriage return
		/// that ReadLine strips, and sets _numLines. A file that cannot be opened gives false; an
		/// error while reading is not caught here, though the reader is still closed.
		/// </summary>
		private bool FillUpLoadArray()
		{
			StreamReader sr = null;
			String line = String.Empty;

			try
			{
			    sr = new StreamReader(new FileStream(DataFileNameHex, FileMode.Open, FileAccess.Read));
			}
			catch
			{
				return false;
			}

			if (sr != StreamReader.Null)
			{
				if (StatusEvent != null)
					StatusEvent("Loading Data File ...");

				int i = 0;

				// The first 512 slots are reset to a bare carriage return.
				for (int j = 0; j < 512; j++)
					_textToUpload[j] = "\r";

				try
				{
					while ((line = sr.ReadLine()) != null)
					{
						// A file longer than the array doubles it.
						if (i == _textToUpload.Length)
							Array.Resize(ref _textToUpload, i * 2);
						_textToUpload[i] = line + "\r";
						i++;
					}
				}
				finally
				{
					sr.Close();
				}

				_numLines = i;

				if (StatusEvent != null)
					StatusEvent("Data File Loaded OK (" + _numLines.ToString() + " Lines)");

				return true;
			}

			return false;
		}
	}
}
