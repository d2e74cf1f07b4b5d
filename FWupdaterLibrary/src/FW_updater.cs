/*
 * Runs command scripts against a microprocessor over a serial link: start() parses a HEX file and
 * runs an update script, read() runs a read script, and write_parameter() runs a parameter-writing
 * script. Each entry point checks command_enable and opens the port if needed, which reapplies the
 * settings and calls stop(). It then parses the script into commands with sakura and enables the
 * timer. Every tick builds and writes at most one packet for the command at command_counter,
 * assembled in himawari. Received bytes collect in himawari, and each complete reply either
 * advances the sequence, rebuilds the same packet on a retry request or stops the run. Progress is
 * kept per command (p_*) and per script (h_*), shown through PStatus, HStatus and events, and
 * messages gather in an in-memory log read with read_log.
 */
namespace FWupdaterLibrary {
    using System;
    using System.Collections;
    using System.IO;
    using System.Windows.Forms;
    using System.IO.Ports;
    using BrilaBex;

    /// <summary>
    /// FW_updater is a class that provide a series of command for reading and writing data to microprocessors over a serial port.
    /// </summary>
    public class FW_updater
    {
        /// <summary>
        /// 2400 DataBits per second
        /// </summary>
        public const int BaudRate2400 = 0;
        /// <summary>
        /// 4800 DataBits per second
        /// </summary>
        public const int BaudRate4800 = 1;
        /// <summary>
        /// 9600 DataBits per second
        /// </summary>
        public const int BaudRate9600 = 2;
        /// <summary>
        /// 19200 DataBits per second
        /// </summary>
        public const int BaudRate19200 = 3;
        /// <summary>
        /// 38400 DataBits per second
        /// </summary>
        public const int BaudRate38400 = 4;
        /// <summary>
        /// 57600 DataBits per second
        /// </summary>
        public const int BaudRate57600 = 5;
        /// <summary>
        /// 115200 DataBits per second
        /// </summary>
        public const int BaudRate115200 = 6;
        /// <summary>
        /// 921600 DataBits per second
        /// </summary>
        public const int BaudRate921600 = 7;

        /// <summary>
        /// 5 Data Bits
        /// </summary>
        public const int DataBits5 = 0;
        /// <summary>
        /// 6 Data Bits
        /// </summary>
        public const int DataBits6 = 1;
        /// <summary>
        /// 7 Data Bits
        /// </summary>
        public const int DataBits7 = 2;
        /// <summary>
        /// 8 Data Bits
        /// </summary>
        public const int DataBits8 = 3;

        /// <summary>
        /// No Parity bit
        /// </summary>
        public const int ParityNone = 0;
        /// <summary>
        /// Even Parity bit
        /// </summary>
        public const int ParityEven = 1;
        /// <summary>
        /// Odd Parity bit
        /// </summary>
        public const int ParityOdd = 2;

        /// <summary>
        /// 1 Stop Bits
        /// </summary>
        public const int StopBits1 = 0;
        /// <summary>
        /// 2 Stop Bits
        /// </summary>
        public const int StopBits2 = 1;
        /// <summary>
        /// No Stop Bits
        /// </summary>
        public const int StopBitsnone = 2;

        /// <summary>
        /// Flow Control by Hardware, RTS/CTS line
        /// </summary>
        public const int FlowControlHW = 0;
        /// <summary>
        /// No Flow Control
        /// </summary>
        public const int FlowControlNone = 1;
        /// <summary>
        /// Flow Control by Software, Xon/Xoff signal
        /// </summary>
        public const int FlowControlXonXoff = 2;

        /// <summary>
        /// FW_updater Constructor
        /// The update error history files are tracked using the date and time of the update.
        /// </summary>
        public FW_updater()      // Constructor
        {
            // port_name starts empty, so set_com_portname does nothing here; the port is opened
            // later, when a caller sets Port_name or when a run calls ComPortOpen.
            port_name = "";
            set_com_portname();

            // These fields hold the index constants declared above, not raw values, and
            // reset_SerialPort maps them to real settings: BaudRate921600, which is 7, becomes
            // 921600. The reset_SerialPort call just below validates them and runs stop(), which
            // works here because timer, himawari and the other objects are created by their field
            // initializers before the constructor body runs.
            baudrate = BaudRate921600;
            databits = DataBits8;
            parity = ParityNone;
            stopbits = StopBits1;
            flowcontrol = FlowControlNone;

            //  Actually prepara SerialPort
            this.reset_SerialPort();

            /*  setting event handlers  */
            this.timer.Interval = TIMER_INTERVAL;
            // With the defaults this is 5000 / 100 = 50 ticks; timer_Tick stops a run when no
            // packet has been written for 51 ticks, about 5.1 s.
            TIME_OUT_CNT_MAX = TIME_OUT_MAX / this.timer.Interval;

            // Received bytes arrive through TorreLia's OnComm event and go to the byte-array
            // handler.
            this.serialPort.OnComm += new EventHandler<BrilaBex.SerialEventArgs>(Comm_OnComm);
            // The timer is enabled only by start, read and write_parameter and disabled by stop,
            // so no tick sends anything before a run begins; a System.Windows.Forms.Timer raises
            // Tick through the message loop of the thread that created it.
            this.timer.Tick += new EventHandler(timer_Tick);

            // This is only the initial analyze mode; start copies mode_type into sumire again
            // before every analysis, so a later Mode_type still takes effect.
            mode_type = this.sumire.INTEL_HEX;
            this.sumire.Analyze_mode = mode_type;

            /* initialize log */
            log.Clear();

            // The log file name is built once here from the current directory and the current
            // time; every message of this instance carries that name until
            // setErrorLogFileInformation is called again.
            setErrorLogFileInformation("FWUpdaterError", Directory.GetCurrentDirectory());

            // Defaults are address 0x015000, length 1 and block 42 to 42. ReadLength also fixes
            // the size of every accepted reply, ReadLength + 4 bytes, so the default expects
            // 5-byte replies for update commands too.
            read_address = READ_ADDR;
            read_length = READ_LEN;
            start_block = START_BLOCK;
            end_block = END_BLOCK;

            // Without a Cmd_sequence of the caller's, start runs the built-in update script.
            cmd_sequence = self_programing_command;
        }
        //-------------------------------------------------------------------------
        // public method
        /// <summary>
        /// Method to return a copy of the log and clear it.
        /// </summary>
        public System.Collections.ArrayList read_log()
        {
            // ArrayList.Clone makes a shallow copy: the caller gets a new list holding the same
            // message objects, and the clear that follows means a returned message is not handed
            // out again.
            System.Collections.ArrayList ret = (System.Collections.ArrayList)this.log.Clone();
            log.Clear();

            return ret;
        }

        /// <summary>
        /// Drops pending messages without returning them and without raising Logupdated.
        /// </summary>
        public void clear_log()
        {
            this.log.Clear();
        }

        /// <summary>
        /// Method to update firmware in microprocessor
        /// </summary>
        public void start()
        {
            // Copied on every run so that a Mode_type set after construction governs how this HEX
            // file is analyzed.
            this.sumire.Analyze_mode = this.mode_type;

            // command_enable is false from the moment a run starts until stop(), so a call during
            // a running sequence only logs and returns.
            if (!this.command_enable)
            {
                this.Logupdate(new FW_updater_message(FW_updater_message.INF, "Invalid operation.", error_log_file_name));
                return;
            }

            // The port must have been named through Port_name; no port name means nothing to open.
            if (this.Port_name == "")
            {
                this.Logupdate(new FW_updater_message(FW_updater_message.INF, "Invalid port.", error_log_file_name));
                return;
            }

            // The HEX file is read as Shift_JIS text and analyzed before the port is touched, so a
            // bad or absent file stops here with a warning and leaves the port as it was.
            if (System.IO.File.Exists(this.file_name))
            {
                this.sumire.analyze(System.IO.File.ReadAllText(this.file_name, this.enc_setting));

                if (!this.sumire.Error_detected)
                {
                    // Only a file that analyzed cleanly reaches get_ROM_data; the write and
                    // verify_data packets later pull their bytes from sumire by image address.
                    this.sumire.get_ROM_data();
                }
                else
                {
                    // Any error that sumire flags after analysis is reported as a checksum error,
                    // and the run does not start.
                    this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "Checksum error in HEX file.", error_log_file_name));
                    return;
                }
            }
            else
            {
                // File.Exists also returns false for a null or empty path, so an unset File_name
                // ends here too.
                this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "File not exist or not selected.", error_log_file_name));
                return;
            }

            // The port is opened first and command_enable cleared after it. ComPortOpen runs
            // reset_SerialPort, whose stop() sets command_enable back to true and clears commands,
            // so the reverse order would leave the run unlocked.
            if (!this.serialPort.IsOpen)
            {
                if (!this.ComPortOpen())
                {
                    return;
                }

                this.command_enable = false;

                // The script is parsed afresh for each run and HStatus measures against the count
                // of parsed commands; command_counter 0 with send_enable true makes the next tick
                // send the first command.
                commands = sakura.parse(cmd_sequence);
                reset_hstatus(commands.c_list.Count);

                // Zeroing the counter keeps a count left from an earlier run from timing out the
                // first packet; the watch itself is switched on only after a packet is written.
                this.time_out_cnt = 0;
                timer.Enabled = true;

                this.command_counter = 0;
                this.send_enable = true;
            }
            else
            {
                // Same preparation for a port already open; its settings are not reapplied, so
                // BaudRate or other settings changed since it opened wait until the port is opened
                // again.
                this.command_enable = false;

                commands = sakura.parse(cmd_sequence);
                reset_hstatus(commands.c_list.Count);

                this.time_out_cnt = 0;
                timer.Enabled = true;
                this.command_counter = 0;
                this.send_enable = true;
            }
        }

        /// <summary>
        /// Method to stop the firmware update
        /// </summary>
        public void stop()
        {
            // Clearing these three flags means no further packet is built and no timeout is
            // reported; the port stays open, and command_counter and the progress counters keep
            // their last values, as do PStatus and HStatus.
            timer.Enabled = false;
            send_enable = false;
            time_out_watch = false;

            // commands is null until some run parses a script, and stop already runs from the
            // constructor through reset_SerialPort.
            if (commands != null)
            {
                commands.c_list.Clear();
            }

            // A partly received reply is dropped so it cannot be joined to bytes of a later run.
            himawari.received_data_clear();

            // This re-enables start, read and write_parameter; it is reached after success too,
            // because timer_Tick calls stop once command_counter passes the last command.
            this.command_enable = true;
        }

        /// <summary>
        /// Read values from microprocessor memory.
        /// </summary>
        public void read()
        {
            // read follows the same steps as start but needs no HEX file and runs
            // read_data_command instead of Cmd_sequence.
            if (!this.command_enable)
            {
                this.Logupdate(new FW_updater_message(FW_updater_message.INF, "Invalid operation.", error_log_file_name));
                return;
            }

            if (!this.serialPort.IsOpen)
            {
                if (!this.ComPortOpen())
                {
                    return;
                }

                this.command_enable = false;

                // The read packet is built from ReadAddress and ReadLength when it is sent; the
                // data bytes of its reply go into receive_buffer for read_received_buffer.
                commands = sakura.parse(read_data_command);
                reset_hstatus(commands.c_list.Count);

                this.time_out_cnt = 0;
                timer.Enabled = true;
                // This message is logged only when the port had to be opened for the read.
                Logupdate(new FW_updater_message(FW_updater_message.INF, "COM port opened.", error_log_file_name));

                this.command_counter = 0;
                this.send_enable = true;
            }
            else
            {
                this.command_enable = false;

                commands = sakura.parse(read_data_command);
                reset_hstatus(commands.c_list.Count);

                this.time_out_cnt = 0;
                timer.Enabled = true;
                this.command_counter = 0;
                this.send_enable = true;
            }
        }

        /// <summary>
        /// Read result values from read command.
        /// </summary>
        public System.Collections.ArrayList read_received_buffer()
        {
            // Same copy-then-clear as read_log: bytes from later replies go into the emptied
            // internal list, which ReceiveBuffer also exposes.
            System.Collections.ArrayList ret = (System.Collections.ArrayList)this.receive_buffer.Clone();
            this.receive_buffer.Clear();

            return ret;
        }

        /// <summary>
        /// Write parameters to microprocessor.
        /// </summary>
        public void write_parameter(int adj1, int adj2, int adj3, int adj4, string modelNo)
        {
            // The values are stored before the checks; the write_parameter command reads them from
            // these fields when its packet is built on a later tick.
            this.param1 = adj1;
            this.param2 = adj2;
            this.param3 = adj3;
            this.param4 = adj4;
            this.param5 = modelNo;

            if (!this.command_enable)
            {
                this.Logupdate(new FW_updater_message(FW_updater_message.INF, "Invalid operation.", error_log_file_name));
                return;
            }

            // The model number must be exactly 16 characters; with four 2-byte adjustments it
            // gives the fixed 24-byte payload of the write_parameter packet.
            if (this.param5.Length != 16)
            {
                this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "Invalid parameter received.", error_log_file_name));
                return;
            }

            if (!this.serialPort.IsOpen)
            {
                if (!this.ComPortOpen())
                {
                    return;
                }

                this.command_enable = false;

                // write_parameter_command erases, writes and internally verifies the StartBlock to
                // EndBlock range between a connect check, start, set_FSW and end.
                commands = sakura.parse(write_parameter_command);
                reset_hstatus(commands.c_list.Count);

                this.time_out_cnt = 0;
                timer.Enabled = true;
                // Logged only when the port had to be opened for this call.
                Logupdate(new FW_updater_message(FW_updater_message.INF, "COM port opened.", error_log_file_name));

                this.command_counter = 0;
                this.send_enable = true;
            }
            else
            {
                this.command_enable = false;

                // Same preparation as the branch above for a port that is already open.
                commands = sakura.parse(write_parameter_command);
                reset_hstatus(commands.c_list.Count);

                this.time_out_cnt = 0;
                timer.Enabled = true;
                this.command_counter = 0;
                this.send_enable = true;
            }
        }

        /// <summary>
        /// Method to configure the tracked path for error log files.
        /// </summary>
        public void setErrorLogFileInformation(string prefix, string path)
        {
            // Each date and time component is appended with plain ToString and no zero padding, so
            // the name has no fixed width; a time of 9:05:30 adds "9530".
            System.DateTime now = DateTime.Now;

            this.error_log_file_prefix = prefix;
            this.error_log_file_path = path;

            // Path and prefix are joined with a backslash; the stored prefix and path are used
            // only to build this name.
            this.error_log_file_name = this.error_log_file_path + "\\" + this.error_log_file_prefix +
                now.Year.ToString() + now.Month.ToString() + now.Day.ToString() +
                now.Hour.ToString() + now.Minute.ToString() + now.Second.ToString() + ".log";
        }
        //-------------------------------------------------------------------------
        /// <summary>
        /// Event handler when the serialPort receives data.
        /// </summary>
        private void serialPort_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            // Reads exactly the byte count reported as waiting and forwards the count Read
            // returned, which can be smaller; a read failure logs the reason and stops the run.
            System.IO.Ports.SerialPort sp = (System.IO.Ports.SerialPort)sender;
            int i, j;
            byte[] buf;

            j = sp.BytesToRead;
            buf = new byte[j];
            try
            {
                i = sp.Read(buf, 0, j);
            }
            catch (System.Exception ex)
            {
                this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "COM port read failed.", this.error_log_file_name));
                this.Logupdate(new FW_updater_message(FW_updater_message.WNG, ex.Message, this.error_log_file_name));
                this.stop();
                return;
            }

            this.serialPort_DataReceived(buf, i);
        }


        /// <summary>
        /// The whole received array goes to the shared byte handler, so both receive paths feed the
        /// same parser.
        /// </summary>
        private void Comm_OnComm(object sender, SerialEventArgs e)
        {
            this.serialPort_DataReceived(e.ReceiveArray, e.ReceiveArray.Length);

        }

        /// <summary>
        /// Actual desired event handler for serialPort DataReceived.
        /// </summary>
        private void serialPort_DataReceived(byte[] buf, int len)
        {
            // Bytes are appended one at a time to himawari's receive buffer, so a reply split
            // across several events builds up until it can be parsed.
            int j;

            for (j = 0; j < len; j++)
            {
                this.himawari.set_received_data(buf[j]);
            }

            // Nothing is parsed until at least ReadLength + 4 bytes are buffered, the only reply
            // size accepted below; with ReadLength 1 that is 5 bytes.
            if (this.himawari.received_data_length >= read_length + 4)
            {
                int cmd;
                int i1;
                int len16;
                int i2;
                byte ct;

                // Reply layout: byte 0 must be 0xEE, bytes 1 and 2 give the total reply length
                // high byte first, and byte 3 is the status. For EE 00 05 F0 .., i1 = (0 << 8) + 5
                // = 5.
                cmd = this.himawari.read_received_data(0);                                       // command
                len16 = this.himawari.read_received_data(1);
                i2 = this.himawari.read_received_data(2);
                i1 = (len16 << 8) + i2;

                if (cmd == 0xEE)
                {
                    // The announced length is not yet reached: return and wait for more bytes;
                    // only the tick's timeout ends a wait that never completes.
                    if (this.himawari.received_data_length < i1)
                    {
                        return;
                    }

                    // Bytes beyond the announced length are not kept for a next reply; the buffer
                    // is dropped and the run stopped.
                    if (this.himawari.received_data_length != i1)
                    {
                        retry_counter = 0;
                        this.himawari.received_data_clear();
                        this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "Invalid Packet Length.", error_log_file_name));
                        this.stop();
                        return;
                    }

                    // check_received_data judges the complete buffer; a failed check stops the
                    // run.
                    if (!this.himawari.check_received_data())
                    {
                        this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "Received corrupted data.", error_log_file_name));
                        this.stop();
                        this.himawari.received_data_clear();
                        return;
                    }

                    // A reply is accepted only if its length is exactly ReadLength + 4, even for
                    // update commands; with ReadLength 16, every acknowledge in a start() run must
                    // be 20 bytes.
                    if (i1 != read_length + 4)
                    {
                        retry_counter = 0;
                        this.himawari.received_data_clear();
                        this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "Invalid packet received from microprocessor.", error_log_file_name));
                        this.stop();
                        return;
                    }

                    ct = this.himawari.read_received_data(3);
                    if (ct == 0xF0)
                    {
                        retry_counter = 0;
                        // The bytes after the status, up to the checksum, are the data a read
                        // asked for; an acknowledge of ReadLength 1 carries none.
                        for (int k = 4; k < i1 - 1; k++)
                        {
                            // With ReadLength 5 the reply is 9 bytes and k runs from 4 to 7, so
                            // four bytes are appended.
                            this.receive_buffer.Add(this.himawari.read_received_data(k));
                        }
                        // DataReceived is raised for every acknowledge, including those of update
                        // commands that carry no data.
                        this.Datareceived();
                        // The progress recorded when the acknowledged packet was built is added
                        // now; up_pstatus clears p_up_ok, so one acknowledge adds it once.
                        this.up_pstatus();
                        // next_command_enable was set while building the acknowledged packet; true
                        // means that packet was the command's last. Only then do the sequence and
                        // HStatus advance, so block_erase(2,41) advances command_counter once,
                        // after its fortieth acknowledge.
                        if (this.next_command_enable)
                        {
                            this.command_counter++;
                            this.up_hstatus();
                        }
                        this.himawari.received_data_clear();
                        // send_enable hands control back to the timer: the next tick builds and
                        // writes the following packet, so a packet is never sent before the
                        // previous one is acknowledged.
                        this.send_enable = true;
                    }
                    else if (ct == 0xFE)
                    {
                        retry_counter = 0;
                        this.himawari.received_data_clear();
                        // A negative acknowledge stops the whole run; the packet is not resent.
                        this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "Nak packet received from microprocessor.", error_log_file_name));
                        this.stop();
                    }
                    else if (ct == 0xF7) //RETRY
                    {
                        // retry_counter counts consecutive retry requests. Counts 0, 1 and 2 allow
                        // a resend, so a packet is resent at most three times and a fourth 0xF7 in
                        // a row stops the run. The acknowledge, negative-acknowledge and
                        // unexpected-status paths set it back to 0.
                        if (retry_counter < 3)
                        {
                            retry_counter++;
                            // The resend is built again on the next tick from the same
                            // command_counter and the chunk state kept before the earlier packet
                            // was built, so it carries the same block or chunk.
                            this.in_command_counter = this.sent_in_command_counter;
                            // The saved next_command_enable is restored as well, so a retried
                            // first packet again resets the command's progress and position when
                            // rebuilt.
                            this.next_command_enable = this.sent_next_command_enable;
                            this.send_enable = true;
                        }
                        else
                        {
                            // Reset to 0 so that a later run starts with a full retry allowance.
                            retry_counter = 0;
                            this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "Retry request reached maximum value.", error_log_file_name));
                            this.stop();
                        }
                        this.himawari.received_data_clear();
                    }
                    else
                    {
                        // Any other status byte is treated as an invalid reply.
                        retry_counter = 0;
                        this.himawari.received_data_clear();
                        this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "Invalid packet received from microprocessor.", error_log_file_name));
                        this.stop();
                    }
                }
                else
                {
                    // The first byte is not 0xEE, so the buffer is dropped and the run stopped.
                    retry_counter = 0;
                    this.himawari.received_data_clear();
                    this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "Invalid packet received from microprocessor.", error_log_file_name));
                    this.stop();
                }
            }
        }

        /// <summary>
        /// Event handler for timer.
        /// </summary>
        private void timer_Tick(object sender, System.EventArgs e)
        {
            // i is scratch space for each byte passed to set_send_data.
            int i;

            // The watch is switched on after each successful write and off by stop. The counter is
            // zeroed only by the next write, which an acknowledge triggers on the following tick.
            // Trace: 0 after a write, ticks 1 to 50 count it up, and tick 51 finds 50 and stops
            // the run, about 5.1 s.
            if (this.time_out_watch)
            {
                if (this.time_out_cnt < TIME_OUT_CNT_MAX)
                {
                    this.time_out_cnt++;
                }
                else
                {
                    this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "time out.", error_log_file_name));
                    this.stop();
                    return;
                }
            }

            if (this.send_enable)
            {
                command p;

                // Cleared before building so a tick sends at most one packet; it is set again by
                // an acknowledge, a retry request or show_message.
                this.send_enable = false;

                // The chunk state before this packet is built is kept, so a resend request can
                // build the same packet again.
                this.sent_in_command_counter = this.in_command_counter;
                this.sent_next_command_enable = this.next_command_enable;

                // Once command_counter passes the last command, the else branch calls stop, which
                // ends a finished run the same way as a failed one; success shows only in messages
                // the script logs itself.
                if (this.command_counter < commands.c_list.Count)
                {
                    p = (command)commands.c_list[this.command_counter];

                    // Each packet is assembled from an empty send buffer, opcode first.
                    this.himawari.send_data_clear();

                    /* check_connect */
                    if (p.name == "check_connect")
                    {
                        // Single-packet commands set one progress step, so PStatus goes from 0 to
                        // 100 when their acknowledge arrives.
                        this.reset_pstatus(1);
                        this.up_value_set(1);
                        // check_connect is opcode 0 followed by the seven ASCII characters of
                        // "connect".
                        this.himawari.set_send_data(0);
                        // connect
                        this.himawari.set_send_data('c');
                        this.himawari.set_send_data('o');
                        this.himawari.set_send_data('n');
                        this.himawari.set_send_data('n');
                        this.himawari.set_send_data('e');
                        this.himawari.set_send_data('c');
                        this.himawari.set_send_data('t');

                        this.next_command_enable = true;
                    }
                    /* start */
                    else if (p.name == "start")
                    {
                        this.reset_pstatus(1);
                        this.up_value_set(1);
                        // start is the bare opcode 1.
                        this.himawari.set_send_data(1);

                        this.next_command_enable = true;
                    }
                    /* set_FSW */
                    else if (p.name == "set_FSW")
                    {
                        int i1, i2;

                        this.reset_pstatus(1);
                        this.up_value_set(1);

                        try
                        {
                            // Block numbers are decimal, as START_BLOCK and END_BLOCK are, so "41"
                            // means block 41. A missing argument throws as well and is reported
                            // the same way as a bad value.
                            i1 = Int32.Parse((string)p.arguments.arg_list[0]);
                            i2 = Int32.Parse((string)p.arguments.arg_list[1]);
                        }
                        catch (System.Exception)
                        {
                            this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "Invalid Value is included in command file", error_log_file_name));
                            this.stop();
                            return;
                        }

                        // Opcode 2 then both block numbers as 16 bits, high byte first:
                        // set_FSW(0,41) sends 02 00 00 00 29. Bits above 0xFFFF are masked off.
                        this.himawari.set_send_data(2);
                        i = (i1 & 0xFF00) >> 8;
                        this.himawari.set_send_data(i);
                        i = i1 & 0xFF;
                        this.himawari.set_send_data(i);
                        i = (i2 & 0xFF00) >> 8;
                        this.himawari.set_send_data(i);
                        i = i2 & 0xFF;
                        this.himawari.set_send_data(i);

                        this.next_command_enable = true;
                    }
                    /* block_erase */
                    else if (p.name == "block_erase")
                    {
                        // block_erase sends one packet per block, from the first argument to the
                        // second inclusive, in decimal.
                        int i1, i2;

                        try
                        {
                            i1 = Int32.Parse((string)p.arguments.arg_list[0]);
                            i2 = Int32.Parse((string)p.arguments.arg_list[1]);
                        }
                        catch (System.Exception)
                        {
                            this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "Invalid Value is included in command file", error_log_file_name));
                            this.stop();
                            return;
                        }

                        // next_command_enable true on entry means the previous command has
                        // finished, so this is the first packet: progress and in_command_counter
                        // start fresh. It stays false until the last block's packet is built.
                        if (this.next_command_enable)
                        {
                            this.reset_pstatus(i2 - i1);
                            this.in_command_counter = 0;
                            this.next_command_enable = false;
                        }

                        // One progress step per block, but p_end is last minus first:
                        // block_erase(2,41) sets p_end to 39 and sends 40 packets, so p_current
                        // reaches 40 and PStatus computes 4000 / 39 = 102, reported as 100.
                        this.up_value_set(1);
                        int ban_num;
                        ban_num = i1 + this.in_command_counter;

                        // Opcode 3 then the block number, high byte first: block 41 gives 03 00
                        // 29.
                        this.himawari.set_send_data(3);
                        i = (ban_num & 0xFF00) >> 8;
                        this.himawari.set_send_data(i);
                        i = ban_num & 0xFF;
                        this.himawari.set_send_data(i);

                        // Trace of block_erase(2,3): the first tick sends block 2 and moves
                        // in_command_counter to 1. After the acknowledge, the next tick sends
                        // block 3, finds 1 >= 1 and marks the command done, so that acknowledge
                        // advances command_counter.
                        if (this.in_command_counter >= i2 - i1)
                        {
                            this.next_command_enable = true;
                        }
                        else
                        {
                            this.in_command_counter++;
                        }
                    }
                    /* write */
                    else if (p.name == "write")
                    {
                        // write takes hex arguments: first and last image address with the last
                        // inclusive, the target address, and an optional chunk size. The arguments
                        // are parsed again on every tick, since only in_command_counter carries
                        // the position between packets.
                        uint i1, i2, rom_address, send_size;

                        try
                        {
                            i1 = UInt32.Parse((string)p.arguments.arg_list[0], System.Globalization.NumberStyles.HexNumber);
                            i2 = UInt32.Parse((string)p.arguments.arg_list[1], System.Globalization.NumberStyles.HexNumber);
                        }
                        catch (System.Exception)
                        {
                            this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "Invalid Value is included in command file", error_log_file_name));
                            this.stop();
                            return;
                        }

                        // Only the first packet resets progress to the byte span and calls
                        // sumire.set_start_address(0).
                        if (this.next_command_enable)
                        {
                            this.reset_pstatus((int)(i2 - i1));
                            this.in_command_counter = 0;
                            this.next_command_enable = false;

                            this.sumire.set_start_address(0);
                        }

                        try
                        {
                            rom_address = UInt32.Parse((string)p.arguments.arg_list[2], System.Globalization.NumberStyles.HexNumber);
                        }
                        catch (System.Exception)
                        {
                            this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "Invalid Value is included in command file", error_log_file_name));
                            this.stop();
                            return;
                        }

                        // Opcode 4, followed by a 32-bit target address, a 16-bit size and the
                        // data.
                        this.himawari.set_send_data(4);

                        // The chunk size defaults to MAX_SEND_SIZE, 0x80, unless a fourth hex
                        // argument is given.
                        send_size = (uint)MAX_SEND_SIZE;
                        if (p.arguments.arg_list.Count >= 3 + 1)
                        {
                            try
                            {
                                send_size = UInt32.Parse((string)p.arguments.arg_list[3], System.Globalization.NumberStyles.HexNumber);
                            }
                            catch (System.Exception)
                            {
                                this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "Invalid Value is included in command file", error_log_file_name));
                                this.stop();
                                return;
                            }
                        }

                        // A range narrower than one chunk goes out as a single packet.
                        if ((i2 - i1) < send_size)
                        {
                            this.next_command_enable = true;
                        }
                        // Trace of write("0000","0FFF","1000") with 0x80: packet n covers image
                        // bytes n*128 up to (n+1)*128. At n = 31, 0 + 32*128 = 4096 is not below
                        // 4095, so the last chunk is 3968 to 4095, with i2 raised by one to take
                        // in the inclusive end. That makes 32 packets and 4096 bytes.
                        if ((i1 + (this.in_command_counter + 1) * send_size) < i2)
                        {
                            i2 = i1 + (uint)(this.in_command_counter + 1) * send_size;
                            i1 = i1 + (uint)this.in_command_counter * send_size;
                        }
                        else
                        {
                            i1 = i1 + (uint)this.in_command_counter * send_size;
                            i2++;
                            this.next_command_enable = true;
                        }

                        // Progress counts this chunk's bytes against p_end = last minus first
                        // (4095 in the example), so a full write reaches 4096 and PStatus is
                        // reported as 100.
                        this.up_value_set((int)(i2 - i1));

                        // The target advances by the same chunk offset; packet 31 of the example
                        // goes to 0x1000 + 31*0x80 = 0x1F80, sent as four bytes, high byte first.
                        rom_address = rom_address + (uint)(this.in_command_counter) * send_size;
                        i = (int)((rom_address & 0xFF000000) >> 24);
                        this.himawari.set_send_data(i);
                        i = (int)((rom_address & 0x00FF0000) >> 16);
                        this.himawari.set_send_data(i);
                        i = (int)((rom_address & 0x0000FF00) >> 8);
                        this.himawari.set_send_data(i);
                        i = (int)(rom_address & 0x000000FF);
                        this.himawari.set_send_data(i);

                        // The size field carries send_size, high byte first: 0x80 gives 00 80.
                        i = (int)((send_size & 0xFF00) >> 8);
                        this.himawari.set_send_data(i);
                        i = (int)(send_size & 0xFF);
                        this.himawari.set_send_data(i);

                        // Data bytes come from the parsed HEX image by image address, so image
                        // range and target address are independent: the built-in script's first
                        // write sends image bytes 0x0000 to 0x0FFF to target 0x1000.
                        for (ulong j = i1; j < i2; j++)
                        {
                            i = this.sumire.read_send_data(j);
                            this.himawari.set_send_data(i);
                        }

                        // The next chunk follows on the next tick; a retry request restores the
                        // value saved before this packet was built.
                        this.in_command_counter++;
                    }
                    /* verify_internal*/
                    else if (p.name == "verify_internal")
                    {
                        int i1, i2;

                        try
                        {
                            i1 = Int32.Parse((string)p.arguments.arg_list[0]);
                            i2 = Int32.Parse((string)p.arguments.arg_list[1]);
                        }
                        catch (System.Exception)
                        {
                            this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "Invalid Value is included in command file", error_log_file_name));
                            this.stop();
                            return;
                        }

                        if (this.next_command_enable)
                        {
                            this.reset_pstatus(i2 - i1);
                            this.in_command_counter = 0;
                            this.next_command_enable = false;
                        }

                        this.up_value_set(1);
                        int ban_num;
                        ban_num = i1 + this.in_command_counter;

                        // Same block walk as block_erase but with opcode 5: verify_internal(0,41)
                        // sends 42 packets, for blocks 0 to 41.
                        this.himawari.set_send_data(5);
                        i = (ban_num & 0xFF00) >> 8;
                        this.himawari.set_send_data(i);
                        i = ban_num & 0xFF;
                        this.himawari.set_send_data(i);

                        if (this.in_command_counter >= i2 - i1)
                        {
                            this.next_command_enable = true;
                        }
                        else
                        {
                            this.in_command_counter++;
                        }
                    }
                    /* boot_swap*/
                    else if (p.name == "boot_swap")
                    {
                        this.reset_pstatus(1);
                        this.up_value_set(1);

                        // boot_swap is the bare opcode 6, one packet.
                        this.himawari.set_send_data(6);

                        this.next_command_enable = true;
                    }
                    /* verify_data */
                    else if (p.name == "verify_data")
                    {
                        uint i1, i2, rom_address, send_size;

                        try
                        {
                            i1 = UInt32.Parse((string)p.arguments.arg_list[0], System.Globalization.NumberStyles.HexNumber);
                            i2 = UInt32.Parse((string)p.arguments.arg_list[1], System.Globalization.NumberStyles.HexNumber);
                        }
                        catch (System.Exception)
                        {
                            this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "Invalid Value is included in command file", error_log_file_name));
                            this.stop();
                            return;
                        }

                        if (this.next_command_enable)
                        {
                            this.reset_pstatus((int)(i2 - i1));
                            this.in_command_counter = 0;
                            this.next_command_enable = false;

                            this.sumire.set_start_address(0);
                        }

                        try
                        {
                            rom_address = UInt32.Parse((string)p.arguments.arg_list[2], System.Globalization.NumberStyles.HexNumber);
                        }
                        catch (System.Exception)
                        {
                            this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "Invalid Value is included in command file", error_log_file_name));
                            this.stop();
                            return;
                        }

                        // verify_data chunks exactly like write but uses opcode 7.
                        // verify_data("0","14FFF","0") covers 0x15000 bytes in 672 chunks of 0x80,
                        // each aimed at the address equal to its image address; the last runs from
                        // 85888 to 86015.
                        this.himawari.set_send_data(7);

                        send_size = (uint)MAX_SEND_SIZE;
                        if (p.arguments.arg_list.Count >= 3 + 1)
                        {
                            try
                            {
                                send_size = UInt32.Parse((string)p.arguments.arg_list[3], System.Globalization.NumberStyles.HexNumber);
                            }
                            catch (System.Exception)
                            {
                                this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "Invalid Value is included in command file", error_log_file_name));
                                this.stop();
                                return;
                            }
                        }

                        if ((i2 - i1) < send_size)
                        {
                            this.next_command_enable = true;
                        }
                        if ((i1 + (this.in_command_counter + 1) * send_size) < i2)
                        {
                            i2 = i1 + (uint)(this.in_command_counter + 1) * send_size;
                            i1 = i1 + (uint)this.in_command_counter * send_size;
                        }
                        else
                        {
                            i1 = i1 + (uint)this.in_command_counter * send_size;
                            i2++;
                            this.next_command_enable = true;
                        }

                        this.up_value_set((int)(i2 - i1));

                        rom_address = rom_address + (uint)(this.in_command_counter) * send_size;
                        i = (int)((rom_address & 0xFF000000) >> 24);
                        this.himawari.set_send_data(i);
                        i = (int)((rom_address & 0x00FF0000) >> 16);
                        this.himawari.set_send_data(i);
                        i = (int)((rom_address & 0x0000FF00) >> 8);
                        this.himawari.set_send_data(i);
                        i = (int)(rom_address & 0x000000FF);
                        this.himawari.set_send_data(i);

                        i = (int)((send_size & 0xFF00) >> 8);
                        this.himawari.set_send_data(i);
                        i = (int)(send_size & 0xFF);
                        this.himawari.set_send_data(i);

                        for (uint j = i1; j < i2; j++)
                        {
                            i = this.sumire.read_send_data(j);
                            this.himawari.set_send_data(i);
                        }

                        this.in_command_counter++;
                    }
                    /* end */
                    else if (p.name == "end")
                    {
                        this.reset_pstatus(1);
                        this.up_value_set(1);

                        // end is the bare opcode 8.
                        this.himawari.set_send_data(8);

                        this.next_command_enable = true;
                    }
                    /* read */
                    else if (p.name == "read")
                    {
                        this.reset_pstatus(1);
                        this.up_value_set(1);

                        // Opcode 9, then ReadAddress as 32 bits and ReadLength as 16 bits, high
                        // bytes first; the defaults give 09 00 01 50 00 00 01.
                        this.himawari.set_send_data(9);
                        this.himawari.set_send_data((int)((read_address & 0xFF000000) >> 24));
                        this.himawari.set_send_data((read_address & 0x00FF0000) >> 16);
                        this.himawari.set_send_data((read_address & 0x0000FF00) >> 8);
                        this.himawari.set_send_data(read_address & 0x000000FF);

                        this.himawari.set_send_data((read_length & 0xFF00) >> 8);
                        this.himawari.set_send_data(read_length & 0xFF);

                        this.next_command_enable = true;
                    }
                    /* block_erase_parameter*/
                    else if (p.name == "block_erase_parameter")
                    {
                        int i1, i2;

                        // The range comes from StartBlock and EndBlock rather than from arguments;
                        // the defaults 42 to 42 give one packet, 03 00 2A. With EndBlock below
                        // StartBlock, 0 already meets the negative difference, so only StartBlock
                        // is sent.
                        i1 = this.start_block;
                        i2 = this.end_block;

                        if (this.next_command_enable)
                        {
                            this.reset_pstatus(i2 - i1);
                            this.in_command_counter = 0;
                            this.next_command_enable = false;
                        }

                        this.up_value_set(1);
                        int ban_num;
                        ban_num = i1 + this.in_command_counter;

                        this.himawari.set_send_data(3);
                        i = (ban_num & 0xFF00) >> 8;
                        this.himawari.set_send_data(i);
                        i = ban_num & 0xFF;
                        this.himawari.set_send_data(i);

                        if (this.in_command_counter >= i2 - i1)
                        {
                            this.next_command_enable = true;
                        }
                        else
                        {
                            this.in_command_counter++;
                        }
                    }
                    /* write_parameter */
                    else if (p.name == "write_parameter")
                    {
                        int rom_address, size;

                        this.reset_pstatus(1);
                        this.up_value_set(1);

                        // Opcode 4 writes at the start of block StartBlock, blocks being 0x800
                        // bytes, so block 42 is 0x15000. The data are the four adjustments, 16
                        // bits each high byte first, then the 16 characters of the model number.
                        rom_address = this.start_block * 0x800;
                        // The size is 4 * 2 + 16 = 24, so the header for the default block 42
                        // reads 04 00 01 50 00 00 18.
                        size = 4 * 2 + this.param5.Length;

                        this.himawari.set_send_data(4);
                        this.himawari.set_send_data((int)((rom_address & 0xFF000000) >> 24));
                        this.himawari.set_send_data((rom_address & 0x00FF0000) >> 16);
                        this.himawari.set_send_data((rom_address & 0x0000FF00) >> 8);
                        this.himawari.set_send_data(rom_address & 0x000000FF);

                        this.himawari.set_send_data((size & 0xFF00) >> 8);
                        this.himawari.set_send_data(size & 0xFF);

                        // Only the low 16 bits of each adjustment are sent, high byte first:
                        // 0x1234 gives 12 34.
                        foreach (int param in new int[] { this.param1, this.param2, this.param3, this.param4 })
                        {
                            this.himawari.set_send_data((param & 0xFF00) >> 8);
                            this.himawari.set_send_data(param & 0xFF);
                        }
                        // The 16 model number characters follow in order through the char overload
                        // of set_send_data.
                        foreach (char c in this.param5)
                        {
                            this.himawari.set_send_data(c);
                        }

                        this.next_command_enable = true;
                    }
                    /* verify_internal_parameter*/
                    else if (p.name == "verify_internal_parameter")
                    {
                        int i1, i2;

                        // Same walk as verify_internal (opcode 5) over StartBlock to EndBlock.
                        i1 = this.start_block;
                        i2 = this.end_block;

                        if (this.next_command_enable)
                        {
                            this.reset_pstatus(i2 - i1);
                            this.in_command_counter = 0;
                            this.next_command_enable = false;
                        }

                        this.up_value_set(1);
                        int ban_num;
                        ban_num = i1 + this.in_command_counter;

                        this.himawari.set_send_data(5);
                        i = (ban_num & 0xFF00) >> 8;
                        this.himawari.set_send_data(i);
                        i = ban_num & 0xFF;
                        this.himawari.set_send_data(i);

                        if (this.in_command_counter >= i2 - i1)
                        {
                            this.next_command_enable = true;
                        }
                        else
                        {
                            this.in_command_counter++;
                        }
                    }
                    /* show_message */
                    else if (p.name == "show_message")
                    {
                        // show_message sends nothing: it logs the script's text, completes itself
                        // at once and sets send_enable, so the next command is built on the
                        // following tick, about 100 ms later. Its return skips the write, so the
                        // timeout counter carries on from the previous packet.
                        this.next_command_enable = true;

                        this.reset_pstatus(1);
                        this.up_value_set(1);

                        Logupdate(new FW_updater_message(FW_updater_message.INF, (string)p.arguments.arg_list[0], this.error_log_file_name));

                        this.command_counter++;
                        this.up_pstatus();
                        this.up_hstatus();
                        this.send_enable = true;

                        return;
                    }
                    else
                    {
                        // An unknown command name stops the run when it is reached; commands
                        // before it have already been sent.
                        this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "Invalid Command is included in command file.", error_log_file_name));
                        this.stop();
                        return;
                    }

                    // The send counter is reset, then send_data_length bytes are copied out of
                    // himawari one read at a time into the array that is written.
                    this.himawari.send_data_counter_clear();
                    byte[] arr = new byte[this.himawari.send_data_length];
                    for (i = 0; i < this.himawari.send_data_length; i++)
                    {
                        arr[i] = this.himawari.read_send_data();
                    }

                    try
                    {
                        try
                        {
                            // Any exception from the write is logged with its message and stops
                            // the run; the handlers differ only in the type they name.
                            serialPort.Write(arr, 0, this.himawari.send_data_length);
                        }
                        catch (ArgumentNullException ex)
                        {
                            this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "COM port write failed.", error_log_file_name));
                            this.Logupdate(new FW_updater_message(FW_updater_message.WNG, ex.Message, error_log_file_name));
                            this.stop();
                            return;
                        }
                        catch (InvalidOperationException ex)
                        {
                            this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "COM port write failed.", error_log_file_name));
                            this.Logupdate(new FW_updater_message(FW_updater_message.WNG, ex.Message, error_log_file_name));
                            this.stop();
                            return;
                        }
                        catch (ArgumentOutOfRangeException ex)
                        {
                            this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "COM port write failed.", error_log_file_name));
                            this.Logupdate(new FW_updater_message(FW_updater_message.WNG, ex.Message, error_log_file_name));
                            this.stop();
                            return;
                        }
                        catch (ArgumentException ex)
                        {
                            this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "COM port write failed.", error_log_file_name));
                            this.Logupdate(new FW_updater_message(FW_updater_message.WNG, ex.Message, error_log_file_name));
                            this.stop();
                            return;
                        }
                        catch (System.Exception ex)
                        {
                            this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "COM port write failed.", error_log_file_name));
                            this.Logupdate(new FW_updater_message(FW_updater_message.WNG, ex.Message, error_log_file_name));
                            this.stop();
                            return;
                        }

                        // Timeout watching starts from zero only after a successful write.
                        this.time_out_cnt = 0;
                        this.time_out_watch = true;
                    }
                    catch (ArgumentNullException ex)
                    {
                        this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "Internal data error. ( 1 )", error_log_file_name));
                        this.Logupdate(new FW_updater_message(FW_updater_message.WNG, ex.ToString(), error_log_file_name));
                        this.stop();
                    }
                    catch (InvalidOperationException ex)
                    {
                        this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "COM port does not open.", error_log_file_name));
                        this.Logupdate(new FW_updater_message(FW_updater_message.WNG, ex.ToString(), error_log_file_name));
                        this.stop();
                    }
                    catch (ArgumentOutOfRangeException ex)
                    {
                        this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "Internal data error. ( 2 )", error_log_file_name));
                        this.Logupdate(new FW_updater_message(FW_updater_message.WNG, ex.ToString(), error_log_file_name));
                        this.stop();
                    }
                    catch (ArgumentException ex)
                    {
                        this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "Internal data error. ( 3 )", error_log_file_name));
                        this.Logupdate(new FW_updater_message(FW_updater_message.WNG, ex.ToString(), error_log_file_name));
                        this.stop();
                    }
                    catch (TimeoutException ex)
                    {
                        this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "Operation was not finished while the time-out period.", error_log_file_name));
                        this.Logupdate(new FW_updater_message(FW_updater_message.WNG, ex.ToString(), error_log_file_name));
                        this.stop();
                    }
                    catch (System.Exception ex)
                    {
                        this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "Internal data error. ( 4 )", error_log_file_name));
                        this.Logupdate(new FW_updater_message(FW_updater_message.WNG, ex.ToString(), error_log_file_name));
                        this.stop();
                    }
                }
                else
                {
                    // All commands are done; stop re-enables new runs and halts the timer.
                    this.stop();
                }
            }
        }

        /// <summary>
        /// Method to reset current progress.
        /// </summary>
        private void reset_pstatus(int i)
        {
            // Starts a new progress span of i steps for the current command; PStatus is p_current
            // * 100 / p_end.
            this.p_end = i;
            this.p_up_value = 0;
            this.p_current = 0;
        }

        /// <summary>
        /// Method to set value for 'p_up_value'.
        /// </summary>
        private void up_value_set(int i)
        {
            // Records what the packet being built will add once acknowledged; a rebuild for a
            // retry overwrites it rather than adding, so a resent packet is not counted twice.
            this.p_up_value = i;
            this.p_up_ok = true;
        }

        /// <summary>
        /// Method to update progress based on the actions performed on the single command.
        /// </summary>
        private void up_pstatus()
        {
            if (this.p_up_ok)
            {
                // p_up_ok is set by up_value_set and cleared here, tying each addition to one
                // built packet.
                this.p_current += this.p_up_value;
                this.p_up_ok = false;

                OnSequenceStatusUpdated(new FWUpdaterEventArgs("Sequence status updated."));
            }
        }

        /// <summary>
        /// Method to reset the progress bar to beginning.
        /// </summary>
        private void reset_hstatus(int cnt)
        {
            // h_end is the parsed command count of the new run; h_current counts completed
            // commands.
            this.h_current = 0;
            this.h_end = cnt;
        }

        /// <summary>
        /// Method to update the progress of the runs.
        /// </summary>
        private void up_hstatus()
        {
            // One step per completed command, show_message included; HStatus reaches 100 when all
            // are done.
            this.h_current++;

            OnSequenceBlockStatusUpdated(new FWUpdaterEventArgs("Sequence block status updated."));
        }

        /// <summary>
        /// Method to setup serial port name.
        /// </summary>
        private void set_com_portname()
        {
            // Setting the port name opens the port straight away if it is closed, with the
            // current settings. A new name replaces the port opened under the old one, which
            // TorreLia closes. An empty name does nothing.
            if (this.port_name != "")
            {
                // ComPortOpen calls stop() through reset_SerialPort, so naming a new port during a
                // run ends that run.
                this.serialPort.PortName = this.port_name;
                if (!this.serialPort.IsOpen)
                {
                    this.ComPortOpen();
                }
            }
        }

        /// <summary>
        /// Method to add a message to the log and raise the log updated event.
        /// </summary>
        private void Logupdate(FW_updater_message fm)
        {
            // Messages accumulate until read_log or clear_log. The event fires after the add, so a
            // handler that calls read_log sees the new message.
            log.Add(fm);
            OnLogUpdated(new FWUpdaterEventArgs("Log added."));
        }

        /// <summary>
        /// Method to raise the data received event.
        /// </summary>
        private void Datareceived()
        {
            // Raised from the receive path on each acknowledge, before the sequence advances.
            OnDataReceived(new FWUpdaterEventArgs("Data received."));
        }

        /// <summary>
        /// Method that initializes looking in the port with its appropriate properties.
        /// </summary>
        private bool ComPortOpen()
        {
            // When the settings are valid, reset_SerialPort has already run stop() before Open is
            // tried, so a failed open leaves the updater idle and ready for another call.
            if (!reset_SerialPort())
            {
                return false;
            }

            try
            {
                // Every exception from Open is logged with its message and turned into false; the
                // callers then return without starting a run.
                serialPort.Open();
            }
            catch (System.InvalidOperationException ex)
            {
                this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "COM port open failed.", this.error_log_file_name));
                this.Logupdate(new FW_updater_message(FW_updater_message.WNG, ex.Message, this.error_log_file_name));
                return false;
            }
            catch (System.ArgumentOutOfRangeException ex)
            {
                this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "COM port open failed.", this.error_log_file_name));
                this.Logupdate(new FW_updater_message(FW_updater_message.WNG, ex.Message, this.error_log_file_name));
                return false;
            }
            catch (System.ArgumentException ex)
            {
                this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "COM port open failed.", this.error_log_file_name));
                this.Logupdate(new FW_updater_message(FW_updater_message.WNG, ex.Message, this.error_log_file_name));
                return false;
            }
            catch (System.IO.IOException ex)
            {
                this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "COM port open failed.", this.error_log_file_name));
                this.Logupdate(new FW_updater_message(FW_updater_message.WNG, ex.Message, this.error_log_file_name));
                return false;
            }
            catch (System.UnauthorizedAccessException ex)
            {
                this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "COM port open failed.", this.error_log_file_name));
                this.Logupdate(new FW_updater_message(FW_updater_message.WNG, ex.Message, this.error_log_file_name));
                return false;
            }
            catch (System.Exception ex)
            {
                this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "COM port open failed.", this.error_log_file_name));
                this.Logupdate(new FW_updater_message(FW_updater_message.WNG, ex.Message, this.error_log_file_name));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Method to close the serial port.
        /// </summary>
        private bool ComPortClose()
        {
            // A failed close is logged and reported as false.
            try
            {
                serialPort.Close();
            }
            catch (System.InvalidOperationException ex)
            {
                this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "COM port close failed.", this.error_log_file_name));
                this.Logupdate(new FW_updater_message(FW_updater_message.WNG, ex.Message, this.error_log_file_name));
                return false;
            }
            catch (System.Exception ex)
            {
                this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "COM port close failed.", this.error_log_file_name));
                this.Logupdate(new FW_updater_message(FW_updater_message.WNG, ex.Message, this.error_log_file_name));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Method to setup serial port properties.
        /// </summary>
        private bool reset_SerialPort()
        {
            //判定処理の追加
            if (!this.baudrate.Equals(BaudRate2400) &&
                !this.baudrate.Equals(BaudRate4800) &&
                !this.baudrate.Equals(BaudRate9600) &&
                !this.baudrate.Equals(BaudRate19200) &&
                !this.baudrate.Equals(BaudRate38400) &&
                !this.baudrate.Equals(BaudRate57600) &&
                !this.baudrate.Equals(BaudRate115200) &&
                this.baudrate != BaudRate921600)
            {
                // The index must be one of the listed constants; Equals and != compare the same
                // int values here. BaudRate = 8 fails, is logged and returns false before the port
                // is changed.
                this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "Baud rate unsupported.", this.error_log_file_name));
                return false;
            }

            if (!this.databits.Equals(DataBits5) &&
                !this.databits.Equals(DataBits6) &&
                !this.databits.Equals(DataBits7) &&
                this.databits != DataBits8)
            {
                // Databits accepts indices 0 to 3 only, the DataBits constants.
                this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "Databits unsupported.", this.error_log_file_name));
                return false;
            }

            if (!this.parity.Equals(ParityNone) &&
                !this.parity.Equals(ParityEven) &&
                this.parity != ParityOdd)
            {
                // Parity accepts indices 0 to 2 only.
                this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "Parity unsupported.", this.error_log_file_name));
                return false;
            }

            if (!this.stopbits.Equals(StopBits1) &&
                !this.stopbits.Equals(StopBits2) &&
                this.stopbits != StopBitsnone)
            {
                this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "Stopbits unsupported.", this.error_log_file_name));
                // Stopbits accepts indices 0 to 2 only.
                return false;
            }

            if (!this.flowcontrol.Equals(FlowControlHW) &&
                !this.flowcontrol.Equals(FlowControlNone) &&
                this.flowcontrol != FlowControlXonXoff)
            {
                this.Logupdate(new FW_updater_message(FW_updater_message.WNG, "Flowcontrol unsupported.", this.error_log_file_name));
                // Flowcontrol accepts indices 0 to 2 only.
                return false;
            }

            // Any running sequence is stopped before the port settings change, which also sets
            // command_enable back to true.
            stop();

            // The DTR and RTS enable flags are set on every reset, whatever FlowControl is.
            this.serialPort.DtrEnable = true;
            this.serialPort.RtsEnable = true;

            // Each public constant is an index that maps to its value, BaudRate921600 to 921600.
            if (this.baudrate == BaudRate2400)
            {
                // The if chains below can only fall through after the validation above has passed,
                // so each setting receives exactly one value.
                this.serialPort.BaudRate = 2400;
            }
            else if (this.baudrate == BaudRate4800)
            {
                this.serialPort.BaudRate = 4800;
            }
            else if (this.baudrate == BaudRate9600)
            {
                this.serialPort.BaudRate = 9600;
            }
            else if (this.baudrate == BaudRate19200)
            {
                this.serialPort.BaudRate = 19200;
            }
            else if (this.baudrate == BaudRate38400)
            {
                this.serialPort.BaudRate = 38400;
            }
            else if (this.baudrate == BaudRate57600)
            {
                this.serialPort.BaudRate = 57600;
            }
            else if (this.baudrate == BaudRate115200)
            {
                this.serialPort.BaudRate = 115200;
            }
            else if (this.baudrate == BaudRate921600)
            {
                this.serialPort.BaudRate = 921600;
            }

            if (this.databits == DataBits5)
            {
                // DataBits3, the default, maps to 8.
                this.serialPort.DataBits = 5;
            }
            else if (this.databits == DataBits6)
            {
                this.serialPort.DataBits = 6;
            }
            else if (this.databits == DataBits7)
            {
                this.serialPort.DataBits = 7;
            }
            else if (this.databits == DataBits8)
            {
                this.serialPort.DataBits = 8;
            }

            if (this.parity == ParityNone)
            {
                // ParityNone, the default, maps to Parity.None.
                this.serialPort.Parity = System.IO.Ports.Parity.None;
            }
            else if (this.parity == ParityEven)
            {
                this.serialPort.Parity = System.IO.Ports.Parity.Even;
            }
            else if (this.parity == ParityOdd)
            {
                this.serialPort.Parity = System.IO.Ports.Parity.Odd;
            }

            if (this.stopbits == StopBits1)
            {
                // StopBits1, the default, maps to one stop bit.
                this.serialPort.StopBits = System.IO.Ports.StopBits.One;
            }
            else if (this.stopbits == StopBits2)
            {
                this.serialPort.StopBits = System.IO.Ports.StopBits.Two;
            }
            else if (this.stopbits == StopBitsnone)
            {
                this.serialPort.StopBits = System.IO.Ports.StopBits.None;
            }

            if (this.flowcontrol == FlowControlHW)
            {
                // FlowControlHW maps to Handshake.RequestToSend, and FlowControlXonXoff to
                // Handshake.XOnXOff.
                this.serialPort.Handshake = Handshake.RequestToSend;
            }
            else if (this.flowcontrol == FlowControlNone)
            {
                this.serialPort.Handshake = Handshake.None;
            }
            else if (this.flowcontrol == FlowControlXonXoff)
            {
                this.serialPort.Handshake = Handshake.XOnXOff;
            }

            return true;
        }


        //-------------------------------------------------------------------------
        // static variable
        /// <summary>
        /// Default read address.
        /// </summary>
        private const int READ_ADDR = 0x015000;
        /// <summary>
        /// Default read length in bytes.
        /// </summary>
        private const int READ_LEN = 1;

        /// <summary>
        /// Start_block is the starting block of the Memory block number.
        /// </summary>
        private const int START_BLOCK = 42;
        /// <summary>
        /// End_block is the ending block number of the Memory block number.
        /// </summary>
        private const int END_BLOCK = 42;

        /// <summary>
        /// command_list is a class for a complete firmware update command sequence.
        /// </summary>
        private command_list commands;
        
        /// <summary>
        /// This is a timeout prevention of the FW update process.
        /// </summary>
        private int TIMER_INTERVAL = 100;
        /// <summary>
        /// TIME_OUT_MAX in milliseconds divided by TIMER_INTERVAL gives TIME_OUT_CNT_MAX; both are
        /// read only in the constructor.
        /// </summary>
        private int TIME_OUT_MAX = 5000;
        /// <summary>
        /// Computed in the constructor, 50 with the defaults; it is the tick count compared in
        /// timer_Tick.
        /// </summary>
        private int TIME_OUT_CNT_MAX;

        /// <summary>
        /// Maximum size (in bytes) which can be sent in a packet.
        /// </summary>
        private int MAX_SEND_SIZE = 0x80;

        /// <summary>
        /// Path of the error log file.
        /// </summary>
        private string error_log_file_name;

        /// <summary>
        /// Log transaction history for firmware updates.
        /// </summary>
        private ArrayList log = new ArrayList();

        /// <summary>
        /// The port the updater talks through: serial or IrDA, by its name.
        /// </summary>
        private BrilaBex.TorreLia serialPort = new BrilaBex.TorreLia();

        /// <summary>
        /// Drives the send side: each Tick is one chance to build and write a packet.
        /// </summary>
        private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

        /// <summary>
        /// himawari holds the reply bytes as they arrive and the packet being built; sakura turns
        /// script text into commands; sumire analyzes the HEX file and serves image bytes by
        /// address.
        /// </summary>
        private Himawari himawari = new Himawari();
        private Sakura sakura = new Sakura();
        private Sumire sumire = new Sumire();

        /// <summary>
        /// The HEX file text is decoded as Shift_JIS before analysis.
        /// </summary>
        private System.Text.Encoding enc_setting = System.Text.Encoding.GetEncoding("shift_jis");

        /// <summary>
        /// Variable to store serial port name.
        /// </summary>
        private string port_name;
        /// <summary>
        /// Variable to store file name.
        /// </summary>
        private string file_name;
        /// <summary>
        /// Variable that stores the data transfer rate per second.
        /// </summary>
        private int baudrate;
        /// <summary>
        /// Variable that holds the data bit size of each data bit size.
        /// </summary>
        private int databits;
        /// <summary>
        /// Variable that stores the oddity or evenness of data transmitted on the network transmission media.
        /// </summary>
        private int parity;
        /// <summary>
        /// Variable that stores the stop bit value to indicate the end of transmission.
        /// </summary>
        private int stopbits;
        /// <summary>
        /// Variable that stores the switching mode for flow control.
        /// </summary>
        private int flowcontrol;
        /// <summary>
        /// Variable that stores the original address containing data that will be read off the microprocessor.
        /// </summary>
        private int read_address;
        /// <summary>
        /// Variable for fetching the read length in bytes of the given addresses.
        /// </summary>
        private int read_length;
        /// <summary>
        /// Variable to hold value for the data block origin of the data on each run.
        /// </summary>
        private int start_block;
        /// <summary>
        /// Variable to retain the final data block value of the data.
        /// </summary>
        private int end_block;

        /// <summary>
        /// Variable that stores the order in which commands are executed.
        /// </summary>
        private string cmd_sequence;

        /// <summary>
        /// Variable that stores the prefix of the update error log files.
        /// </summary>
        private string error_log_file_prefix;
        /// <summary>
        /// Variable that stores the path of the update error log files.
        /// </summary>
        private string error_log_file_path;

        /// <summary>
        /// Variable for the flag— that tracks the retransmission of the command signal.
        /// </summary>
        private int retry_counter = 0;
        /// <summary>
        /// Variable for the flag— that tracks the number of commands sent.
        /// </summary>
        private int command_counter = 0;
        /// <summary>
        /// Position inside a multi-packet command: the offset from the first block for the block
        /// commands, or the chunk index for write and verify_data. It is reset when a command's
        /// first packet is built.
        /// </summary>
        private int in_command_counter = 0;
        /// <summary>
        /// in_command_counter and next_command_enable as they were before the last packet was
        /// built, restored on a resend request.
        /// </summary>
        private int sent_in_command_counter = 0;
        /// <summary>
        /// Starts true, matching next_command_enable's initial value.
        /// </summary>
        private bool sent_next_command_enable = true;
        /// <summary>
        /// Variable to tell the next command should execute to issue the signal.
        /// </summary>
        private bool next_command_enable = true;

        /// <summary>
        /// Variable that tracks transmit serial data.
        /// </summary>
        private bool send_enable = false;
        /// <summary>
        /// Variable to track timeout counting.
        /// </summary>
        private int time_out_cnt = 0;
        /// <summary>
        /// Variable that tracks the timings of time out events.
        /// </summary>
        private bool time_out_watch = false;

        /// <summary>
        /// Variable to show the current progress of the update.
        /// </summary>
        private int p_current = 0;
        /// <summary>
        /// Variable to indicate the ending progress of the update.
        /// </summary>
        private int p_end = 0;
        /// <summary>
        /// Variable to display the integer value of the update.
        /// </summary>
        private int p_up_value = 0;
        /// <summary>
        /// Records for flagging the completion of an event.
        /// </summary>
        private bool p_up_ok = false;

        /// <summary>
        /// Number of commands completed in the sequence.
        /// </summary>
        private int h_current = 0;
        /// <summary>
        /// Number of commands in the sequence.
        /// </summary>
        private int h_end = 0;

        /// <summary>
        /// Variable to store value of  the first adjustment.
        /// </summary>
        private int param1;
        /// <summary>
        /// Variable to store value of  the second adjustment.
        /// </summary>
        private int param2;
        /// <summary>
        /// Variable to store value of  the third adjustment.
        /// </summary>
        private int param3;
        /// <summary>
        /// Variable to store value of  the fourth adjustment.
        /// </summary>
        private int param4;
        /// <summary>
        /// Variable to store the model number.
        /// </summary>
        private string param5;

        /// <summary>
        /// Variable to monitor parallel updates.
        /// </summary>
        private bool command_enable = true;

        /// <summary>
        /// Analyze mode for the HEX file.
        /// </summary>
        private int mode_type;

        /// <summary>
        /// Variable to store data received for read command.
        /// </summary>
        private ArrayList receive_buffer = new ArrayList();

        /// <summary>
        /// Status changed event for firmware update progress.
        /// </summary>
        public event EventHandler<FWUpdaterEventArgs> SequenceStatusUpdated;

        /// <summary>
        /// Status changed event for firmware update progress (block).
        /// </summary>
        public event EventHandler<FWUpdaterEventArgs> SequenceBlockStatusUpdated;

        /// <summary>
        /// Log updated event for firmware update progress.
        /// </summary>
        public event EventHandler<FWUpdaterEventArgs> Logupdated;

        /// <summary>
        /// Data received event for firmware update or read command.
        /// </summary>
        public event EventHandler<FWUpdaterEventArgs> DataReceived;

        /// <summary>
        /// The handler is copied to a local before the null test, so a handler removed in between
        /// is not called through null; Message is set to the same text the caller passed.
        /// </summary>
        protected virtual void OnSequenceStatusUpdated(FWUpdaterEventArgs e)
        {
            EventHandler<FWUpdaterEventArgs> handler = SequenceStatusUpdated;
            if (handler != null)
            {
                e.Message = "Sequence status updated.";
                handler(this, e);
            }
        }

        /// <summary>
        /// Raised once per completed command through up_hstatus.
        /// </summary>
        protected virtual void OnSequenceBlockStatusUpdated(FWUpdaterEventArgs e)
        {
            EventHandler<FWUpdaterEventArgs> handler = SequenceBlockStatusUpdated;
            if (handler != null)
            {
                e.Message = "Sequence block status updated.";
                handler(this, e);
            }
        }

        /// <summary>
        /// Raised after each message is added to the log.
        /// </summary>
        protected virtual void OnLogUpdated(FWUpdaterEventArgs e)
        {
            EventHandler<FWUpdaterEventArgs> handler = Logupdated;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Raised for every acknowledge, with or without data.
        /// </summary>
        protected virtual void OnDataReceived(FWUpdaterEventArgs e)
        {
            EventHandler<FWUpdaterEventArgs> handler = DataReceived;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Setting a non-empty name opens the port right away if it is closed, applying the current
        /// settings.
        /// </summary>
        public string Port_name
        {
            get
            {
                return this.port_name;
            }
            set
            {
                this.port_name = value;
                this.set_com_portname();
            }
        }

        /// <summary>
        /// Only stored; start checks that the file exists and reads it at that point.
        /// </summary>
        public string File_name
        {
            get
            {
                return this.file_name;
            }
            set
            {
                this.file_name = value;
            }
        }

        /// <summary>
        /// Percent of the current command done. A zero p_end, or a result above 100 or below 0,
        /// gives 100. Example: after 16 of the 32 chunks of write("0000","0FFF",..), 2048 * 100 /
        /// 4095 = 50.
        /// </summary>
        public int PStatus
        {
            get
            {
                if (this.p_end == 0 || (this.p_current * 100 / this.p_end > 100) || (this.p_current * 100 / this.p_end < 0))
                {
                    return 100;
                }
                return this.p_current * 100 / this.p_end;
            }
        }

        /// <summary>
        /// Percent of the script's commands done; before any run h_end is 0, so this reports 100.
        /// </summary>
        public int HStatus
        {
            get
            {
                if (this.h_end == 0 || (this.h_current * 100 / this.h_end > 100) || (this.h_current * 100 / this.h_end < 0))
                {
                    return 100;
                }
                return this.h_current * 100 / this.h_end;
            }
        }

        /// <summary>
        /// Returns the live list, not a copy; read_received_buffer copies and clears it instead.
        /// </summary>
        public ArrayList ReceiveBuffer
        {
            get
            {
                return this.receive_buffer;
            }
        }

        /// <summary>
        /// Takes one of the BaudRate constants, not bits per second; it is validated and applied
        /// only by reset_SerialPort when the port is next opened.
        /// </summary>
        public int BaudRate
        {
            get
            {
                return this.baudrate;
            }
            set
            {
                this.baudrate = value;
            }
        }

        /// <summary>
        /// A DataBits index, applied at the next open.
        /// </summary>
        public int DataBits
        {
            get
            {
                return this.databits;
            }
            set
            {
                this.databits = value;
            }
        }

        /// <summary>
        /// A Parity index, applied at the next open.
        /// </summary>
        public int Parity
        {
            get
            {
                return this.parity;
            }
            set
            {
                this.parity = value;
            }
        }

        /// <summary>
        /// A StopBits index, applied at the next open.
        /// </summary>
        public int StopBits
        {
            get
            {
                return this.stopbits;
            }
            set
            {
                this.stopbits = value;
            }
        }

        /// <summary>
        /// A FlowControl index, applied at the next open.
        /// </summary>
        public int FlowControl
        {
            get
            {
                return this.flowcontrol;
            }
            set
            {
                this.flowcontrol = value;
            }
        }

        /// <summary>
        /// Sent as 32 bits, high byte first, in the read packet.
        /// </summary>
        public int ReadAddress
        {
            get
            {
                return this.read_address;
            }
            set
            {
                this.read_address = value;
            }
        }

        /// <summary>
        /// Sent as 16 bits in the read packet, and also sets the length every reply must have,
        /// ReadLength + 4, for all runs.
        /// </summary>
        public int ReadLength
        {
            get
            {
                return this.read_length;
            }
            set
            {
                this.read_length = value;
            }
        }

        /// <summary>
        /// Used by the parameter commands for the erase and verify range, and as the
        /// write_parameter target StartBlock * 0x800.
        /// </summary>
        public int StartBlock
        {
            get
            {
                return this.start_block;
            }
            set
            {
                this.start_block = value;
            }
        }

        /// <summary>
        /// Last block, inclusive, erased and verified by the parameter commands.
        /// </summary>
        public int EndBlock
        {
            get
            {
                return this.end_block;
            }
            set
            {
                this.end_block = value;
            }
        }

        /// <summary>
        /// The script run by start; it is parsed when start is called, so a change during a run
        /// does not affect that run.
        /// </summary>
        public string Cmd_sequence
        {
            get
            {
                return this.cmd_sequence;
            }
            set
            {
                this.cmd_sequence = value;
            }
        }

        /// <summary>
        /// Copied into sumire at each start before the HEX file is analyzed.
        /// </summary>
        public int Mode_type
        {
            get
            {
                return this.mode_type;
            }
            set
            {
                this.mode_type = value;
            }
        }

        /// <summary>
        /// With 0x800-byte blocks as write_parameter assumes, blocks 2 and 3 span 0x1000 to 0x1FFF,
        /// the target of the first write, and blocks 2 to 41 span 0x1000 to 0x14FFF, the target of
        /// the second. verify_data then compares image 0 to 0x14FFF at addresses 0 to 0x14FFF.
        /// </summary>
        private string self_programing_command =
    @"
            show_message(""Firmware update start."");
            check_connect();
            start();
            set_FSW(0,41);
            block_erase(2,3);
            write(""0000"", ""0FFF"", ""1000"");
            boot_swap();
            block_erase(2,41);
            write(""1000"",""14FFF"", ""1000"");
            verify_internal(0,41);
            end();
            verify_data(""0"",""14FFF"",""0"");
            show_message(""Firmware update success."");
        ";

        /// <summary>
        /// Run by read(); the read command's packet uses ReadAddress and ReadLength as they are
        /// when it is built.
        /// </summary>
        private string read_data_command =
    @"
            #check_connect();
            read();
        ";

        /// <summary>
        /// Run by write_parameter(): set_FSW is given 0 and 42 here, while the erase, write and
        /// verify steps use StartBlock and EndBlock.
        /// </summary>
        private string write_parameter_command =
    @"
            check_connect();
            start();
            set_FSW(0,42);
            block_erase_parameter();
            write_parameter();
            verify_internal_parameter();
            end();
        ";
    }
}
