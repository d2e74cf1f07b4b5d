/*
 * Event data that holds received bytes and exposes them as the list itself, as an array copy or as
 * ASCII text. The List constructor keeps the caller's list, so later changes to that list show
 * through. The array constructor copies the array into a new list, so later changes to the source
 * array do not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BrilaBex
{
    public class SerialEventArgs : EventArgs
    {
        private List<Byte> m_ReceiveData;

        public SerialEventArgs()
        {
            m_ReceiveData = new List<Byte>();
        }
        public SerialEventArgs(List<Byte> ReceiveData)
        {
            m_ReceiveData = ReceiveData;
        }
        public SerialEventArgs(Byte[] ReceiveDatas)
        {
            m_ReceiveData = new List<Byte>(ReceiveDatas);
        }

        public List<Byte> ReceiveData
        {
            get { return m_ReceiveData; }
        }

        public Byte[] ReceiveArray
        {
            get { return m_ReceiveData.ToArray(); }
        }

        public String ReceiveText
        {
            get
            {
                if (m_ReceiveData != null)
                {
                    return Encoding.ASCII.GetString(m_ReceiveData.ToArray());
                }
                // Only a null list passed to the List constructor reaches this branch.
                return "";
            }
        }
    }
}
