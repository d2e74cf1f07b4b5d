/*
 * Tests one read: the request frame, the reply's data in the received buffer, and a single
 * DataReceived event.
 */
using System.Linq;
using FWupdaterLibrary;
using Xunit;

public class ReadTests
{
    [Fact]
    public void ReadReturnsDeviceBytes()
    {
        FW_updater updater = new FW_updater();
        updater.setErrorLogFileInformation("ReadTests", System.IO.Path.GetTempPath());
        DeviceLink link = new DeviceLink(updater);
        updater.ReadAddress = 0x15010;
        updater.ReadLength = 4;
        int raised = 0;
        updater.DataReceived += (sender, e) => raised++;

        updater.read();
        byte[] frame = link.Tick();
        // The reply is ReadLength + 4 = 8 bytes, so three data bytes follow the status.
        link.Answer(0xF0, 0x12, 0x34, 0x56);
        link.Tick();

        // Command 9, address 0x00015010 and length 0x0004 big-endian, total length 11.
        Assert.Equal(new byte[] { 0xEE, 0x00, 0x0B, 0x09, 0x00, 0x01, 0x50, 0x10, 0x00, 0x04, 0x67 }, frame);
        Assert.False(link.Running);
        Assert.Equal(1, raised);
        Assert.Equal(new byte[] { 0x12, 0x34, 0x56 }, updater.read_received_buffer().Cast<byte>().ToArray());
        // The buffer empties once it is read.
        Assert.Empty(updater.read_received_buffer());
    }
}
