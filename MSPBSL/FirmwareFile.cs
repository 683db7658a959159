using System;


namespace MSPBSL {
    /// <summary>
    /// Class for loading an MSP430 firmware file, to be used with the MSPBSL library.
    /// </summary>
    public abstract class FirmwareFile {
        #region Factory getInstance method

        /// <summary>
        /// Gets an FirmwareFile instance for loading and saving the specified file type.
        /// </summary>
        /// <param name="extension">The firmware file type to load.</param>
        public static FirmwareFile GetInstance(string extension) {
            // Matching ignores case and expects no leading dot, so ".cmt" falls to the default and
            // throws ArgumentException. Only "cmt" is recognised.
            extension = extension.ToLower();
            switch(extension) {
                case "cmt":
                    return new CMTFile();
                default:
                    throw new ArgumentException("Unkown firmware type: " + extension);
            }
        }

        #endregion

        #region Public load and save methods

        /// <summary>Loads and parses a firmware file into FWRegions.</summary>
        /// <param name="filename">The name of the file to load.</param>
        /// <returns>An array of FWRegions or null if the file format was wrong.</returns>
        public abstract FWRegion[] LoadFile(string filename);

        /// <summary>Saves an array FWRegions to file.</summary>
        /// <param name="filename">The name of the file to save.</param>
        /// <param name="fwRegion">An array of FWRegions to be saved.</param>
        /// <returns>true, if successfull, otherwise false.</returns>
        public abstract bool SaveFile(string filename, FWRegion[] fwRegion);

        #endregion
    }
}
