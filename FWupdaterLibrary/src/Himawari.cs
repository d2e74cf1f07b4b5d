/*
 * Builds outgoing frames and checks incoming ones. Callers queue payload values with set_send_data
 * and then pull the frame one byte per read_send_data call: a 0xEE leader, a two-byte big-endian
 * length, the payload and a one-byte checksum. A private counter tracks the position in the
 * outgoing frame, so send_data_counter_clear or send_data_clear must run before a frame is read
 * out again. Received bytes are collected with set_received_data and validated by
 * check_received_data, and read_received_data then picks single bytes out by index.
 */
using System;
using System.Collections;

namespace FWupdaterLibrary
{
    public class Himawari
    {
        /// <summary>
        /// Counts the whole frame: the payload plus the leader, two length bytes and checksum, so 3
        /// payload values give 7.
        /// </summary>
        public int send_data_length
        {
            get { return (send_data.Count + 4); }
        }
        public int received_data_length
        {
            get { return (received_data.Count); }
        }

        public ArrayList send_data = new ArrayList();
        public ArrayList received_data = new ArrayList();

        #region EEPROM send
        public void set_send_data(int d)
        {
            send_data.Add(d);
        }
        int send_data_counter = 0;
        /// <summary>
        /// Each call returns one frame byte and advances send_data_counter. Position 0 gives 0xEE,
        /// and positions 1 and 2 give the high and low bytes of the frame length. After that come
        /// the payload values, of which only the low 8 bits are sent.
        /// </summary>
        public byte read_send_data()
        {
            int i, j;
            byte b;

            j = send_data_counter;
            switch (send_data_counter)
            {
                case 0:                         //Leaderコード
                    send_data_counter++;
                    return 0xee;

                case 1:                         //Lengthコード H
                    send_data_counter++;
                    i = (send_data.Count + 4) & 0xffff;
                    b = (byte)(i >> 8);
                    return b;

                case 2:                         //Lengthコード L
                    send_data_counter++;
                    i = (send_data.Count + 4) & 0xff;
                    b = (byte)i;
                    return b;

                default:
                    // Position 3 onward maps to payload index counter minus 3. Once that index
                    // reaches the payload count, the checksum is returned without advancing the
                    // counter, so further calls keep returning it.
                    j = j - 3;
                    if (j < send_data.Count)
                    {
                        send_data_counter++;
                        return (byte)((int)send_data[j]);
                    }
                    else if (j == send_data.Count)          //チェックサム
                    {
                        return calc_checksum();
                    }
                    else
                    { return 0; }
            }
        }
        public void send_data_counter_clear()
        {
            send_data_counter = 0;
        }
        public void send_data_clear()
        {
            send_data.Clear();
            send_data_counter = 0;
        }
        /// <summary>
        /// Sums the payload, both length bytes and the 0xEE leader, keeping the low 8 bits. For
        /// example, payload 01 02 03 gives 0xEE + 0x00 + 0x07 + 6 = 0xFB.
        /// </summary>
        private byte calc_checksum()
        {
            int i;
            int d = 0;
            int wk = 0;

            for (i = 0; i < send_data.Count; i++)
            {
                d = (int)send_data[i];
                wk = wk + d;
                if (wk >= 0x100)
                {
                    wk = wk - 0x100;
                }
            }
            d = (((send_data.Count + 4) & 0xffff) >> 8);
            wk = wk + d;
            if (wk >= 0x100)
            {
                wk = wk - 0x100;
            }
            d = (send_data.Count + 4) & 0xff;
            wk = wk + d + 0xee;
            if (wk >= 0x100)
            {
                wk = wk - 0x100;
            }

            return (byte)wk;
        }
        #endregion

        #region EEPROM receive
        public void received_data_clear()
        {
            received_data.Clear();
        }
        public void set_received_data(byte b)
        {
            received_data.Add(b);
        }
        /// <summary>
        /// Accepts a frame only when bytes 1 and 2, read as a big-endian length, equal the number
        /// of bytes received, and the low 8 bits of the sum of every byte but the last equal that
        /// last byte. For example, EE 00 05 01 F4 passes, since EE+00+05+01 = 0xF4. An empty buffer
        /// gives false.
        /// </summary>
        public bool check_received_data()
        {
            int i, length;
            byte b1, b2;
            int checksum = 0;
            byte b;

            if (received_data.Count != 0)
            {
                b1 = (byte)received_data[1];
                b2 = (byte)received_data[2];
                int wk = (b1 << 8) | b2;
                length = wk;
                if (length == received_data.Count)
                {
                    for (i = 0; i < received_data.Count - 1; i++)
                    {
                        b = (byte)received_data[i];
                        checksum = checksum + b;
                        if (checksum >= 0x100)
                        {
                            checksum = checksum - 0x100;
                        }
                    }
                    b = (byte)received_data[received_data.Count - 1];
                    wk = b;
                    checksum = checksum - wk;
                    if (checksum == 0)
                    {
                        return true;
                    }
                    else
                        return false;
                }
                else
                    return false;
            }
            else
            { return false; }
        }
        /// <summary>
        /// Index 0 holds the leader and indexes 1 and 2 the length, so the payload starts at index
        /// 3.
        /// </summary>
        public byte read_received_data(int i)
        {
            return (byte)received_data[i];
        }
        #endregion
    }
}
