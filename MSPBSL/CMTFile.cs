using System;
using System.Collections.Generic;
using System.IO;

namespace MSPBSL {
    /// <summary>
    /// Class for loading and saving a CMT Packet File.
    /// </summary>
    class CMTFile : FirmwareFile {
        #region Load and Save methods

        /// <summary>Loads and parses a CMT Packet File into FWRegions.</summary>
        /// <param name="filename">The name of the file to load.</param>
        /// <returns>An array of FWRegions or null if the file format was wrong.</returns>
        public override FWRegion[] LoadFile(string filename) {
            // Format: an "@" line with exactly four hex digits starts a section, and the lines
            // after it hold two-digit hex bytes separated by single spaces. "q", or the end of the
            // file, ends it. Any format or conversion error returns null.
            StreamReader reader = null;
            try {
                List<FWRegion> fwRegion = new List<FWRegion>();
                reader = new StreamReader(filename);

                List<byte> dataBytes = new List<byte>(32 * 1024);   // 32 KB

                // Stays -1 until the first "@". Data lines before any section, or under address
                // 0000, return null.
                int currStartAddress = -1;
                while(true) {
                    string currLine = (reader.ReadLine() ?? "q").Trim();
                    // A section with no data lines before the next "@" or "q" produces no region.
                    if(currLine.StartsWith("@")) {
                        // new section
                        if(dataBytes.Count > 0)
                            fwRegion.Add(new FWRegion(currStartAddress, dataBytes.ToArray()));
                        dataBytes.Clear();

                        string asciiArray = currLine.Substring(1);
                        if(asciiArray.Length != 4)
                            return null;
                        currStartAddress = Convert.ToUInt16(asciiArray, 16);
                    }
                    else if(currLine == "q") {
                        // end of file
                        if(dataBytes.Count > 0)
                            fwRegion.Add(new FWRegion(currStartAddress, dataBytes.ToArray()));

                        // A file with no data bytes gives null, not an empty array.
                        if(fwRegion.Count > 0)
                            return fwRegion.ToArray();
                        else
                            return null;
                    }
                    else if(currLine.Length > 0) {
                        if(currStartAddress <= 0)
                            return null;

                        // Splits on single spaces. Two spaces in a row yield an empty token, and
                        // the file is rejected.
                        string[] bytesString = currLine.Split(' ');
                        for(int i = 0; i < bytesString.Length; i++) {
                            if(bytesString[i].Length != 2)
                                return null;
                            dataBytes.Add((byte) Convert.ToUInt16(bytesString[i], 16));
                        }
                    }
                }
            } catch(Exception) {
                return null;
            } finally {
                if(reader != null)
                    reader.Close();
            }
        }

        /// <summary>Saves an array FWRegions to CMT Packet File.</summary>
        /// <param name="filename">The name of the file to save.</param>
        /// <param name="fwRegion">An array of FWRegions to be saved.</param>
        public override bool SaveFile(string filename, FWRegion[] fwRegion) {
            StreamWriter writer = null;

            try {
                writer = new StreamWriter(filename);

                for(int i = 0; i < fwRegion.Length; i++) {
                    // Addresses are written with at least four hex digits. One above 0xFFFF gets
                    // more digits, which LoadFile rejects.
                    writer.Write("@" + fwRegion[i].StartAddr.ToString("X4"));
                    int n = 0;
                    for(int j = 0; j < fwRegion[i].Data.Length; j++) {
                        if(n == 0)
                            writer.WriteLine();
                        else
                            writer.Write(" ");
                        writer.Write(fwRegion[i].Data[j].ToString("X2"));
                        // Starts a new line every 16 bytes. Values on a line are separated by
                        // single spaces.
                        n = (n + 1) % 16;
                    }

                    writer.WriteLine();
                }
                writer.WriteLine("q");

                return true;
            } catch(Exception) {
                return false;
            } finally {
                if(writer != null)
                    writer.Close();
            }
        }

        #endregion
    }
}
