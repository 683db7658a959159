/*
 * Tests the "cmt" firmware format: loading sections headed by @address lines of hex bytes, saving
 * regions and loading them back, and rejecting bad input. Load writes the text to a temporary file
 * and always deletes it. The asserts show that a malformed file loads as null, while an unknown
 * type name throws when the instance is requested.
 */
using System;
using System.IO;
using MSPBSL;
using Xunit;

public class FirmwareFileTests
{
    private static FWRegion[] Load(string text)
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, text);
        // The temporary file is deleted in finally, so a throwing LoadFile does not leave it
        // behind.
        try { return FirmwareFile.GetInstance("cmt").LoadFile(path); }
        finally { File.Delete(path); }
    }

    [Fact]
    public void LoadsTheSectionsOfACmtFile()
    {
        // The lowercase address in @ffe0, the blank line and the closing q are all accepted, and
        // the two data lines of the first section join into one region.
        FWRegion[] regions = Load("@1100\n01 02 03\n0A FF\n@ffe0\n\n10 20\nq\n");
        Assert.Equal(2, regions.Length);
        Assert.Equal(0x1100, regions[0].StartAddr);
        Assert.Equal(new byte[] { 1, 2, 3, 0x0A, 0xFF }, regions[0].Data);
        Assert.Equal(0xFFE0, regions[1].StartAddr);
        Assert.Equal(new byte[] { 0x10, 0x20 }, regions[1].Data);
        Assert.Equal(new byte[] { 1, 2 }, Load("@1100\n01 02\n")[0].Data);    // no closing q
    }

    [Fact]
    public void SavedRegionsLoadBack()
    {
        byte[] data = new byte[40];
        for (int i = 0; i < data.Length; i++)
            data[i] = (byte)(i * 13);
        FWRegion[] regions = { new FWRegion(0xC000, data), new FWRegion(0xFFFE, new byte[] { 0x00, 0xC0 }) };
        string path = Path.GetTempFileName();
        // The type name is matched without regard to case, as "CMT" and "cmt" give the same
        // format.
        Assert.True(FirmwareFile.GetInstance("CMT").SaveFile(path, regions));
        FWRegion[] loaded = FirmwareFile.GetInstance("cmt").LoadFile(path);
        File.Delete(path);
        Assert.Equal(2, loaded.Length);
        for (int i = 0; i < 2; i++)
        {
            Assert.Equal(regions[i].StartAddr, loaded[i].StartAddr);
            Assert.Equal(regions[i].Data, loaded[i].Data);
        }
    }

    [Fact]
    public void MalformedFilesLoadAsNullAndUnknownTypesThrow()
    {
        Assert.Null(Load("01 02\n@1100\n03\nq\n"));        // data before any section
        Assert.Null(Load("@110\n01\nq\n"));                 // three-digit address
        Assert.Null(Load("@1100\n01  02\nq\n"));            // double space
        Assert.Null(Load("@1100\n0G\nq\n"));                // not hex
        Assert.Null(Load("@1100\nq\n"));                    // no data
        // A leading dot is not accepted as part of the type name.
        Assert.Throws<ArgumentException>(() => FirmwareFile.GetInstance(".cmt"));
        Assert.Throws<ArgumentException>(() => FirmwareFile.GetInstance("hex"));
    }
}
