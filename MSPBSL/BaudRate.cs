namespace MSPBSL {
    /// <summary>
    /// Baud rates supported for the BSL connection.
    /// </summary>
    public enum BaudRate : int {
        /// <summary>
        /// Values are bit rates, passed as int to the serial options.
        /// </summary>
        CBR_9600 = 9600,
        CBR_19200 = 19200,
        CBR_38400 = 38400,
    }
}
