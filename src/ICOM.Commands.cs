/*
 * Builds command frames for the radio from fixed byte templates, sends them over com and pulls
 * values out of the raw byte replies. Before sending, SetAddress writes CiVAddress into index 2 of
 * every frame. Switches on RadioModel pick model-specific frames in AIModeOn and
 * ReadRepeaterOffset. Several readers turn chosen reply bytes into two-digit hex strings and hand
 * them to Numeric.ToInt, and a 0xFA byte in a reply is treated as a refusal. Problems are reported
 * through RadioState.FlagInfo; the frequency limits then fall back to fixed defaults, and the
 * repeater offset falls back to 0.
 */
using System;
using System.Threading;
using System.Linq;

namespace IXVALIN
{
    public partial class ICOM : IDisposable
    {
        #region Methods

        #region Private Methods

        /// <summary>
        /// Sends one model-specific settings frame, and for three model groups a second one. Models
        /// with no case in the first switch return before anything is sent. Models that have a
        /// first frame but no case in the second switch stop after one exchange.
        /// </summary>
        private void AIModeOn()
        {
            byte[] resp;
            // The arrays are built fresh on each call, so SetAddress writing into them leaves the
            // shared Commands templates alone. Frames are nine or ten bytes depending on the
            // model.
            switch (RadioModel)
            {
                case Model.Icom7000:
                    resp = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x00, 0x92, 0x01, 0xFD };
                    break;

                case Model.Icom7100:
                    resp = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x00, 0x95, 0x01, 0xFD };
                    break;

                case Model.Icom7300:
                    resp = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x00, 0x71, 0x01, 0xFD };
                    break;

                case Model.Icom7200:
                    resp = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x03, 0x48, 0x01, 0xFD };
                    break;
                case Model.Icom746Pro:
                    resp = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x36, 0x01, 0xFD };
                    break;
                case Model.Icom756ProII:
                // Icom756ProII and Icom756ProIII share one frame through the stacked case labels.
                case Model.Icom756ProIII:
                    resp = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x42, 0x01, 0xFD };
                    break;
                case Model.Icom7600:
                    resp = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x00, 0x97, 0x01, 0xFD };
                    break;
                case Model.Icom7610:
                    resp = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x01, 0x12, 0x01, 0xFD };
                    break;
                case Model.Icom7410:
                    resp = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x36, 0x01, 0xFD };
                    break;
                case Model.Icom9100:
                    resp = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x00, 0x58, 0x01, 0xFD };
                    break;
                case Model.Icom9700:
                    resp = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x01, 0x27, 0x01, 0xFD };
                    break;
                case Model.Icom7800:
                    resp = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x01, 0x01, 0x01, 0xFD };
                    break;
                case Model.Icom7850:
                    resp = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x01, 0x55, 0x01, 0xFD };
                    break;
                // Any other model, including ones defined in Model such as Icom7700, returns
                // without sending.
                default:
                    return;
            }
            // The expected read length is the frame length plus six: 10 + 6 = 16 bytes for the
            // ten-byte frames and 15 for the nine-byte ones.
            byte[] test = com.SendAndRead(this.SetAddress(resp), resp.Length + 6, this.myWait);
            byte[] resp1;
            // Only Icom746Pro, the two 756Pro variants and Icom7410 reach the second send; every
            // other model returns here after the first exchange.
            switch (RadioModel)
            {
                case Model.Icom746Pro:
                    resp1 = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x37, 0x00, 0xFD };
                    break;
                case Model.Icom756ProII:
                case Model.Icom756ProIII:
                    resp1 = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x43, 0x00, 0xFD };
                    break;
                case Model.Icom7410:
                    resp1 = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x37, 0x00, 0xFD };
                    break;
                default:
                    return;
            }
            test = com.SendAndRead(this.SetAddress(resp1), resp1.Length + 6, this.myWait);
        }
        /// <summary>
        /// Asks the radio for its band edges and sets minFreq and maxFreq from the reply. It falls
        /// back to 30000 and 470000000, with a FlagInfo message, when the reply holds a 0xFA byte
        /// or matches neither known layout. The request reads 0x17 (23) bytes and uses a fixed 1000
        /// wait instead of myWait.
        /// </summary>
        private void GetFrequencyLimits()
        {
            com.ReadAllBytes();
            byte[] resp = com.SendAndRead(this.SetAddress(Commands.getBandEdges), 0x17, 1000);
            // A 0xFA at any position sends the method to the defaults, and the layout checks below
            // are then skipped.
            for (int i = 0; i < resp.Length; i++)
            {
                if (resp[i] == 0xFA)
                {
                    minFreq = 30000;
                    maxFreq = 470000000;
                    RadioState.FlagInfo("Unable to determine radios frequency limits. Defaulting to .3 Mhz to 470 Mhz");
                    return;
                }

            }
            // First layout: a 0x2D separator at 0x10 and 0xFD at 0x16. Each limit spans five
            // bytes: 0x0B–0x0F for the lower limit and 0x11–0x15 for the upper.
            if ((resp[0x10] == 0x2D) && (resp[0x16] == 0xFD))
            {
                string m="";
                // Bytes are appended from the highest index down, each as two hex characters, so
                // the last byte received leads the string. Example: 0x0B..0x0F = 00 00 03 00 01
                // gives "01"+"00"+"03"+"00"+"00" = "0100030000", which is then handed to
                // Numeric.ToInt.
                for (int i = 0x0F; i > 0x0A; i--)
                {
                    m += resp[i].ToString("X2");
                }
                this.minFreq = Numeric.ToInt(m);
                m = "";
                // The upper limit is reversed the same way: i runs from 0x15 down to 0x11 and
                // stops before the separator at 0x10.
                for (int i = 0x15; i > 0x10; i--)
                {
                    m += resp[i].ToString("X2");
                }
                this.maxFreq = Numeric.ToInt(m);
            }
            else
            {
                // Second layout, one byte shorter per limit: separator at 0x0F and 0xFD at index
                // 20. The lower limit comes from indexes 14 down to 11, so each limit gives eight
                // hex digits instead of ten.
                if ((resp[0x0F] == 0x2D) && (resp[20] == 0xFD))
                {
                    string m = "";
                    for (int i = 14; i > 10; i--)
                    {
                        m += resp[i].ToString("X2");
                    }
                    this.minFreq = Numeric.ToInt(m);
                    m = "";
                    // The bound of 15 keeps the separator at 0x0F out, so the upper limit uses
                    // indexes 19, 18, 17 and 16 in that order.
                    for (int i = 0x13; i > 15; i--)
                    {
                        m += resp[i].ToString("X2");
                    }
                    this.maxFreq = Numeric.ToInt(m);
                }
                else
                {
                    // Reached when neither separator/terminator pair matches, for example a reply
                    // laid out differently from both forms above.
                    minFreq = 30000;
                    maxFreq = 470000000;
                    RadioState.FlagInfo("Error reading frequency limits. Defaulting to .3 Mhz to 470 Mhz");
                }
            }
        }
        /// <summary>
        /// Packs a string of decimal digits two to a byte, with the first digit of each pair in the
        /// high nibble. An odd-length string returns an empty array instead of being padded, and an
        /// empty string also gives an empty array. Each character goes through byte.Parse, so a
        /// non-digit character throws FormatException.
        /// </summary>
        private byte[] StringToBCD(string str)
        {
            if ((str.Length % 2) != 0)
            {
                return new byte[0];
            }
            char[] chArray = str.ToCharArray();
            int num = chArray.Length / 2;
            var result = new byte[num];
            for (int i = 0; i < num; i++)
            {
                byte num3 = byte.Parse(chArray[2 * i].ToString());
                byte num4 = byte.Parse(chArray[(2 * i) + 1].ToString());
                // For "1450", i = 0 gives (1 << 4) | 4 = 0x14 and i = 1 gives (5 << 4) | 0 = 0x50,
                // so the result is {0x14, 0x50}.
                result[i] = (byte)((byte)(num3 << 4) | num4);
            }
            return result;
        }
        /// <summary>
        /// Unlike mySend, this does not call SetAddress, so callers must pass a frame that already
        /// carries the address. With no com object it returns a one-byte array holding 0 instead of
        /// null, so callers get a non-null result either way.
        /// </summary>
        private byte[] mySendAndReceive(byte[] command, int length)
        {
            if (com != null)
                return com.SendAndRead(command, length,this.myWait);

            return new byte[1];
        }
        /// <summary>
        /// Sends without reading a reply. A non-empty controlname must be present in Controls, or
        /// the frame is dropped silently; the default empty name skips that check. Nothing is sent,
        /// and there is no pause, while isRunning is false.
        /// </summary>
        private void mySend(byte[] data, string controlname = "")
        {
            if ((controlname != "") && (Controls.Contains(controlname) == false))
                return;
            if (isRunning)
            {
                // Holding _sendPollLock keeps this write from interleaving with any other code
                // that takes the same lock around its own traffic on com.
                lock (_sendPollLock)
                {
                    // Send exceptions are swallowed here, so the caller gets no sign that the
                    // frame did not go out.
                    try
                    {
                        if ((com != null) && com.IsOpen)
                            com.Send(this.SetAddress(data));
                    }
                    catch
                    {
                    }
                }
                // The pause runs after the lock is released and scales with line speed. 2400 baud
                // or less waits 200 ms, up to 4800 waits 100 ms, and anything faster, such as
                // 9600, waits 50 ms. It also runs when the port was not open and nothing was sent.
                if (com.BaudRate <= 2400)
                    System.Threading.Thread.Sleep(200);
                else if (com.BaudRate <= 4800)
                    System.Threading.Thread.Sleep(100);
                else
                    System.Threading.Thread.Sleep(50);
            }
        }
        /// <summary>
        /// Returns true when a reply counts as failed: data is null, or any byte equals 0xFA. Each
        /// failure posts a FlagInfo message naming _command, and for "TX" the message points to a
        /// different setup step. Returns false only for a non-null reply with no 0xFA byte, which
        /// includes an empty array.
        /// </summary>
        private bool LookForNoGood(byte[] data, string _command)
        {
            if (data != null)
            {
                // The scan covers the whole buffer, so a 0xFA anywhere, whether in an echoed frame
                // or as a data value, counts as a refusal. The first one found ends the scan.
                for (int i = 0; i < data.Length; i++)
                {
                    if (data[i] == 0xFA)
                    {
                        if (_command != "TX")
                            RadioState.FlagInfo("Command Ignored by Radio-->>" + _command + "  Remove control through Security Manager");
                        else
                            RadioState.FlagInfo("Command Ignored by Radio-->>" + _command + "Setup Serial PTT or VOX PTT");
                        return true;
                    }
                }
                return false;
            }
            RadioState.FlagInfo("Read Null from Radio on Command -->>" + _command);
            return true;
        }
        /// <summary>
        /// Writes CiVAddress into index 2 of the given array and returns that same array. When a
        /// static Commands template is passed in, the template itself changes and keeps that
        /// address until the next call. The array needs at least three elements.
        /// </summary>
        private byte[] SetAddress(byte[] _orignal)
        {
            _orignal[2] = this.CiVAddress;
            return _orignal;
        }
        #endregion

        #region get

        /// <summary>
        /// Returns a repeater offset for freq. For listed models it sends a model- and
        /// band-specific query and parses three reply bytes; for other models it returns a fixed
        /// value per band without asking the radio. All band tests use strict bounds, so exactly
        /// 29000000 or 29700000 matches no band.
        /// </summary>
        private int ReadRepeaterOffset(int freq)
        {
            byte[] dummyBuff = null;
            // Depth is the index of the last of the three offset bytes. It is 17 for the models
            // whose queries read 20 bytes (except 746Pro on 2 m) and 19 for the others.
            Int32 Depth = 0;

            // For a listed model whose band tests all fail, dummyBuff stays null, and the parse
            // below throws; the catch then turns that into 0.
            switch (RadioModel)
            {
                case Model.Icom756ProII:
                case Model.Icom756ProIII:
                    Depth = 17;

                    if (freq > 29000000 && freq < 29700000)
                    {
                        dummyBuff = com.SendAndRead(this.SetAddress(Commands.getHFOffset756Pro), 20, myWait);

                    }
                    else if (freq > 50000000 && freq < 54000000)
                    {
                        dummyBuff = com.SendAndRead(this.SetAddress(Commands.get6MtrOffset756Pro), 20, myWait);
                    }
                    break;
                // Icom7000 is the only model here whose 2 m and 420000000–450000000 offsets are
                // queried from the radio.
                case Model.Icom7000:
                    Depth = 19;
                    if (freq > 29000000 && freq < 29700000)
                    {
                        dummyBuff = com.SendAndRead(this.SetAddress(Commands.getHFOffset7000), 22, myWait);

                    }
                    else if (freq > 50000000 && freq < 54000000)
                    {
                        dummyBuff = com.SendAndRead(this.SetAddress(Commands.get6MtrOffset7000), 22, myWait);
                    }
                    else if (freq > 144000000 && freq < 148000000)
                    {
                        dummyBuff = com.SendAndRead(this.SetAddress(Commands.get2MtrOffset7000), 22, myWait);
                    }
                    else if (freq > 420000000 && freq < 450000000)
                    {
                        dummyBuff = com.SendAndRead(this.SetAddress(Commands.get440Offset7000), 22, myWait);
                    }
                    break;
                // Icom746Pro keeps Depth 17 for all three bands, including 2 m, where 22 bytes are
                // requested.
                case Model.Icom746Pro:
                    Depth = 17;
                    if (freq > 29000000 && freq < 29700000)
                    {
                        dummyBuff = com.SendAndRead(this.SetAddress(Commands.getHFOffset746Pro), 20, myWait);

                    }
                    else if (freq > 50000000 && freq < 54000000)
                    {
                        dummyBuff = com.SendAndRead(this.SetAddress(Commands.get6MtrOffset746Pro), 20, myWait);
                    }
                    else if (freq > 144000000 && freq < 148000000)
                    {
                        dummyBuff = com.SendAndRead(this.SetAddress(Commands.get2MtrOffset746Pro), 22, myWait);
                    }
                    break;
                // Icom7700 and Icom7800 share one case, and so use the same query frames and
                // Depth.
                case Model.Icom7700:
                case Model.Icom7800:
                    Depth = 19;
                    if (freq > 29000000 && freq < 29700000)
                    {
                        dummyBuff = com.SendAndRead(this.SetAddress(Commands.getHFOffset7700), 22, myWait);

                    }
                    else if (freq > 50000000 && freq < 54000000)
                    {
                        dummyBuff = com.SendAndRead(this.SetAddress(Commands.get6MtrOffset7700), 22, myWait);
                    }
                    break;

                case Model.Icom7600:
                    Depth = 19;
                    if (freq > 29000000 && freq < 29700000)
                    {
                        dummyBuff = com.SendAndRead(this.SetAddress(Commands.getHFOffset7600), 22, myWait);

                    }
                    else if (freq > 50000000 && freq < 54000000)
                    {
                        dummyBuff = com.SendAndRead(this.SetAddress(Commands.get6MtrOffset7600), 22, myWait);
                    }
                    break;
                case Model.Icom7610:
                    Depth = 19;
                    if (freq > 29000000 && freq < 29700000)
                    {
                        dummyBuff = com.SendAndRead(this.SetAddress(Commands.getHFOffset7610), 22, myWait);

                    }
                    else if (freq > 50000000 && freq < 54000000)
                    {
                        dummyBuff = com.SendAndRead(this.SetAddress(Commands.get6MtrOffset7610), 22, myWait);
                    }
                    break;
                case Model.Icom7410:
                    Depth = 19;
                    if (freq > 29000000 && freq < 29700000)
                    {
                        dummyBuff = com.SendAndRead(this.SetAddress(Commands.getHFOffset7410), 22, myWait);

                    }
                    else if (freq > 50000000 && freq < 54000000)
                    {
                        dummyBuff = com.SendAndRead(this.SetAddress(Commands.get6MtrOffset7410), 22, myWait);
                    }
                    break;
                // Unlisted models get fixed values: 100000 for 29000000–29700000, 1000000 for
                // 50000000–54000000 and 600000 for 144000000–148000000. Any other frequency breaks
                // out with dummyBuff still null, which yields 0.
                default:
                    if (freq > 29000000 && freq < 29700000)
                    {
                        return 100000;

                    }
                    if (freq > 50000000 && freq < 54000000)
                    {
                        return 1000000;
                    }
                    if (freq > 144000000 && freq < 148000000)
                    {
                        return 600000;
                    }
                    break;

            }

            // The three bytes are read from Depth down to Depth-2, each as two hex characters, and
            // Numeric.ToInt's result is multiplied by 100. Example with Depth 17: [17]=0x00,
            // [16]=0x10, [15]=0x00 gives "001000"; if Numeric.ToInt reads that as 1000, the method
            // returns 100000.
            string s = "";
            try
            {
                s = dummyBuff[Depth].ToString("X2");
                s += dummyBuff[(Depth - 1)].ToString("X2");
                s += dummyBuff[(Depth - 2)].ToString("X2");
                Int32 df = Numeric.ToInt(s);
                df *= 100;
                return df;
            }
            catch
            {
                // Any failure lands here and gives 0, including a null dummyBuff or a reply with
                // fewer than Depth + 1 bytes.
                s = "";
            }
            return 0;
        }
        #endregion
        #endregion
        #region Classes
        /// <summary>
        /// Holds static frame templates shared by the whole ICOM class; its constructor does
        /// nothing, and every field is static. Each array ends in 0xFD, and its index 2 is
        /// overwritten in place by SetAddress before use. Query frames end right after their
        /// selector bytes, while the matching set frames add one value byte before the final 0xFD,
        /// as getButnNB does against setButnNBOn and setButnNBOff.
        /// </summary>
        private class Commands
        {
            public Commands()
            {
            }

            /// <summary>
            /// The fields are public, static and mutable arrays, so every send that passes one
            /// through SetAddress changes the shared copy.
            /// </summary>
            public static byte[] getModel = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x19, 0x00, 0xFD };
            public static byte[] turnOffCivXcv = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x42, 0x00, 0xFD };
            public static byte[] getBandEdges = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x02, 0xFD };
            public static byte[] setVFOMode = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x07, 0xFD };
            public static byte[] setExchgVfo = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x07, 0xB0, 0xFD };
            public static byte[] setSelectMain = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x07, 0xD0, 0xFD };
            public static byte[] setSelectSub = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x07, 0xD1, 0xFD };
            public static byte[] setEqlVfo = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x07, 0xA0, 0xFD };
            public static byte[] setVfoA = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x07, 0x00, 0xFD };
            public static byte[] setVfoB = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x07, 0x01, 0xFD };
            public static byte[] getFreq = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x03, 0xFD };

            /// <summary>
            /// The meter and slider queries share their leading bytes and differ only in the byte
            /// just before the final 0xFD.
            /// </summary>
            public static byte[] getSmeterA = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x15, 0x02, 0xFD };
            public static byte[] getALCmeter = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x15, 0x13, 0xFD };
            public static byte[] getSWRmeter = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x15, 0x12, 0xFD };
            public static byte[] getPOmeter = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x15, 0x11, 0xFD };
            public static byte[] getCOMPmeter = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x15, 0x14, 0xFD };
            public static byte[] getNBsldr = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x14, 0x12, 0xFD };
            public static byte[] getNRsldr = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x14, 0x06, 0xFD };
            public static byte[] getMNFsldr = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x14, 0x0D, 0xFD };
            public static byte[] getPBTOutsidesldr = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x14, 0x08, 0xFD };
            public static byte[] getPBTInsidesldr = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x14, 0x07, 0xFD };
            public static byte[] getAFGainsldr = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x14, 0x01, 0xFD };
            public static byte[] getRFPwrsldr = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x14, 0x0A, 0xFD };
            public static byte[] getRFGainsldr = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x14, 0x02, 0xFD };
            public static byte[] getBalsldr = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x14, 0x10, 0xFD };
            public static byte[] getMicGainlsldr = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x14, 0x0B, 0xFD };
            public static byte[] getSQLsldr = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x14, 0x03, 0xFD };
            public static byte[] getCompsldr = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x14, 0x0E, 0xFD };
            public static byte[] getBKDlysldr = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x14, 0x0F, 0xFD };

            /// <summary>
            /// Toggles come in threes where all three exist: an on frame, an off frame that differs
            /// only in the value byte, and a query frame without that byte.
            /// </summary>
            public static byte[] setButnTXOn = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1C, 0x00, 0x01, 0xFD };
            public static byte[] setButnTXOff = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1C, 0x00, 0x00, 0xFD };
            public static byte[] getButnTX = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1C, 0x00, 0xFD };
            public static byte[] getButnXFC = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1C, 0x02, 0xFD };
            public static byte[] setButnXFCOn = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1C, 0x02, 0x01, 0xFD };
            public static byte[] setButnXFCOff = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1C, 0x02, 0x00, 0xFD };
            public static byte[] setButnNBOn = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x16, 0x22, 0x01, 0xFD };
            public static byte[] setButnNBOff = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x16, 0x22, 0x00, 0xFD };
            public static byte[] getButnNB = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x16, 0x22, 0xFD };
            public static byte[] setButnNROn = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x16, 0x40, 0x01, 0xFD };
            public static byte[] setButnNROff = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x16, 0x40, 0x00, 0xFD };
            public static byte[] getButnNR = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x16, 0x40, 0xFD };
            public static byte[] getButnQSK = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x16, 0x47, 0xFD };

            /// <summary>
            /// setButnTune shares its leading bytes with setButnATUon and setButnATUoff and uses
            /// the value byte 0x02 in place of 0x01 or 0x00.
            /// </summary>
            public static byte[] setButnTune = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1C, 0x01, 0x02, 0xFD };
            public static byte[] getButnTuner = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1C, 0x01, 0xFD };
            public static byte[] setButnATUon = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1C, 0x01, 0x01, 0xFD };
            public static byte[] setButnATUoff = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1C, 0x01, 0x00, 0xFD };

            public static byte[] setButnANFOn = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x16, 0x41, 0x01, 0xFD };
            public static byte[] setButnANFOff = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x16, 0x41, 0x00, 0xFD };
            public static byte[] getButnANF = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x16, 0x41, 0xFD };

            public static byte[] setButnMNFOn = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x16, 0x48, 0x01, 0xFD };
            public static byte[] setButnMNFOff = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x16, 0x48, 0x00, 0xFD };
            public static byte[] getButnMNF = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x16, 0x48, 0xFD };

            public static byte[] setButnMonOn = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x16, 0x45, 0x01, 0xFD };
            public static byte[] setButnMonOff = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x16, 0x45, 0x00, 0xFD };
            public static byte[] getButnMon = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x16, 0x45, 0xFD };

            public static byte[] setDWOff = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x07, 0xC0, 0xFD };
            public static byte[] setDWOn = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x07, 0xC1, 0xFD };

            public static byte[] setSplitOff = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x0F, 0x00, 0xFD };
            public static byte[] setSplitOn = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x0F, 0x01, 0xFD };

            public static byte[] setButnCompOn = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x16, 0x44, 0x01, 0xFD };
            public static byte[] setButnCompOff = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x16, 0x44, 0x00, 0xFD };
            public static byte[] getButnComp = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x16, 0x44, 0xFD };

            public static byte[] getButnTone = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x16, 0x42, 0xFD };
            public static byte[] getButnTSQL = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x16, 0x43, 0xFD };

            public static byte[] getButnLock = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x16, 0x50, 0xFD };
            public static byte[] SetButnLocKOn = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x16, 0x50, 0x01, 0xFD };
            public static byte[] SetButnLocKOff = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x16, 0x50, 0x00, 0xFD };

            public static byte[] getButnSplit = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x0F, 0xFD };

            public static byte[] getButnData = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x06, 0xFD };
            public static byte[] SetDataOn = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x06, 0x01, 0xFD };
            public static byte[] SetDataOff = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x06, 0x00, 0xFD };

            /// <summary>
            /// The value byte differs by model, so each model needs its own pair. On is 0x03 for
            /// most models and 0x08 in Set7850UsbOn; Off is 0x00 or 0x02.
            /// </summary>
            public static byte[] Set7100UsbOn = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x00, 0x90, 0x03, 0xFD };
            public static byte[] Set7100UsbOff = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x00, 0x90, 0x00, 0xFD };

            public static byte[] Set7200UsbOn = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x03, 0x23, 0x03, 0xFD };
            public static byte[] Set7200UsbOff = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x03, 0x23, 0x00, 0xFD };

            public static byte[] Set7300UsbOn = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x00, 0x66, 0x03, 0xFD };
            public static byte[] Set7300UsbOff = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x00, 0x66, 0x02, 0xFD };

            public static byte[] Set7410UsbOn = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x00, 0x38, 0x03, 0xFD };
            public static byte[] Set7410UsbOff = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x00, 0x38, 0x00, 0xFD };

            public static byte[] Set7600UsbOn = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x00, 0x30, 0x03, 0xFD };
            public static byte[] Set7600UsbOff = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x00, 0x30, 0x00, 0xFD };

            public static byte[] Set7610UsbOn = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x00, 0x91, 0x03, 0xFD };
            public static byte[] Set7610UsbOff = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x00, 0x91, 0x02, 0xFD };

            public static byte[] Set7850UsbOn = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x00, 0x63, 0x08, 0xFD };
            public static byte[] Set7850UsbOff = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x00, 0x63, 0x00, 0xFD };

            public static byte[] Set9100UsbOn = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x00, 0x56, 0x03, 0xFD };
            public static byte[] Set9100UsbOff = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x00, 0x56, 0x02, 0xFD };

            public static byte[] Set9700UsbOn = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x01, 0x15, 0x03, 0xFD };
            public static byte[] Set9700UsbOff = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x01, 0x15, 0x02, 0xFD };

            /// <summary>
            /// The 7100 and 7850 power pairs hold identical bytes, while the 7600 pair uses a
            /// longer frame with a different layout.
            /// </summary>
            public static byte[] SetPWROff7100 = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x18, 0x00, 0xFD };
            public static byte[] SetPWROn7100 = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x18, 0x01, 0xFD };
            public static byte[] GetPWROn7100 = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x18, 0xFD };

            public static byte[] SetPWROff7600 = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x01, 0x77, 0x00, 0xFD };
            public static byte[] SetPWROn7600 = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x01, 0x77, 0x01, 0xFD };

            public static byte[] SetPWROff7850 = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x18, 0x00, 0xFD };
            public static byte[] SetPWROn7850 = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x18, 0x01, 0xFD };

            public static byte[] getDpdwMode = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x04, 0xFD };

            public static byte[] setDpdwAntOne = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x12, 0x00, 0xFD };
            public static byte[] setDpdwAntTwo = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x12, 0x01, 0xFD };
            public static byte[] setDpdwAntThree = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x12, 0x02, 0xFD };
            public static byte[] setDpdwAntFour = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x12, 0x03, 0xFD };
            public static byte[] getDpdwAnt = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x12, 0xFD };
            public static byte[] getDpdwAGC = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x16, 0x12, 0xFD };
            public static byte[] getDpdwPreAmp = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x16, 0x02, 0xFD };
            public static byte[] getDpdwAtt = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x11, 0xFD };

            /// <summary>
            /// getDpdwTxWidth7000 has the same bytes as getButnData, while the general and 7100
            /// variants use other selectors.
            /// </summary>
            public static byte[] getDpdwTxWidth = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x07, 0xFD };
            public static byte[] getDpdwTxWidth7000 = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x06, 0xFD };
            public static byte[] getDpdwTxWidth7100 = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x16, 0x58, 0xFD };
            public static byte[] getDpdwRoofFltr = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x09, 0xFD };
            public static byte[] getDpdwRoofFltr7850 = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x16, 0x55, 0xFD };
            public static byte[] getDpdwAPF = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x16, 0x32, 0xFD };
            public static byte[] getDpdwCTCSSTone = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1B, 0x00, 0xFD };

            /// <summary>
            /// These three share their leading command byte with setSplitOff, setSplitOn and
            /// getButnSplit, and differ only in the byte that follows.
            /// </summary>
            public static byte[] setDpdwPlusOffset = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x0F, 0x12, 0xFD };
            public static byte[] setDpdwMinusOffset = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x0F, 0x11, 0xFD };
            public static byte[] setDpdwSimplex = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x0F, 0x10, 0xFD };



            /// <summary>
            /// These are the offset queries used by ReadRepeaterOffset. The 756Pro and 746Pro
            /// frames are one byte shorter than the others, which fits the smaller Depth of 17 used
            /// for their replies.
            /// </summary>
            public static byte[] getHFOffset756Pro = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x25, 0xFD };
            public static byte[] get6MtrOffset756Pro = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x26, 0xFD };
            public static byte[] getHFOffset7410 = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x00, 0x12, 0xFD };
            public static byte[] get6MtrOffset7410 = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x00, 0x13, 0xFD };
            public static byte[] getHFOffset7000 = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x00, 0x55, 0xFD };
            public static byte[] get6MtrOffset7000 = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x00, 0x56, 0xFD };
            public static byte[] get2MtrOffset7000 = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x00, 0x57, 0xFD };
            public static byte[] get440Offset7000 = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x00, 0x58, 0xFD };
            public static byte[] getHFOffset7600 = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x00, 0x65, 0xFD };
            public static byte[] get6MtrOffset7600 = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x00, 0x66, 0xFD };
            public static byte[] getHFOffset7610 = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x00, 0x35, 0xFD };
            public static byte[] get6MtrOffset7610 = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x00, 0x36, 0xFD };
            public static byte[] getHFOffset7700 = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x00, 0x68, 0xFD };
            public static byte[] get6MtrOffset7700 = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x00, 0x69, 0xFD };
            public static byte[] getHFOffset746Pro = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x14, 0xFD };
            public static byte[] get6MtrOffset746Pro = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x15, 0xFD };
            public static byte[] get2MtrOffset746Pro = new byte[] { 0xFE, 0xFE, 0x6E, 0xE0, 0x1A, 0x05, 0x16, 0xFD };


        }

        /// <summary>
        /// Holds byte constants that RadioModel is compared with. They must be const to serve as
        /// case labels in the switches above, and every value is distinct, as those switches
        /// require. Icom7100, Icom7200 and Icom7300 appear only in AIModeOn, and many models appear
        /// in neither switch.
        /// </summary>
        private class Model
        {
            public const byte Icom746 = 0x56;
            public const byte Icom746Pro = 0x66;
            public const byte Icom756 = 0x50;
            public const byte Icom756Pro = 0x5C;
            public const byte Icom756ProII = 0x64;
            public const byte Icom756ProIII = 0x6E;
            public const byte Icom7000 = 0x70;
            public const byte Icom718 = 0x5E;
            public const byte Icom7200 = 0x76;
            public const byte Icom7410 = 0x80;
            public const byte Icom7600 = 0x7A;
            public const byte Icom7610 = 0x98;
            public const byte Icom7700 = 0x74;
            public const byte Icom7800 = 0x6A;
            public const byte Icom7850 = 0x8E;
            public const byte Icom9100 = 0x7C;
            public const byte Icom9700 = 0xA2;
            public const byte Icom910 = 0x60;
            public const byte IcomR75 = 0x5A;
            public const byte Icom735 = 0x04;
            public const byte Icom765 = 0x2C;
            public const byte Icom738 = 0x44;
            public const byte Icom775 = 0x46;
            public const byte Icom781 = 0x26;
            public const byte Icom737 = 0x3C;
            public const byte Icom751A = 0x1C;
            public const byte Icom706MkIIG = 0x58;
            public const byte Icom78 = 0x62;
            public const byte Icom703 = 0x68;
            public const byte Icom7100 = 0x88;
            public const byte Icom7300 = 0x94;
        }
        #endregion
    }
}
