/*
 * Checks that Settings.Write stores serial, socket and terminal options in an INI file under the
 * common application data folder, and that Settings.Read brings them back. The in-memory values
 * are overwritten between the two calls, so the asserts can only pass if Read loaded them from
 * disk. The file is deleted before writing so an older file cannot supply the values.
 */
using System;
using System.IO;
using CommStudio.Connections;
using CommunicationsFrameWork;
using Xunit;

public class SettingsTests
{
    [Fact]
    public void WriteThenReadBringsTheWrittenValuesBackThroughTheIniFile()
    {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CommunicationSettings.ini");
        File.Delete(path);
        Settings.PortOptions = new SerialOptions("/dev/ttyX", 19200, Parity.EVENPARITY, 7, CommStopBits.One, false, false, true, false, true, false);
        Settings.SocketOptions.IPPort = 4321;
        Settings.TerminalOptions.AppendToSend = Settings.TerminalOptions.AppendType.AppendCRLF;
        Settings.TerminalOptions.LogFileName = "session.log";
        Settings.Write();

        // Every value differs from the written one, so each assert below proves that Read replaced
        // it.
        Settings.PortOptions = new SerialOptions("COM9", 9600, Parity.None, 8, CommStopBits.One, true, true, false, true, false, true);
        Settings.SocketOptions.IPPort = 1;
        Settings.TerminalOptions.AppendToSend = Settings.TerminalOptions.AppendType.AppendNothing;
        Settings.TerminalOptions.LogFileName = "other.log";
        Settings.Read();
        // The file is deleted before the asserts so a failing assert does not leave it behind for
        // the next run.
        File.Delete(path);

        Assert.Equal("/dev/ttyX", Settings.PortOptions.PortName);
        Assert.Equal(19200, Settings.PortOptions.BaudRate);
        Assert.Equal(Parity.EVENPARITY, Settings.PortOptions.Parity);
        Assert.Equal(7, Settings.PortOptions.DataBits);
        Assert.True(Settings.PortOptions.FlowControlXonXoff && Settings.PortOptions.EnableDtr);
        Assert.False(Settings.PortOptions.FlowControlDsrDtr || Settings.PortOptions.FlowControlCtsRts || Settings.PortOptions.FlowControlRs485 || Settings.PortOptions.EnableRts);
        Assert.Equal(4321, Settings.SocketOptions.IPPort);
        Assert.Equal(Settings.TerminalOptions.AppendType.AppendCRLF, Settings.TerminalOptions.AppendToSend);
        Assert.Equal("session.log", Settings.TerminalOptions.LogFileName);
    }
}
