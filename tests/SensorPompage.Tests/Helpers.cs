using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using SensorPompage;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SensorPompage.Tests
{
    // The main window on a thread of its own, as Program.Main runs it.
    public sealed class Window : IDisposable
    {
        /// <summary>
        /// Assigned on the UI thread inside the lambda; other threads read it only after the Shown
        /// wait in the constructor.
        /// </summary>
        public MainForm Form;
        readonly Thread ui;

        public Window()
        {
            // The constructor returns only after Shown fires, so Form is set and has a handle
            // before any Invoke on it.
            var shown = new ManualResetEventSlim();
            ui = new Thread(() =>
            {
                Form = new MainForm();
                Form.Shown += (s, e) => shown.Set();
                Application.Run(Form);
            });
            // Windows Forms expects its UI on an STA thread.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert(shown.Wait(30000), "the window did not open");
        }

        /// <summary>
        /// On and Do block until the UI thread has run the delegate. Later only posts it and
        /// returns at once, so the caller is not held while the delegate runs, for example while it
        /// shows a modal message box.
        /// </summary>
        public T On<T>(Func<MainForm, T> f) => (T)Form.Invoke(f, Form);
        public void Do(Action<MainForm> a) => Form.Invoke(a, Form);
        public void Later(Action<MainForm> a) => Form.BeginInvoke(a, Form);

        /// <summary>
        /// Sets the connection fields and presses Start in one UI call. The other fields keep their
        /// designer defaults: address 1, first register 0, 8 registers.
        /// </summary>
        public void Start(int connType, string port, int ipPort, int protocol = 0, bool log = false)
        {
            Do(f =>
            {
                f.ConnTypeBox.SelectedIndex = connType;
                f.PortNameText.Text = port;
                f.IPPortText.Text = ipPort.ToString();
                f.ProtocolBox.SelectedIndex = protocol;
                f.LogCheck.Checked = log;
                f.StartButton.PerformClick();
            });
        }

        public string[] Lines => On(f => f.ValuesList.Items.Cast<string>().ToArray());

        public string WaitLine(Func<string, bool> fits, int seconds = 30)
        {
            string line = null;
            // line is assigned inside the condition, so the matching line from the last poll is
            // the one returned.
            Until(() => (line = Lines.FirstOrDefault(fits)) != null, seconds, () => "no such line in " + string.Join(" | ", Lines));
            return line;
        }

        // Stops reading and checks that the window shows it stopped and adds no more lines.
        public void AssertStops()
        {
            Do(f => f.StopButton.PerformClick());
            Until(() => On(f => f.StartButton.Enabled && f.bStart == 1), 10, "the window did not stop");
            // The first wait outlasts ReadLoop's one-second sleep, so a read already under way can
            // finish. The line count is then compared over another 2.5 s; any growth means a loop
            // still runs.
            Thread.Sleep(2500);
            int count = Lines.Length;
            Thread.Sleep(2500);
            Assert(Lines.Length == count, "lines are still added after Stop");
        }

        public void Dispose()
        {
            // StopProgram runs before Close so the read thread stops. Join then waits up to 10 s
            // for Application.Run to return.
            Do(f => { f.StopProgram(); f.Close(); });
            ui.Join(10000);
        }

        // Closes the message box with this caption, wherever it runs, and returns its text.
        public static string CloseMessage(string caption, int seconds = 30)
        {
            Form box = null;
            // Searches every open form by caption, so it finds a box shown from any thread. The
            // text is read and the box closed through the box's own Invoke.
            Until(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == caption && f.Visible)) != null, seconds, "no message " + caption);
            string text = (string)box.Invoke((Func<string>)(() => string.Join(" ", box.Controls.Cast<Control>().Select(c => c.Text)) + MessageText(box)));
            box.Invoke((MethodInvoker)box.Close);
            Until(() => !Application.OpenForms.Cast<Form>().Contains(box), 10, "the message stayed open");
            return text;
        }

        // Mono draws a message box's text itself instead of holding it in a control.
        static string MessageText(Form box) =>
            box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(box) as string;

        public static void Until(Func<bool> done, int seconds, string what) => Until(done, seconds, () => what);

        /// <summary>
        /// done is checked before the clock, so a condition that is already true passes even with a
        /// limit of 0. The message delegate runs only when the limit is passed, so a costly message
        /// such as the joined Lines is built only on failure.
        /// </summary>
        public static void Until(Func<bool> done, int seconds, Func<string> what)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert(watch.Elapsed.TotalSeconds < seconds, what());
                Thread.Sleep(100);
            }
        }

        static void Assert(bool ok, string what)
        {
            if (!ok)
                throw new Xunit.Sdk.XunitException(what);
        }
    }

    // The sensor stand-in from stubs/SensorDevice, over TCP and, with Serial(), over a pty from socat.
    public sealed class Sensor : IDisposable
    {
        /// <summary>
        /// Incremented before use, so the first Sensor gets 5121. The counter is static, so each
        /// Sensor in the run gets its own port.
        /// </summary>
        static int nextPort = 5120;
        public readonly int Port = Interlocked.Increment(ref nextPort);
        readonly Process device;
        Process bridge;

        public Sensor(string args = "")
        {
            device = Run("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SensorDevice.exe") + " " + Port + " " + args);
            Window.Until(() => { try { new TcpClient("127.0.0.1", Port).Close(); return true; } catch (SocketException) { return false; } }, 30, "the stand-in did not start");
        }

        public string Serial()
        {
            string tty = "/tmp/sensor" + Port;
            File.Delete(tty); // a link left by an earlier run may point at another pty
            bridge = Run("socat", "pty,raw,echo=0,link=" + tty + " tcp:127.0.0.1:" + Port);
            Window.Until(() => File.Exists(tty), 10, "socat made no pty");
            return tty;
        }

        // Reads registers through the program's own TCPDevice and ModBusProtocol.
        public ushort[] Read(ushort first, int count)
        {
            // Sends a hand-built read to address 1 with both high bytes 0, so only a first
            // register and count up to 255 fit.
            var param = new ConnParam { cConnType = ConnType.TCPConn, IPAddr = "127.0.0.1", IPPort = Port };
            var device = FabricaClass.CreateConnection(param);
            device.cConnParam = param;
            device.bCheckEcho = 1;
            var req = new ProtocolExchangingData(3);
            req.AddReq(1, 3, 0, (byte)first, 0, (byte)count);
            int res = new ModBusProtocol { CDevice = device }.Transmit(req);
            device.DisConnect();
            if (res == -1)
                throw new Xunit.Sdk.XunitException("the stand-in did not answer");
            // Register values start at Response[3], after the address, function and byte count.
            return Enumerable.Range(0, count).Select(i => (ushort)(req.Response[3 + 2 * i] << 8 | req.Response[4 + 2 * i])).ToArray();
        }

        static Process Run(string file, string args) =>
            Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true });

        public void Dispose()
        {
            // bridge is null when Serial was never called, and either process may already have
            // exited.
            foreach (var p in new[] { bridge, device })
                if (p != null && !p.HasExited)
                    p.Kill();
        }
    }
}
