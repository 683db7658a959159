// Writes a .cmt firmware file through the BSL: load, connect, mass erase, init, write, verify, close.
//   dotnet run --project examples/MSPBSL -- PORT FILE.cmt
using System;
using System.Linq;
using System.Reflection;
using MSPBSL;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: PORT FILE.cmt");
    return 2;
}

// Searches the public static fields of Error for the one whose value equals the code and returns
// its name; First throws InvalidOperationException when no field has that value.
static string Name(int error) =>
    typeof(Error).GetFields(BindingFlags.Public | BindingFlags.Static).First(f => (int)f.GetValue(null) == error).Name;

// LoadFile gives null for a file it cannot read as .cmt; both the message and the early exit check
// that.
FWRegion[] regions = FirmwareFile.GetInstance("cmt").LoadFile(args[1]);
Console.WriteLine(regions == null ? "load: not a .cmt file" : $"load: {regions.Length} regions, {regions.Sum(r => r.Data.Length)} bytes");
if (regions == null)
    return 1;

BSL bsl = new BSL();
int error = bsl.Connect(args[0], false, false);
Console.WriteLine("connect: " + Name(error));
// Each step runs only while error is still Error.NONE, so the first failure skips every later step
// except Close and sets the exit code to 1.
if (error == Error.NONE)
{
    error = bsl.MassErase();
    Console.WriteLine("mass erase: " + Name(error));
}
if (error == Error.NONE)
{
    error = bsl.Init(null);
    Console.WriteLine("init: " + Name(error));
}
if (error == Error.NONE)
{
    error = bsl.Write(regions, true, (done, total) => Console.Write($"\rwrite: {done}/{total} bytes"));
    Console.WriteLine("\rwrite: " + Name(error) + "                ");
}
// Each region is checked from its StartAddr over its whole Data, and the loop stops at the first
// region that fails.
for (int i = 0; error == Error.NONE && i < regions.Length; i++)
{
    error = bsl.Verify(regions[i].StartAddr, regions[i].Data, 0, regions[i].Data.Length, null);
    Console.WriteLine($"verify @{regions[i].StartAddr:X4}: " + Name(error));
}
bsl.Close();
Console.WriteLine("close");
return error == Error.NONE ? 0 : 1;
