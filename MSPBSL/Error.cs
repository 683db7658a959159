namespace MSPBSL {
    /// <summary>
    /// Error values returned by the MSPBSL library.
    /// </summary>
    public static class Error {
        /// <summary>No error.</summary>
        public static readonly int NONE = 0;
        /// <summary>Communications error.</summary>
        public static readonly int COM = 1;
        /// <summary>Error while opening communications port.</summary>
        public static readonly int OPEN_COMM = 2;
        /// <summary>Error initialising the BSL.</summary>
        public static readonly int BSL_SYNC = 3;
        /// <summary>Error changing the baud rate.</summary>
        public static readonly int CHANGE_BAUD = 4;
        /// <summary>Receive header timeout.</summary>
        public static readonly int RX_HDR_TIMEOUT = 5;
        /// <summary>NAK was received.</summary>
        public static readonly int RX_NAK = 6;
        /// <summary>Command not completed.</summary>
        public static readonly int CMD_NOT_COMPLETED = 7;
        /// <summary>Command failed.</summary>
        public static readonly int CMD_FAILED = 8;
        /// <summary>The device type in the header does not correspond with that listed in the .cmt file.</summary>
        public static readonly int UNKOWN_DEVICE_TYPE = 9;
        /// <summary>Write verification operation failed.</summary>
        public static readonly int VERIFY_FAILED = 10;
        /// <summary>Erase check operation failed.</summary>
        public static readonly int ERASE_CHECK_FAILED = 11;
    }
}
