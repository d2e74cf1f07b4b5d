/*
 * Runs whole update sequences through DeviceLink and checks the frames sent, the log and the error
 * log file. Updater builds a linked FW_updater with an image file, mode and optional script, and
 * StartToFirstFrame stops at the first frame so a test can answer it by hand. Each frame holds its
 * command byte at index 3, and AssertData checks the address, size and data that follow it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FWupdaterLibrary;
using Xunit;

public class UpdateTests
{
    /// <summary>
    /// Its frames come out as command bytes 0,1,2,3,3,4,4,6,5,5,8,7,7: show_message sends none, and
    /// block_erase, write, verify_internal and verify_data send two each.
    /// </summary>
    private const string EveryCommand =
        "show_message(\"Update start.\");\n" +
        "check_connect();\n" +
        "start();\n" +
        "set_FSW(0,41);\n" +
        "block_erase(10,11);\n" +
        "write(\"0000\",\"00FF\",\"1000\");\n" +
        "boot_swap();\n" +
        "verify_internal(0,1);\n" +
        "end();\n" +
        "verify_data(\"0\",\"00FF\",\"0\");\n";

    /// <summary>
    /// 256 bytes give two 0x80-byte chunks for each write or verify_data, and 16 records in either
    /// format.
    /// </summary>
    private static readonly byte[] Image = Images.Pattern(0x100);

    /// <summary>
    /// A new folder per test instance, so the error log checks find a single file in it.
    /// </summary>
    private readonly string logPath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

    private FW_updater Updater(string script, string imageText, int mode, out DeviceLink link)
    {
        FW_updater updater = new FW_updater();
        updater.setErrorLogFileInformation("UpdateTests", logPath);
        link = new DeviceLink(updater);
        updater.File_name = Images.Write(imageText);
        // 1 reads Intel HEX and 2 Motorola S-records, as the first test pairs them.
        updater.Mode_type = mode;
        if (script != null)
        {
            // Without a script the updater keeps its built-in one.
            updater.Cmd_sequence = script;
        }
        return updater;
    }

    /// <summary>
    /// Starts the every-command script and returns its first frame, check_connect.
    /// </summary>
    private byte[] StartToFirstFrame(out FW_updater updater, out DeviceLink link)
    {
        updater = Updater(EveryCommand, Images.IntelHex(Image), 1, out link);
        updater.start();
        // The first tick runs show_message, which sends no frame; the second sends check_connect.
        link.Tick();
        return link.Tick();
    }

    private static string[] Messages(FW_updater updater)
    {
        return updater.read_log().Cast<FW_updater_message>().Select(m => m.message).ToArray();
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public void UpdateSendsEveryCommandWithImageBytes(int mode)
    {
        string imageText = mode == 1 ? Images.IntelHex(Image) : Images.SRecord(Image);
        DeviceLink link;
        FW_updater updater = Updater(EveryCommand, imageText, mode, out link);

        updater.start();
        List<byte[]> frames = link.RunToEnd();

        Assert.Equal(new byte[] { 0, 1, 2, 3, 3, 4, 4, 6, 5, 5, 8, 7, 7 }, frames.Select(f => f[3]).ToArray());
        Assert.Equal("connect", new string(frames[0].Skip(4).Take(7).Select(b => (char)b).ToArray()));
        Assert.Equal(new byte[] { 0, 0, 0, 41 }, frames[2].Skip(4).Take(4).ToArray());
        Assert.Equal(new byte[] { 0, 10 }, frames[3].Skip(4).Take(2).ToArray());
        Assert.Equal(new byte[] { 0, 11 }, frames[4].Skip(4).Take(2).ToArray());
        // verify_internal(0,1) gives one frame for 0 and one for 1.
        Assert.Equal(new byte[] { 0, 0 }, frames[8].Skip(4).Take(2).ToArray());
        Assert.Equal(new byte[] { 0, 1 }, frames[9].Skip(4).Take(2).ToArray());
        // write("0000","00FF","1000") takes image bytes 0 to 0xFF and sends them to 0x1000 in two
        // 0x80-byte chunks; verify_data later reads them back from address 0.
        AssertData(frames[5], 0x1000, Image.Take(0x80));
        AssertData(frames[6], 0x1080, Image.Skip(0x80));
        AssertData(frames[11], 0x0000, Image.Take(0x80));
        AssertData(frames[12], 0x0080, Image.Skip(0x80));
        Assert.Equal(100, updater.HStatus);
        Assert.Equal(new[] { "Update start." }, Messages(updater));
        Assert.False(link.Running);
    }

    /// <summary>
    /// Address (32 bits), size (16 bits), then the data bytes, before the checksum.
    /// </summary>
    private static void AssertData(byte[] frame, int address, IEnumerable<byte> data)
    {
        Assert.Equal(new byte[] { 0, 0, (byte)(address >> 8), (byte)address, 0, 0x80 }, frame.Skip(4).Take(6).ToArray());
        // A 0x80-byte chunk makes a 139-byte frame; Length - 11 leaves the 128 data bytes between
        // the 10 header bytes and the checksum.
        Assert.Equal(data.ToArray(), frame.Skip(10).Take(frame.Length - 11).ToArray());
    }

    [Fact]
    public void StartWithoutScriptRunsBuiltInScript()
    {
        DeviceLink link;
        FW_updater updater = Updater(null, Images.IntelHex(Image), 1, out link);

        updater.start();

        Assert.Null(link.Tick());
        // Length 12: four header bytes, the seven letters of "connect" and the checksum.
        Assert.Equal(new byte[] { 0xEE, 0x00, 0x0C, 0x00, (byte)'c', (byte)'o', (byte)'n', (byte)'n', (byte)'e', (byte)'c', (byte)'t', 0xE4 }, link.Tick());
        Assert.Equal(new[] { "Firmware update start." }, Messages(updater));
        updater.stop();
    }

    [Theory]
    [InlineData("check_connect();", ":0100000011EF\r\n", "Checksum error in HEX file.")]
    [InlineData("check_connect();", null, "File not exist or not selected.")]
    [InlineData("block_erase(2,x);", ":0100000011EE\r\n", "Invalid Value is included in command file")]
    [InlineData("erase_all();", ":0100000011EE\r\n", "Invalid Command is included in command file.")]
    public void FaultyFileOrScriptStopsWithWarningInErrorLog(string script, string imageText, string warning)
    {
        DeviceLink link;
        // A null image writes an empty file, then points File_name at a path that does not exist.
        FW_updater updater = Updater(script, imageText ?? "", 1, out link);
        if (imageText == null)
        {
            updater.File_name = Path.Combine(logPath, "missing.hex");
        }

        updater.start();
        List<byte[]> frames = link.RunToEnd();

        Assert.Empty(frames);
        Assert.Equal(new[] { warning }, Messages(updater));
        // Each warning is also written to the error log file as one "Error : " line.
        Assert.Equal("Error : " + warning + "\r\n", File.ReadAllText(Directory.GetFiles(logPath).Single()));
    }

    [Fact]
    public void StartIsRefusedWithoutPortOrWhileRunning()
    {
        FW_updater unset = new FW_updater();
        int logged = 0;
        unset.Logupdated += (sender, e) => logged++;
        // An updater with no port name logs once and does not start.
        unset.start();
        Assert.Equal(1, logged);
        Assert.Equal(new[] { "Invalid port." }, Messages(unset));

        DeviceLink link;
        FW_updater updater = Updater(EveryCommand, Images.IntelHex(Image), 1, out link);
        updater.start();
        // A second start while running is refused, and the running sequence still sends all 13
        // frames.
        updater.start();
        Assert.Equal(new[] { "Invalid operation." }, Messages(updater));
        Assert.Equal(13, link.RunToEnd().Count);
    }

    [Theory]
    [InlineData(new byte[] { 0xEE, 0x00, 0x05, 0xFE, 0xF1 }, "Nak packet received from microprocessor.")]
    [InlineData(new byte[] { 0xEE, 0x00, 0x05, 0xF0, 0xE4 }, "Received corrupted data.")]
    [InlineData(new byte[] { 0xEE, 0x00, 0x05, 0xF0, 0xE3, 0x00 }, "Invalid Packet Length.")]
    [InlineData(new byte[] { 0xEE, 0x00, 0x06, 0xF0, 0x00, 0xE4 }, "Invalid packet received from microprocessor.")]
    [InlineData(new byte[] { 0xED, 0x00, 0x05, 0xF0, 0xE2 }, "Invalid packet received from microprocessor.")]
    [InlineData(new byte[] { 0xEE, 0x00, 0x05, 0x01, 0xF4 }, "Invalid packet received from microprocessor.")]
    public void BadReplyStopsSequence(byte[] reply, string warning)
    {
        FW_updater updater;
        DeviceLink link;
        Assert.NotNull(StartToFirstFrame(out updater, out link));
        link.Receive(reply);

        Assert.False(link.Running);
        Assert.Null(link.Tick());
        Assert.Equal(new[] { "Update start.", warning }, Messages(updater));
        Assert.Equal("Error : " + warning + "\r\n", File.ReadAllText(Directory.GetFiles(logPath).Single()));
    }

    [Fact]
    public void ResendRequestsRepeatFrameThreeTimesThenStop()
    {
        FW_updater updater;
        DeviceLink link;
        byte[] frame = StartToFirstFrame(out updater, out link);

        // Status 0xF7 asks for the same frame again; the fourth request exceeds the limit of three
        // and stops the sequence.
        for (int i = 0; i < 3; i++)
        {
            link.Answer(0xF7);
            Assert.Equal(frame, link.Tick());
        }
        link.Answer(0xF7);

        Assert.False(link.Running);
        Assert.Equal(new[] { "Update start.", "Retry request reached maximum value." }, Messages(updater));
    }

    [Fact]
    public void ResendRequestRepeatsTheSameBlockOrChunk()
    {
        DeviceLink link;
        FW_updater updater = Updater(EveryCommand, Images.IntelHex(Image), 1, out link);
        updater.start();

        // Every frame is first answered with a resend request, then acknowledged.
        List<byte[]> frames = link.RunToEnd(0xF7, 0xF0);

        // Every frame goes out twice, 2 × 13 = 26, so original frame n is at index 2n.
        Assert.Equal(26, frames.Count);
        for (int i = 0; i < frames.Count; i += 2)
        {
            Assert.Equal(frames[i], frames[i + 1]);
        }
        // Original frames 3 and 4 (the two block_erase frames) land at 6 and 8, and the write
        // chunks at 10 and 12.
        Assert.Equal(new byte[] { 0, 10 }, frames[6].Skip(4).Take(2).ToArray());
        Assert.Equal(new byte[] { 0, 11 }, frames[8].Skip(4).Take(2).ToArray());
        AssertData(frames[10], 0x1000, Image.Take(0x80));
        AssertData(frames[12], 0x1080, Image.Skip(0x80));
        Assert.Equal(100, updater.HStatus);
    }

    [Fact]
    public void NoReplyTimesOutAfterFiftyOneTicks()
    {
        FW_updater updater;
        DeviceLink link;
        StartToFirstFrame(out updater, out link);

        // Fifty quiet ticks leave the sequence running; the fifty-first ends it with "time out.".
        for (int i = 0; i < 50; i++)
        {
            Assert.Null(link.Tick());
        }
        Assert.True(link.Running);
        link.Tick();

        Assert.False(link.Running);
        Assert.Equal(new[] { "Update start.", "time out." }, Messages(updater));
    }

    [Fact]
    public void StopEndsSequenceAndStartRunsFromFirstCommand()
    {
        FW_updater updater;
        DeviceLink link;
        StartToFirstFrame(out updater, out link);
        link.Answer(0xF0);
        // The acknowledged check_connect is followed by the start command, byte 1.
        Assert.Equal(1, link.Tick()[3]);

        updater.stop();
        // A reply arriving after stop sends nothing further.
        link.Answer(0xF0);

        Assert.Null(link.Tick());
        updater.start();
        // Restarting runs all 13 frames from check_connect, not from where the sequence stopped.
        Assert.Equal(13, link.RunToEnd().Count);
        Assert.Equal(100, updater.HStatus);
    }
}
