/*
 * Runs an IrDA IrCOMM link over sockets, driven by a timer and a small state machine. ScanStart
 * starts a timer whose RefreshCycle ticks, serialised by a static lock, open a listening server
 * socket and, once connected, poll the link. OnAccept stores the accepted socket and starts
 * receiving. CallbackReceive passes the received bytes on through OnComm and starts the next
 * receive, and Send writes through the same m_Socket. A lost link moves the state to RESTART so
 * the next tick listens again, and OnDisconnect is raised. SearchForDevices and Connect offer a
 * client path that queries nearby devices and connects to the first one.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace IrDAComm
{
    public class CalneLio : BrilaBex.BaseComm, IDisposable
    {
        /// <summary>
        /// Raw numbers cast into the option enums, so GetSocketOption and SetSocketOption can pass
        /// the IrLMP-level options named here.
        /// </summary>
        private const SocketOptionLevel IrlmpLevel = (SocketOptionLevel)255;
        private const SocketOptionName IrlmpEnumDevices = (SocketOptionName)16;
        private const SocketOptionName IrlmpNineWireMode = (SocketOptionName)22;

        /// <summary>
        /// Thread-pool timer that calls RefreshCycle; it is null before the first ScanStart and
        /// after ScanStop.
        /// </summary>
        private Timer m_Refresh;
        /// <summary>
        /// Connected data socket, set by OnAccept, Connect or ConnectPeer; SearchForDevices also
        /// creates one for device queries when none exists.
        /// </summary>
        private Socket m_Socket;
        /// <summary>
        /// Listening socket. It is kept after a lost link so ReStartServer can accept again, and
        /// only ConnectPeer and Dispose set it to null.
        /// </summary>
        private Socket m_ServerSocket;
        private IrDAState m_State;
        /// <summary>
        /// True while a BeginReceive is pending on m_Socket; it keeps Send and CallbackReceive from
        /// starting a second receive into m_RxBuff.
        /// </summary>
        private bool m_IsBeginReceive;
        /// <summary>
        /// Filled by SearchForDevices(); Connect requires it to be non-empty.
        /// </summary>
        private List<IrDADeviceInfo> m_DeviceList = new List<IrDADeviceInfo>();
        /// <summary>
        /// Timer period in milliseconds; a change through CycleTime takes effect at the next
        /// ScanStart.
        /// </summary>
        private int m_RefreshCycle = 500;
        public int CycleTime
        {
            get { return m_RefreshCycle; }
            set { m_RefreshCycle = value; }
        }

        /// <summary>
        /// Static, so ticks from every instance share one lock and never run at the same time.
        /// </summary>
        public static object IsLock = "";
        public event EventHandler<EventIrDAargs> OnConnect;    
        public event EventHandler<EventIrDAargs> OnComm;
        public event EventHandler<EventIrDAargs> OnDisconnect;

        /// <summary>
        /// RefreshCycle acts on STARTUP, RESTART and CONNECT; in INITIAL, PEER or BLOCK a tick does
        /// nothing.
        /// </summary>
        public enum IrDAState
        {
            IRDA_STARTUP = 0,
            IRDA_RESTART = 1,
            IRDA_INITIAL = 2,
            IRDA_PEER = 3,
            IRDA_CONNECT = 4,
            IRDA_BLOCK = 5
        }
        private ManualResetEvent allDone = new ManualResetEvent(false);
        /// <summary>
        /// One 4096-byte buffer reused by every receive; events must copy the bytes out, because
        /// the next BeginReceive overwrites it.
        /// </summary>
        private byte[] m_RxBuff = new byte[4096];
        /// <summary>
        /// Init
        /// </summary>
        public CalneLio()
        {
        }
        /// <summary>
        /// Init
        /// </summary>
        public CalneLio(int CycleTime)
        {
            m_RefreshCycle = CycleTime;
        }
        /// <summary>
        /// Start
        /// </summary>
        public void ScanStart()
        {
            // Due time 0 makes the first tick run at once; later ticks come every m_RefreshCycle
            // milliseconds. A timer from an earlier start is disposed, so only one ticks.
            if (m_Refresh != null)
            {
                m_Refresh.Dispose();
            }
            m_Refresh = new Timer(new TimerCallback(RefreshCycle), null, 0, m_RefreshCycle);
        }
        /// <summary>
        /// Start
        /// </summary>
        public void ScanStart(int CycleTime)
        {
            // Same as ScanStart, but it also stores the new period for later starts.
            m_RefreshCycle = CycleTime;
            if (m_Refresh != null)
            {
                m_Refresh.Dispose();
            }
            m_Refresh = new Timer(new TimerCallback(RefreshCycle), null, 0, CycleTime);
        }
        /// <summary>
        /// Stop
        /// </summary>
        public void ScanStop()
        {
            // Stopping returns the state to STARTUP, so the next ScanStart runs InitServer again;
            // open sockets are not closed here.
            if (m_Refresh != null)
            {
                m_Refresh.Dispose();
            }
            m_Refresh = null;
            m_State = IrDAState.IRDA_STARTUP;
        }
        /// <summary>
        /// Runs on a thread-pool thread once per cycle, one state-machine step per tick. Example:
        /// the first tick turns STARTUP into INITIAL and arms an accept; later ticks do nothing
        /// until OnAccept sets CONNECT.
        /// </summary>
        private void RefreshCycle(object o)
        {
            lock (IsLock)
            {
                switch (m_State)
                {
                    //1.Start ->Init server
                    case IrDAState.IRDA_STARTUP:
                        // INITIAL is a waiting state. The move to CONNECT happens in OnAccept, not
                        // on a tick. It is set before the accept is armed, so an accept that
                        // completes at once is not overwritten.
                        m_State = IrDAState.IRDA_INITIAL;
                        InitServer();
                        break;
                    //4.Stop ->ReStart Server
                    case IrDAState.IRDA_RESTART:
                        // RESTART follows a lost link. ReStartServer listens on the existing
                        // server socket without binding again, or goes back to STARTUP if that
                        // socket is gone.
                        m_State=IrDAState.IRDA_INITIAL;
                        ReStartServer();
                        break;
                    //7.Connected
                    case IrDAState.IRDA_CONNECT:
                        if (m_Socket != null)
                        {
                            // Poll with SelectWrite and a 100-microsecond timeout returns false
                            // when the socket cannot be written to, and that counts as a lost
                            // link, like Connected being false.
                            if ((m_Socket.Connected == false) || ((m_Socket.Poll(100, SelectMode.SelectWrite) == false)))
                            {
                                // The socket is closed here only while a receive is pending;
                                // otherwise it stays open until the next OnAccept or DisConnect
                                // closes it.
                                if (m_IsBeginReceive)
                                {
                                    m_IsBeginReceive = false;
                                    m_Socket.Close();
                                }
                                m_State = IrDAState.IRDA_RESTART;
                                if (OnDisconnect != null)
                                {
                                    // The sender is null here, while OnConnect passes the socket.
                                    OnDisconnect(null, new EventIrDAargs());
                                }
                            }
                        }
                        break;
                    case IrDAState.IRDA_BLOCK:
                        break;
                }
            }
        }   
        /// <summary>
        /// Search IrDA Devices
        /// </summary>
        public int SearchForDevices()
        {
            // The count comes from the first four bytes of the reply, read in machine byte order
            // by BitConverter, and m_DeviceList is replaced with the parsed entries.
            int DeviceCount = 0;

            try
            {
                if (m_Socket == null)
                {
                    m_Socket = new Socket(AddressFamily.Irda, SocketType.Stream, ProtocolType.IP);
                }
                // The 260-byte reply size is 4 + 32 × 8, which is what the MaxDevice overload asks
                // for when MaxDevice is 8.
                byte[] Response = m_Socket.GetSocketOption(IrlmpLevel, IrlmpEnumDevices, 260);
                // A reply shorter than four bytes leaves the count at 0 and the old device list
                // unchanged.
                if (Response.Length >= sizeof(int))
                {
                    DeviceCount = BitConverter.ToInt32(Response, 0);
                    m_DeviceList.Clear();
                    m_DeviceList.AddRange(IrDADeviceInfo.ParseDeviceList(Response));
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return DeviceCount;
        }
        public List<IrDADeviceInfo> GetForDeviceList(Socket socket)
        {
            // Runs the same query as SearchForDevices, but on the given socket and without
            // touching m_DeviceList; it returns null when the reply is shorter than four bytes.
            List<IrDADeviceInfo> DeviceList = null;
            // A socket made here for the query is closed again before returning.
            Socket own = null;

            try
            {
                if (socket == null)
                {
                    socket = own = new Socket(AddressFamily.Irda, SocketType.Stream, ProtocolType.IP);
                }
                byte[] Response = socket.GetSocketOption(IrlmpLevel, IrlmpEnumDevices, 260);
                if (Response.Length >= sizeof(int))
                {
                    DeviceList = new List<IrDADeviceInfo>();
                    DeviceList.AddRange(IrDADeviceInfo.ParseDeviceList(Response));
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (own != null)
                {
                    own.Close();
                }
            }
            return DeviceList;
        }
        /// <summary>
        /// Search IrDA Devices
        /// </summary>
        public IrDADeviceInfo[] SearchForDevices(int MaxDevice)
        {
            // Reserves room for MaxDevice 32-byte entries after the 4-byte count; for example,
            // MaxDevice 1 asks for 36 bytes, which is how Connect gets the first device.
            if (m_Socket == null)
            {
                m_Socket = new Socket(AddressFamily.Irda, SocketType.Stream, ProtocolType.IP);
            }
            byte[] Response = m_Socket.GetSocketOption(IrlmpLevel, IrlmpEnumDevices, sizeof(int) + 32 * MaxDevice);
            return IrDADeviceInfo.ParseDeviceList(Response);
        }

        /// <summary>
        /// Init IrDA Server
        /// </summary>
        public void InitServer()
        {
            try
            {
                // The server socket is created and bound only once; later calls, for example after
                // ScanStop and ScanStart, reuse it and only listen and accept again.
                if (m_ServerSocket == null)
                {
                    m_ServerSocket = new Socket(AddressFamily.Irda, SocketType.Stream, ProtocolType.IP);
                    // Nine-wire mode is set before binding; OnAccept sets it again on each
                    // accepted socket.
                    m_ServerSocket.SetSocketOption(IrlmpLevel, IrlmpNineWireMode, BitConverter.GetBytes(1));
                    // Bound under the "IrDA:IrCOMM" service name, the same name the client paths
                    // below connect to.
                    IrDAEndPoint endPoint = new IrDAEndPoint(new IrDAAddress(new byte[] { 0x00, 0x01, 0x02, 0x03 }), "IrDA:IrCOMM");
                    m_ServerSocket.Bind(endPoint);
                }
                // Backlog of 2. Each call arms only one accept, and OnAccept does not arm another,
                // so a further peer is accepted only after RESTART or STARTUP.
                m_ServerSocket.Listen(2);
                m_ServerSocket.BeginAccept(new AsyncCallback(OnAccept), m_ServerSocket);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public void ReStartServer()
        {
            try
            {
                if (m_ServerSocket != null)
                {
                    m_ServerSocket.Listen(2);
                    m_ServerSocket.BeginAccept(new AsyncCallback(OnAccept), m_ServerSocket);
                }
                else
                {
                    // With no server socket left, the next tick goes through STARTUP and builds a
                    // new one.
                    m_State = IrDAState.IRDA_STARTUP;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// AP Client connect to Server
        /// </summary>
        Boolean ConnectPeer(IrDAAddress PeerAddress)
        {
            // Client connect to a known address: it replaces m_Socket, closes the server and marks
            // the link connected. No receive starts here; the first Send starts it.
            Boolean IsConnect = true;
            try
            {
                if (m_Socket != null)
                {
                    m_Socket.Close();
                }

                m_Socket = new Socket(AddressFamily.Irda, SocketType.Stream, ProtocolType.IP);
                m_Socket.SetSocketOption(IrlmpLevel, IrlmpNineWireMode, BitConverter.GetBytes(1));
                EndPoint endPoint = new IrDAEndPoint(PeerAddress, "IrDA:IrCOMM");
                m_Socket.Connect(endPoint);

                //Stop Server
                m_ServerSocket.Close();
                // With the server gone, a later RESTART falls back to STARTUP through
                // ReStartServer and binds a new one.
                m_ServerSocket = null;
                m_State = IrDAState.IRDA_CONNECT;
                if (OnConnect != null)
                {
                    OnConnect(m_Socket, new EventIrDAargs());
                }
            }
            catch (Exception ex)
            {
                IsConnect = false;
                throw ex;
            }
            return IsConnect;
        }
        /// <summary>
        /// AP Server connect to Client
        /// </summary>
        private void OnAccept(IAsyncResult ar)
        {
            // Runs on a worker thread when the armed accept completes. It also runs when the
            // listening socket is closed; EndAccept then throws ObjectDisposedException, which is
            // ignored.
            Socket socket=null;
            try
            {
                // Any earlier data socket is closed before the new one replaces it.
                if (m_Socket != null)
                {
                    m_Socket.Close();
                }
                socket = (Socket)ar.AsyncState;
                // When the server field has been cleared by Dispose or ConnectPeer, a late
                // completion takes no connection.
                if (m_ServerSocket != null)
                {
                    m_Socket = socket.EndAccept(ar);
                    m_Socket.SetSocketOption(IrlmpLevel, IrlmpNineWireMode, BitConverter.GetBytes(1));

                    // Receiving starts before the state changes, so data can reach OnComm just
                    // ahead of OnConnect.
                    m_Socket.BeginReceive(m_RxBuff, 0, m_RxBuff.Length, SocketFlags.None, CallbackReceive, m_Socket);
                    m_IsBeginReceive = true;

                    m_State = IrDAState.IRDA_CONNECT;
                    if (OnConnect != null)
                    {
                        OnConnect(m_Socket, new EventIrDAargs());
                    }
                }
            }
            catch (ObjectDisposedException) { }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Client Connect
        /// </summary>
        public void Connect()
        {
            // Requires an earlier SearchForDevices() that found at least one device, and reuses
            // the m_Socket it created; otherwise a SocketException is thrown. Unlike OnAccept and
            // ConnectPeer, it raises no OnConnect.
            if (m_DeviceList.Count > 0)
            {
              
                m_Socket.SetSocketOption(IrlmpLevel, IrlmpNineWireMode, BitConverter.GetBytes(1));
                IrDADeviceInfo[] device = SearchForDevices(1);
                EndPoint endPoint = new IrDAEndPoint(device[0].DeviceAddress, "IrDA:IrCOMM");
                m_Socket.Connect(endPoint);
                m_Socket.BeginReceive(m_RxBuff, 0, m_RxBuff.Length, SocketFlags.None, CallbackReceive, m_Socket);
                m_IsBeginReceive = true;

                m_State=IrDAState.IRDA_CONNECT;
            }
            else
            {
                throw new SocketException();
            }
        }
        /// <summary>
        /// Send String
        /// </summary>
        public void Send(string SendString)
        {
            // Encoding.ASCII turns any non-ASCII character into '?'.
            Byte[] sendData = System.Text.Encoding.ASCII.GetBytes(SendString);
            Send(sendData);
        }
        /// <summary>
        /// Send Bytes
        /// </summary>
        public void Send(Byte[] SendData)
        {
                try
                {
                    // The nine-wire option is set again before every send.
                    m_Socket.SetSocketOption(IrlmpLevel, IrlmpNineWireMode, BitConverter.GetBytes(1));
                    // If m_Socket is null, the resulting NullReferenceException is swallowed by
                    // the last catch, so sending with no link does nothing.
                    m_Socket.Send(SendData);
                        
                    // Starts the receive loop if none is pending, as after ConnectPeer, which
                    // connects without receiving.
                    if (m_IsBeginReceive == false)
                    {
                        m_Socket.BeginReceive(m_RxBuff, 0, m_RxBuff.Length, SocketFlags.None, CallbackReceive, m_Socket);
                        m_IsBeginReceive = true;
                    }
                }
                catch (ObjectDisposedException)
                {
                    // ObjectDisposedException means the socket was closed elsewhere. Only a
                    // CONNECT state is turned into RESTART and reported, so a repeat does not
                    // raise OnDisconnect twice.
                    if (m_State == IrDAState.IRDA_CONNECT)
                    {
                        m_IsBeginReceive = false;
                        m_State = IrDAState.IRDA_RESTART;
                        if (OnDisconnect != null)
                        {
                            OnDisconnect(null, new EventIrDAargs());
                        }   
                    }
                }
                catch (SocketException)
                {
                    // A socket error drops the link through DisConnect, which also raises
                    // OnDisconnect.
                    DisConnect();
                }
                catch (Exception) { }
        }
        private void CallbackDisconnect(IAsyncResult ar)
        {
            Socket socket = (Socket)ar.AsyncState;
            socket.EndDisconnect(ar);
            if (OnDisconnect != null)
            {
                OnDisconnect(null, new EventIrDAargs());
            }    
        }
        private void CallbackReceive(IAsyncResult ar)
        {
            try
            {
                Socket socket = (Socket)ar.AsyncState;
                // A count of 0 means the peer closed its side of the stream.
                int Count = socket.EndReceive(ar);
                // Cleared before the handler runs, so a Send issued from OnComm may start the next
                // receive itself; then no second one is started here.
                m_IsBeginReceive = false;
                if (Count > 0)
                {
                    if (OnComm != null)
                    {
                        // EventIrDAargs copies the first Count bytes, so the handler's data
                        // survives the next receive into m_RxBuff.
                        OnComm(m_Socket, new EventIrDAargs(m_RxBuff, Count));
                    }
                    if (m_IsBeginReceive == false)
                    {
                        socket.BeginReceive(m_RxBuff, 0, m_RxBuff.Length, SocketFlags.None, CallbackReceive, socket);
                        m_IsBeginReceive = true;
                    }
                }
                else
                {
                    DisConnect();
                }
            }
            catch (ObjectDisposedException)
            {
                // Same rule as in Send: only a connected link is moved to RESTART and reported.
                if (m_State == IrDAState.IRDA_CONNECT)
                {
                    m_IsBeginReceive = false;
                    m_State = IrDAState.IRDA_RESTART;
                    if (OnDisconnect != null)
                    {
                        OnDisconnect(null, new EventIrDAargs());
                    }
                }
            }
            catch (SocketException)
            {
                DisConnect();
            }
            catch (Exception)
            {
            }
        }
        public void DisConnect()
        {
            // A graceful disconnect is tried only while still connected; the close below runs in
            // any case.
            if ((m_Socket != null) && (m_Socket.Connected))
            {
                m_Socket.Disconnect(false);
            } 
            if (m_Socket != null)
            {
                m_Socket.Close();
                // A later SearchForDevices makes a new socket instead of using the closed one.
                m_Socket = null;
            }
            m_IsBeginReceive = false;
            // RESTART makes the next tick listen on the server socket again; OnDisconnect is
            // raised on every call, even when no socket existed.
            m_State = IrDAState.IRDA_RESTART;
            if (OnDisconnect != null)
            {
                OnDisconnect(null, new EventIrDAargs());
            }   
        }
        /// <summary>
        /// close socket
        /// </summary>
        public void Dispose()
        {
            // The timer is disposed first, so no further tick is scheduled while the sockets are
            // closed.
            if (m_Refresh != null)
            {
                m_Refresh.Dispose();
            }
            if (m_Socket != null)
            {
                m_Socket.Close();
                m_Socket = null;
            }
            if (m_ServerSocket != null)
            {
                // A listening socket is not connected, so for it usually only Close runs.
                if (m_ServerSocket.Connected)
                {
                    m_ServerSocket.Shutdown(SocketShutdown.Both);
                    m_ServerSocket.Disconnect(false);
                }
                m_ServerSocket.Close();
                m_ServerSocket = null;
            }
            if (allDone != null)
            {
                allDone = null;
            }
            if (m_DeviceList != null)
            {
                m_DeviceList = null;
            }
        }

        public bool IsConnected
        {
            get
            {
                // Reflects the state machine, not the socket: it turns false as soon as a tick,
                // Send, a receive callback or DisConnect sets RESTART.
                return m_State == IrDAState.IRDA_CONNECT;
            }
        }
    }    
}
