/*
 * Tests how FW_updater passes port settings to the SerialPort inside TorreLia, which it reaches by
 * reflection. Each test first names a serial port that cannot open here, so the log's first
 * message is the open failure, then reads the SerialPort's own values. read_log empties the log,
 * as the last test shows.
 */
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using BrilaBex;
using FWupdaterLibrary;
using Xunit;

public class PortSettingsTests
{
    private readonly FW_updater updater = new FW_updater();

    public PortSettingsTests()
    {
        updater.setErrorLogFileInformation("PortSettingsTests", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString())).FullName);
        // A 16-byte Intel HEX image, so start has a file to load.
        updater.File_name = Images.Write(Images.IntelHex(Images.Pattern(16)));
    }

    /// <summary>
    /// A name holding "COM" makes FW_updater's port serial; opening it fails here (no device).
    /// </summary>
    private SerialPort SerialPortNamed(string name)
    {
        updater.Port_name = name;
        // Setting Port_name opens the port at once, so the failure is logged here.
        Assert.Equal("COM port open failed.", Messages()[0]);
        BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
        TorreLia port = (TorreLia)typeof(FW_updater).GetField("serialPort", flags).GetValue(updater);
        return (SerialPort)typeof(TorreLia).GetField("m_Scomm", flags).GetValue(port);
    }

    private string[] Messages()
    {
        return updater.read_log().Cast<FW_updater_message>().Select(m => m.message).ToArray();
    }

    [Fact]
    public void SettingsReachSerialPortWhenStartOpensIt()
    {
        SerialPort serial = SerialPortNamed("COM_SETTINGS_TEST");
        updater.BaudRate = FW_updater.BaudRate115200;
        updater.DataBits = FW_updater.DataBits7;
        updater.Parity = FW_updater.ParityEven;
        updater.StopBits = FW_updater.StopBits2;
        updater.FlowControl = FW_updater.FlowControlXonXoff;

        // Start tries to open the port again and fails again, yet by then it has copied the
        // settings onto the SerialPort.
        updater.start();

        Assert.Equal("COM port open failed.", Messages()[0]);
        Assert.Equal(115200, serial.BaudRate);
        Assert.Equal(7, serial.DataBits);
        Assert.Equal(Parity.Even, serial.Parity);
        Assert.Equal(StopBits.Two, serial.StopBits);
        Assert.Equal(Handshake.XOnXOff, serial.Handshake);
    }

    [Fact]
    public void SettingsMadeBeforeThePortNameReachSerialPort()
    {
        updater.BaudRate = FW_updater.BaudRate115200;
        updater.Parity = FW_updater.ParityOdd;

        SerialPort serial = SerialPortNamed("COM_SETTINGS_TEST");

        // Settings made before the port exists still reach it when the name is set.
        Assert.Equal(115200, serial.BaudRate);
        Assert.Equal(Parity.Odd, serial.Parity);
    }

    [Fact]
    public void NewPortNameReplacesTheOpenPort()
    {
        // Leaves the updater on a connected IrDA port first, so the next name must replace that
        // port.
        new DeviceLink(updater);

        SerialPort serial = SerialPortNamed("COM_SETTINGS_TEST");

        Assert.Equal("COM_SETTINGS_TEST", serial.PortName);
    }

    [Fact]
    public void UnsupportedBaudRateIsRefusedBeforeOpening()
    {
        SerialPort serial = SerialPortNamed("COM_SETTINGS_TEST");
        // 8 is not a supported rate, so start logs only the refusal and never opens the port.
        updater.BaudRate = 8;

        updater.start();

        Assert.Equal(new[] { "Baud rate unsupported." }, Messages());
        // The refused rate never reaches the port, which keeps the 921600 it held.
        Assert.Equal(921600, serial.BaudRate);
    }
}
