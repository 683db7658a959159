using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;

/// <summary>
/// Two linked pseudo-terminals from socat. A is for the code under test; the device side opens B
/// and serves it on a background thread until Dispose.
/// </summary>
public sealed class SerialPair : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "pair-" + Guid.NewGuid().ToString("N"));
    private readonly Process socat;
    private SerialPort device;
    public readonly string A, B;

    public SerialPair()
    {
        Directory.CreateDirectory(dir);
        A = Path.Combine(dir, "a");
        B = Path.Combine(dir, "b");
        socat = Process.Start("socat", "pty,raw,echo=0,link=" + A + " pty,raw,echo=0,link=" + B);
        for (int i = 0; i < 100 && !(File.Exists(A) && File.Exists(B)); i++)
            Thread.Sleep(50);
    }

    /// <summary>Opens B and runs serve on its stream on a background thread.</summary>
    public SerialPort Serve(Parity parity, Action<Stream> serve)
    {
        device = new SerialPort(B, 9600, parity, 8, StopBits.One);
        device.Open();
        new Thread(() =>
        {
            try { serve(device.BaseStream); }
            catch (Exception) { } // the port was closed
        }) { IsBackground = true }.Start();
        return device;
    }

    public void Dispose()
    {
        if (device != null)
            device.Close();
        socat.Kill();
        socat.WaitForExit();
        Directory.Delete(dir, true);
    }
}
