using System;
using System.Windows.Forms;
using IXVALIN;
using IXVALIN.Gui;

namespace RadioClientExample
{
    /// <summary>
    /// The client side as other programs use it: a form with a RadioControl attached to a
    /// RadioClient connected to a host. The control's changes go to the host through the client;
    /// the host's state is shown in the control by a timer (RadioClient pushes nothing into it).
    ///     mono RadioClientExample.exe [host] [port] [user password]
    /// </summary>
    public class ExampleForm : Form
    {
        private readonly RadioClient client = new RadioClient();
        private readonly RadioControl control = new RadioControl { Dock = DockStyle.Fill };
        private readonly Timer timer = new Timer { Interval = 200 };

        public ExampleForm(string host, int port, string user, string password)
        {
            Text = "RadioClient example - " + host + ":" + port;
            Width = 800;
            Height = 480;
            Controls.Add(control);
            client.AttachEvents(control);
            timer.Tick += (s, e) =>
            {
                control.ShowRadio(client);
                Text = "RadioClient example - " + host + ":" + port + (client.IsConnected ? "" : " (disconnected)");
            };
            Shown += (s, e) =>
            {
                if (client.Connect(host, port) && user != null)
                    client.Login(user, password);
                timer.Start();
            };
            FormClosed += (s, e) => { timer.Stop(); client.RemoveEvents(control); client.Dispose(); };
        }

        [STAThread]
        public static void Main(string[] args)
        {
            string host = args.Length > 0 ? args[0] : "127.0.0.1";
            int port = args.Length > 1 ? int.Parse(args[1]) : 4525;
            Application.Run(new ExampleForm(host, port, args.Length > 3 ? args[2] : null, args.Length > 3 ? args[3] : null));
        }
    }
}
