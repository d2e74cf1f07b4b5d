/*
 * Carries a copy of received IrDA bytes for CalneLio events. The constructor copies the first
 * RxSize entries, and RxBuff returns a new array on each read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IrDAComm
{
    public class EventIrDAargs : EventArgs
    {
        private List<byte> m_RxBuff = new List<byte>();
        public Byte[] RxBuff { get { return m_RxBuff.ToArray(); } }
        public EventIrDAargs(){}
        public EventIrDAargs(Byte[] RxBuff, int RxSize)
        {
            m_RxBuff.Clear();
            for (int i = 0; i < RxSize; i++)
            {
                m_RxBuff.Add(RxBuff[i]);    
            }
        }
    }
}
