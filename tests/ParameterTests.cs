/*
 * Tests write_parameter end to end through DeviceLink, checking each frame of its fixed sequence
 * and the refusal of a bad model number.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FWupdaterLibrary;
using Xunit;

public class ParameterTests
{
    private readonly FW_updater updater = new FW_updater();
    private readonly DeviceLink link;

    public ParameterTests()
    {
        // A new folder per instance keeps each test's error log apart.
        updater.setErrorLogFileInformation("ParameterTests", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString())).FullName);
        link = new DeviceLink(updater);
    }

    [Fact]
    public void WriteParameterSendsAdjustmentsAndModelNumber()
    {
        updater.write_parameter(0x1234, 0x0056, 0x7800, 0xABCD, "MODEL-0123456789");
        List<byte[]> frames = link.RunToEnd();

        // These command bytes match those the UpdateTests script sends for check_connect, start,
        // set_FSW, block_erase, write, verify_internal and end.
        Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 5, 8 }, frames.Select(f => f[3]).ToArray());
        Assert.Equal(new byte[] { 0, 0, 0, 42 }, frames[2].Skip(4).Take(4).ToArray());
        Assert.Equal(new byte[] { 0, 42 }, frames[3].Skip(4).Take(2).ToArray());
        Assert.Equal(new byte[] { 0, 42 }, frames[5].Skip(4).Take(2).ToArray());
        // Length 0x23 = 35: four header bytes, address 0x00015000, size 0x0018 = 24 (four 16-bit
        // values and 16 ASCII characters), the values big-endian, the model number and the
        // checksum.
        byte[] expected = new byte[] { 0xEE, 0x00, 0x23, 0x04, 0x00, 0x01, 0x50, 0x00, 0x00, 0x18, 0x12, 0x34, 0x00, 0x56, 0x78, 0x00, 0xAB, 0xCD }
            .Concat(System.Text.Encoding.ASCII.GetBytes("MODEL-0123456789")).Concat(new byte[] { 0xB5 }).ToArray();
        Assert.Equal(expected, frames[4]);
        Assert.Equal(100, updater.HStatus);
        Assert.Empty(updater.read_log());
    }

    [Fact]
    public void WriteParameterRefusesModelNumberNotSixteenCharacters()
    {
        // Fifteen characters: no frame goes out, the timer stays stopped and one message is
        // logged.
        updater.write_parameter(1, 2, 3, 4, "MODEL-012345678");

        Assert.Null(link.Tick());
        Assert.False(link.Running);
        Assert.Equal(new[] { "Invalid parameter received." }, updater.read_log().Cast<FW_updater_message>().Select(m => m.message).ToArray());
    }
}
