/*
 * Holds process-wide connection settings in static fields: one serial port option set and nested
 * classes for Bluetooth, socket, file and terminal options. Read loads them from
 * CommunicationSettings.ini in the common application data folder, passing each field's current
 * value as the default, so a missing file or key leaves that field unchanged; Write stores the
 * same keys back. Read and Write cover the port, socket, file and terminal sections, while
 * Bluetooth values stay only in memory. Because everything is static, every connection in the
 * process shares one copy.
 */
using System;
using System.IO;
using CommStudio.Connections;

namespace CommunicationsFrameWork
{
    public static class Settings
    {
        /// <summary>
        /// Starts as COM1, 57600 baud, no parity, 8 data bits and one stop bit; the remaining flags
        /// follow the SerialOptions constructor order.
        /// </summary>
        public static SerialOptions PortOptions = new SerialOptions("COM1", 57600, Parity.None, 8, CommStopBits.One, false, true, false, false, true, false);

        public class BluetoothOptions    
        {
            public static string GUID = "";
            public static string BtClientName = "";
            public static string BtAddress = "";
        }

        public class SocketOptions
        {
            public static string IPAddress = "127.0.0.1";
            public static UInt16 IPPort = 1001;
        }

        public class FileOptions
        {
            public static string FirmwareFile = "";
            /// <summary>Use S-2xxController property ScheduleFileName 
            /// to (Get and/or) Set the file name value not this one</summary>
            public static string ScheduleFile = "";
        }

        public class TerminalOptions
        {
            /// <summary>
            /// Line ending added to each sent line; persisted as its member name, e.g. AppendCR.
            /// </summary>
            public enum AppendType { AppendNothing, AppendCR, AppendLF, AppendCRLF };

            public static bool   HexOutput      = false;
            public static AppendType AppendToSend = AppendType.AppendCR;
            public static bool   LocalEcho      = true;
            public static bool   StayOnTop      = false;
            public static bool   FilterUseCase  = false;
            public static string LogFileName    = "terminal.log";
            public static bool   MonoFont       = true;
        }

        public static void Read()
        {
            // Get the folder path to any of the system settings folder (here it is the Application Data)
            string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            // Common application data is machine-wide, so every user on the machine shares this
            // one file.
            path = Path.Combine(path, "CommunicationSettings.ini");

            // Read user settings
            IniFile ini = new IniFile(path);

            // The ReadValue overload is chosen by each property's type, and the current value is
            // the fallback when the key is missing.
            PortOptions.PortName = ini.ReadValue("PortOptions", "PortName", PortOptions.PortName);

            PortOptions.BaudRate = ini.ReadValue("PortOptions", "BaudRate", PortOptions.BaudRate);
            PortOptions.DataBits = ini.ReadValue("PortOptions", "DataBits", PortOptions.DataBits);
            // Enum values are stored as names; Enum.Parse here is case-sensitive and throws on
            // unknown text, stopping Read with the earlier fields already updated.
            PortOptions.Parity = (Parity)Enum.Parse(typeof(Parity), ini.ReadValue("PortOptions", "Parity", PortOptions.Parity.ToString()));
            PortOptions.StopBits = (CommStopBits)Enum.Parse(typeof(CommStopBits), ini.ReadValue("PortOptions", "StopBits", PortOptions.StopBits.ToString()));

            PortOptions.EnableDtr = ini.ReadValue("PortOptions", "EnableDtr", PortOptions.EnableDtr);
            PortOptions.EnableRts = ini.ReadValue("PortOptions", "EnableRts", PortOptions.EnableRts);

            PortOptions.FlowControlDsrDtr = ini.ReadValue("PortOptions", "FlowControlDsrDtr", PortOptions.FlowControlDsrDtr);
            PortOptions.FlowControlCtsRts = ini.ReadValue("PortOptions", "FlowControlCtsRts", PortOptions.FlowControlCtsRts);
            PortOptions.FlowControlXonXoff = ini.ReadValue("PortOptions", "FlowControlXonXoff", PortOptions.FlowControlXonXoff);
            PortOptions.FlowControlRs485 = ini.ReadValue("PortOptions", "FlowControlRs485", PortOptions.FlowControlRs485);

            SocketOptions.IPAddress = ini.ReadValue("SocketOptions", "IPAddress", SocketOptions.IPAddress);
            // Read through the UInt16 overload, so a port above 65535 or non-numeric text becomes
            // 0.
            SocketOptions.IPPort = ini.ReadValue("SocketOptions", "IPPort", SocketOptions.IPPort);

            FileOptions.FirmwareFile = ini.ReadValue("FileOptions", "FirmwareFile", FileOptions.FirmwareFile);
            FileOptions.ScheduleFile = ini.ReadValue("FileOptions", "ScheduleFile", FileOptions.ScheduleFile);

            TerminalOptions.AppendToSend = (TerminalOptions.AppendType)Enum.Parse(typeof(TerminalOptions.AppendType), ini.ReadValue("TerminalOptions", "AppendToSend", TerminalOptions.AppendToSend.ToString()));
            TerminalOptions.HexOutput = ini.ReadValue("TerminalOptions", "HexOutput", TerminalOptions.HexOutput);
            TerminalOptions.MonoFont = ini.ReadValue("TerminalOptions", "MonoFont", TerminalOptions.MonoFont);
            TerminalOptions.LocalEcho = ini.ReadValue("TerminalOptions", "LocalEcho", TerminalOptions.LocalEcho);
            TerminalOptions.StayOnTop = ini.ReadValue("TerminalOptions", "StayOnTop", TerminalOptions.StayOnTop);
            TerminalOptions.FilterUseCase = ini.ReadValue("TerminalOptions", "FilterUseCase", TerminalOptions.FilterUseCase);
            TerminalOptions.LogFileName = ini.ReadValue("TerminalOptions", "LogFileName", TerminalOptions.LogFileName);
        }
        public static void Write()
        {
            // Get the folder path to any of the system settings folder (here it is the Application Data)
            string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); 

            // Same path as Read, so values written here are the ones the next Read picks up.
            path = Path.Combine(path, "CommunicationSettings.ini");

            // Write user settings
            IniFile ini = new IniFile(path);

            ini.WriteValue("PortOptions", "PortName", PortOptions.PortName);

            ini.WriteValue("PortOptions", "BaudRate", PortOptions.BaudRate);
            ini.WriteValue("PortOptions", "DataBits", PortOptions.DataBits);
            // Names are written so that Read's Enum.Parse can map them back.
            ini.WriteValue("PortOptions", "Parity", PortOptions.Parity.ToString());
            ini.WriteValue("PortOptions", "StopBits", PortOptions.StopBits.ToString());
            
            ini.WriteValue("PortOptions", "EnableDtr", PortOptions.EnableDtr);
            ini.WriteValue("PortOptions", "EnableRts", PortOptions.EnableRts);
            
            ini.WriteValue("PortOptions", "FlowControlDsrDtr", PortOptions.FlowControlDsrDtr);
            ini.WriteValue("PortOptions", "FlowControlCtsRts", PortOptions.FlowControlCtsRts);
            ini.WriteValue("PortOptions", "FlowControlXonXoff", PortOptions.FlowControlXonXoff);
            ini.WriteValue("PortOptions", "FlowControlRs485", PortOptions.FlowControlRs485);
            
            ini.WriteValue("SocketOptions", "IPAddress", SocketOptions.IPAddress);
            // The port is written as text and read back through the UInt16 overload.
            ini.WriteValue("SocketOptions", "IPPort", SocketOptions.IPPort.ToString());
            
            ini.WriteValue("FileOptions", "FirmwareFile", FileOptions.FirmwareFile);
            ini.WriteValue("FileOptions", "ScheduleFile", FileOptions.ScheduleFile);
            
            ini.WriteValue("TerminalOptions", "AppendToSend", TerminalOptions.AppendToSend.ToString());
            ini.WriteValue("TerminalOptions", "HexOutput", TerminalOptions.HexOutput); 
            ini.WriteValue("TerminalOptions", "MonoFont", TerminalOptions.MonoFont); 
            ini.WriteValue("TerminalOptions", "LocalEcho", TerminalOptions.LocalEcho); 
            ini.WriteValue("TerminalOptions", "StayOnTop", TerminalOptions.StayOnTop); 
            ini.WriteValue("TerminalOptions", "FilterUseCase", TerminalOptions.FilterUseCase);             
            ini.WriteValue("TerminalOptions", "LogFileName", TerminalOptions.LogFileName); 

        }
    }
}
