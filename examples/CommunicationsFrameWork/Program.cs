// Sends commands over one link and uploads a data file, then disconnects.
//   dotnet run --project examples/CommunicationsFrameWork -- LINK TARGET [COMMAND...] [--upload FILE]
// LINK TARGET is one of: serial PORT [--autobaud], transfer PORT, socket PORT, bluetooth ADDRESS.
using System;
using System.Collections.Generic;
using System.Linq;
using CommStudio.Connections;
using CommunicationsFrameWork;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: serial PORT [--autobaud] | transfer PORT | socket PORT | bluetooth ADDRESS, then [COMMAND...] [--upload FILE]");
    return 2;
}
// Everything after LINK TARGET is a command. --autobaud is removed from wherever it appears, and
// the result of Remove becomes the flag.
List<string> commands = args.Skip(2).ToList();
bool autoBaud = commands.Remove("--autobaud");
string upload = null;
// --upload and the argument after it are both removed, so the file name is never sent as a
// command.
int option = commands.IndexOf("--upload");
if (option >= 0)
{
    upload = commands[option + 1];
    commands.RemoveRange(option, 2);
}

CommunicationsFramework link;
switch (args[0])
{
    case "serial":
    case "transfer":
        // serial and transfer share one SerialOptions: 9600 baud, 8 data bits, no parity, one stop
        // bit, with every flow control, DTR and RTS off. The links take no constructor arguments
        // and get their port from the shared Settings.
        Settings.PortOptions = new SerialOptions(args[1], 9600, Parity.None, 8, CommStopBits.One, false, false, false, false, false, false);
        link = args[0] == "serial" ? new SerialCommunicationsFramework() : new TransferCommunicationsFramework();
        break;
    case "socket":
        // ushort.Parse throws on a port that is not a whole number from 0 to 65535.
        Settings.SocketOptions.IPPort = ushort.Parse(args[1]);
        link = new SocketCommunicationsFramework();
        break;
    case "bluetooth":
        Settings.BluetoothOptions.BtAddress = args[1];
        BluetoothCommunicationsFramework bluetooth = new BluetoothCommunicationsFramework();
        // Only the Bluetooth link gets EnableBluetooth, and it gets it before Connect.
        bluetooth.EnableBluetooth();
        link = bluetooth;
        break;
    default:
        Console.Error.WriteLine("unknown link " + args[0]);
        return 2;
}
// The handlers are attached before Connect, so anything Connect raises is printed too.
link.AutoBaud = autoBaud;
link.Status += text => Console.WriteLine("status: " + text);
link.Message += text => Console.WriteLine("message: " + text);
link.Progress += (max, value) => Console.WriteLine("progress: " + value + "/" + max);

if (!link.Connect())
{
    Console.WriteLine("connect: " + link.ErrorMessage);
    return 1;
}
foreach (string command in commands)
{
    string reply;
    string[] param;
    // A carriage return is added to each command before sending. A failure prints ErrorMessage,
    // and the loop goes on with the next command.
    if (link.SendCommandGetReply(command + "\r", out reply, out param))
        Console.WriteLine(command + " -> " + reply + " [" + string.Join(", ", param) + "]");
    else
        Console.WriteLine(command + " -> " + link.ErrorMessage);
}
if (upload != null)
{
    // The upload reads its file name from DataFileNameHex, so the name must be set before
    // DataFileUpLoader is called.
    link.DataFileNameHex = upload;
    if (!link.DataFileUpLoader())
        Console.WriteLine("upload: " + link.ErrorMessage);
}
link.Disconnect();
// The exit code is 0 even when a command or the upload failed; only usage and connect errors
// return non-zero.
return 0;
