using System;
using System.Collections.Generic;
using System.Reflection;
using BrilaBex;
using FWupdaterLibrary;
using IrDAComm;

// Every test drives its own FW_updater and Windows Forms timer from one thread at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Stands in for the device and its wire: reaches FW_updater's own link by reflection, marks its
/// IrDA port connected, ticks its timer by hand, reads each frame it sends and answers through
/// TorreLia's OnComm event, which runs FW_updater's own receive path.
/// </summary>
class DeviceLink
{
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

    private readonly FW_updater updater;
    private readonly TorreLia port;
    private readonly Himawari himawari;

    public DeviceLink(FW_updater updater)
    {
        this.updater = updater;
        port = (TorreLia)Field(updater, "serialPort");
        CalneLio link = (CalneLio)Field(port, "m_Icomm");
        typeof(CalneLio).GetField("m_State", Private).SetValue(link, CalneLio.IrDAState.IRDA_CONNECT);
        himawari = (Himawari)Field(updater, "himawari");
        updater.Port_name = "IrDA";
    }

    public bool Running
    {
        get { return ((System.Windows.Forms.Timer)Field(updater, "timer")).Enabled; }
    }

    /// <summary>
    /// One timer tick; returns the frame it sent, or null when it sent none.
    /// </summary>
    public byte[] Tick()
    {
        typeof(FW_updater).GetMethod("timer_Tick", Private).Invoke(updater, new object[] { null, EventArgs.Empty });
        if (!(bool)Field(updater, "time_out_watch") || (int)Field(updater, "time_out_cnt") != 0)
        {
            return null;
        }
        himawari.send_data_counter_clear();
        byte[] frame = new byte[himawari.send_data_length];
        for (int i = 0; i < frame.Length; i++)
        {
            frame[i] = himawari.read_send_data();
        }
        return frame;
    }

    /// <summary>
    /// Hands the bytes to FW_updater as the port would on receiving them.
    /// </summary>
    public void Receive(params byte[] bytes)
    {
        EventHandler<SerialEventArgs> handler = (EventHandler<SerialEventArgs>)Field(port, "OnComm");
        handler(port, new SerialEventArgs(bytes));
    }

    /// <summary>
    /// A reply of ReadLength + 4 bytes: leader, length, status, data, checksum.
    /// </summary>
    public void Answer(byte status, params byte[] data)
    {
        int length = updater.ReadLength + 4;
        byte[] frame = new byte[length];
        frame[0] = 0xEE;
        frame[1] = (byte)(length >> 8);
        frame[2] = (byte)length;
        frame[3] = status;
        data.CopyTo(frame, 4);
        int sum = 0;
        for (int i = 0; i < length - 1; i++)
        {
            sum += frame[i];
        }
        frame[length - 1] = (byte)sum;
        Receive(frame);
    }

    /// <summary>
    /// Ticks and answers the frames with the given statuses in turn (0xF0 when none are given)
    /// until the sequence ends; returns the frames sent.
    /// </summary>
    public List<byte[]> RunToEnd(params byte[] statuses)
    {
        if (statuses.Length == 0)
        {
            statuses = new byte[] { 0xF0 };
        }
        List<byte[]> frames = new List<byte[]>();
        for (int ticks = 0; Running && ticks < 100000; ticks++)
        {
            byte[] frame = Tick();
            if (frame != null)
            {
                frames.Add(frame);
                Answer(statuses[(frames.Count - 1) % statuses.Length]);
            }
        }
        return frames;
    }

    private static object Field(object owner, string name)
    {
        return owner.GetType().GetField(name, Private).GetValue(owner);
    }
}
