/*
 * Tests the IrDA pieces apart from any device: the SOCKADDR_IRDA round trip of IrDAEndPoint,
 * parsing of an enumerated device list, the native layout of IAS_QUERY, CalneLio's socket handling
 * after DisConnect, and TorreLia's choice of transport and its discovery calls.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using BrilaBex;
using IrDAComm;
using Xunit;

public class IrDATests
{
    [Fact]
    public void EndPointSerializesAsSockaddrIrdaAndCreatesItBack()
    {
        IrDAEndPoint endPoint = new IrDAEndPoint(new IrDAAddress(new byte[] { 0x11, 0x22, 0x33, 0x44 }), "IrDA:IrCOMM");

        SocketAddress address = endPoint.Serialize();

        Assert.Equal(AddressFamily.Irda, endPoint.AddressFamily);
        Assert.Equal(AddressFamily.Irda, address.Family);
        // 6 header bytes, 25 name bytes and a closing 0.
        Assert.Equal(32, address.Size);
        byte[] expected = new byte[32];
        // The family bytes are copied from the result, so only Family itself is asserted, not how
        // it is encoded.
        expected[0] = address[0];
        expected[1] = address[1];
        new byte[] { 0x11, 0x22, 0x33, 0x44 }.CopyTo(expected, 2);
        System.Text.Encoding.ASCII.GetBytes("IrDA:IrCOMM").CopyTo(expected, 6);
        Assert.Equal(expected, Bytes(address));

        EndPoint created = endPoint.Create(address);
        Assert.IsType<IrDAEndPoint>(created);
        // Serializing the created end point again must give the same 32 bytes, so id and name
        // survive Create.
        Assert.Equal(expected, Bytes(created.Serialize()));
    }

    [Fact]
    public void ParsesEnumeratedDeviceList()
    {
        // Count 2 sits little-endian at byte 0; the second id starts one 29-byte device later, at
        // 4 + 29 = 33.
        byte[] response = new byte[4 + 2 * 29];
        response[0] = 2;
        new byte[] { 1, 2, 3, 4 }.CopyTo(response, 4);
        new byte[] { 5, 6, 7, 8 }.CopyTo(response, 4 + 29);

        IrDADeviceInfo[] devices = IrDADeviceInfo.ParseDeviceList(response);

        Assert.Equal(2, devices.Length);
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, devices[0].DeviceAddress.ToByteArray());
        Assert.Equal(new byte[] { 5, 6, 7, 8 }, devices[1].DeviceAddress.ToByteArray());
    }

    [Fact]
    public void IasQueryHasTheNativeLayout()
    {
        // Attribute type sits after 4 + 64 + 256 = 324 bytes and the attribute at 328; the two
        // attribute members both start at 0, so they overlap.
        Assert.Equal(4 + 64 + 256 + 4 + 4 + 1024, Marshal.SizeOf(typeof(IAS_QUERY)));
        Assert.Equal(324, (int)Marshal.OffsetOf(typeof(IAS_QUERY), "irdaAttribType"));
        Assert.Equal(328, (int)Marshal.OffsetOf(typeof(IAS_QUERY), "irdaAttribute"));
        Assert.Equal(0, (int)Marshal.OffsetOf(typeof(IAS_QUERY.IrDAAttribute), "irdaAttribOctetSeq"));
        Assert.Equal(0, (int)Marshal.OffsetOf(typeof(IAS_QUERY.IrDAAttribute), "irdaAttribUsrStr"));
    }

    [Fact]
    public void DisconnectDropsSocketAndRestartWithoutListenerBuildsOneAgain()
    {
        BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
        CalneLio link = new CalneLio();
        // Any open socket will do here; the test only needs DisConnect to drop it.
        typeof(CalneLio).GetField("m_Socket", flags).SetValue(link, new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp));

        link.DisConnect();
        // A new IrDA socket, which Linux refuses, not the closed one.
        Assert.Throws<SocketException>(() => link.SearchForDevices());
        // Invoked with a null argument, RefreshCycle must leave the link in IRDA_STARTUP.
        typeof(CalneLio).GetMethod("RefreshCycle", flags).Invoke(link, new object[] { null });

        Assert.Equal(CalneLio.IrDAState.IRDA_STARTUP, typeof(CalneLio).GetField("m_State", flags).GetValue(link));
    }

    [Theory]
    [InlineData("COM3", TorreLia.PortType.Serial)]
    [InlineData("com3", TorreLia.PortType.Serial)]
    [InlineData("IrDA", TorreLia.PortType.IrDA)]
    public void PortNameChoosesTransport(string name, TorreLia.PortType type)
    {
        // "COM3" and "com3" both give Serial, so the name match ignores case.
        Assert.Equal(type, new TorreLia(name, 500).Port_Type);
    }

    [Fact]
    public void PortDiscoveryFindsNothingWithoutWindows()
    {
        // Each discovery call must return an empty result, not throw, where the host has no
        // Windows device lookup.
        Assert.Empty(TorreLia.GetUsbSerials("VID_0000&PID_0000"));
        Assert.Empty(TorreLia.GetIrDADevices());
        Assert.Empty(TorreLia.GetPortNames());
    }

    /// <summary>
    /// SocketAddress has no byte array view, so its bytes are copied one by one for Assert.Equal.
    /// </summary>
    private static byte[] Bytes(SocketAddress address)
    {
        byte[] bytes = new byte[address.Size];
        for (int i = 0; i < bytes.Length; i++)
        {
            bytes[i] = address[i];
        }
        return bytes;
    }
}
