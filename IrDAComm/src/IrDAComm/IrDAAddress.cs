using System;

namespace IrDAComm
{
    /// <summary>
    /// The 4-byte IrDA device id of a peer, as the stack reports it and end points carry it.
    /// </summary>
    public class IrDAAddress
    {
        private byte[] m_Address;

        public IrDAAddress(byte[] address)
        {
            m_Address = (byte[])address.Clone();
        }

        /// <summary>
        /// Returns a copy, so the caller cannot change the address.
        /// </summary>
        public byte[] ToByteArray()
        {
            return (byte[])m_Address.Clone();
        }
    }
}
