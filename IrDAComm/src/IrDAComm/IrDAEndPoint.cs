using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace IrDAComm
{
    /// <summary>
    /// Device id and service name of an IrDA socket, serialised in the Windows SOCKADDR_IRDA
    /// layout: 2 bytes family, 4 bytes device id, then the service name in ASCII, null-terminated.
    /// </summary>
    public class IrDAEndPoint : EndPoint
    {
        private const int AddressOffset = 2;
        private const int ServiceNameOffset = 6;
        private const int ServiceNameSize = 25;
        private const int SocketAddressSize = ServiceNameOffset + ServiceNameSize + 1;

        private IrDAAddress m_Address;
        private string m_ServiceName;

        public IrDAEndPoint(IrDAAddress address, string serviceName)
        {
            m_Address = address;
            m_ServiceName = serviceName;
        }

        public override AddressFamily AddressFamily
        {
            get { return AddressFamily.Irda; }
        }

        /// <summary>
        /// A service name longer than 25 characters is cut to 25; the rest of the 32 bytes stays 0.
        /// </summary>
        public override SocketAddress Serialize()
        {
            SocketAddress socketAddress = new SocketAddress(AddressFamily.Irda, SocketAddressSize);
            byte[] address = m_Address.ToByteArray();
            for (int i = 0; i < address.Length; i++)
            {
                socketAddress[AddressOffset + i] = address[i];
            }
            byte[] name = Encoding.ASCII.GetBytes(m_ServiceName);
            for (int i = 0; i < name.Length && i < ServiceNameSize; i++)
            {
                socketAddress[ServiceNameOffset + i] = name[i];
            }
            return socketAddress;
        }

        /// <summary>
        /// The service name ends at the first 0 byte.
        /// </summary>
        public override EndPoint Create(SocketAddress socketAddress)
        {
            byte[] address = new byte[ServiceNameOffset - AddressOffset];
            for (int i = 0; i < address.Length; i++)
            {
                address[i] = socketAddress[AddressOffset + i];
            }
            StringBuilder name = new StringBuilder();
            for (int i = ServiceNameOffset; i < socketAddress.Size && socketAddress[i] != 0; i++)
            {
                name.Append((char)socketAddress[i]);
            }
            return new IrDAEndPoint(new IrDAAddress(address), name.ToString());
        }
    }
}
