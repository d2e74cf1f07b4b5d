/*
 * Tests the frame format Himawari builds and accepts: leader 0xEE, a two-byte big-endian total
 * length, the payload, then the low byte of the sum of all earlier bytes.
 */
using FWupdaterLibrary;
using Xunit;

public class HimawariTests
{
    [Fact]
    public void BuildsFrameWithLengthAndChecksum()
    {
        Himawari himawari = new Himawari();
        himawari.set_send_data(1);
        himawari.set_send_data(2);

        Assert.Equal(6, himawari.send_data_length);
        byte[] frame = new byte[himawari.send_data_length];
        for (int i = 0; i < frame.Length; i++)
        {
            frame[i] = himawari.read_send_data();
        }
        // Length 6 counts the leader, two length bytes, two data bytes and the checksum, and 0xEE
        // + 0x06 + 0x01 + 0x02 = 0xF7.
        Assert.Equal(new byte[] { 0xEE, 0x00, 0x06, 0x01, 0x02, 0xF7 }, frame);
    }

    /// <summary>
    /// 0xEE + 0x05 + 0xF0 = 0x1E3, so E3 passes and E4 fails; a length of 6 over five bytes fails
    /// even with its sum.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 0xEE, 0x00, 0x05, 0xF0, 0xE3 }, true)]
    [InlineData(new byte[] { 0xEE, 0x00, 0x05, 0xF0, 0xE4 }, false)]
    [InlineData(new byte[] { 0xEE, 0x00, 0x06, 0xF0, 0xE4 }, false)]
    public void ChecksReceivedFrame(byte[] frame, bool valid)
    {
        Himawari himawari = new Himawari();
        foreach (byte b in frame)
        {
            himawari.set_received_data(b);
        }

        Assert.Equal(valid, himawari.check_received_data());
    }
}
