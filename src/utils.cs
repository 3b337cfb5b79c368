/*
 * Static helpers for a Windows desktop program. They produce an MD5 hex digest, manage a per-user
 * data folder that is created on demand and can be emptied, open a URL or launch a file, and run
 * two Windows checks that read the registry or probe file virtualization. The only shared state is
 * the lazily created WebBrowser control used for URLs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using System.Windows.Forms;

namespace IXVALIN
{
    public static class Utils
    {
        static WebBrowser _navigateTo;

        /// <summary>
        /// The input is encoded with Encoding.Default, so on .NET Framework the same non-ASCII text
        /// can hash differently under another system code page. The 16-byte digest becomes 32
        /// lowercase hex characters, with byte 10 written as "0a". Any exception during hashing
        /// yields an empty string.
        /// </summary>
        public static string GetMD5(string input)
        {
            byte[] data;
            StringBuilder sBuilder = new StringBuilder();
            using (MD5 md5Hash = MD5.Create())
            {
                try
                {
                    // Convert the input string to a byte array and compute the hash.
                    data = md5Hash.ComputeHash(Encoding.Default.GetBytes(input));
                    // Loop through each byte of the hashed data and format each one as a hexadecimal string.
                    for (int i = 0; i < data.Length; i++)
                    {
                        sBuilder.Append(data[i].ToString("x2"));
                    }
                }
                catch (Exception)
                {
                    return "";
                }
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }
        /// <summary>
        /// Resolves to the IXVALIN folder under the roaming application data folder and creates it on
        /// first use.
        /// </summary>
        public static string GetUserDataPath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            appData = Path.Combine(appData, "IXVALIN");
            if (!Directory.Exists(appData))
                Directory.CreateDirectory(appData);

            return appData;
        }
        /// <summary>
        /// Deletes the files directly inside the data folder and leaves subfolders in place.
        /// Directory.GetFiles returns full paths here, so the first branch is the one normally
        /// taken. Returns the folder path.
        /// </summary>
        public static string CleanUserDataPath()
        {
            string appData = GetUserDataPath();
            string[] files = Directory.GetFiles(appData, "*.*");
            foreach (string file in files)
            {
                if (file.Contains(appData))
                    File.Delete(file);
                else
                    File.Delete(appData + "\\" + file);
            }

            return appData;
        }
        /// <summary>
        /// One static Windows Forms WebBrowser is created on first call and reused, and Navigate is
        /// called with its new-window flag set. A malformed or null url throws inside the try, and
        /// the method returns false.
        /// </summary>
        public static bool OpenUrlInIE(string url)
        {
            if (_navigateTo == null)
                _navigateTo = new WebBrowser();

            try
            {
                _navigateTo.Navigate(new Uri(url), true);
                return true;
            }
            catch (Exception)
            {
                // connectivity error?
            }
            

            // hopelessley stuck
            return false;
        }

        public static bool IsAdobeAcrobatInstalled
        {
            get
            {
                // Returns true as soon as the reader key has any subkey, without reading their
                // names. A missing parent or reader key gives false.
                RegistryKey adobe = Registry.LocalMachine.OpenSubKey("Software").OpenSubKey("Adobe");
                if (adobe != null)
                {
                    RegistryKey pdfReader = adobe.OpenSubKey("Acrobat Reader");
                    if (pdfReader != null)
                    {
                        string[] keys = pdfReader.GetSubKeyNames();
                        foreach (string key in keys)
                        {
                            return true; // could do version test if we cared about really old versions
                        }
                    }

                    return false;
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// The Process object is disposed right after Start; that releases its handle without
        /// stopping the launched program. A call with one argument binds to the single-parameter
        /// overload below, not to this one with its default args.
        /// </summary>
        public static void Open(string file, string args = "")
        {
            string exe = file;
            using (Process process = new Process())
            {
                process.StartInfo.FileName = file;
                process.StartInfo.Arguments = args;
                process.Start();
            }
        }
        public static void Open(string folder)
        {
            string exe = folder;
            using (Process process = new Process())
            {
                process.StartInfo.FileName = folder;
                process.StartInfo.Arguments = "";
                process.Start();
            }
        }

        public static string VirtualStorePath
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\VirtualStore\\"; }
        }
        /// <summary>
        /// Writes a test file to the root of drive C, then looks for it under VirtualStorePath.
        /// Substring(3) drops the "C:\" prefix, so the redirected copy is expected at
        /// VirtualStore\RCFORBVIRTUALSTORETEST.TXT. Finding it there means the write was
        /// redirected, and both copies are deleted before returning. An exception from the write
        /// propagates out of the getter.
        /// </summary>
        public static bool IsUsingVirtualStore
        {
            get
            {
                string write = @"C:\";
                string fileName = "RCFORBVIRTUALSTORETEST.TXT";

                File.WriteAllText(write + fileName, "TESTING VIRTUAL STORE");
                string read = VirtualStorePath + (write + fileName).Substring(3);
                
                bool foundInVirtualStore = false;
                if (File.Exists(read))
                {
                    File.Delete(read);
                    foundInVirtualStore = true;
                }
                
                if (File.Exists(write + fileName))
                    File.Delete(write + fileName);

                return foundInVirtualStore;
            }
        }
    }
}
