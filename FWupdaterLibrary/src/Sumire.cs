/*
 * Turns Intel HEX or Motorola S-record text into address-tagged byte blocks and serves single
 * bytes by absolute address. Analyze_mode selects the format and has to be set before anything
 * else. analyze splits the text into checked records held by the inner SumireData, get_ROM_data
 * merges the data records into contiguous blocks of at most 2048 bytes, and read_send_data looks a
 * byte up in those blocks. The lookup resumes from the last block it matched, and
 * set_start_address moves that starting block. Each analyze call clears both the stored records
 * and the blocks.
 */
using System;
using System.Collections;

namespace FWupdaterLibrary
{
    class Sumire
    {
        public int INTEL_HEX
        {
            get { return 1; }
        }
        public int MOT_HEX
        {
            get { return 2; }
        }
        private int analyze_mode;
        /// <summary>
        /// Also sets the mode of the inner SumireData, which get_ROM_data and get_data_size branch
        /// on. With any value other than INTEL_HEX or MOT_HEX, analyze only clears and returns
        /// false, and get_ROM_data builds nothing.
        /// </summary>
        public int Analyze_mode
        {
            get { return analyze_mode; }
            set 
            { 
                analyze_mode = value;
                data.Analyze_mode = value; 
            }
        }

        /// <summary>
        /// One parsed record of either format. length is the record's byte-count field, offset its
        /// address field, type its two-character type such as 00 or S1, and data its payload as
        /// two-character hex strings. For S-records, length also counts the address and checksum
        /// bytes.
        /// </summary>
        class SumireData_Intel
        {
            public ArrayList data;
            public int length = 0;
            public int offset = 0;
            public string type = "";
            public int checksum = 0;
            public bool error_detection_result = false;
            public SumireData_Intel(int len, int off, string typ, ArrayList arr_lst, int chk, bool res)
            {
                length = len;
                offset = off;
                type = typ;
                data = arr_lst;
                checksum = chk;
                error_detection_result = res;
            }
        }

        /// <summary>
        /// A contiguous run of bytes whose first byte sits at address; get_ROM_data fills it and
        /// read_send_data indexes into it.
        /// </summary>
        class Sumire_Code
        {
            public uint address;
            public ArrayList data;
            public Sumire_Code()
            {
                address = 0;
                data = new ArrayList();
            }
            public void AddAddress(uint add)
            {
                address = add;
            }
            public void AddData(byte d)
            {
                data.Add(d);
            }
        }

        class SumireData
        {
            /// <summary>
            /// Number of bytes at which get_ROM_data closes a block and starts a new one at the
            /// next byte's address.
            /// </summary>
            public const uint MAX_ELEMENT_CNT = 2048;
            /// <summary>
            /// Records from analyze, in text order.
            /// </summary>
            private ArrayList data = new ArrayList();
            /// <summary>
            /// Blocks from get_ROM_data, in the order their bytes appear in the records.
            /// </summary>
            public ArrayList code_array = new ArrayList();
            private int analyze_mode;
            public int INTEL_HEX
            {
                get { return 1; }
            }
            public int MOT_HEX
            {
                get { return 2; }
            }
            public int Analyze_mode
            {
                get { return analyze_mode; }
                set { analyze_mode = value; }
            }
            /// <summary>
            /// Index into code_array where read_send_data starts searching; it moves to every block
            /// a lookup matches.
            /// </summary>
            private int start_cnt;
            public int Start_cnt
            {
                get { return start_cnt; }
                set { start_cnt = value; }
            }
            public SumireData()
            {
                start_cnt = 0;
            }
            public void Add(SumireData_Intel sdi)
            {
                data.Add(sdi);
            }
            /// <summary>
            /// Clear
            /// </summary>
            public void Clear()
            {
                data.Clear();
                // Blocks go too, so get_ROM_data has to run again after a new parse before bytes
                // can be read.
                code_array.Clear();
            }
            /// <summary>
            /// Sums the length field of Intel data records (type 00), giving the payload byte
            /// count. In MOT_HEX mode it returns 0.
            /// </summary>
            public uint get_data_size()
            {
                uint d = 0;
                int i;
                SumireData_Intel si;

                if (analyze_mode == INTEL_HEX)
                {
                    for (i = 0; i < data.Count; i++)
                    {
                        si = (SumireData_Intel)data[i];
                        if (si.type == "00")
                        {
                            d = d + (uint)si.length;
                        }
                    }
                }
                return d;
            }

            /// <summary>
            /// Walks the records in order and appends payload bytes to the current block. The block
            /// is closed and a new one opened when an address record arrives, when a data record
            /// does not start where the previous one ended, or when the block reaches
            /// MAX_ELEMENT_CNT bytes. code_array is not cleared here; it relies on analyze having
            /// cleared it.
            /// </summary>
            public void get_ROM_data()
            {
                // high_offset holds the type 04 base and high_offset_u_byte the type 02 base.
                // before_offset is the record-relative address of the next byte, and next_offset
                // is where the previous data record ended.
                uint before_offset = 0, element_cnt = 0, high_offset = 0, temp_offset = 0, high_offset_l_byte = 0, high_offset_u_byte = 0, next_offset = 0;
                int i, j;
                string st;
                SumireData_Intel sd;
                Sumire_Code sc;

                if (analyze_mode == INTEL_HEX)
                {
                    sc = new Sumire_Code();
                    for (i = 0; i < data.Count; i++)
                    {
                        sd = (SumireData_Intel)data[i];
                        if (sd.type == "02")           //segment
                        {
                            //becauseアドレスデータが混在する事があり、ちゃんと取出せていない部分があった対策
                            if (sc.data.Count > 0)
                            { code_array.Add(sc); sc = new Sumire_Code(); }
                            st = "";
                            for (j = 0; j < sd.data.Count; j++)
                            {
                                st = st + ((string)sd.data[j]);
                            }
                            // The payload strings are joined and read as one hex number, so
                            // payload 10 00 gives 0x1000, and times 16 that is a base of 0x10000.
                            temp_offset = uint.Parse(st, System.Globalization.NumberStyles.HexNumber);
                            high_offset_u_byte = temp_offset * 16;
                            high_offset_l_byte = 0;
                            element_cnt = 0;
                        }
                        else if (sd.type == "04")     //extended linear
                        {
                            //becauseアドレスデータが混在する事があり、ちゃんと取出せていない部分があった対策
                            if (sc.data.Count > 0)
                            { code_array.Add(sc); sc = new Sumire_Code(); }
                            st = "";
                            for (j = 0; j < sd.data.Count; j++)
                            {
                                st = st + ((string)sd.data[j]);
                            }
                            temp_offset = uint.Parse(st, System.Globalization.NumberStyles.HexNumber);
                            // A 04 record with payload 00 01 gives 0x10000. It is added to the
                            // type 02 base, which stays in effect, and neither record type resets
                            // the other.
                            high_offset = temp_offset * 65536;
                            high_offset_l_byte = 0;
                            element_cnt = 0;
                        }
                        else if (sd.type == "00")     //data
                        {
                            before_offset = (uint)sd.offset;
                            // A data record that does not start right after the previous one
                            // closes the block. For example, after 16 bytes at 0x0100 next_offset
                            // is 0x0110: a record at 0x0110 extends the block, while one at 0x0200
                            // starts a new one.
                            if (before_offset != next_offset)
                            {
                                // Only a non-empty block is closed; an empty one is reused and
                                // gets its start address below.
                                if (sc.data.Count > 0)
                                {
                                    code_array.Add(sc);
                                    sc = new Sumire_Code();
                                    element_cnt = 0;
                                    high_offset_l_byte = 0;
                                }
                            }
                            // A block has no start address exactly while it holds no data, so a
                            // block starting at address 0 keeps it.
                            if (sc.data.Count == 0)
                            {
                                // Absolute start = type 04 base + type 02 base + record offset;
                                // with a 04 base of 0x10000 and offset 0x0100 the block starts at
                                // 0x10100.
                                high_offset_l_byte = high_offset + high_offset_u_byte + before_offset;
                                sc.AddAddress(high_offset_l_byte);
                            }
                            for (j = 0; j < sd.data.Count; j++)
                            {
                                // The split is checked before each byte is added, so a block never
                                // exceeds 2048 bytes. The new block's address is that byte's own
                                // address, because before_offset advances with every byte.
                                if (element_cnt >= MAX_ELEMENT_CNT)
                                {
                                    code_array.Add(sc);
                                    sc = new Sumire_Code();
                                    element_cnt = 0;
                                    high_offset_l_byte = high_offset + high_offset_u_byte + before_offset;
                                    sc.AddAddress(high_offset_l_byte);
                                }
                                // Each payload entry is a two-character hex string produced by
                                // analyze.
                                temp_offset = uint.Parse((string)sd.data[j], System.Globalization.NumberStyles.HexNumber);
                                sc.AddData((byte)temp_offset);
                                element_cnt++;
                                before_offset++;
                            }
                            // Kept so the next data record can be tested for continuity.
                            next_offset = before_offset;
                        }

                    }
                    // The last open block is added only if it holds bytes.
                    if (sc.data.Count > 0)
                    {
                        code_array.Add(sc);
                    }
                }
                else if (analyze_mode == MOT_HEX)
                {
                    // S-record data records carry the full address in their offset field, so no
                    // base offsets take part here.
                    sc = new Sumire_Code();
                    element_cnt = 0;
                    high_offset_l_byte = 0;
                    high_offset_u_byte = 0;
                    for (i = 0; i < data.Count; i++)
                    {
                        sd = (SumireData_Intel)data[i];
                        // Only S1, S2 and S3 records contribute. Records of every other type are
                        // skipped without closing the current block or changing next_offset.
                        if (sd.type == "S1" || sd.type == "S2" || sd.type == "S3")   //data
                        {
                            before_offset = (uint)sd.offset;
                            if (before_offset != next_offset)
                            {
                                if (sc.data.Count > 0)
                                {
                                    code_array.Add(sc);
                                    sc = new Sumire_Code();
                                    element_cnt = 0;
                                    high_offset_l_byte = 0;
                                }
                            }
                            if (sc.data.Count == 0)
                            {
                                // The block starts at the record's own address.
                                high_offset_l_byte = before_offset;
                                sc.AddAddress(high_offset_l_byte);
                            }
                            for (j = 0; j < sd.data.Count; j++)
                            {
                                // Same 2048-byte split as the Intel path; the new block starts at
                                // the address of the byte about to be added.
                                if (element_cnt >= MAX_ELEMENT_CNT)
                                {
                                    code_array.Add(sc);
                                    sc = new Sumire_Code();
                                    element_cnt = 0;
                                    high_offset_l_byte = before_offset;
                                    sc.AddAddress(high_offset_l_byte);
                                }
                                temp_offset = uint.Parse((string)sd.data[j], System.Globalization.NumberStyles.HexNumber);
                                sc.AddData((byte)temp_offset);
                                element_cnt++;
                                before_offset++;
                            }
                            next_offset = before_offset;
                        }
                    }
                    if (sc.data.Count > 0)
                    {
                        code_array.Add(sc);
                    }
                }
            }
            /// <summary>
            /// Returns the byte at absolute address index by scanning blocks from start_cnt onward,
            /// then sets start_cnt to the block found so sequential reads skip earlier blocks. An
            /// address in a gap, past the last block, or in a block before start_cnt gives 0xFF.
            /// For example, with blocks at 0x0000 (2048 bytes) and 0x0800, reading 0x0805 sets
            /// start_cnt to 1; after that, 0x0010 gives 0xFF until set_start_address(0).
            /// </summary>
            public byte read_send_data(ulong index)
            {
                byte d = 0xff;
                int cnt = code_array.Count;
                int i, start_pos;
                ulong address, last_address;

                start_pos = start_cnt;
                for (i = start_pos; i < cnt; i++)
                {
                    Sumire_Code sc;
                    sc = (Sumire_Code)code_array[i];
                    address = sc.address;
                    // last_address is one past the block's final byte, so the test below is
                    // half-open.
                    last_address = sc.address + (ulong)(sc.data.Count);

                    if ((address <= index) && (index < last_address))
                    {
                        d = (byte)sc.data[(int)(index - address)];
                        start_cnt = i;
                        break;
                    }
                }

                return d;
            }
        }

        /// <summary>
        /// True after analyze met a checksum, length or line-end error, or after int_parse met a
        /// pair that is not valid hex.
        /// </summary>
        public bool Error_detected
        {
            get
            { return error_detected; }
        }
        private bool error_detected = false;
        private SumireData data = new SumireData();
        /// <summary>
        /// Parses the whole text one character at a time, with parse_cnt as the stage of the
        /// current record. It returns error_detected, so true means the text was rejected. A record
        /// is stored only when a line end follows it complete. A checksum, length or line-end error
        /// stops the scan and keeps the records stored so far, while a bad hex pair only sets
        /// error_detected.
        /// </summary>
        public bool analyze(string st)
        {
            bool inner_flag = false;
            bool error_detection_result = false;
            // ins pairs characters for the running checksum, with s3 holding the pending pair.
            // m_cnt counts characters within a field, pair_cnt pairs characters within the data
            // field, and s2 collects the current field.
            int ins, cnt, parse_cnt, pair_cnt, m_cnt;
            int record_length = 0, value = 0, offset = 0, checksum = 0, record_checksum = 0;
            string s1, s2, s3;
            string new_str;
            string record_type = "";
            SumireData_Intel sdi;
            ArrayList la;

            string r = '\r'.ToString();
            string n = '\n'.ToString();
            string q = '"'.ToString();
            string t = '\t'.ToString();
            // Drops records and blocks from any earlier parse.
            data.Clear();
            error_detected = false;

            // CR LF is folded first so it becomes one CR rather than two line ends, then any
            // remaining LF becomes CR; from here on, CR alone ends every line.
            new_str = r + n;
            //Attention it is necessary to think around 0x0A only, be carefull!
            if (st.IndexOf(new_str) != -1) { st = st.Replace(new_str, r); }
            if (st.IndexOf(n) != -1) { st = st.Replace(n, r); }

            if (analyze_mode == INTEL_HEX)
            {
                inner_flag = false;
                error_detection_result = false;
                ins = 0;
                m_cnt = 0;
                pair_cnt = 0;
                parse_cnt = 0;
                checksum = 0;
                s1 = "";
                s2 = "";
                s3 = "";
                record_length = 0;
                offset = 0;
                record_type = "";
                value = 0;
                checksum = 0;
                record_checksum = 0;
                la = new ArrayList();

                // After ':' the stages are 1 length (2 characters), 2 offset (4), 3 type (2), 4
                // data (length × 2), 5 checksum (2) and 6 complete. Separately, every two
                // characters after ':' are added to checksum, whatever field they belong to.
                for (cnt = 0; cnt < st.Length; cnt++)
                {
                    s1 = st.Substring(cnt, 1);

                    if (s1 == r)
                    {
                        // A complete record passes when all its bytes, checksum byte included, sum
                        // to 0 in the low 8 bits. For example, :0300300002337A1E gives
                        // 03+00+30+00+02+33+7A+1E = 0x100. It must also hold exactly record_length
                        // payload bytes.
                        if ((inner_flag == true) && (parse_cnt == 6))
                        {
                            // Masking keeps only the low 8 bits of the running sum.
                            checksum = checksum & 0xff;     //makesure
                            if (checksum == 0)
                            { error_detection_result = true; }
                            else
                            {
                                error_detection_result = false;
                                error_detected = true;
                                break;
                            }
                            if (record_length != la.Count)
                            {
                                error_detection_result = false;
                                error_detected = true;
                                break;
                            }

                            // la is handed to the record as it is; the next ':' creates a new list
                            // rather than clearing this one.
                            sdi = new SumireData_Intel(record_length, offset, record_type, la, record_checksum, error_detection_result);
                            data.Add(sdi);
                        }
                        else    //finish data string
                        {
                            // A line end outside stage 6 is accepted only when the type read on
                            // that line is 01, so an empty line or an incomplete record stops the
                            // parse with an error. For the end record :00000001FF, the data stage
                            // takes the first F and the line ends in stage 5, so the record passes
                            // this check without being stored.
                            if (record_type != "01")
                            {
                                error_detection_result = false;
                                error_detected = true;
                                break;
                            }
                        }
                        // Per-record state is reset at every line end, whether or not a record was
                        // stored.
                        checksum = 0;
                        inner_flag = false;
                        m_cnt = 0;
                        pair_cnt = 0;
                        parse_cnt = 0;
                        record_type = "";
                        record_length = 0;
                        offset = 0;
                        record_checksum = 0;
                    }
                    else
                    {
                        // ':' starts a record; characters before it on a line are not parsed.
                        if (s1 == ":")
                        {
                            la = new ArrayList();
                            inner_flag = true;
                            parse_cnt = parse_cnt + 1;
                        }
                        else
                        {
                            if (inner_flag == true)
                            {
                                // Every second character closes a pair that goes into the running
                                // checksum.
                                if (ins == 0)
                                {
                                    s3 = s1;
                                    ins = 1;
                                }
                                else
                                {
                                    s3 = s3 + s1;
                                    // A pair that is not valid hex adds -1 and marks the file as
                                    // faulty.
                                    value = int_parse(s3);
                                    checksum = checksum + value;
                                    ins = 0;
                                    s3 = "";
                                }

                                // Stage 1 reads two characters as the record's byte count.
                                if (parse_cnt == 1)     //data length
                                {
                                    if (m_cnt == 1)
                                    {
                                        s2 = s2 + s1;
                                        value = int_parse(s2);
                                        record_length = value;
                                        m_cnt = 0;
                                        parse_cnt = parse_cnt + 1;
                                    }
                                    else
                                    {
                                        s2 = s1;
                                        m_cnt = m_cnt + 1;
                                    }
                                }
                                else if (parse_cnt == 2)        //offset length
                                {
                                    // Stage 2 collects four characters into the 16-bit offset.
                                    if (m_cnt == 3)
                                    {
                                        s2 = s2 + s1;
                                        value = int_parse(s2);
                                        offset = value;
                                        m_cnt = 0;
                                        parse_cnt = parse_cnt + 1;
                                    }
                                    else
                                    {
                                        if (m_cnt == 0)
                                        {
                                            s2 = s1;
                                            m_cnt = m_cnt + 1;
                                        }
                                        else
                                        {
                                            s2 = s2 + s1;
                                            m_cnt = m_cnt + 1;
                                        }
                                    }
                                }
                                else if (parse_cnt == 3)        //record type length
                                {
                                    // Stage 3 keeps the type as text, which get_ROM_data compares
                                    // with 00, 02 and 04.
                                    if (m_cnt == 1)
                                    {
                                        s2 = s2 + s1;
                                        record_type = s2;
                                        m_cnt = 0;
                                        parse_cnt = parse_cnt + 1;
                                    }
                                    else
                                    {
                                        s2 = s1;
                                        m_cnt = m_cnt + 1;
                                    }
                                }
                                else if (parse_cnt == 4)        //data
                                {
                                    //total element = data length * 2 - 1
                                    if (m_cnt >= ((record_length * 2) - 1))
                                    {
                                        // The character at m_cnt = length × 2 − 1 closes the last
                                        // pair. With length 2 and data ABCD, the pairing branch
                                        // stores AB and holds C, and this branch adds CD and moves
                                        // to stage 5.
                                        s2 = s2 + s1;           //last character
                                        la.Add(s2);
                                        m_cnt = 0;
                                        parse_cnt = parse_cnt + 1;
                                    }
                                    else
                                    {
                                        if (pair_cnt == 1)
                                        {
                                            s2 = s2 + s1;
                                            la.Add(s2);
                                            pair_cnt = 0;
                                        }
                                        else
                                        {
                                            s2 = s1;
                                            pair_cnt++;
                                        }
                                        m_cnt = m_cnt + 1;
                                    }
                                }
                                else if (parse_cnt == 5)
                                {
                                    // Stage 5 reads the record's checksum byte, already in the
                                    // running sum, and marks the record complete as stage 6.
                                    if (m_cnt == 1)
                                    {
                                        s2 = s2 + s1;
                                        value = int_parse(s2);
                                        record_checksum = value;
                                        m_cnt = 0;
                                        parse_cnt = parse_cnt + 1;
                                    }
                                    else
                                    {
                                        s2 = s1;
                                        m_cnt = m_cnt + 1;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else if (analyze_mode == MOT_HEX)
            {
                inner_flag = false;
                error_detection_result = false;
                ins = 0;
                m_cnt = 0;
                pair_cnt = 0;
                parse_cnt = 0;
                checksum = 0;
                s1 = "";
                s2 = "";
                s3 = "";
                record_length = 0;
                offset = 0;
                record_type = "";
                value = 0;
                checksum = 0;
                record_checksum = 0;
                la = new ArrayList();
                // Set in stage 2 to the address size in bytes (2, 3 or 4), so the payload is
                // record_length minus it minus the checksum byte.
                int length_adjuster = 0;
                // S-record stages are 0 type (2 characters, not summed), 1 length, 2 address, 3
                // data, 4 checksum and 5 complete.
                for (cnt = 0; cnt < st.Length; cnt++)
                {
                    s1 = st.Substring(cnt, 1);

                    if (s1 == r)
                    {
                        // A complete S-record passes when its length, address, data and checksum
                        // bytes sum to 0xFF in the low 8 bits. For example, S104000001FA gives
                        // 04+00+00+01+FA = 0xFF. record_length must also equal payload plus
                        // address plus checksum bytes, here 1+2+1 = 4.
                        if ((inner_flag == true) && (parse_cnt == 5))
                        {
                            checksum = checksum & 0xff;     //makesure
                            if (checksum == 0xff)
                            { error_detection_result = true; }
                            else
                            {
                                error_detection_result = false;
                                error_detected = true;
                                break;
                            }
                            if (record_length != (la.Count + length_adjuster + 1))     //1 for checksum
                            {
                                error_detection_result = false;
                                error_detected = true;
                                break;
                            }

                            sdi = new SumireData_Intel(record_length, offset, record_type, la, record_checksum, error_detection_result);
                            data.Add(sdi);
                        }
                        else    //finish data string
                        {
                            // A line end outside stage 5 is an error only on S1, S2 or S3 lines;
                            // other incomplete lines, empty ones included, are dropped without
                            // being stored.
                            if ((record_type == "S1") || (record_type == "S2") || (record_type == "S3"))
                            {
                                error_detection_result = false;
                                error_detected = true;
                                break;
                            }
                        }
                        checksum = 0;
                        inner_flag = false;
                        m_cnt = 0;
                        pair_cnt = 0;
                        parse_cnt = 0;
                        length_adjuster = 0;
                        record_type = "";
                        record_length = 0;
                        offset = 0;
                        record_checksum = 0;
                    }
                    else
                    {
                        // The first two characters of a line are taken as the type. Only an S as
                        // the first character starts a new payload list and enables the stages
                        // after this one, so nothing after the type is parsed on a line not
                        // starting with S.
                        if (parse_cnt == 0)     //record type length
                        {
                            if (m_cnt == 1)
                            {
                                s2 = s2 + s1;
                                record_type = s2;
                                m_cnt = 0;
                                parse_cnt = parse_cnt + 1;
                            }
                            else
                            {
                                if (s1 == "S")
                                {
                                    la = new ArrayList();
                                    inner_flag = true;
                                }
                                s2 = s1;
                                m_cnt = m_cnt + 1;
                            }
                        }
                        else
                        {
                            if (inner_flag == true)
                            {
                                // Summing starts after the type, so the type characters are not in
                                // the checksum.
                                if (ins == 0)
                                {
                                    s3 = s1;
                                    ins = 1;
                                }
                                else
                                {
                                    s3 = s3 + s1;
                                    value = int_parse(s3);
                                    checksum = checksum + value;
                                    ins = 0;
                                    s3 = "";
                                }

                                // Stage 1: the byte count covers the address, data and checksum
                                // bytes.
                                if (parse_cnt == 1)     //data length
                                {
                                    if (m_cnt == 1)
                                    {
                                        s2 = s2 + s1;
                                        value = int_parse(s2);
                                        record_length = value;
                                        m_cnt = 0;
                                        parse_cnt = parse_cnt + 1;
                                    }
                                    else
                                    {
                                        s2 = s1;
                                        m_cnt = m_cnt + 1;
                                    }
                                }
                                else if (parse_cnt == 2)        //offset length
                                {
                                    // S0, S1 and S5 carry a 2-byte address, S2 a 3-byte and S3 a
                                    // 4-byte one. A type matching none of these tests stays in
                                    // stage 2, and its line is dropped at the line end.
                                    if ((record_type == "S0") || (record_type == "S1") || (record_type == "S5") || (record_type == "9"))
                                    {
                                        if (m_cnt == 3)
                                        {
                                            s2 = s2 + s1;
                                            value = int_parse(s2);
                                            offset = value;
                                            m_cnt = 0;
                                            parse_cnt = parse_cnt + 1;
                                            length_adjuster = 2;
                                        }
                                        else
                                        {
                                            if (m_cnt == 0)
                                            {
                                                s2 = s1;
                                                m_cnt = m_cnt + 1;
                                            }
                                            else
                                            {
                                                s2 = s2 + s1;
                                                m_cnt = m_cnt + 1;
                                            }
                                        }
                                    }
                                    else if ((record_type == "S2") || (record_type == "8"))
                                    {
                                        if (m_cnt == 5)
                                        {
                                            s2 = s2 + s1;
                                            value = int_parse(s2);
                                            offset = value;
                                            m_cnt = 0;
                                            parse_cnt = parse_cnt + 1;
                                            length_adjuster = 3;
                                        }
                                        else
                                        {
                                            if (m_cnt == 0)
                                            {
                                                s2 = s1;
                                                m_cnt = m_cnt + 1;
                                            }
                                            else
                                            {
                                                s2 = s2 + s1;
                                                m_cnt = m_cnt + 1;
                                            }
                                        }
                                    }
                                    else if ((record_type == "S3") || (record_type == "7"))
                                    {
                                        if (m_cnt == 7)
                                        {
                                            s2 = s2 + s1;
                                            value = int_parse(s2);
                                            offset = value;
                                            m_cnt = 0;
                                            parse_cnt = parse_cnt + 1;
                                            length_adjuster = 4;
                                        }
                                        else
                                        {
                                            if (m_cnt == 0)
                                            {
                                                s2 = s1;
                                                m_cnt = m_cnt + 1;
                                            }
                                            else
                                            {
                                                s2 = s2 + s1;
                                                m_cnt = m_cnt + 1;
                                            }
                                        }
                                    }
                                }
                                else if (parse_cnt == 3)        //data
                                {
                                    //total element = data length * 2 - 1
                                    if (m_cnt >= (((record_length - length_adjuster - 1) * 2) - 1))
                                    {
                                        // The payload spans (record_length − address bytes − 1) ×
                                        // 2 characters. For S104000001FA that is (4−2−1) × 2 = 2,
                                        // so the byte 01 closes here at m_cnt 1.
                                        s2 = s2 + s1;           //last character
                                        la.Add(s2);
                                        m_cnt = 0;
                                        parse_cnt = parse_cnt + 1;
                                    }
                                    else
                                    {
                                        if (pair_cnt == 1)
                                        {
                                            s2 = s2 + s1;
                                            la.Add(s2);
                                            pair_cnt = 0;
                                        }
                                        else
                                        {
                                            s2 = s1;
                                            pair_cnt++;
                                        }
                                        m_cnt = m_cnt + 1;
                                    }
                                }
                                else if (parse_cnt == 4)
                                {
                                    // Stage 4 reads the checksum byte and marks the record
                                    // complete as stage 5.
                                    if (m_cnt == 1)
                                    {
                                        s2 = s2 + s1;
                                        value = int_parse(s2);
                                        record_checksum = value;
                                        m_cnt = 0;
                                        parse_cnt = parse_cnt + 1;
                                    }
                                    else
                                    {
                                        s2 = s1;
                                        m_cnt = m_cnt + 1;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return (error_detected);
        }
        /// <summary>
        /// Builds blocks from the records of the last analyze call, in the format selected through
        /// Analyze_mode.
        /// </summary>
        public void get_ROM_data()
        {
            data.get_ROM_data();
        }
        /// <summary>
        /// Gives 0xFF for any address not covered by a block at or after the current start block.
        /// </summary>
        public byte read_send_data(ulong index)
        {
            return data.read_send_data(index);
        }
        /// <summary>
        /// Sets a block index, not an address, as the start of the next read_send_data search; 0
        /// searches all blocks.
        /// </summary>
        public void set_start_address(int i)
        {
            data.Start_cnt = i;
        }
        /// <summary>
        /// Parses hex text and returns -1 instead of throwing on invalid input; invalid input marks
        /// the file as faulty, since -1 alone can pass a checksum as 0xFF.
        /// </summary>
        private int int_parse(string st)
        {
            int d = 0;

            try
            {
                d = int.Parse(st, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                // The -1 still enters the caller's sums; error_detected is what rejects the file.
                d = -1;
                error_detected = true;
            }
            return d;
        }
    }
}
