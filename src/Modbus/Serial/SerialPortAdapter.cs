/*
 * Adapts a SerialPort to the Modbus IStreamResource interface and stops acquisition when reads
 * keep timing out. A static counter of consecutive read timeouts is shared by all adapters; each
 * constructor resets it. When the count reaches the threshold, Read sets stop flags on the main
 * form, shows a modal message and calls StopProgram. Write then skips the port while the count
 * equals the threshold. The per-instance gopStop follows the count on each timeout, and once it
 * exceeds the threshold every later Read returns -255 without touching the port.
 */
using SensorPompage;
using System;
using System.IO.Ports;
using System.Windows.Forms;
using Modbus.IO;
using Serilog.Events;

namespace Modbus.Serial
{
    public class SerialPortAdapter : IStreamResource
    {
        /// <summary>
        /// Set only on a timeout, so a successful read does not lower it, and nothing in this class
        /// lowers it either.
        /// </summary>
        public int gopStop = 0;
        public static int timeOutExceptionCount = 0;
        public static int timeOutExceptionsQuantityToStop = 6;
        
        private const string NewLine = "\r\n";
        private SerialPort _serialPort;
        /// <summary>
        /// Takes the open form registered as "MainForm", or builds a new MainForm if there is none.
        /// </summary>
        private MainForm mainForm = (MainForm)Application.OpenForms["MainForm"] ?? new MainForm();
        public SerialPortAdapter(SerialPort serialPort)
        {
            _serialPort = serialPort;
            // Each new connection counts its timeouts anew; a count left from a stopped one
            // would hold back its writes and reads.
            timeOutExceptionCount = 0;
            _serialPort.NewLine = NewLine;
            // Both timeouts are 30 ms until a caller changes them through the properties below.
            _serialPort.WriteTimeout = 30;
            _serialPort.ReadTimeout = 30;
        }

        /// <summary>
        /// -1 is the value SerialPort uses for an infinite timeout.
        /// </summary>
        public int InfiniteTimeout => -1;

        public int ReadTimeout
        {
            get { return _serialPort.ReadTimeout; }
            set { _serialPort.ReadTimeout = value; }
        }

        public int WriteTimeout
        {
            get { return _serialPort.WriteTimeout; }
            set { _serialPort.WriteTimeout = value; }
        }
       

        public void DiscardInBuffer()
        {
            try
            {
                // Open failures are swallowed. If the port is still closed, the discard below
                // throws InvalidOperationException to the caller.
                if (!_serialPort.IsOpen)
                {
                    _serialPort.Open();
                }
            }
            catch (Exception)
            {
            }
            
         
           _serialPort.DiscardInBuffer();
            
        }

        /// <summary>
        /// Returns the byte count, or -1 after a timeout or InvalidOperationException. Trace: the
        /// seventh straight timeout sets gopStop to 7, so the next call returns -255 and resets the
        /// count to 0.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            int bytesRead;
            
            if (gopStop <= timeOutExceptionsQuantityToStop) 
            {
                
                try
                {
                    bytesRead = _serialPort.Read(buffer, offset, count);
                    // Only consecutive timeouts count, so any successful read clears the counter.
                    timeOutExceptionCount = 0;
                }
                catch (TimeoutException e)
                {
                    PompageLogger
                        .log
                        .Write(LogEventLevel.Warning, e.Message, DateTime.Now);
                    timeOutExceptionCount++;
                    gopStop = timeOutExceptionCount;
                    
                    // The stop runs once, on the sixth consecutive timeout. Reads still
                    // proceed while gopStop is at most 6.
                    if (timeOutExceptionCount == timeOutExceptionsQuantityToStop)
                    {
                        // The form flags are set before the message box, which blocks this thread
                        // until the user presses OK.
                        mainForm.bStart = 1;
                        mainForm.cData.bStopProc = 1;
                        MessageBox.Show("Первышено время отклика для точки.",
                                    "Считывание данных прервано!", 
                                    MessageBoxButtons.OK, 
                                    MessageBoxIcon.Hand);

                        try
                        {
                            mainForm.StopProgram();
                        }
                        catch (NullReferenceException nullEx)
                        {
                            PompageLogger
                                .log
                                .Write(LogEventLevel.Warning, nullEx.Message, DateTime.Now);
                        }
                    }

                    // The timeout that triggers the stop still returns -1 to the caller.
                    bytesRead = -1;
                }
                catch (InvalidOperationException invalidEx)
                {
                    PompageLogger
                        .log
                        .Write(LogEventLevel.Warning, invalidEx.Message, DateTime.Now);
                    
                    bytesRead = -1;
                }
            }
            else
            {
                timeOutExceptionCount = 0;
                return -255;
            }
            
            return bytesRead;

        }

        public void Write(byte[] buffer, int offset, int count)
        {
            try
            {
                // Останавливаем acquiring если подключение не отвечает
                if (timeOutExceptionCount != timeOutExceptionsQuantityToStop)
                {
                    _serialPort.Write(buffer, offset, count);
                }

            }
            catch
            {

                PompageLogger
                    .log
                    .Write(LogEventLevel.Information, "что-то пошло не так на 81 строке SerialModbus.Write", DateTime.Now);
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The null-conditional makes a second Dispose call harmless. Any other member used
                // after disposal dereferences null.
                _serialPort?.Dispose();
                _serialPort = null;
            }
        }
    }
}
