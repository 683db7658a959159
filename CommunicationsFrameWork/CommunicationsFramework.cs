/*
 * Defines an abstract base for a connection that sends and receives text, bytes and commands, and
 * reports through Status, Message and Progress callbacks. Every transfer method here only sets
 * ErrorCode to OK and returns true, so a concrete connection overrides the ones it supports and
 * sets ErrorCode itself on failure. Callers test the bool result, then read ErrorCode or the
 * formatted ErrorMessage. Settings persistence is handed to the static Settings class, and Pause
 * together with the Cancel flag lets a long operation be stopped from another thread.
 */
using System;
using System.IO.Ports;
using CommStudio.Connections;
using System.Threading;

namespace CommunicationsFrameWork
{
    public abstract class CommunicationsFramework
    {
        public const int MAX_REPLY_LENGTH = (256);  // taken from DataTerminal modifed CommStudio source
        // Like to have had this as an Enum but still not resolved for C# 
        // http://msdn2.microsoft.com/en-us/library/166xzfzs.aspx
        // The Type of Underlying Constant Values of an Enumeration
        // The underlying values of an enumeration must be byte, sbyte, 
        // short, ushort, int, uint, long, or ulong. An initialized enum 
        // value cannot be an expression that would evaluate to a value 
        // out of the range of its base type.
        public const int SHORT_TIMEOUT = 1000;     // Coded with ms metric
        public const int MEDIUM_TIMEOUT = 3000;    // Coded with ms metric
        public const int LONG_TIMEOUT = 10000;     // Coded with ms metric

        /// <summary>
        /// Result of the last call; each base method sets it to OK before returning true.
        /// </summary>
        public ErrorType ErrorCode;
        /// <summary>
        /// Detail text shown only when ErrorCode is ERROR_CONTROLLER_ERROR_MESSAGE; never null,
        /// because the setter turns null into an empty string.
        /// </summary>
        private string _errorMsg = "";
        public string ErrorMessage
        {
            get
            {
                // Tagged title case, e.g. ERROR_CONTROLLER_ERROR_MESSAGE gives "ERROR: Controller
                // Error Message", and the stored detail is then appended in braces.
                string msg = ErrorCodeToString(ErrorCode, false, true);

                if(ErrorCode == ErrorType.ERROR_CONTROLLER_ERROR_MESSAGE)
                {
                    msg += " {" + _errorMsg + "}";
                }

                return msg;
            }
            set
            {
                if (value == null)
                    value = string.Empty;

                _errorMsg = value;
            }
        }
        /// <summary>
        /// Polled by Pause after each 100 ms sleep; once true, Pause returns false. Nothing here
        /// sets it back to false.
        /// </summary>
        public bool Cancel;

        /// <summary>
        /// Both timeouts start at SHORT_TIMEOUT, one second.
        /// </summary>
        public int ReceiveTimeOut = SHORT_TIMEOUT;
        public int SendTimeOut = SHORT_TIMEOUT;
        public string DataFileNameHex = "";       
        public bool AutoBaud;   
        public byte[] BinaryFileNameHex = null;       



        public EnumConnectionType ConnectionType { get; protected set;  }

        protected CommunicationsFramework()
        {
        }

        /// <summary>
        /// Clears all three callback fields, so no subscriber is called after this.
        /// </summary>
        public virtual void Dispose()
        {
            if (StatusEvent != null)
                StatusEvent = null;

            if (MessageEvent != null)
                MessageEvent = null;

            if (ProgressEvent != null)
                ProgressEvent = null;
        }

        public delegate void StatusEventHandler(string msg);
        /// <summary>
        /// The event wrappers add to and remove from the public delegate fields, so code raises a
        /// callback by invoking the field after checking it for null.
        /// </summary>
        public event StatusEventHandler Status
        {
            add { StatusEvent += value; }
            remove { StatusEvent -= value; }
        }
        public StatusEventHandler StatusEvent;

        public delegate void MessageEventHandler(string msg);
        public event MessageEventHandler Message
        {
            add { MessageEvent += value; }
            remove { MessageEvent -= value; }
        }
        public MessageEventHandler MessageEvent;

        /// <summary>
        /// Reports the current value out of a maximum, e.g. (100, 25) for a quarter done.
        /// </summary>
        public delegate void ProgressEventHandler(int max, int val);
        public event ProgressEventHandler Progress
        {
            add { ProgressEvent += value; }
            remove { ProgressEvent -= value; }
        }
        public ProgressEventHandler ProgressEvent;

        /// <summary>
        /// The base always reports closed; a derived connection returns its real state.
        /// </summary>
        public virtual bool IsOpen()
        {
            return false;
        }

        /// <summary>
        /// Default no-op success, shared by the methods below; a derived connection that does not
        /// override one still reports OK.
        /// </summary>
        public virtual bool Connect()
        {
            ErrorCode = ErrorType.OK;
            return true;
        }

        public virtual bool SendData(string data)
        {
            ErrorCode = ErrorType.OK;
            return true;
        }

        public virtual bool SendData(byte[] data, int offset, int count)
        {
            ErrorCode = ErrorType.OK;
            return true;
        }

        public virtual bool SendData(byte data)
        {
            ErrorCode = ErrorType.OK;
            return true;
        }

        /// <summary>For Auto Baud Rate Detection</summary>
        public virtual bool ReceiveLine(out string data)
        {
            ErrorCode = ErrorType.OK;
            data = "";
            return true;
        }

        public virtual bool ReceivePrompt(out string data)
        {
            ErrorCode = ErrorType.OK;
            data = "";
            return true;
        }

        public virtual bool ReceiveChar(out string datastr, out byte databyte)
        {
            ErrorCode = ErrorType.OK;
            datastr = "";
            databyte = 0;
            return true;
        }

        /// <summary>Receive 1 byte from a port</summary>
        public virtual bool ReceiveData(out byte data)
        {
            ErrorCode = ErrorType.OK;
            data = 0;
            return true;
        }

        public virtual bool SendCommand(string cmd)
        {
            ErrorCode = ErrorType.OK;
            return true;
        }  

        public virtual bool SendCommand(string cmd, bool echoCmd)
        {
            ErrorCode = ErrorType.OK;
            return true;
        }  

        /// <summary>
        /// The base gives an empty reply and a null param array, so callers must handle a null
        /// param.
        /// </summary>
        public virtual bool SendCommandGetReply(string cmd, out string reply, out string[] param)
        {
            ErrorCode = ErrorType.OK;
            reply = "";
            param = null;
            return true;
        }

        public virtual bool Disconnect()
        {
            ErrorCode = ErrorType.OK;
            return true;
        }

        public virtual bool DataFileUpLoader()
        {
            ErrorCode = ErrorType.OK;
            return true;
        }

        public virtual bool BinaryFileUpLoader()
        {
            ErrorCode = ErrorType.OK;
            return true;
        }
        public void ReadSettingsFile()
        {
            Settings.Read();
        }

        public void WriteSettingsFile()
        {
            Settings.Write();
        }

        /// <summary>
        /// Sleeps 100 ms per count, so Pause(5) waits about 500 ms; returns false as soon as Cancel
        /// is seen after a sleep, true after the full wait. Zero or a negative count waits not at
        /// all and returns true without checking Cancel.
        /// </summary>
        public bool Pause(int hundrethSec)
        {
            int i = 0;    
            while(i < hundrethSec)
            {
                Thread.Sleep(100);
                i++;
                if(Cancel)
                {
                    return false;
                }
            }
            return true;
        }

        public static string[] GetAvailablePortNames()
        {
            // An empty array, not null, is returned when no port is found.
            string[] ports = new string[0];

            SerialPortInfo[] portsInfo = SerialPortInfo.Ports;

            if (portsInfo.Length > 0)
            {
                ports = new string[portsInfo.Length];

                for (int i = 0; i < portsInfo.Length; i++)
                {
                    // Each entry is the port name, a space, then the port's description.
                    ports[i] = portsInfo[i].Name + " " + portsInfo[i].Description;
                }
            }

            return ports;
        }

        public static  string ErrorCodeToString(ErrorType errorCode)
        {
            return ErrorCodeToString(errorCode, false, false);
        }


        /// <summary>
        /// Underscores become spaces, and the first matching tag among ERROR, WARNING, STOP, INFO,
        /// SUCCESS and OK is split off. With removeTag the tag is dropped; with toTitleCase the
        /// rest is title-cased and, if kept, the tag is put back with a colon. Example: OK leaves
        /// errMsg empty, so title casing is skipped and "OK" is returned.
        /// </summary>
        public static string ErrorCodeToString(ErrorType errCode, bool removeTag, bool toTitleCase)
        {
            System.Globalization.CultureInfo cultureInfo = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Globalization.TextInfo textInfo = cultureInfo.TextInfo;

            string errCodeStr = errCode.ToString().Replace('_', ' ').Trim();// remove trailing blanks;
            string tag        = string.Empty;

            if (errCodeStr.StartsWith("ERROR"))
            {
                tag = "ERROR";
            }
            else if (errCodeStr.StartsWith("WARNING"))
            {
                tag = "WARNING";
            }
            else if (errCodeStr.StartsWith("STOP"))
            {
                tag = "STOP";
            }
            else if (errCodeStr.StartsWith("INFO"))
            {
                tag = "INFO";
            }
            else if (errCodeStr.StartsWith("SUCCESS"))
            {
                tag = "SUCCESS";
            }
            else if (errCodeStr.StartsWith("OK"))
            {
                tag = "OK";
            }

            // With no tag, tag is empty and errMsg is the whole string; the space left after a tag
            // is removed by the final Trim.
            string errMsg = errCodeStr.Substring(tag.Length);

            if (removeTag)
            {
                errCodeStr = errMsg;
            }

            if (toTitleCase && (!string.IsNullOrEmpty(errMsg)))
            {
                // Lowered first because ToTitleCase leaves all-capital words unchanged; casing
                // follows the current thread's culture.
                errCodeStr = textInfo.ToTitleCase(errMsg.ToLower());

                if (!removeTag && (!string.IsNullOrEmpty(tag)))
                {
                    errCodeStr = errCodeStr.Insert(0, tag + ":");
                }
            }
            return errCodeStr.Trim();
        }
    }
}
