/*
 * Drives the main form against the Sensor fixture: a read is started, its register line awaited,
 * and coefficients written and checked with sensor.Read. The fixture's registers start at 100 plus
 * their index. Connection type 1 takes an IP port, type 0 a serial port name.
 */
using System;
using System.Windows.Forms;
using Xunit;

namespace SensorPompage.Tests
{
    public class ReadWriteTests
    {
        /// <summary>
        /// Eight registers from register 0, the form's default first register, all at their initial
        /// values.
        /// </summary>
        const string Registers = "  100 101 102 103 104 105 106 107";

        [Fact]
        public void ReadsOverTcpWithModbus()
        {
            using (var sensor = new Sensor())
            using (var window = new Window())
            {
                window.Start(1, "", sensor.Port);
                window.WaitLine(l => l.EndsWith(Registers));
                Assert.Equal(0, window.On(f => f.bStart));
                window.Do(f => f.CoefText.Text = "7");
                // Later suits calls that open a modal message box, which CloseMessage then finds
                // by caption and closes.
                window.Later(f => f.WriteCoefficients());
                Assert.Contains("Коэффициенты записаны.", Window.CloseMessage("Сообщение программы"));
                // One value replaces register 0 only, so 100 becomes 7 while 101 to 107 stay.
                window.WaitLine(l => l.EndsWith("  7 101 102 103 104 105 106 107"));
                window.AssertStops();
            }
        }

        [Fact]
        public void ReadsOverSerialWithModbus()
        {
            using (var sensor = new Sensor())
            using (var window = new Window())
            {
                window.Start(0, sensor.Serial(), 0);
                window.WaitLine(l => l.EndsWith(Registers));
                window.AssertStops();
            }
        }

        [Fact]
        public void ReadsWithSimpleOverTcp()
        {
            using (var sensor = new Sensor("--simple"))
            using (var window = new Window())
            {
                window.Start(1, "", sensor.Port, protocol: 1);
                window.WaitLine(l => l.EndsWith(Registers));
                window.AssertStops();
            }
        }

        [Fact]
        public void WritesCoefficientsOnlyBehindThePassword()
        {
            using (var sensor = new Sensor())
            using (var window = new Window())
            {
                // Coefficients are non-blank here so Write goes on to the password window; blank
                // ones are turned away first, as below.
                window.Do(f => { f.ConnTypeBox.SelectedIndex = 1; f.IPPortText.Text = sensor.Port.ToString(); f.CoefText.Text = "5 6"; });

                var avtorization = AskPassword(window);
                // The password form runs on the UI thread, so its controls are set and clicked
                // through BeginInvoke.
                avtorization.BeginInvoke((Action)(() => { avtorization.Controls["PasswordText"].Text = "wrong"; ((Button)avtorization.Controls["OKButton"]).PerformClick(); }));
                Assert.Contains("неверно", Window.CloseMessage("Сообщение программы"));
                Window.Until(() => OpenAvtorization() == null, 10, "the password window stayed open");

                avtorization = AskPassword(window);
                avtorization.BeginInvoke((Action)(() => ((Button)avtorization.Controls["CancelButton"]).PerformClick()));
                Window.Until(() => OpenAvtorization() == null, 10, "the password window stayed open");
                // After a wrong password and a cancel, registers 0 and 1 still hold 100 and 101.
                Assert.Equal(new ushort[] { 100, 101 }, sensor.Read(0, 2));

                window.Do(f => f.CoefText.Text = " ");
                window.Later(f => f.WriteButton.PerformClick());
                Assert.Contains("Введите коэффициенты", Window.CloseMessage("Сообщение программы"));
                Assert.Null(OpenAvtorization());

                window.Do(f => f.CoefText.Text = "5 6");
                // Calling WriteCoefficients directly skips the password and writes 5 and 6 to
                // registers 0 and 1; register 2 keeps 102.
                window.Later(f => f.WriteCoefficients());
                Assert.Contains("Коэффициенты записаны.", Window.CloseMessage("Сообщение программы"));
                Assert.Equal(new ushort[] { 5, 6, 102 }, sensor.Read(0, 3));
            }
        }

        [Fact]
        public void WritesCoefficientsOverSerial()
        {
            using (var sensor = new Sensor())
            using (var window = new Window())
            {
                // First register 2 sends the two values to registers 2 and 3, so 0, 1 and 4 keep
                // 100, 101 and 104.
                window.Do(f => { f.PortNameText.Text = sensor.Serial(); f.FirstRegText.Text = "2"; f.CoefText.Text = "65535 0"; });
                window.Later(f => f.WriteCoefficients());
                Assert.Contains("Коэффициенты записаны.", Window.CloseMessage("Сообщение программы"));
                Assert.Equal(new ushort[] { 100, 101, 65535, 0, 104 }, sensor.Read(0, 5));
                window.Do(f => f.StartButton.PerformClick());
                // Eight registers from register 2 show the written pair, then 104 to 109.
                window.WaitLine(l => l.EndsWith("  65535 0 104 105 106 107 108 109"));
            }
        }

        static Form OpenAvtorization() => Application.OpenForms["Avtorization"];

        /// <summary>
        /// Clicks Write without waiting, then polls Application.OpenForms until the password form
        /// exists and is visible, and returns it for the caller to drive.
        /// </summary>
        static Form AskPassword(Window window)
        {
            window.Later(f => f.WriteButton.PerformClick());
            Form avtorization = null;
            Window.Until(() => (avtorization = OpenAvtorization()) != null && avtorization.Visible, 30, "no password window");
            return avtorization;
        }
    }
}
