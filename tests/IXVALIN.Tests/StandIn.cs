using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace IXVALIN.Tests
{
    /// <summary>
    /// Runs a device stand-in from stubs/ (python3), gives the port it opened and what it reports.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private readonly Process process;
        private readonly List<string> lines = new List<string>();

        public string Port { get; private set; }

        public StandIn(string script, string arguments = "")
        {
            // -u keeps Python's output unbuffered, so each line reaches the reader as soon as the
            // script prints it.
            ProcessStartInfo info = new ProcessStartInfo("python3", "-u \"" + Path.Combine(StubsFolder, script) + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = StubsFolder,
            };
            process = Process.Start(info);
            // The handler is attached before BeginOutputReadLine starts reading; a null Data marks
            // the end of the stream and is not stored.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            if (!HrdClient.WaitFor(() => Lines.Any(l => l.StartsWith("PORT ")), 10000))
                throw new InvalidOperationException(script + " did not start");
            // Substring(5) drops the "PORT " prefix, leaving the port name passed to the Radio.
            Port = Lines.First(l => l.StartsWith("PORT ")).Substring(5);
        }

        public static string StubsFolder
        {
            get
            {
                // Walks up from the test binaries' folder until one holds stubs/serial_standin.py,
                // and throws if the root is reached without a match.
                for (DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                    if (File.Exists(Path.Combine(dir.FullName, "stubs", "serial_standin.py")))
                        return Path.Combine(dir.FullName, "stubs");
                throw new DirectoryNotFoundException("stubs");
            }
        }

        public List<string> Lines
        {
            // Returns a copy taken under the lock, so callers can enumerate it while the reader
            // thread keeps adding lines.
            get { lock (lines) return new List<string>(lines); }
        }

        /// <summary>
        /// True once the stand-in reported a line that starts with the given text.
        /// </summary>
        public bool Received(string start, int timeoutMs = 10000)
        {
            return HrdClient.WaitFor(() => Lines.Any(l => l.StartsWith(start)), timeoutMs);
        }

        public void Control(string line)
        {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        public void Dispose()
        {
            // Errors from writing quit are ignored, so Dispose still goes on to wait for and, if
            // needed, kill the process.
            try { Control("quit"); } catch (Exception) { }
            if (!process.WaitForExit(2000))
                try { process.Kill(); } catch (Exception) { }
        }
    }
}
