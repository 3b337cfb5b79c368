/*
 * Wraps an XmlDocument and offers loading from a string or a file, reading values by element name,
 * and writing values back and saving. FromXML, FromFile and the file constructor parse input, and
 * each wraps parse errors in a plain Exception whose InnerException is the parser's error.
 * HasItem, GetValue and GetXmlNode share one three-level name search. GetBool, GetInt and
 * GetDouble convert the text that GetValue returns, and SetValue edits the node that GetXmlNode
 * finds. WriteValue chains SetValue and Save, so a file is written only when the name was found.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;

namespace IXVALIN
{

    /// <summary>
    /// A simple class to hold Xml Doc data
    /// </summary>
    public class XmlDoc
    {
        /// <summary>
        /// The wrapped document. Every instance method passes this field to the matching static
        /// overload, so all edits land here.
        /// </summary>
        private XmlDocument myXML;

        /// <summary>
        /// Create a class to hold Xml doc data
        /// </summary>
        public XmlDoc()
        {
            myXML = new XmlDocument();
        }

        /// <summary>
        /// Create a class to hold Xml doc data
        /// </summary>
        /// <param name="file">the name of the file to read</param>
        public XmlDoc(string file)
        {
            myXML = new XmlDocument();
            // The bool from Load is ignored, so a missing file leaves an empty document instead of
            // failing.
            Load(file);
        }

        /// <summary>
        /// Build a new XmlDoc from an existing Xml Document
        /// </summary>
        /// <param name="xml">XmlDocument with our data</param>
        public XmlDoc(XmlDocument xml)
        {
            // Keeps the caller's reference rather than a copy, so later edits made through either
            // side are seen by both. A null here makes lookups return their empty results, because
            // the search catches the resulting exception.
            myXML = xml;
        }

        /// <summary>
        /// Hands out the same instance held in myXML, not a copy.
        /// </summary>
        public XmlDocument XmlDocument
        {
            get { return myXML; }
        }

        /// <summary>
        /// Create an XmlDoc class from the provided XmlDocument 
        /// </summary>
        public static XmlDoc FromXmlDocument(XmlDocument xml)
        {
            // Same as the XmlDocument constructor, so the document is shared with the caller.
            return new XmlDoc(xml);
        }

        /// <summary>
        /// Keeps each char that XmlConvert.IsXmlChar accepts, plus '&amp;' (38), so control
        /// characters such as U+0001 are dropped. IsXmlChar rejects surrogate halves, so characters
        /// outside the Basic Multilingual Plane are removed as well. Null or empty input is
        /// returned unchanged.
        /// </summary>
        public static string RemoveInvalidXmlChars(string data)
        {
            if (string.IsNullOrEmpty(data)) return data;

            StringBuilder sBuilder = new StringBuilder();

            foreach (char sChar in data)
            {
                if (sChar == 38 || XmlConvert.IsXmlChar(sChar))
                {
                    sBuilder.Append(sChar);
                }
            }

            return sBuilder.ToString();
        }

        /// <summary>
        /// Create an xml document from data
        /// </summary>
        /// <param name="data"></param>
        public static XmlDoc FromXML(string data)
        {

            if (data != null && data.Length > 0)
            {
                XmlDocument myXML = new XmlDocument();

                byte[] byData1 = Encoding.UTF8.GetBytes(RemoveInvalidXmlChars(data));

                using (MemoryStream memStream = new MemoryStream(byData1))
                {

                    memStream.Flush();
                    memStream.Position = 0;

                    // Byte order mark detection is on, but Encoding.UTF8.GetBytes writes no mark,
                    // so the reader decodes as UTF-8.
                    using (TextReader tsr = new StreamReader(memStream, Encoding.UTF8, true))
                    {
                        try
                        {
                            myXML.Load(tsr);
                        }
                        catch (Exception ex)
                        {
                            // Any parse failure, including input that is empty after stripping,
                            // surfaces as a plain Exception with the XmlException kept as
                            // InnerException.
                            throw new Exception("Unable to parse provided xml string!", ex);
                        }
                    }
                }

                return new XmlDoc(myXML);
            }
            // Null or empty input yields null rather than an empty XmlDoc, so callers must check
            // the result before use.
            return null;

        }

        /// <summary>
        /// Build an Xml Document from an existing xml file.
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static XmlDoc FromFile(string file)
        {
            // A missing path returns null. An existing but unreadable file throws from the
            // StreamReader before the try, so only parse errors are wrapped.
            if (File.Exists(file))
            {
                XmlDocument myXML = new XmlDocument();

                using (TextReader tsr = new StreamReader(file, Encoding.UTF8, true))
                {
                    try
                    {
                        myXML.Load(tsr);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Unable to parse specified xml file!", ex);
                    }
                }

                return new XmlDoc(myXML);
            }
            return null;
        }

        /// <summary>
        /// Fills myXML in place for the file constructor. Returns false when the file does not
        /// exist, and throws a wrapped exception on malformed content.
        /// </summary>
        private bool Load(string file)
        {
            if (File.Exists(file))
            {

                using (TextReader tsr = new StreamReader(file, Encoding.UTF8, true))
                {
                    try
                    {
                        myXML.Load(tsr);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Unable to parse specified xml file!", ex);
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Check to see if an item is in the Xml
        /// </summary>
        /// <param name="item">The Item to check for</param>
        /// <returns></returns>
        public bool HasItem(string item)
        {
            // Compares exact, case-sensitive XmlNode.Name values, including any prefix such as
            // "ns:item", at three depths: the document's own children, their children, and their
            // grandchildren. Each node is checked before its children, so for
            // <root><a><b/></a><b/></root> a search for "b" stops inside a. Nodes deeper than
            // grandchildren of the root element are never found.
            int loopVar = 0;
            int loopVar1 = 0;

            try
            {
                for (loopVar = 0; loopVar < myXML.ChildNodes.Count; loopVar++)
                {

                    if (myXML.ChildNodes[loopVar].Name == item)
                        return true;

                    for (; loopVar1 < myXML.ChildNodes[loopVar].ChildNodes.Count; loopVar1++)
                    {

                        if (myXML.ChildNodes[loopVar].ChildNodes[loopVar1].Name == item)
                            return true;

                        for (int loopVar2 = 0; loopVar2 < myXML.ChildNodes[loopVar].ChildNodes[loopVar1].ChildNodes.Count; loopVar2++)
                        {
                            if (myXML.ChildNodes[loopVar].ChildNodes[loopVar1].ChildNodes[loopVar2].Name == item)
                                return true;

                        }

                    }
                }

                return false;
            }
            catch (Exception)
            {
                // Any exception, such as myXML being null, is reported as not found instead of
                // being thrown.
                return false;
            }
        }

        /// <summary>
        /// Lowercases the GetValue text and returns true when it contains "on", "true", "yes", "ok"
        /// or "1" anywhere as a substring. So "Yes" and "10" give true, while "0", "false" and a
        /// missing name give false.
        /// </summary>
        public static bool GetBool(XmlDocument myXML, string getVal)
        {
            string buff = GetValue(myXML, getVal).ToLower();
            if (buff.Length > 0)
            {
                if ((buff.Contains("on")) || (buff.Contains("true")) || (buff.Contains("yes")) || (buff.Contains("ok")) || (buff.Contains("1")))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Get a boolean value from the Xml specified
        /// </summary>
        /// <param name="getVal"></param>
        /// <returns></returns>
        public bool GetBool(string getVal)
        {
            return GetBool(myXML, getVal);
        }

        public static double GetDouble(XmlDocument myXML, string getVal)
        {
            double buff = double.MinValue;
            string buffs = GetValue(myXML, getVal);
            try
            {
                buff = Convert.ToDouble(buffs);
            }
            catch (Exception)
            {
                buff = double.MinValue;
            }
            return buff;
        }

        public double GetDouble(string getVal)
        {
            return GetDouble(myXML, getVal);
        }

        public static int GetInt(XmlDocument myXML, string getVal)
        {
            // int.MinValue stands for every failure: "12.5" throws FormatException and
            // "3000000000" throws OverflowException, so both return -2147483648, the same as a
            // stored value of int.MinValue.
            int buff = int.MinValue;
            string buffs = GetValue(myXML, getVal);
            try
            {
                buff = Convert.ToInt32(buffs);
            }
            catch (Exception)
            {
                buff = int.MinValue;
            }
            return buff;
        }

        /// <summary>
        /// Get an init value from the Xml specified
        /// </summary>
        /// <param name="getVal"></param>
        /// <returns></returns>
        public int GetInt(string getVal)
        {
            return GetInt(myXML, getVal);
        }

        /// <summary>
        /// Get a string (as object data) value from the Xml specified
        /// </summary>
        /// <param name="getVal"></param>
        /// <returns></returns>

        public static string GetValue(XmlDocument myXML, string getVal)
        {
            // Uses the same first-match search as HasItem and returns the node's InnerText, which
            // joins the text of all its descendants: for <a><b>1</b><c>2</c></a>, "a" gives "12".
            // An empty string comes back both for a missing name and for an empty element.
            int loopVar = 0;
            int loopVar1 = 0;

            try
            {
                for (loopVar = 0; loopVar < myXML.ChildNodes.Count; loopVar++)
                {

                    if (myXML.ChildNodes[loopVar].Name == getVal)
                        return myXML.ChildNodes[loopVar].InnerText;

                    for (; loopVar1 < myXML.ChildNodes[loopVar].ChildNodes.Count; loopVar1++)
                    {

                        if (myXML.ChildNodes[loopVar].ChildNodes[loopVar1].Name == getVal)
                            return myXML.ChildNodes[loopVar].ChildNodes[loopVar1].InnerText;

                        for (int loopVar2 = 0; loopVar2 < myXML.ChildNodes[loopVar].ChildNodes[loopVar1].ChildNodes.Count; loopVar2++)
                        {
                            if (myXML.ChildNodes[loopVar].ChildNodes[loopVar1].ChildNodes[loopVar2].Name == getVal)
                                return myXML.ChildNodes[loopVar].ChildNodes[loopVar1].ChildNodes[loopVar2].InnerText;

                        }

                    }
                }

                return "";
            }
            catch (Exception)
            {
                // Any exception during the search reads as a missing value.
                return "";
            }
        }

        public string GetValue(string getVal)
        {
            return GetValue(myXML, getVal);
        }

        public XmlNode GetXmlNode(string getVal)
        {
            return GetXmlNode(myXML, getVal);
        }

        /// <summary>
        /// Returns the live node found by the same search as GetValue, so changes to it alter the
        /// wrapped document. Null means the name was not found or the search threw.
        /// </summary>
        public static XmlNode GetXmlNode(XmlDocument myXML, string getVal)
        {
            int loopVar = 0;
            int loopVar1 = 0;

            try
            {
                for (loopVar = 0; loopVar < myXML.ChildNodes.Count; loopVar++)
                {

                    if (myXML.ChildNodes[loopVar].Name == getVal)
                        return myXML.ChildNodes[loopVar];

                    for (; loopVar1 < myXML.ChildNodes[loopVar].ChildNodes.Count; loopVar1++)
                    {

                        if (myXML.ChildNodes[loopVar].ChildNodes[loopVar1].Name == getVal)
                            return myXML.ChildNodes[loopVar].ChildNodes[loopVar1];

                        for (int loopVar2 = 0; loopVar2 < myXML.ChildNodes[loopVar].ChildNodes[loopVar1].ChildNodes.Count; loopVar2++)
                        {
                            if (myXML.ChildNodes[loopVar].ChildNodes[loopVar1].ChildNodes[loopVar2].Name == getVal)
                                return myXML.ChildNodes[loopVar].ChildNodes[loopVar1].ChildNodes[loopVar2];

                        }

                    }
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public bool Save(string file)
        {
            return Save(myXML, file);
        }

        public static bool Save(XmlDocument xml, string file)
        {
            // XmlTextWriter creates or overwrites the file and writes a UTF-8 byte order mark.
            // Errors opening the file are thrown from here, outside the try, while errors during
            // xml.Save return false.
            using (XmlWriter xWriter = new XmlTextWriter(file, new UTF8Encoding(true)))
            {
                try
                {
                    xml.Save(xWriter);
                }
                catch (Exception)
                {
                    // The using block still disposes the writer on this early return, so the file
                    // is closed even if its content is incomplete.
                    return false;
                }
            }

            return true;
        }

        public bool SetValue(string name, string data)
        {
            return SetValue(myXML, name, data);
        }

        /// <summary>
        /// Edits only the first node the search finds and never adds one. Setting InnerText
        /// replaces all of that node's children with one text node, so setting "a" to "x" on
        /// &lt;a&gt;&lt;b&gt;1&lt;/b&gt;&lt;/a&gt; yields &lt;a&gt;x&lt;/a&gt;. The change stays in
        /// memory until Save.
        /// </summary>
        public static bool SetValue(XmlDocument xml, string name, string data)
        {
            XmlNode buff = GetXmlNode(xml, name);

            if (buff != null)
            {
                buff.InnerText = data;
                return true;
            }
            return false;
        }

        public bool WriteValue(string file, string name, string data)
        {
            return WriteValue(myXML, file, name, data);
        }

        /// <summary>
        /// Writes the file only when SetValue found the name, so a missing name returns false and
        /// leaves the file untouched. A Save failure also returns false, but the value in memory
        /// has already changed.
        /// </summary>
        public static bool WriteValue(XmlDocument xml, string file, string name, string data)
        {
            if (SetValue(xml, name, data))
            {
                return Save(xml, file);
            }

            return false;
        }

    }
}
