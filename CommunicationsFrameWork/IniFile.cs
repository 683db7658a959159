/*
 * Reads and writes key values in a Windows INI file through the kernel32 private profile calls,
 * one file path per instance. Writes turn ints and bools into text with ToString; reads fetch text
 * into a 255-character buffer and parse it back to the requested type, so a value round-trips
 * through the same section and key.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CommunicationsFrameWork
{
    public class IniFile
    {
        string path;
        public string FilePathName 
        {
            get { return path;  }
            set { path = value; } 
        }

        [DllImport("kernel32", EntryPoint = "WritePrivateProfileString")]
        static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        /// <PARAM name="filePath">Full path to INI file.</PARAM>
        public IniFile(string filePath)
        {
            path = filePath;
        }

        /// <summary>Write Data to the INI File</summary>
        public void WriteValue(string section, string key, string value)
        {
            // The Win32 call creates the section and key when they are absent.
            WritePrivateProfileString(section, key, value, path);
        }
        public void WriteValue(string section, string key, int value)
        {
            WritePrivateProfileString(section, key, value.ToString(), path);
        }
        public void WriteValue(string section, string key, bool value)
        {
            // Written as True or False, which bool.TryParse reads back.
            WritePrivateProfileString(section, key, value.ToString(), path);
        }

        /// <PARAM name="Section">Section name</PARAM>
        /// <PARAM name="Key">Key Name</PARAM>
        /// <PARAM name="Def">Default Value</PARAM>
        public string ReadValue(string section, string key, string defaultValue)
        {
            // A longer value is cut to fit the 255-character buffer.
            StringBuilder buffer = new StringBuilder(255);
            GetPrivateProfileString(section, key, defaultValue, buffer, 255, path);
            return buffer.ToString();
        }

        public UInt16 ReadValue(string section, string key, UInt16 defaultValue)
        {
            UInt16 tempValue = 0;
            StringBuilder buffer = new StringBuilder(255);
            GetPrivateProfileString(section, key, defaultValue.ToString(), buffer, 255, path);
            // A missing key yields the default text, which parses back to the default; text that
            // does not parse, such as 70000 or abc, yields 0 instead of the default.
            UInt16.TryParse(buffer.ToString(), out tempValue);
            return tempValue;
        }

        public int ReadValue(string section, string key, int defaultValue)
        {
            int tempValue = 0;
            StringBuilder buffer = new StringBuilder(255);
            GetPrivateProfileString(section, key, defaultValue.ToString(), buffer, 255, path);
            int.TryParse(buffer.ToString(), out tempValue);
            return tempValue;
        }
        public bool ReadValue(string section, string key, bool defaultValue)
        {
            bool tempValue = false;
            StringBuilder buffer = new StringBuilder(255);
            GetPrivateProfileString(section, key, defaultValue.ToString(), buffer, 255, path);
            // Parsing ignores case, so true and TRUE both read as true; any other text gives
            // false.
            bool.TryParse(buffer.ToString(), out tempValue);
            return tempValue;
        }

    }
}
