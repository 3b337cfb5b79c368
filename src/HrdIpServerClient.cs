/*
 * Serves one TCP client of a line-based remote-control protocol, either as plain
 * newline-terminated text (v4) or as length-prefixed UTF-16 frames (v5), chosen by the version
 * given to the constructor. A caller reads a request with ReadLine or ReadLine_HRD5 and passes it
 * to ProcessCommand. ProcessCommand strips the context tag, hands get and set requests to handlers
 * that query or drive an IRadio, and writes one reply through Send in the same format. A request
 * may carry several tab-separated commands, and the reply joins their answers with tabs. The
 * keying flags carry state from one set request to the next.
 */
using System;

namespace IXVALIN
{
    public class HrdIpServerClient
    {
        private HrdIpServer.EmulateVersion _version;
        /// <summary>
        /// Characters trimmed from both ends of every received line and decoded frame, so CR, LF
        /// and CRLF endings all come out the same.
        /// </summary>
        private char[] trimNewLines = new char[] { '\n', '\r', '\n' };
        /// <summary>
        /// Braces that clients put around item names; they are trimmed before a name is looked up.
        /// </summary>
        private char[] trimBrackets = new char[] { '}', '{' };

        DateTime kyBufferExpectedFinish = DateTime.Now;
        /// <summary>
        /// Set when keyed text or a stop request ("@") arrives; a later clear request ("@$@")
        /// resets it and forces the keying reply to "1". Marked volatile, so reads see writes made
        /// on other threads.
        /// </summary>
        private volatile bool kyBufferStoppedNotfier = false;
        /// <summary>
        /// Set when keyed text is passed to the radio. The next TX button-select whose value is not
        /// read as true is answered OK without reaching the radio and clears it; a TX request read
        /// as true clears it first and goes through normally.
        /// </summary>
        private volatile bool kyKeyingStartedIgnoreTxSetOnce = false;

        public HrdIpServerClient(HrdIpServer.EmulateVersion version)
        {
            _version = version;
        }

        /// <summary>
        /// Read a line sent from the client.
        /// </summary>
        /// <param name="client">Connected socket</param>
        /// <returns></returns>
        public string ReadLine(System.Net.Sockets.TcpClient client, int maxLength)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            System.Net.Sockets.NetworkStream stream = client.GetStream();
            bool streamWorking = true;

            try
            {
                // Reads one byte at a time until the text ends in LF, the stream reports end (-1)
                // or the client disconnects, so one call never consumes bytes past the newline.
                // Example: the bytes "get id\r\n" return "get id".
                while (!sb.ToString().EndsWith("\n") & streamWorking && client.Connected)
                {
                    // The limit is checked before each read, so at most maxLength characters are
                    // taken and the rest of an over-long line is returned by the next call.
                    if (sb.Length >= maxLength)
                        return sb.ToString().Trim(trimNewLines);

                    try
                    {
                        int b = stream.ReadByte();
                        if (b > -1)
                        {
                            // Each byte becomes one char by a direct cast (values 0–255), with no
                            // multi-byte decoding.
                            sb.Append((char)b);
                        }
                        else
                            streamWorking = false;
                    }
                    catch (Exception e1)
                    {}
                }
            }
            catch (Exception e2)
            {}

            return sb.ToString().Trim(trimNewLines);
        }

        /// <summary>
        /// Read a line from a client in HRD5 protocol mode.
        /// </summary>
        /// <param name="client"></param>
        /// <returns></returns>
        public string ReadLine_HRD5(System.Net.Sockets.TcpClient client)
        {
            bool streamWorking = true;
            byte[] preamble = new byte[4];
            int len = 0;
            int got = 0;

            while (streamWorking && client.Connected)
            {
                try
                {
                    // Receive may return fewer than four bytes; anything but exactly four ends the
                    // read and the method returns an empty string.
                    got = client.Client.Receive(preamble, 4, System.Net.Sockets.SocketFlags.None);
                }
                catch (Exception ex)
                {
                    got = -1;
                }

                if (got == 4)
                {
                    // The prefix holds the whole frame size, itself included, in the machine's
                    // byte order, matching what GetBytes_HRD5 writes. Example: a total of 33
                    // leaves a 29-byte body.
                    int total = BitConverter.ToInt32(preamble, 0);
                    // A size below 4 cannot cover its own prefix, so the read stops and an empty
                    // string is returned.
                    if (total < 4)
                    {
                        streamWorking = false;
                        break;
                    }
                    len = total - 4;
                    using (System.IO.MemoryStream body = new System.IO.MemoryStream())
                    {
                        byte[] chunk = new byte[4096];
                        // Loops because one Receive can return only part of the body; each call
                        // asks for at most 4096 bytes and never more than what is still missing.
                        while (body.Length < len)
                        {
                            got = client.Client.Receive(chunk, 0, (int)Math.Min(chunk.Length, len - body.Length), System.Net.Sockets.SocketFlags.None);
                            // If Receive returns 0 before the body is complete, the partial body
                            // read so far is decoded as is.
                            if (got <= 0)
                                break;
                            body.Write(chunk, 0, got);
                        }
                        body.WriteByte(0);
                        // The body still starts with the 8 marker bytes and 4 zero bytes, which
                        // GetString_HRD5 skips.
                        return GetString_HRD5(body.ToArray());
                    }
                }

                streamWorking = false;
                break;
            }
            return "";
        }

        private bool Send(System.Net.Sockets.TcpClient client, string data)
        {
            // Picks the wire format from the emulated version; any other version value sends
            // nothing and returns false.
            switch (_version)
            {
                case HrdIpServer.EmulateVersion.v4:
                    return Send_HRD4(client, data);
                case HrdIpServer.EmulateVersion.v5:
                    return Send_HRD5(client, data);
            }
            return false;
        }

        private bool Send_HRD4(System.Net.Sockets.TcpClient client, string data)
        {
	        // v4 replies are one ASCII line ended by LF, and ASCII encoding turns characters
	        // outside 0–127 into '?'. Success means the socket accepted at least one byte.
	        return client.Client.Send(System.Text.Encoding.ASCII.GetBytes(data + "\n")) > 0;
        }

        private bool Send_HRD5(System.Net.Sockets.TcpClient client, string data)
        {
            // v5 replies go out as one frame built by GetBytes_HRD5; success means at least one
            // byte was sent.
            return client.Client.Send(GetBytes_HRD5(data)) > 0;
        }

        /// <summary>
        /// Escape spaces.  The HRD protocol uses a space as a delimiter between strings.  And spaces are required in titles of buttons, frequency bar names, etc. As such, this method is used to substitute spaces with the tilde character "~".
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string EscapeSpaces(string data)
        {
            // A tilde already in the text is left as is, so UnEscapeSpaces on the other side turns
            // it into a space.
            return data.Replace(" ", "~");
        }

        /// <summary>
        /// Unescape tildes and return spaces.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string UnEscapeSpaces(string data)
        {
            return data.Replace("~", " ");
        }

        /// <summary>
        /// Get size of buffer.
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public int GetLength_HRD5(byte[] buffer)
        {
            int length = 0;

            try
            {
                // Counts bytes from index 13 up to the first index i where bytes i-1, i and i+1
                // are all zero, the first run of three zero bytes. UTF-16 text of ASCII characters
                // has one zero per character, so that run appears only where the text ends and the
                // zero padding begins. Example: a body holding "get id" as 12 text bytes from
                // index 12 first meets the run at i = 24 and returns 11.
                for (int i = 0; i < buffer.Length; i++)
                {
                    if (i > 12)
                    {
                        if (i < buffer.Length - 1)
                        {
                            if (buffer[i] == 0)
                            {
                                if (buffer[i + 1] == 0)
                                {
                                    if (buffer[i - 1] == 0)
                                    {
                                        return length;
                                    }
                                }
                            }
                            length++;
                        }
                    }
                }
            }
            catch (Exception exCatch)
            { }

            return length;
        }

        /// <summary>
        /// Decipher the buffer into a string.
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public string GetString_HRD5(byte[] buffer)
        {
            try
            {
                int i3 = 0;
                // Takes len + 1 bytes starting at index 12, the first text byte once the 4-byte
                // size prefix has been removed; for the "get id" example in GetLength_HRD5 that is
                // 12 bytes, exactly the text.
                int len = GetLength_HRD5(buffer);
                byte[] resultBuffer = new byte[len + 1];

                for (int i = 0; i < buffer.Length; i++)
                {
                    if (i > 11)
                    {
                        if (i3 <= len)
                        {
                            resultBuffer[i3] = buffer[i];
                            i3++;
                        }
                    }
                }

                // UnicodeEncoding with default settings reads UTF-16 little-endian, matching
                // GetBytes_HRD5; whitespace and line breaks at either end are trimmed afterwards.
                System.Text.UnicodeEncoding enc = new System.Text.UnicodeEncoding();
                return enc.GetString(resultBuffer, 0, resultBuffer.Length).Trim().Trim(trimNewLines);
            }
            catch (Exception)
            {
                // Any failure yields an empty string, which ProcessCommand would answer with
                // UNKNOWN.
                return "";
            }
        }

        /// <summary>
        /// Pack data into a HRD5 style buffer.
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public byte[] GetBytes_HRD5(string command)
        {
            try
            {
                System.Text.UnicodeEncoding enc = new System.Text.UnicodeEncoding();
                byte[] output = new byte[enc.GetByteCount(command)];
			    output = enc.GetBytes(command);
			    int j = 0;
                // The frame is 16 header bytes, the text and 5 zero bytes: 4 size bytes, an 8-byte
                // marker, 4 zero bytes, the UTF-16 text, then padding that forms the three-zero
                // run GetLength_HRD5 looks for. Example: "OK" is 4 bytes, so mlen is 25 and the
                // text occupies indices 16–19.
                int mlen = 15 + enc.GetByteCount(command) + 6;
			    byte[] buffer = new byte[mlen];
                // The size prefix counts the whole frame including itself, as ReadLine_HRD5
                // expects when it subtracts 4.
                byte[] preAmble = BitConverter.GetBytes(mlen);
                Array.Copy(preAmble, 0, buffer, 0, 4);
                buffer[4] = 0xCD;
			    buffer[5] = 0xAB;
                buffer[6] = 0x34;
                buffer[7] = 0x12;
			    buffer[8] = 0x34;
                buffer[9] = 0x12;
			    buffer[10] = 0xCD;
                buffer[11] = 0xAB;
                // emulate the messed up length that HRD5 generates
                buffer[12] = 0x00;
                buffer[13] = 0x00;
                buffer[14] = 0x00;
                buffer[15] = 0x00;
                // Copies the text starting at index 16; the trailing bytes stay zero from the
                // array allocation.
                for (int i = 0; i < buffer.Length; i++)
                {
                    if (i > 15)
                    {
                        if (j < output.Length)
                        {
                            buffer[i] = output[j];
                            j++;
                        }
                    }
                }
                return buffer;
            }
            catch (Exception excp)
            { }
            // An encoding failure returns an empty array, so Send_HRD5 sends nothing and reports
            // false.
            return new byte[0];
        }
        
        public void ProcessCommand (IRadio radio, System.Net.Sockets.TcpClient client, int context, string data, out string message)
        {
            message = "";
            // Removes every "[context] " tag, so "[1] get id" with context 1 becomes "get id"; a
            // tag with another number stays, and the text then fails the verb test.
            data = data.Replace("[" + context.ToString() + "] ", "");
            // Verbs are matched case-insensitively, and every request gets exactly one reply,
            // "UNKNOWN" when it is neither get nor set. Only set button-select fills message.
            if (data.ToLower().StartsWith("get "))
            {
                Send(client, ProcessGetCommand(radio, client, data, out message));
            }
            else if (data.ToLower().StartsWith("set "))
            {
                Send(client, ProcessSetCommand(radio, client, data, out message));
            }
            else
            {
                Send(client, "UNKNOWN");
            }
        }

        private string ProcessGetCommand(IRadio _radio, System.Net.Sockets.TcpClient client, string command, out string message)
        {
            message = "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int c = 0;
            // Each tab-separated item is answered in turn, and the answers are joined with tabs in
            // the same order, so a client can batch several queries.
            string[] items = command.Split('\t');
            string item = "";
            int max = 0;

            foreach (string i in items)
            {
                if (c > 0)
                {
                    sb.Append("\t");
                }
                // Tests are prefix matches on the lower-cased item, while names are cut from the
                // original text so their case is kept. Order matters where one command is a prefix
                // of another: "get radios" is tested before "get radio".
                if (i.ToLower().StartsWith("get id"))
                {   // HRD requested our radio ID
                    sb.Append("RCForb");
                }
                else if (i.ToLower().StartsWith("get version"))
                {   // HRD requested our radio version
                    sb.Append(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
                }
                else if (i.ToLower().StartsWith("get context"))
                {   // HRD requested our context
                    sb.Append("1");
                }
                else if (i.ToLower().StartsWith("get radios"))
                {   // HRD requested our list of radios with context
                    sb.Append("1:" + _radio.GetRadio());
                }
                else if (i.ToLower().StartsWith("get radio"))
                {   // HRD requested our name of our radio
                    sb.Append(_radio.GetRadio());
                }
                else if (i.ToLower().StartsWith("get buttons"))
                {   // HRD requested our lists of buttons
                    sb.Append(_radio.GetButtons());
                }
                else if (i.ToLower().StartsWith("get dropdowns"))
                {   // HRD requested our lists of dropdowns
                    sb.Append(_radio.GetDropdowns());
                }
                else if (i.ToLower().StartsWith("get sliders"))
                {   // HRD requested our lists of frequency bars
                    sb.Append(_radio.GetSliders());
                }
                else if (i.ToLower().StartsWith("get frequency"))
                {   // HRD requested our first frequency
                    // Trim('0') strips zeros from both ends, so an empty or all-zero frequency
                    // such as "0000" is reported as "1000", while "7074000" is passed through
                    // unchanged.
                    if (_radio.GetFrequency().Trim('0').Length > 0)
                        sb.Append(_radio.GetFrequency());
                    else
                        sb.Append("1000");
                }
                else if (i.ToLower().StartsWith("get frequencies"))
                {   // HRD requested both frequencies
                    if (_radio.GetFrequencyB().Trim('0').Length > 0)
                        sb.Append(_radio.GetFrequency() + "-" + _radio.GetFrequencyB());
                    else if (_radio.GetFrequency().Trim('0').Length > 0)
                        sb.Append(_radio.GetFrequency() + "-0");
                    else
                        sb.Append("0-0");
                }
                else if (i.ToLower().StartsWith("get vfo-count"))
                {   // HRD requested our VFO count
                    // Two VFOs are reported only when the second frequency has a non-zero digit;
                    // otherwise the count is 1.
                    if (_radio.GetFrequencyB().Trim('0').Length > 0)
                        sb.Append("2");
                    else if (_radio.GetFrequency().Trim('0').Length > 0)
                        sb.Append("1");
                    else
                        sb.Append("1");
                }
                else if (i.ToLower().StartsWith("get smeter-main"))
                {   // HRD requested our S Meter
                    sb.Append(_radio.GetSmeter());
                }
                else if (i.ToLower().StartsWith("get smeter-sub"))
                {	// HRD requested our S Meter
                    sb.Append(_radio.GetSmeterB());
                }
                else if (i.ToLower().StartsWith("get button-select "))
                {   // HRD requested the state of a button
                    System.Console.WriteLine("GetButton: " + UnEscapeSpaces(i.Substring("get button-select ".Length)) + " -> " + i);
                    // Tildes in the requested name are turned back into spaces before the lookup.
                    sb.Append(_radio.GetButton(UnEscapeSpaces(i.Substring("get button-select ".Length))));
                }
                else if (i.ToLower().StartsWith("get dropdown-text "))
                {	// HRD requested the text of a drop down
                    // The reply is "name: value" with braces stripped and tildes turned into
                    // spaces; for example, "get dropdown-text {Mode}" gives "Mode: " followed by
                    // the radio's current value.
                    sb.Append(UnEscapeSpaces(i.Substring("get dropdown-text ".Length).Trim(trimBrackets)) + ": " + _radio.GetDropdown(UnEscapeSpaces(i.Substring("get dropdown-text ".Length).Trim(trimBrackets))));
                }
                else if (i.ToLower().StartsWith("get dropdown-list "))
                {	// HRD requested the list of items within a drop down
                    sb.Append(_radio.GetList(UnEscapeSpaces(i.Substring("get dropdown-list ".Length).Trim(trimBrackets))));
                }
                else if (i.ToLower().StartsWith("get slider-pos "))
                {	// HRD requested the positions of the slider
                    // Skips the command, the radio's name and one separator, then strips braces.
                    // Example: with radio name "Rig", "get slider-pos Rig {RF~Power}" gives max 19
                    // and item "RF Power", answered as the value twice, comma-separated; a shorter
                    // line answers "0,0".
                    max = ("get slider-pos ".Length + _radio.GetRadio().Length + 1);
                    if (i.Length >= max)
                    {
                        item = UnEscapeSpaces(i.Substring(max).Trim(trimBrackets));
                        sb.Append(_radio.GetSlider(item) + "," + _radio.GetSlider(item));
                    }
                    else
                        sb.Append("0,0");
                }
                else if (i.ToLower().StartsWith("get slider-range "))
                {	// HRD requested the range of values within a slider
                    // Same offset rule as slider-pos, with a 17-character command; a line that is
                    // too short answers "0,1,0".
                    max = ("get slider-range ".Length + _radio.GetRadio().Length + 1);
                    if (i.Length >= max)
                    {
                        item = UnEscapeSpaces(i.Substring(max).Trim(trimBrackets));
                        sb.Append(_radio.GetRange(item));
                    }
                    else
                        sb.Append("0,1,0");
                }
                else if (i.ToLower().StartsWith("get logbookupdates"))
                {	// Do some cleanup
                    // Answered with a constant "0" without asking the radio.
                    sb.Append("0");
                }
                else if (i.ToLower().StartsWith("get user-active"))
                {	// Do some cleanup
                    sb.Append("0");
                }
                else
                {
                    // Unrecognised items still fill their slot, so the answers stay aligned with
                    // the request.
                    sb.Append("UNKNOWN");
                }
                c++;
            }
            
            // TrimEnd drops tabs left at the end when the last answers are empty.
            return sb.ToString().TrimEnd('\t');
        }

        private string ProcessSetCommand(IRadio _radio, System.Net.Sockets.TcpClient client, string command, out string message)
        {
            message = "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int c = 0;
            string[] items = command.Split('\t');
            string[] parts;

            foreach (string i in items)
            {
	            if ( c > 0 )
                {
                    sb.Append("\t");
            	}
                if ( i.ToLower().StartsWith("set frequency-hz ") )
                {	// HRD requested to tune the first VFO
                    // 17 is the length of "set frequency-hz ", and the first space-separated token
                    // is the frequency. Tuning happens only for a valid value that differs from
                    // the current one; otherwise nothing is added for this item. For example,
                    // setting "7074000" while already on "7074000" leaves an empty slot.
                    parts = i.Substring(17).Trim().TrimEnd('\r').TrimEnd('\n').TrimEnd('\t').Split(' ');
                    if (Radio.isValidFreq(parts[0]) && _radio.GetFrequency() != parts[0])
                        sb.Append(ProcessSetFrequencyCommand(_radio, client, i));
                }
                else if (i.ToLower().StartsWith("set frequencies-hz "))
                {	// HRD requested to tune both VFOs
                    // 19 is the length of "set frequencies-hz "; tokens 0 and 1 are the two VFO
                    // frequencies.
                    parts = i.Substring(19).Trim().TrimEnd('\r').TrimEnd('\n').TrimEnd('\t').Split(' ');
                    if (Radio.isValidFreq(parts[0]) && _radio.GetFrequency() != parts[0])
                    {
                        // Rebuilt as a "set frequency-hz " command because the frequency setters
                        // strip that prefix.
                        sb.Append(ProcessSetFrequencyCommand(_radio, client, "set frequency-hz " + parts[0]));
                    }

                    if (Radio.isValidFreq(parts[1]) && _radio.GetFrequencyB() != parts[1])
                    {
                        // The second VFO is tuned only when the radio already reports a non-zero
                        // second frequency.
                        if (_radio.GetFrequencyB().Trim('0').Length > 0)
                            sb.Append(ProcessSetFrequencyBCommand(_radio, client, "set frequency-hz " + parts[1]));
                    }
                }
                else if (i.ToLower().StartsWith("set button-select "))
                {   // HRD requested to set a button
                    // If several button-select items share one request, message keeps the last
                    // one.
                    message = i; // passback to main thread
                    sb.Append(ProcessSetButtonCommand(_radio, client, i));
                }
                else if (i.ToLower().StartsWith("set dropdown "))
                {	// HRD requested to set a drop down
                    sb.Append(ProcessSetDropdownCommand(_radio, client, i));
                }
                else if (i.ToLower().StartsWith("set slider-pos "))
                {   // HRD requested to set a frequency bar
                    sb.Append(ProcessSetSliderCommand(_radio, client, i));
                }
                else if (i.ToLower().StartsWith("set ky-command "))
                {	// HRD requested to send a message to the radio
                    sb.Append(ProcessSetKyCommand(_radio, client, i));
                }
                else if (i.ToLower().StartsWith("set block"))
                {   // Do some cleanup
                    // These and any other unrecognised set items are acknowledged with "OK"
                    // without acting on the radio.
                    sb.Append("OK");
                }
                else if (i.ToLower().StartsWith("set unblock"))
                {	// Do some cleanup
                    sb.Append("OK");
                }
                else if (i.ToLower().StartsWith("set password "))
                {   // HRD set password
                    sb.Append("OK");
                }
                else
                {
                    sb.Append("OK");
                }
                c++;
            }
            return sb.ToString().TrimEnd('\t');
        }

        private string ProcessSetKyCommand(IRadio _radio, System.Net.Sockets.TcpClient client, string data)
        {
            int pttState = 0;
            // Expects the form "set ky-command {text} state". The number after the first '}' is
            // the key state, and the text between the first '{' and that '}' is the payload.
            // Example: "set ky-command {CQ} 0" queues "CQ" and replies "1". Without a '}', the
            // state stays 0 and the reply is "1".
            string[] parts = data.Split('}');
            if (parts.Length > 1)
            {
                pttState = Numeric.ToInt(parts[1].Trim());

                int i = data.IndexOf('{') + 1;
                int j = data.IndexOf('}');
                int k = j - i;
                // Requires a '{' before a non-empty payload; otherwise only the state is used for
                // the reply.
                if ((i > 0) && (j > 0) && (k > 0) && k < data.Length)
                {
                    data = data.Substring(i, k);
                    if (data == "@")
                    {   // ky request to stop code transmission
                        kyBufferStoppedNotfier = true;
                        // The Stop button is pressed only if the radio defines one.
                        if (_radio.RadioState.HasButton("Stop"))
                            _radio.SetButton("Stop", "1");
                    }
                    else if (data == "@$@")
                    {   // ky requests to clear the buffer of our radio software
                        // The clear acts only after keyed text or a stop, and then forces the
                        // reply to "1" whatever state was sent.
                        if (kyBufferStoppedNotfier)
                        {
                            kyBufferStoppedNotfier = false;
                            pttState = 0;
                        }
                    }
                    else
                    {   // string of characters for CW mode
                        kyBufferStoppedNotfier = true;
                        kyKeyingStartedIgnoreTxSetOnce = true;

                        // The text reaches the radio only through a message named "CW"; without
                        // it, the flags are still set.
                        if (_radio.RadioState.HasMessage("CW"))
                            _radio.SetMessage("CW", data);
                    }
                }
            }

            // The reply is "0" for a positive state and "1" otherwise.
            return (pttState > 0) ? "0" : "1";
        }

        private string ProcessSetFrequencyCommand(IRadio _radio, System.Net.Sockets.TcpClient client, string data)
        {
            // The caller passes the whole command. The rest after the prefix goes to the radio
            // unchanged, and "OK" comes back only when the radio accepts it.
            data = data.Substring("set frequency-hz ".Length);
            if (data.Length > 0)
            {
                if (_radio.SetFrequency(data))
                    return "OK";
            }
            return "FAIL";
        }

        private string ProcessSetFrequencyBCommand(IRadio _radio, System.Net.Sockets.TcpClient client, string data)
        {
            // Same as ProcessSetFrequencyCommand but drives the second VFO; callers build the
            // command with the "set frequency-hz " prefix.
            data = data.Substring("set frequency-hz ".Length);
            if (data.Length > 0)
            {
                if (_radio.SetFrequencyB(data))
                    return "OK";
            }

            return "FAIL";
        }

        private string ProcessSetButtonCommand(IRadio _radio, System.Net.Sockets.TcpClient client, string data)
        {
            data = data.Substring("set button-select ".Length);
            if (data.Length > 0)
            {
                // Expects "name value" with tildes in the name standing for spaces, e.g. "set
                // button-select Noise~Blanker 1"; fewer than two tokens answers "FAIL".
                string[] parts = data.Split(' ');
                if (parts.Length > 1)
                {
                    string realName = "";
                    if (GetButtonNameFromLowerString(_radio, UnEscapeSpaces(parts[0]), out realName))
                    {
                        if (realName == "TX" && Numeric.ToBool(parts[1]))
                            kyKeyingStartedIgnoreTxSetOnce = false;

                        // With the flag set, a TX request not read as true is reported OK without
                        // reaching the radio, and the flag is cleared so only one request is
                        // skipped.
                        if (realName == "TX" && kyKeyingStartedIgnoreTxSetOnce)
                        {   // TX has been keyed, prevent a double key from occurring!
                            kyKeyingStartedIgnoreTxSetOnce = false;
                            return "OK";
                        }

                        // The radio's result is turned into text and read by Numeric.ToBool; a
                        // false result answers "FAIL".
                        if (Numeric.ToBool(_radio.SetButton(realName, parts[1]).ToString()))
                            return "OK";
                    }
                    else
                    {   // We don't use this button, so lie to HRD and say it's done
                        return "OK";
                    }
                }
            }
            return "FAIL";
        }

        private string ProcessSetDropdownCommand(IRadio _radio, System.Net.Sockets.TcpClient client, string data)
        {
            data = data.Substring("set dropdown ".Length);
            if (data.Length > 0)
            {
                // Expects "name value"; both have tildes turned back into spaces, and the name is
                // matched case-insensitively against the radio's dropdown list.
                string[] parts = data.Split(' ');
                if (parts.Length > 1)
                {
                    string realName = "";
                    if (GetDropdownNameFromLowerString(_radio, UnEscapeSpaces(parts[0]), out realName))
                    {
                        if (_radio.SetDropdown(realName, UnEscapeSpaces(parts[1])))
                            return "OK";
                    }
                    else
                    {   // We don't use this button, so lie to HRD and say it's done
                        return "OK";
                    }
                }
            }
            return "FAIL";
        }

        private string ProcessSetSliderCommand(IRadio _radio, System.Net.Sockets.TcpClient client, string data)
        {
            data = data.Substring("set slider-pos ".Length);
            if (data.Length > 0)
            {
                // Expects three tokens. The first is not used, the second is the slider name and
                // the third is the value, which is echoed back instead of "OK". Example: "set
                // slider-pos Rig RF~Power 50" sets "RF Power" to 50 and answers "50".
                string[] parts = data.Split(' ');
                if (parts.Length > 2)
                {
                    string realName = "";
                    if (GetSliderNameFromLowerString(_radio, UnEscapeSpaces(parts[1]), out realName))
                    {
                        if (_radio.SetSlider(realName, parts[2]))
                            return parts[2];
                    }
                    else
                    {   // We don't use this button, so lie to HRD and say it's done
                        return parts[2]; // RF Power has a hard time determining max power if we lie and say it's max of all command so instead use the current
                    }
                }
            }
            return "FAIL";
        }

        /// <summary>
        /// Find the real name of an item, ignoring case.
        /// </summary>
        /// <param name="radio"></param>
        /// <param name="item"></param>
        /// <param name="realName"></param>
        /// <returns></returns>
        private bool GetButtonNameFromLowerString(IRadio radio, string item, out string realName)
        {
            realName = "";
            // The list is fetched from the radio on every call and split as comma-separated
            // values. The first name equal to item, ignoring case, wins and is returned with the
            // radio's own casing, e.g. "tx" finds "TX".
            foreach (string b in CommaSeparatedValues.Split(radio.GetButtons()))
            {
                if (b.ToLower() == item.ToLower())
                {
                    realName = b;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same case-insensitive lookup over the radio's dropdown names.
        /// </summary>
        private bool GetDropdownNameFromLowerString(IRadio radio, string item, out string realName)
        {
            realName = "";
            foreach (string b in CommaSeparatedValues.Split(radio.GetDropdowns()))
            {
                if (b.ToLower() == item.ToLower())
                {
                    realName = b;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same case-insensitive lookup over the radio's slider names.
        /// </summary>
        private bool GetSliderNameFromLowerString(IRadio radio, string item, out string realName)
        {
            realName = "";
            foreach (string b in CommaSeparatedValues.Split(radio.GetSliders()))
            {
                if (b.ToLower() == item.ToLower())
                {
                    realName = b;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same case-insensitive lookup over the radio's message names.
        /// </summary>
        private bool GetMessageNameFromLowerString(IRadio radio, string item, out string realName)
        {
            realName = "";
            foreach (string b in CommaSeparatedValues.Split(radio.GetMessages()))
            {
                if (b.ToLower() == item.ToLower())
                {
                    realName = b;
                    return true;
                }
            }
            return false;
        }
    }
}
