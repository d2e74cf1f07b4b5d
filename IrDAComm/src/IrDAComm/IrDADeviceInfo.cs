using System;

namespace IrDAComm
{
    /// <summary>
    /// One device of the Windows IRLMP_ENUMDEVICES reply: a 4-byte little-endian device count,
    /// then 29 bytes a device (4-byte id, 22-byte name, two hint bytes, one character-set byte).
    /// </summary>
    public class IrDADeviceInfo
    {
        private const int CountSize = 4;
        private const int DeviceSize = 29;
        private const int AddressSize = 4;

        private IrDAAddress m_DeviceAddress;

        private IrDADeviceInfo(IrDAAddress deviceAddress)
        {
            m_DeviceAddress = deviceAddress;
        }

        public IrDAAddress DeviceAddress
        {
            get { return m_DeviceAddress; }
        }

        public static IrDADeviceInfo[] ParseDeviceList(byte[] response)
        {
            int count = BitConverter.ToInt32(response, 0);
            IrDADeviceInfo[] devices = new IrDADeviceInfo[count];
            for (int i = 0; i < count; i++)
            {
                byte[] address = new byte[AddressSize];
                Array.Copy(response, CountSize + i * DeviceSize, address, 0, AddressSize);
                devices[i] = new IrDADeviceInfo(new IrDAAddress(address));
            }
            return devices;
        }
    }
}
