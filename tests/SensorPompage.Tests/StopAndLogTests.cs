/*
 * Covers how reading ends. A serial device that never answers stops the form with a message box,
 * and a good read clears the serial adapter's timeout count. The exchange reaches the console only
 * with logging on. ErrorPathTests covers failures that print "Ошибка обмена." repeatedly until the
 * form is stopped.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using Modbus.Device;
using Modbus.Serial;
using Xunit;

namespace SensorPompage.Tests
{
    public class StopAndLogTests
    {
        [Fact]
        public void StopsTheWindowWhenTheSerialDeviceIsSilent()
        {
            using (var sensor = new Sensor("2"))
            using (var window = new Window())
            {
                window.Start(0, sensor.Serial(), 0);
                // The sensor built with "2" is expected to ignore the form's starting address, so
                // the read times out and this message box appears.
                Assert.Contains("Первышено время отклика", Window.CloseMessage("Считывание данных прервано!"));
                // The stop is judged by the form's own flags, not by the closed message alone.
                Window.Until(() => window.On(f => f.StartButton.Enabled && f.bStart == 1 && f.cData.bStopProc == 1), 10, "the window did not stop");
                Assert.Equal(System.Drawing.Color.FromArgb(128, 128, 128), window.On(f => ((System.Drawing.Bitmap)f.StatePicture.Image).GetPixel(8, 8)));

                // Restarting at address 2 reads normally, so the stopped form can be used again.
                window.Do(f => { f.AddressText.Text = "2"; f.StartButton.PerformClick(); });
                window.WaitLine(l => l.EndsWith("  100 101 102 103 104 105 106 107"));
            }
        }

        [Fact]
        public void SerialTimeoutsCountOnlyWhileTheyFollowEachOther()
        {
            using (var sensor = new Sensor())
            using (var port = new SerialPort(sensor.Serial()))
            {
                var adapter = new SerialPortAdapter(port);
                adapter.DiscardInBuffer();
                // Nothing has been sent, so the read is expected to time out and return -1 rather
                // than throw.
                Assert.Equal(-1, adapter.Read(new byte[1], 0, 1));
                Assert.Equal(new ushort[] { 100 }, ModbusSerialMaster.CreateRtu(adapter).ReadHoldingRegisters(1, 0, 1));
                // timeOutExceptionCount is static; the good read after the timeout must bring it
                // back to 0.
                Assert.Equal(0, SerialPortAdapter.timeOutExceptionCount);
            }
        }

        [Fact]
        public void LogsTheExchangeOnlyWhenTicked()
        {
            var console = Console.Out;
            var log = new StringWriter();
            // Restored in finally, so later tests write to the real console even when an assertion
            // throws.
            Console.SetOut(log);
            try
            {
                using (var sensor = new Sensor())
                {
                    foreach (bool ticked in new[] { true, false })
                        using (var window = new Window())
                        {
                            window.Start(1, "", sensor.Port, log: ticked);
                            window.WaitLine(l => l.EndsWith("  100 101 102 103 104 105 106 107"));
                            window.Do(f => f.StopProgram());
                        }
                }
            }
            finally
            {
                Console.SetOut(console);
            }
            // Lines may keep a trailing carriage return, which the Contains checks ignore.
            string[] lines = log.ToString().Split('\n');
            Assert.Contains(lines, l => l.Contains("COM 01 03 00 00 00 08 44 0C"));
            Assert.Contains(lines, l => l.Contains("COM 64"));
            // Single fails if the unticked run also logged an acceptance line.
            Assert.Single(lines, l => l.Contains("COM Ответ принят."));
        }
    }

    public class ErrorPathTests
    {
        [Fact]
        public void WrongCrcGivesAnExchangeError()
        {
            using (var sensor = new Sensor("--simple"))
            using (var window = new Window())
            {
                // The sensor speaks the simple protocol while the form keeps its default one, so
                // replies are expected to fail the form's check.
                window.Start(1, "", sensor.Port);
                ErrorsGoOnUntilStop(window);
            }
        }

        [Fact]
        public void SilentDeviceGivesAnExchangeError()
        {
            using (var sensor = new Sensor("2 --simple"))
            using (var window = new Window())
            {
                window.Start(0, sensor.Serial(), 0, protocol: 1);
                ErrorsGoOnUntilStop(window);
            }
        }

        [Fact]
        public void ExceptionReplyOverSerialGivesAnExchangeError()
        {
            using (var sensor = new Sensor())
            using (var window = new Window())
            {
                // Reading from register 60 is expected to draw an exception reply.
                window.Do(f => f.FirstRegText.Text = "60");
                window.Start(0, sensor.Serial(), 0);
                ErrorsGoOnUntilStop(window);
            }
        }

        [Fact]
        public void RefusedConnectionGivesAnExchangeError()
        {
            using (var window = new Window())
            {
                // Port 1 is expected to have no listener, so the connection is refused.
                window.Start(1, "", 1);
                ErrorsGoOnUntilStop(window);
            }
        }

        static void ErrorsGoOnUntilStop(Window window)
        {
            // Two error lines within 60 show that reading carries on after an error; the failure
            // text lists the lines only if the wait runs out.
            Window.Until(() => window.Lines.Count(l => l == "Ошибка обмена.") >= 2, 60, () => "no repeated exchange error: " + string.Join(" | ", window.Lines));
            Assert.All(window.Lines, l => Assert.Equal("Ошибка обмена.", l));
            window.AssertStops();
        }
    }
}
