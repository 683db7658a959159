// Device stand-ins, one console program:
//   Devices bsl PORT [--version 1.30]             an MSP430 BSL target on a serial line
//   Devices controller PORT|tcp:PORT [--no-echo]  a text-command controller
using System;
using System.IO.Ports;
using System.Threading;
using Devices;

if (args.Length < 2 || (args[0] != "bsl" && args[0] != "controller"))
{
    Console.Error.WriteLine("usage: Devices bsl PORT [--version 1.30] | controller PORT|tcp:PORT [--no-echo]");
    return 2;
}
int option = Array.IndexOf(args, "--version");
if (args[0] == "bsl")
{
    ushort version = 0x0161;
    if (option > 0)
    {
        string[] parts = args[option + 1].Split('.');
        version = (ushort)(byte.Parse(parts[0]) << 8 | Convert.ToByte(parts[1], 16));
    }
    using SerialPort port = new SerialPort(args[1], 9600, Parity.Even, 8, StopBits.One);
    port.Open();
    Console.WriteLine("BSL target {0:X4} on {1}", version, args[1]);
    new BslTarget(version).Run(port.BaseStream);
    return 0;
}
Controller controller = new Controller(Array.IndexOf(args, "--no-echo") < 0);
if (args[1].StartsWith("tcp:"))
{
    controller.Listen(int.Parse(args[1].Substring(4)));
    Console.WriteLine("controller on 127.0.0.1:{0}", args[1].Substring(4));
    Thread.Sleep(Timeout.Infinite);
}
using (SerialPort port = new SerialPort(args[1], 9600, Parity.None, 8, StopBits.One))
{
    port.Open();
    Console.WriteLine("controller on {0}", args[1]);
    controller.Run(port.BaseStream);
}
return 0;
