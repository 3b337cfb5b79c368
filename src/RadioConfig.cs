/*
 * Keeps one radio's settings in an XmlDocument and exposes them as typed properties, each of which
 * reads a named element through GetValue, GetBool or GetInt. The document comes from a file
 * through ReloadConfig, from a caller's XmlDocument, or from the static factories, which build a
 * small XML string for a serial, ICOM or IP radio. Lookups match element names a few levels deep
 * and return empty text, false or -1 when nothing matches, so a missing setting reads as a default
 * rather than raising an error. The pin-purpose properties combine several of these reads to
 * decide what the DTR and RTS lines on the radio's own port are used for. Edits go through
 * UpdateValue on existing nodes and reach disk only through WriteValue or SaveConfig.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Xml;
using System.Text;

namespace IXVALIN
{
    public class RadioConfig
    {
        /// <summary>
        /// Every getter reads this document. The constructor that takes an XmlDocument stores the
        /// caller's instance itself, so later UpdateValue calls also change that caller's document.
        /// </summary>
        private XmlDocument myXML;

        public string SerialPort
        {
            get
            {
                return GetValue("SerialPort");
            }
        }

        public string VirtualSerialPort
        {
            get
            {
                return GetValue("VSPort");
            }
        }

        public int SerialBaudRate
        {
            get
            {
                // A missing or non-integer SerialRate comes back as -1 through GetInt.
                return GetInt("SerialRate");
            }
        }

        public string SerialCIV
        {
            get
            {
                // Kept as text; NewIcomRadio writes it as two or more upper-case hex digits.
                return GetValue("SerialCIV");
            }
        }

        public bool SerialDTR
        {
            get
            {
                return GetBool("SerialDTR");
            }
        }

        public bool SerialRTS
        {
            get
            {
                return GetBool("SerialRTS");
            }
        }

        public bool SerialPTT
        {
            get
            {
                return GetBool("SerialPTT");
            }
        }

        public bool SerialCW
        {
            get
            {
                return GetBool("SerialCW");
            }
        }

        /// <summary>
        /// Roles a control line can have; the DTR and RTS purpose properties below return one of
        /// these.
        /// </summary>
        public enum PinPurpose : int
        {
            None = 0,
            CAT = 1,
            PTT = 2,
            CW = 3,
            PWR = 4
        }

        /// <summary>
        /// Use by CW or PTT outranks CAT. SerialPTTPin is tested before SerialCWPin, so when both
        /// name "DTR" the result is PTT. When DTR is not taken by CW or PTT, SerialDTR on gives
        /// CAT, and otherwise None.
        /// </summary>
        public PinPurpose DTRpinPurposeOnRadioComPort
        {
            get
            {
                if (IsDTRpinUsedForCWorPTTonRadioComPort)
                {
                    if (SerialPTTPin == "DTR")
                        return PinPurpose.PTT;
                    if (SerialCWPin == "DTR")
                        return PinPurpose.CW;

                }
                if (SerialDTR)
                {
                    return PinPurpose.CAT;
                }
                return PinPurpose.None;
            }
        }

        /// <summary>
        /// Priority is PTT, then CW, then power-on, then CAT. For example, with UseRtsForPowerOn
        /// and SerialRTS both true and no CW or PTT feature on RTS, the result is PWR rather than
        /// CAT.
        /// </summary>
        public PinPurpose RTSpinPurposeOnRadioComPort
        {
            get
            {
                if (IsRTSpinUsedForCWorPTTonRadioComPort)
                {
                    if (SerialPTTPin == "RTS")
                        return PinPurpose.PTT;
                    if (SerialCWPin == "RTS")
                        return PinPurpose.CW;
                }
                if (UseRtsPinForPowerOn)
                {
                    return PinPurpose.PWR;
                }
                if (SerialRTS)
                {
                    return PinPurpose.CAT;
                }
                return PinPurpose.None;
            }
        }


        /// <summary>
        /// True only when CW or PTT is enabled and a feature that targets the radio's own port (or
        /// the port named "CAT") uses the "RTS" pin. A feature on another port is not counted.
        /// </summary>
        public bool IsRTSpinUsedForCWorPTTonRadioComPort
        {
            get
            {
                // With both CW and PTT disabled the pin is reported free, even when port and pin
                // settings are filled in.
                if (SerialCW || SerialPTT)
                {
                    if (((SerialPort == SerialCWPort) || (SerialCWPort == "CAT")) && (SerialCWPin == "RTS"))
                        return true;
                    if (((SerialPort == SerialPTTPort) || (SerialPTTPort == "CAT")) && (SerialPTTPin == "RTS"))
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Same test as the RTS property above, applied to the "DTR" pin;
        /// DTRpinPurposeOnRadioComPort depends on it.
        /// </summary>
        public bool IsDTRpinUsedForCWorPTTonRadioComPort
        {
            get
            {
                if (SerialCW || SerialPTT)
                {
                    if (((SerialPort == SerialCWPort) || (SerialCWPort == "CAT")) && (SerialCWPin == "DTR"))
                        return true;
                    if (((SerialPort == SerialPTTPort) || (SerialPTTPort == "CAT")) && (SerialPTTPin == "DTR"))
                        return true;
                }
                return false;
            }
        }

        public bool SerialPTTviaVOX
        {
            get
            {
                return GetBool("SerialPTTviaVOX");
            }
        }


        public string SerialPTTPort
        {
            get
            {
                return GetValue("SerialPTTPort");
            }
        }

        public string SerialPTTPin
        {
            get
            {
                return GetValue("SerialPTTPin");
            }
        }

        public bool SerialPTTPinRevered
        {
            get
            {
                // Reads the element spelled "SerialPTTPinReversed".
                return GetBool("SerialPTTPinReversed");
            }
        }

        public bool SerialPTTPinCycle
        {
            get
            {
                return GetBool("SerialPTTPinCycle");
            }
        }

        public string SerialCWPort
        {
            get
            {
                return GetValue("SerialCWPort");
            }
        }


        public string SerialCWPin
        {
            get
            {
                return GetValue("SerialCWPin");
            }
        }

        public bool SerialCWPinRevered
        {
            get
            {
                return GetBool("SerialCWPinReversed");
            }
        }

        public bool SerialCWPinCycle
        {
            get
            {
                return GetBool("SerialCWPinCycle");
            }
        }

        public bool UseRtsPinForPowerOn
        {
            get
            {
                return GetBool("UseRtsForPowerOn");
            }
        }

        public bool RtsPowerOnPinState
        {
            get
            {
                return GetBool("RtsPowerOnPinState");
            }
        }

        public Parity SerialParity
        {
            get
            {
                // Fixed values, not read from the XML, so no configuration file can change parity
                // or handshake.
                return Parity.None;
            }
        }

        public Handshake SerialHandshake
        {
            get
            {
                return Handshake.None;
            }
        }

        public RadioConfig()
        {
            // Starts empty, so every lookup returns "", false or -1 until ReloadConfig loads
            // content.
            myXML = new XmlDocument();
        }

        public RadioConfig(string file)
        {
            myXML = new XmlDocument();
            // When the file is missing, the bool result is dropped and the object keeps an empty
            // document.
            ReloadConfig(file);
        }

        public RadioConfig(XmlDocument xml)
        {
            myXML = xml;
        }

        public static RadioConfig NewDummy
        {
            get
            {
                XmlDocument xml = new XmlDocument();
                // Holds only a Type of -1. All serial getters therefore read empty strings or
                // false, and SerialBaudRate reads -1.
                xml.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\" ?><Radio><Type>-1</Type></Radio>");
                return new RadioConfig(xml);
            }
        }

        public static RadioConfig NewRadio(int type, string port, int rate, bool dtr, bool rts)
        {
            XmlDocument xml = new XmlDocument();
            // Values are inserted as raw text, so the port text must be valid XML character data
            // for LoadXml to succeed. bool.ToString writes "True" or "False", which GetBool
            // accepts once lower-cased.
            xml.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\" ?><Radio><Type>" + type.ToString() + "</Type><SerialPort>" + port + "</SerialPort><SerialRate>" + rate.ToString() + "</SerialRate><SerialDTR>" + dtr.ToString() + "</SerialDTR><SerialRTS>" + rts.ToString() + "</SerialRTS></Radio>");
            return new RadioConfig(xml);
        }

        /// <summary>
        /// The address is written as two hex digits, so the default 0x6E is stored as "6E", as
        /// the ICOM driver reads it.
        /// </summary>
        public static RadioConfig NewIcomRadio(int type, string port, int rate, bool dtr, bool rts, int SerialCIV = 0x6E)
        {
            XmlDocument xml = new XmlDocument();
            // "X2" pads to at least two upper-case hex digits: 0x94 becomes "94", 5 becomes "05",
            // and 0x100 becomes "100".
            xml.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\" ?><Radio><Type>" + type.ToString() + "</Type><SerialPort>" + port + "</SerialPort><SerialRate>" + rate.ToString() + "</SerialRate><SerialDTR>" + dtr.ToString() + "</SerialDTR><SerialRTS>" + rts.ToString() + "</SerialRTS><SerialCIV>" + SerialCIV.ToString("X2") + "</SerialCIV></Radio>");
            return new RadioConfig(xml);
        }


        public static RadioConfig NewIpRadio(int type, string domain, int port)
        {
            XmlDocument xml = new XmlDocument();
            // No serial elements are written, so every serial getter reads empty or false.
            // TCPDomain and TCPPort have no typed property and are read through GetValue.
            xml.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\" ?><Radio><Type>" + type.ToString() + "</Type><TCPDomain>" + domain + "</TCPDomain><TCPPort>" + port.ToString() + "</TCPPort></Radio>");
            return new RadioConfig(xml);
        }

        public string ToXMLString()
        {
            // The whole document, including the XML declaration.
            return myXML.OuterXml;
        }

        public void ReloadConfig(RadioConfig config)
        {
            // Copies by serializing and reparsing, so the two objects stay independent afterwards;
            // the previous contents of this document are replaced.
            myXML.LoadXml(config.ToXMLString());
        }

        public bool ReloadConfig(string file)
        {
            if (File.Exists(file))
            {
                // UTF-8 is the default, but a byte order mark in the file takes precedence. Load
                // replaces the current document, and a malformed file throws out of this method
                // because nothing here catches it.
                using (TextReader tr = new StreamReader(file, Encoding.UTF8, true))
                {
                    myXML.Load(tr);
                }
                return true;
            }
            // False only when the file does not exist.
            return false;
        }

        public bool HasItem(string item)
        {
            // An element that exists but has empty text counts as absent.
            return GetValue(item).Length > 0;
        }

        public bool GetBool(string getVal)
        {
            // "on", "true", "yes" and "1" in any letter case give true. Anything else, including a
            // missing element, gives false.
            string val = GetValue(getVal).ToLower();
            if (val != "NULL")
            {
                if ((val == "on") || (val == "true") || (val == "yes") || (val == "1"))
                {
                    return true;
                }
            }
            return false;
        }

        public int GetInt(string getVal)
        {
            // Empty text such as "" or "abc" or "1.5" makes Convert.ToInt32 throw, and the catch
            // turns that into -1. A stored "-1" therefore looks the same as a missing value.
            int val = -1;
            string temp = GetValue(getVal);
            try
            {
                val = Convert.ToInt32(temp);
            }
            catch (Exception)
            {
                val = -1;
            }
            return val;
        }

        /// <summary>
        /// Matches the exact, case-sensitive Name of the document's children, their children and
        /// their grandchildren, and returns the InnerText of the first match found. Any exception
        /// during the walk yields "", the same result as no match.
        /// </summary>
        public string GetValue(string getVal)
        {
            int i = 0;
            int j = 0;
            try
            {
                while (i < myXML.ChildNodes.Count)
                {
                    if (myXML.ChildNodes[i].Name == getVal)
                    {
                        return myXML.ChildNodes[i].InnerText;
                    }
                    while (j < myXML.ChildNodes[i].ChildNodes.Count)
                    {
                        if (myXML.ChildNodes[i].ChildNodes[j].Name == getVal)
                        {
                            return myXML.ChildNodes[i].ChildNodes[j].InnerText;
                        }
                        else
                        {
                            for (int k = 0; k < myXML.ChildNodes[i].ChildNodes[j].ChildNodes.Count; k++)
                            {
                                if (myXML.ChildNodes[i].ChildNodes[j].ChildNodes[k].Name == getVal)
                                {
                                    return myXML.ChildNodes[i].ChildNodes[j].ChildNodes[k].InnerText;
                                }
                            }
                        }
                        j++;
                    }
                    i++;
                }
                return "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Walks the same path as GetValue but returns the node itself, so UpdateValue can write
        /// into it. Returns null when the name is not found or the walk throws.
        /// </summary>
        public XmlNode GetNode(string getVal)
        {
            int i = 0;
            int j = 0;
            try
            {
                while (i < myXML.ChildNodes.Count)
                {
                    if (myXML.ChildNodes[i].Name == getVal)
                    {
                        return myXML.ChildNodes[i];
                    }
                    while (j < myXML.ChildNodes[i].ChildNodes.Count)
                    {
                        if (myXML.ChildNodes[i].ChildNodes[j].Name == getVal)
                        {
                            return myXML.ChildNodes[i].ChildNodes[j];
                        }
                        else
                        {
                            for (int k = 0; k < myXML.ChildNodes[i].ChildNodes[j].ChildNodes.Count; k++)
                            {
                                if (myXML.ChildNodes[i].ChildNodes[j].ChildNodes[k].Name == getVal)
                                {
                                    return myXML.ChildNodes[i].ChildNodes[j].ChildNodes[k];
                                }
                            }
                        }
                        j++;
                    }
                    i++;
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public bool UpdateValue(string name, string data)
        {
            // Changes existing elements only. An unknown name returns false and adds nothing.
            // Setting InnerText replaces any child elements of the matched node.
            XmlNode node = GetNode(name);
            if (node != null)
            {
                node.InnerText = data;
                return true;
            }
            return false;
        }

        public bool WriteValue(string file, string name, string data)
        {
            // The document is changed in memory before saving, so when Save fails this returns
            // false but the change stays in the loaded document.
            if (UpdateValue(name, data))
            {
                try
                {
                    myXML.Save(file);
                }
                catch (Exception)
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes the whole document. Any save exception becomes a false result.
        /// </summary>
        public bool SaveConfig(string file)
        {
            try
            {
                myXML.Save(file);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
    }
}
