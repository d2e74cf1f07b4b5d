/*
 * Puts either a SerialPort or a CalneLio IrDA link behind one API, picked by whether the port name
 * contains "COM" in any letter case. Init builds the chosen transport and subscribes to its
 * events. Open, Close, Send, Write and IsOpen each switch on m_Type and act on that one object,
 * while the other transport field stays null or holds an object that was disposed. Incoming data,
 * DSR pin changes and IrDA connect and disconnect are passed on as OnComm, OnConnect and
 * OnDisconnect with SerialEventArgs, and each connect also sends a fixed 14-byte sequence to the
 * peer. Changing PortName tears the current transport down and builds a new one, which must then
 * be opened again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using IrDAComm;


namespace BrilaBex
{
    /// <summary>
    /// Test and Control
    /// </summary>
    public class TorreLia : BaseComm
    {
        /// <summary>
        /// Never set by callers: a port name containing "COM" gives Serial, and any other name
        /// gives IrDA.
        /// </summary>
        public enum PortType
        {
            Serial = 0,
            IrDA = 1
        }

        /// <summary>
        /// Raised from SerialPort or CalneLio callbacks, so handlers may run on a worker thread
        /// rather than the thread that called Open.
        /// </summary>
        public event EventHandler<SerialEventArgs> OnComm;
        public event EventHandler<SerialEventArgs> OnConnect;
        public event EventHandler<SerialEventArgs> OnDisconnect;

        /// <summary>
        /// Only the field that matches m_Type is used; the other is null or was disposed by the
        /// PortName setter.
        /// </summary>
        private SerialPort m_Scomm;
        private CalneLio m_Icomm;
        /// <summary>
        /// Matches the default name "IrDA", so the parameterless constructor builds the IrDA
        /// transport.
        /// </summary>
        private PortType m_Type = PortType.IrDA;
        public PortType Port_Type
        {
            get
            {
                return m_Type;
            }
        }
        private string m_PortName = "IrDA";
        public String PortName
        {
            set
            {
                // Setting the same name does nothing. A new name first releases the current
                // transport's port or scan timer, and only then is the replacement built.
                if (m_PortName != value)
                {
                    switch (m_Type)
                    {
                        case PortType.Serial:
                            if (m_Scomm.IsOpen)
                            {
                                m_Scomm.Close();
                            }
                            m_Scomm.Dispose();
                            break;
                        case PortType.IrDA:
                            // ScanStop halts CalneLio's timer and resets its state before Dispose
                            // closes its sockets.
                            m_Icomm.ScanStop();
                            m_Icomm.Dispose();
                            break;
                    }
                    m_PortName = value;
                    // Example: "COM3" and "usbcom1" both give Serial, because the search ignores
                    // letter case; "IrDA" gives IrDA.
                    if (m_PortName.IndexOf("COM", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        m_Type = PortType.IrDA;
                    }
                    else
                    {
                        m_Type = PortType.Serial;
                    }
                    // Init only builds and wires the new transport; nothing is opened or scanned
                    // until Open is called again.
                    Init();
                }
            }
            get { return m_PortName; }
        }
        /// <summary>
        /// BaudRate, DataBits, Parity, Handshake and StopBits are applied to the serial port when
        /// Open opens it; their defaults are the settings Init builds it with.
        /// </summary>
        public Boolean DtrEnable;
        public Boolean RtsEnable;
        public int BaudRate = 921600;
        public int DataBits = 8;
        public Parity Parity = Parity.None;
        public Handshake Handshake = Handshake.None;
        public StopBits StopBits = StopBits.One;

        /// <summary>
        /// Timer period in milliseconds given to CalneLio, which runs its state machine at this
        /// interval; only the two-argument constructor changes it.
        /// </summary>
        int m_CycleTime = 500;

        /// <summary>
        /// Index Constructor
        /// </summary>    
        public TorreLia()
        {
            // Builds the IrDA transport with the default name "IrDA" and a 500 ms cycle; it is not
            // opened here.
            Init();
        }

        /// <summary>
        /// Index Constructor
        /// </summary>    
        public TorreLia(String PortName, int CycleTime)
        {
            m_PortName = PortName;
            m_CycleTime = CycleTime;
            // Same rule as the PortName setter; the transport is built but not opened.
            if (m_PortName.IndexOf("COM", StringComparison.OrdinalIgnoreCase) < 0)
            {
                m_Type = PortType.IrDA;
            }
            else
            {
                m_Type = PortType.Serial;
            }
            Init();
        }

        /// <summary>
        /// Init
        /// </summary>
        private void Init()
        {
            // Each call makes a new object and subscribes to its events, so any earlier transport
            // must already be disposed, as the PortName setter does.
            switch (m_Type)
            {
                case PortType.Serial:
                    // 921600 baud, 8 data bits, no parity, one stop bit. Open applies the public
                    // settings fields.
                    m_Scomm = new SerialPort(m_PortName, 921600, Parity.None, 8, StopBits.One);
                    m_Scomm.DataReceived += new SerialDataReceivedEventHandler(Serial_DataReceived);
                    m_Scomm.PinChanged += new SerialPinChangedEventHandler(Serial_PinChanged);
                    break;
                case PortType.IrDA:
                    // CycleTime becomes CalneLio's timer period, and its events are relayed
                    // through the IrDA_ handlers below.
                    m_Icomm = new CalneLio(m_CycleTime);
                    m_Icomm.OnComm += new EventHandler<EventIrDAargs>(IrDA_OnComm);
                    m_Icomm.OnConnect += new EventHandler<EventIrDAargs>(IrDA_OnConnect);
                    m_Icomm.OnDisconnect += new EventHandler<EventIrDAargs>(IrDA_OnDisconnect);
                    break;
            }
        }
        /// <summary>
        /// Open Serial Port
        /// </summary>
        public void Open()
        {
            switch (m_Type)
            {
                case PortType.Serial:
                    // Settings are applied only while the port is closed; Open on a port that is
                    // already open keeps its current settings.
                    if (!m_Scomm.IsOpen)
                    {
                        m_Scomm.BaudRate = BaudRate;
                        m_Scomm.DataBits = DataBits;
                        m_Scomm.Parity = Parity;
                        m_Scomm.StopBits = StopBits;
                        m_Scomm.Handshake = Handshake;
                        m_Scomm.Open();
                    }
                    // DTR and RTS are raised on every call, even when the port was already open.
                    m_Scomm.DtrEnable = true;
                    m_Scomm.RtsEnable = true;
                    break;
                case PortType.IrDA:
                    // Starts the polling timer only; a connection comes later, when a peer is
                    // accepted, and is reported through OnConnect.
                    m_Icomm.ScanStart();
                    break;
            }
        }

        /// <summary>
        /// Close Serial Port
        /// </summary>
        public void Close()
        {
            switch (m_Type)
            {
                case PortType.Serial:
                    // Only closes the port; the SerialPort object is kept, so Open can reopen it.
                    if (m_Scomm.IsOpen)
                    {
                        m_Scomm.Close();
                    }
                    break;
                case PortType.IrDA:
                    // Stops the timer and puts CalneLio back into STARTUP, so the next Open sets
                    // up its server again.
                    m_Icomm.ScanStop();
                    break;
            }
        }
        /// <summary>
        /// Send
        /// </summary>
        public void Send(String Data)
        {
            switch (m_Type)
            {
                case PortType.Serial:
                    // When the serial port is closed nothing is written and no error is reported.
                    if (m_Scomm.IsOpen)
                    {
                        // SerialPort.Write(string) encodes with the port's Encoding, while the
                        // IrDA branch always encodes as ASCII.
                        m_Scomm.Write(Data);
                    }
                    break;
                case PortType.IrDA:
                    m_Icomm.Send(Data);
                    break;
            }
        }
        /// <summary>
        /// Send
        /// </summary>
        public void Send(Byte[] Data)
        {
            switch (m_Type)
            {
                case PortType.Serial:
                    if (m_Scomm.IsOpen)
                    {
                        m_Scomm.Write(Data, 0, Data.Length);
                    }
                    break;
                case PortType.IrDA:
                    m_Icomm.Send(Data);
                    break;
            }
        }

        /// <summary>
        /// [Serial]Receive Data from serial port
        /// </summary>
        void Serial_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            // Chars reads whatever is buffered at that moment, so one message may arrive split
            // over several OnComm calls; Eof is ignored.
            switch (e.EventType)
            {
                case SerialData.Chars:
                    // If BytesToRead is 0, an empty buffer is read and passed on.
                    int Size = m_Scomm.BytesToRead;
                    Byte[] buffer = new Byte[Size];
                    m_Scomm.Read(buffer, 0, Size);
                    if (OnComm != null)
                    {
                        OnComm(this, new SerialEventArgs(buffer));
                    }
                    break;
                case SerialData.Eof:
                    break;
            }
        }
        void Serial_PinChanged(object sender, System.IO.Ports.SerialPinChangedEventArgs e)
        {
            // Only DSR matters: high reports a connect, low reports a disconnect, and CD changes
            // are ignored.
            switch (e.EventType)
            {
                case SerialPinChange.CDChanged:
                    break;
                case SerialPinChange.DsrChanged:
                    if (m_Scomm.DsrHolding)
                    {
                        if (OnConnect != null)
                        {
                            OnConnect(this, new SerialEventArgs());
                        }
                        // Fixed 14-byte sequence sent after the OnConnect handlers return; an IrDA
                        // connect sends the same bytes.
                        Byte[] Handshake = new Byte[14] { (Byte)'\x02', (Byte)'0', (Byte)'0', (Byte)'0', (Byte)'0', (Byte)'W', (Byte)'U', (Byte)',', (Byte)'W', (Byte)',', (Byte)'\x03', (Byte)'E', (Byte)'0', (Byte)'\x04' };
                        // Goes through Send, so the bytes are dropped if the port closed in the
                        // meantime.
                        Send(Handshake);
                    }
                    else
                    {
                        if (OnDisconnect != null)
                        {
                            OnDisconnect(this, new SerialEventArgs());
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// CalneLio raises this from its accept or connect path on a worker thread; the sender
        /// passed on becomes this object instead of the socket.
        /// </summary>
        void IrDA_OnConnect(object sender, EventIrDAargs e)
        {
            if (OnConnect != null)
            {
                OnConnect(this, new SerialEventArgs());
            }
            Byte[] Handshake = new Byte[14] { (Byte)'\x02', (Byte)'0', (Byte)'0', (Byte)'0', (Byte)'0', (Byte)'W', (Byte)'U', (Byte)',', (Byte)'W', (Byte)',', (Byte)'\x03', (Byte)'E', (Byte)'0', (Byte)'\x04' };
            Send(Handshake);
        }
        void IrDA_OnDisconnect(object sender, EventIrDAargs e)
        {
            if (OnDisconnect != null)
            {
                OnDisconnect(this, new SerialEventArgs());
            }
        }
        void IrDA_OnComm(object sender, EventIrDAargs e)
        {
            if (OnComm != null)
            {
                // e.RxBuff returns a fresh array of only the received bytes, and SerialEventArgs
                // copies it again into its own list.
                OnComm(this, new SerialEventArgs(e.RxBuff));
            }
        }
        /// <summary>
        /// Get Serial Port 
        /// </summary>
        public static String[] GetUsbSerials(String VIDPID)
        {
            // Collects the COM port names of USB devices whose WMI Dependent path contains VIDPID.
            // The path is upper-cased before the search, so VIDPID has to be given in upper case
            // to match.
            List<String> Items = new List<String>();
            try
            {
                System.Management.ManagementObjectSearcher searcher =
                    new System.Management.ManagementObjectSearcher("root\\CIMV2",
                    "SELECT * FROM Win32_USBControllerDevice");
                foreach (System.Management.ManagementObject queryObj in searcher.Get())
                {
                    String USB = queryObj["Dependent"].ToString().ToUpper();
                    int VID = USB.IndexOf(VIDPID);
                    if (VID != -1)
                    {
                        // The instance ID starts one character past the end of the match and,
                        // after the next line, runs to the end of the path minus its last
                        // character.
                        string ID = USB.Substring(VID + VIDPID.Length + 1);
                        ID = ID.Substring(0, (ID.Length - 1));
                        // The ID names a registry key under HKLM Enum\USB\<VIDPID>; its Device
                        // Parameters PortName value is collected only when present and non-empty.
                        String path = String.Format("SYSTEM\\CurrentControlSet\\Enum\\USB\\{0}\\{1}\\Device Parameters", VIDPID, ID);
                        Microsoft.Win32.RegistryKey reKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path);
                        if (reKey != null)
                        {
                            string PortName = (string)reKey.GetValue("PortName", "");
                            if (PortName != "")
                            {
                                Items.Add(PortName);
                            }
                            reKey.Close();
                        }
                    }
                }
            }
            catch
            {
            }
            // Failures are swallowed, so the array holds whatever names were found before any
            // error, possibly none.
            return Items.ToArray();
        }
        /// <summary>
        /// Get IrDADevices Name
        /// </summary>
        public static String[] GetIrDADevices()
        {
            // Lists the Name of each WMI Win32_InfraredDevice; like GetUsbSerials, an error gives
            // an empty or partial list.
            List<String> Items = new List<String>();
            try
            {
                System.Management.ManagementObjectSearcher searcher =
                    new System.Management.ManagementObjectSearcher("root\\CIMV2",
                    "SELECT * FROM Win32_InfraredDevice");
                foreach (System.Management.ManagementObject queryObj in searcher.Get())
                {
                    String NAME = queryObj["Name"].ToString();
                    Items.Add(NAME);
                }
            }
            catch
            {
            }
            return Items.ToArray();
        }
        /// <summary>
        /// Returns only infrared device names from GetIrDADevices; COM port names come from
        /// GetUsbSerials.
        /// </summary>
        public static String[] GetPortNames()
        {
            return GetIrDADevices();
        }

        /// <summary>
        /// For IrDA this is true only while a peer is connected, not while scanning, so it stays
        /// false after Open until the link comes up.
        /// </summary>
        public Boolean IsOpen
        {
            get
            {
                switch (m_Type)
                {
                    case PortType.Serial:
                        return m_Scomm.IsOpen;
                    case PortType.IrDA:
                        return m_Icomm.IsConnected;
                    default:
                        return false;
                }
            }
        }
        /// <summary>
        /// Unlike Send, the serial branch does not check IsOpen first, so writing to a closed
        /// SerialPort throws.
        /// </summary>
        public void Write(Byte[] buffer, int offset, int count)
        {
            switch (m_Type)
            {
                case PortType.Serial:
                    m_Scomm.Write(buffer, offset, count);
                    break;
                case PortType.IrDA:
                    // Copies the count-byte slice that starts at offset. For example, offset 2 and
                    // count 3 take buffer[2], buffer[3] and buffer[4]; a slice past the end throws
                    // IndexOutOfRangeException.
                    Byte[] b = new Byte[count];
                    int i = 0;
                    while (i < count)
                    {
                        b[i] = buffer[offset];
                        i++;
                        offset++;
                    }
                    m_Icomm.Send(b);
                    break;
            }
        }
    }
}
