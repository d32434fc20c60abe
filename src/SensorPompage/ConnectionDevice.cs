/*
 * Serial and TCP transports that share one byte-level device API: open, configure, write, read a
 * single byte, wait for input, purge and close. FabricaClass picks ComPort or TCPDevice from
 * ConnParam.cConnType. Callers then work through the ConnectionDevice virtuals, whose base
 * versions do nothing and return 0. When bEcho is 1, every write reads back and discards up to as
 * many bytes as it sent. TCPDevice decides bEcho with a one-time CheckEcho probe while opening.
 * TCPDevice drains the socket into a QueueBuffer and reads from there, ComPort reads the
 * SerialPort directly, and both poll with Thread.Sleep and throw when nothing arrives.
 */
using Serilog.Events;
using System;
using System.Net.Sockets;
using System.IO;
using System.IO.Ports;
using System.Runtime.Remoting.Contexts;
using System.Threading;
using Modbus.Device;
using Modbus.Serial;
using Modbus.IO;


namespace SensorPompage
{
    /// <summary>
    /// Settings for one link. SetConnection and CreateConnection read these fields, and only part
    /// of them applies to a given ConnType.
    /// </summary>
    public class ConnParam
    {
        public ConnType cConnType;

        public int PriborAddr;

        /// <summary>
        /// тип протокола
        /// </summary>
        public ProtocolType ProtType;

        public string ComPort;
        public int BaudRate;
        public int DataBits;
        public int GPRSType;
        public int GPRSWait;
        public int RadioSleep;
        public Parity cParity;
        public StopBits cStopBits;
        public uint RadioID;
        public uint RemoteAddr;
        public uint LocalAddr;
        public string TelNum;
        public string ModemInit;
        public string IPAddr;
        public int IPPort;
        public int bProc = 1;

        /// <summary>
        /// Returns "COM" for every link type, and both transports use it as the log tag when they
        /// log bytes or messages.
        /// </summary>
        public string sConnPrivate()
        {
            return "COM";

        }

        /// <summary>
        /// A serial link yields just the port name. Any other type yields the IP address, a colon
        /// and the port number.
        /// </summary>
        public string GetConnString()
        {
            if (cConnType == ConnType.COMType)
                return ComPort;

            return IPAddr + ":" + IPPort;

        }


    }
    /// <summary>
    /// Base transport whose virtuals are no-ops returning 0, so subclasses override only what they
    /// support.
    /// </summary>
    public class ConnectionDevice
    {
        /// <summary>
        /// Static, so one lock object is shared by every instance of every transport.
        /// </summary>
        public static object LockModList = new object();
        public ClassLog CLog;
        public ConnParam cConnParam;
        /// <summary>
        /// bEcho set to 1 makes every write consume its own echo. bCheckEcho set to 1 means the
        /// echo probe has already run.
        /// </summary>
        public int bEcho;
        public int bCheckEcho;
        /// <summary>
        /// When false, CloseDevice leaves the port or socket open for reuse.
        /// </summary>
        public bool DisconnectOperation = false;
        public bool Connected = false; //для открытия полей
        public int bProc = 1;


        public ConnectionDevice()
        { }

        public virtual int OpenDevice()
        {
            return (0);
        }

        public virtual int CloseDevice()
        {
            return (0);

        }

        public virtual void Destroy()
        {

        }

        public virtual int SetConnection(ConnParam cConnParam)
        {
            return 0;
        }

        public virtual void DisConnect()
        {

        }

        #region Write-----------------------------
        public virtual void WriteString(params byte[] pBuff)
        {
        }

        public virtual int WriteString(byte[] pBuff, int nCount)
        {
            return (0);
        }

        #endregion
        public virtual byte ReadByte()
        {
            return (0x00);
        }
        public virtual void PurgeIn()
        {
        }

        public virtual int InQueueCount()
        {
            return (0);
        }
        public virtual int WaitByte(int nCount)
        {
            return (0);
        }

        /// <summary>
        /// Probes whether the line echoes written bytes. It runs at most once per instance, because
        /// bCheckEcho stays 1 afterwards.
        /// </summary>
        public void CheckEcho()
        {  
            byte Elem = 0;
            int i;
            int j = 0;
            if (bCheckEcho == 0)
            {
                // bEcho is cleared before the probe write so that WriteString doesn't try to
                // swallow the probe's own echo.
                bEcho = 0;

                byte[] BCommand = new byte[3];
                for (int q = 0; q < 3; q++)
                    BCommand[q] = 0xFF;
                Thread.Sleep(100);
                WriteString(BCommand, BCommand.Length);

                i = 0;
                try
                {
                    // At most 4 rounds of WaitByte(10), stopping after 3 bytes. That is up to
                    // about 0.4 s on ComPort (10 ms polls) or 4 s on TCPDevice (100 ms polls).
                    do
                    {

                        if (WaitByte(10) == 1)
                        {
                            Elem = ReadByte();
                            i++;
                        }
                        j++;
                    } while (i < 3 && j < 4);
                    // Three bytes back means echo. With fewer bytes, the decision rests on whether
                    // the last byte read was 0xFF. With no byte at all, Elem is still 0, so bEcho
                    // is 0.
                    if (i == 3)
                    {
                        bEcho = 1;
                    }
                    else
                    {
                        if (Elem == 0xFF)
                            bEcho = 1;
                        else
                            bEcho = 0;
                    }
                }
                catch
                {
                    // A read failure inside the probe counts as no echo, and the probe is still
                    // marked done below.
                    bEcho = 0;
                }
                bCheckEcho = 1;
            }
        }

        public virtual void SetParam(int ParamCode, int ParamValue)
        {

        }

        protected void fSetStatus(string sMess)
        {

        }
    }

    /// <summary>
    /// Serial transport built on System.IO.Ports.SerialPort, with an optional Modbus RTU master on
    /// the same port.
    /// </summary>
    public class ComPort : ConnectionDevice
    {
        protected SerialPort CComPort;
        public string PortName;
        IModbusSerialMaster master;


        public ComPort()
        {
            bEcho = 0;

            CComPort = new SerialPort();
        }

        public override int OpenDevice()
        {
            // Gives cConnParam a fresh instance, so the sConnPrivate log-tag calls in the read and
            // write paths have an object to use.
            cConnParam = new ConnParam();

            // An already open port is left as it is and reported as success.
            if (!CComPort.IsOpen)
            {
                try
                {
                    CComPort.Open();
                }
                catch (Exception)
                {
                    // Any failure to open, such as a missing or busy port, yields -1 and leaves
                    // Connected unchanged.
                    return (-1);
                }
                CComPort.DtrEnable = true;
                Connected = true;
            }
            return (0);
        }

        public override int CloseDevice()
        {
            // Without DisconnectOperation the port stays open, and the next OpenDevice sees IsOpen
            // and skips reopening.
            if(DisconnectOperation)
                CComPort.Close();
            
            return (0);
         }

        public override void Destroy()
        {
            // Closes unconditionally and drops the SerialPort, so no other ComPort method can be
            // used on this instance afterwards.
            CComPort.Close();

            CComPort = null;
        }

        public override int SetConnection(ConnParam cConnParam)
        {
            // The port is closed first so the new name and line settings apply on the next
            // OpenDevice. Only ArgumentNullException is caught here, and any other exception from
            // Close propagates.
            if (CComPort.IsOpen)
            {
                try
                {
                    CComPort.Close();
                }
                catch (ArgumentNullException error)
                {
                    PompageLogger.log.Write(LogEventLevel.Error, error.Message, error.HelpLink, DateTime.Now);
                }
            }

            PortName = cConnParam.ComPort;
            CComPort.PortName = cConnParam.ComPort;
            CComPort.BaudRate = cConnParam.BaudRate;
            CComPort.DataBits = cConnParam.DataBits;
            CComPort.StopBits = cConnParam.cStopBits;
            CComPort.Parity = cConnParam.cParity;
            // Read timeout for CComPort comes from the global ClassParam.cTimeOut, not from
            // ConnParam.
            CComPort.ReadTimeout = ClassParam.cTimeOut;
            return (0);
        }

        /// <summary>
        /// Only the Param.COMPortParity code is handled, and the value is cast straight to the
        /// Parity enum. Other codes are ignored.
        /// </summary>
        public override void SetParam(int ParamCode, int ParamValue)
        {
            if (ParamCode == (int)Param.COMPortParity)
                CComPort.Parity = (Parity)ParamValue;
        }


        #region Write
        public override int WriteString(byte[] pBuff, int nCount)
        {
            CComPort.Write(pBuff, 0, nCount);
            int i,j;
            if (bEcho == 1)
            {
                // Echo consumption: wait up to 0.5 s for a first byte, then poll every 10 ms (up
                // to 1001 times, about 10 s) until nCount bytes are queued. Then read exactly
                // nCount bytes and drop them.
                WaitByte(50);
                i = 0;
                do
                {
                    j = CComPort.BytesToRead;
                    Thread.Sleep(10);
                    i++;
                } while (j < nCount && i <= 1000);
                // Each ReadByte throws if no byte arrives within about 0.3 s, so a short echo
                // surfaces as an exception from the write.
                for (int q = 0; q < nCount; q++)
                {
                    ReadByte();
                }
            }
            if (CLog != null)
                CLog.WriteLineHexByCan(cConnParam.sConnPrivate(), pBuff, nCount);
            return (0);
        }

        /// <summary>
        /// Same as the counted overload, but for the whole array and with 30 ms polls, so the echo
        /// wait can reach about 30 s.
        /// </summary>
        public override void WriteString(params byte[] pBuff)
        {
            CComPort.Write(pBuff, 0, pBuff.Length);
            int i, j;
            if (bEcho == 1)
            {
                WaitByte(50);
                i = 0;
                do
                {
                    j = CComPort.BytesToRead;
                    Thread.Sleep(30);
                    i++;
                } while (j < pBuff.Length && i <= 1000);
                for (int q = 0; q < pBuff.Length; q++)
                {
                    ReadByte();
                }
            }
            if (CLog != null)
                CLog.WriteLineHexByCan(cConnParam.sConnPrivate(), pBuff, pBuff.Length);
        }

        /// <summary>
        /// Must run before ModbusConnection. It builds an RTU master on the same SerialPort, so
        /// Modbus traffic shares the settings and open state managed above.
        /// </summary>
        public void ModbusC()
        {
            SerialPortAdapter serialPort = new SerialPortAdapter(CComPort);
            master = ModbusSerialMaster.CreateRtu(serialPort);
        }

        /// <summary>
        /// On a timeout or any other failure this logs it and returns null instead of throwing.
        /// </summary>
        public ushort[] ModbusConnection(byte slaveId, ushort startAddress, ushort numberOfPoints)
        {
            try
            {
                return master.ReadHoldingRegisters(slaveId, startAddress, numberOfPoints);
            }
            catch (TimeoutException te)
            {
                PompageLogger.log.Write(LogEventLevel.Warning, te.Message, DateTime.Now);
                return null;
            }
            catch (Exception e)
            {
                PompageLogger.log.Write(LogEventLevel.Error, e.Message, DateTime.Now);
                return null;
            }
            
        }
        #endregion

        /// <summary>
        /// Polls BytesToRead up to 10 times at 30 ms intervals. It returns the first byte found and
        /// throws after about 300 ms of silence.
        /// </summary>
        public override byte ReadByte()
        {
            byte x = 0x00;
            int nCountTimeOut = 0;
            int nByteToRead = 0;

            do
            {
                nByteToRead = CComPort.BytesToRead;
                if (nByteToRead > 0)
                {
                    // SerialPort.ReadByte returns -1 only at end of stream. Convert.ToByte would
                    // throw on that value, but data is present at this point.
                    x = Convert.ToByte(CComPort.ReadByte());
                    if (CLog != null)
                        CLog.WriteByteHexByCan(cConnParam.sConnPrivate(), x);
                }
                else
                {
                    Thread.Sleep(30);
                    nCountTimeOut++;
                }
            } while (nCountTimeOut < 10 && nByteToRead == 0);
            if(nByteToRead == 0)
            {
                throw new Exception("Ошибка приема байтов с прибора");
            }
            return (x);
        }

        /// <summary>
        /// Returns 1 as soon as any byte is queued, without reading it. Otherwise it returns 0
        /// after nCount polls 10 ms apart (WaitByte(50) is about 0.5 s).
        /// </summary>
        public override int WaitByte(int nCount)
        {
            for (int i = 0; i < nCount; i++)
            {
                if (CComPort.BytesToRead > 0)
                {
                    return (1);
                }

                Thread.Sleep(10);
            }

            return (0);
        }

        public override int InQueueCount()
        {
            return (CComPort.BytesToRead);
        }
        public override void PurgeIn()
        {
            // Mono's ReadExisting waits for a byte and times out when the buffer is empty
            if (CComPort.BytesToRead > 0)
                CComPort.ReadExisting();
        }
    }

    /// <summary>
    /// TCP transport. Socket bytes are moved into InBuffer, and every read is served from that
    /// buffer.
    /// </summary>
    public class TCPDevice : ConnectionDevice
    {
        protected NetworkStream nStream;
        protected TcpClient MyClient;
        BufferedStream BufStream;
        StreamReader StrReader;
        /// <summary>
        /// Holds bytes already pulled from nStream but not yet consumed by ReadByte.
        /// </summary>
        QueueBuffer InBuffer;

        public TCPDevice()
        {
            InBuffer = new QueueBuffer();
        }

        /// <summary>
        /// Reconnects only when there is no client or it reports not connected. Otherwise it
        /// returns 0 at once.
        /// </summary>
        public override int OpenDevice()
        {
            if (MyClient == null || !MyClient.Connected)
            {
                fSetStatus("save");

                fSetStatus("подключение");

                // The old client is closed and replaced, because a TcpClient can't reconnect after
                // closing.
                if (MyClient != null)
                    MyClient.Close();
                MyClient = new TcpClient();

                try
                {
                    MyClient.Connect(cConnParam.IPAddr, cConnParam.IPPort);
                }
                catch
                {
                    MyClient.Close();
                    // A failed connect is logged and reported as -1. The streams keep their
                    // previous values.
                    PompageLogger.log.Write(LogEventLevel.Information, "Подключение не успешно| ConnectionDevice.OpenDevice()", DateTime.Now);
                    if (CLog != null)
                        CLog.WriteLogByCan(cConnParam.sConnPrivate(), "Подключение не успешно");

                    fSetStatus("Подключение не успешно");
                    return -1;
                }

                nStream = MyClient.GetStream();
                BufStream = new BufferedStream(nStream);
                StrReader = new StreamReader(nStream);

                // Drops bytes left from an earlier connection and puts the read position at index
                // 0, where the first Add writes.
                InBuffer.reset();

                // Echo probing happens only on the first successful connect of this instance,
                // because CheckEcho runs once.
                CheckEcho();

                fSetStatus("restore");
            }

            return (0);
        }
        public override void Destroy()
        {
            DisConnect();
        }
        /// <summary>
        /// Requires a prior successful OpenDevice when DisconnectOperation is set, since nStream
        /// and MyClient are used without null checks.
        /// </summary>
        public override int CloseDevice()
        {
            if (DisconnectOperation)
            {
                nStream.Close();
                MyClient.Close();

            }
            return (0);
        }

        /// <summary>
        /// Null-checked variant of closing, also used by Destroy.
        /// </summary>
        public override void DisConnect()
        {
            if (nStream != null)
                nStream.Close();
            if (MyClient != null)
                MyClient.Close();
        }

        #region Write
        /// <summary>
        /// With echo on, wait up to about 10 s for input, then read until nCount bytes are consumed
        /// or about 1 s passes with no data (51 idle polls of 20 ms). Unlike ComPort, a short echo
        /// ends the loop quietly.
        /// </summary>
        public override int WriteString(byte[] pBuff, int nCount)
        {
            int i;
            int k = 0;

            nStream.Write(pBuff, 0, nCount);

            if (bEcho == 1)
            {
                WaitByte(100);
                i = 0;
                do
                {
                    // InQueueCount covers only bytes already buffered, so the socket's
                    // DataAvailable is checked too.
                    if (InQueueCount() > 0 || nStream.DataAvailable)
                    {
                        ReadByte();
                        k ++;
                    }
                    else
                    {
                        Thread.Sleep(20);
                        i++;
                    }
                } while (k < nCount && i <= 50);
            }

            if (CLog != null)
                CLog.WriteLineHexByCan(cConnParam.sConnPrivate(), pBuff, nCount);
            return (0);
        }

        /// <summary>
        /// Same echo handling as the counted overload, applied to the whole array.
        /// </summary>
        public override void WriteString(params byte[] pBuff)
        {
            nStream.Write(pBuff, 0, pBuff.Length);

            int i;
            int k = 0;

            if (bEcho == 1)
            {
                    WaitByte(100);
                    i = 0;
                    do
                    {
                        if (InQueueCount() > 0 || nStream.DataAvailable)
                        {
                            ReadByte();
                            k ++;
                        }
                        else
                        {
                            Thread.Sleep(20);
                            i++;
                        }
                    } while (k < pBuff.Length && i <= 50);
            }

            if (CLog != null)
                CLog.WriteLineHexByCan(cConnParam.sConnPrivate(), pBuff, pBuff.Length);
        }
        #endregion

        /// <summary>
        /// Serves buffered bytes first. Only when the buffer is empty does it drain the socket
        /// once, and it throws if that yields nothing, without waiting.
        /// </summary>
        public override byte ReadByte()
        {
            byte x = 0x00;

            if (InBuffer.count > 0)
            {
                x = InBuffer.GetNext();
                if (CLog != null)
                    CLog.WriteByteHexByCan(cConnParam.sConnPrivate(), x);
                return (x);
            }

            ReadInBuf();
            if (InBuffer.count > 0)
            {
                x = InBuffer.GetNext();
                if (CLog != null)
                    CLog.WriteByteHex(x);
                return (x);
            }
            throw new Exception("Ошибка приема байтов с прибора");
        }

        /// <summary>
        /// Copies every byte the socket currently reports as available into InBuffer, and stops as
        /// soon as DataAvailable is false.
        /// </summary>
        void ReadInBuf()
        {

            byte x = 0x00;
            bool IsData;
            do
            {
                IsData = nStream.DataAvailable;
                if (IsData)
                {
                    x = Convert.ToByte(nStream.ReadByte());
                    InBuffer.Add(x);
                }
            } while (IsData);
        }

        /// <summary>
        /// Returns 1 if bytes are buffered or the socket has data (which is drained into InBuffer).
        /// It polls every 100 ms, so WaitByte(100) can take about 10 s.
        /// </summary>
        public override int WaitByte(int nCount)
        {
            for (int i = 0; i < nCount; i++)
            {
                if (InBuffer.count > 0)
                    return (1);
                if (nStream.DataAvailable)
                {
                    ReadInBuf();

                    return (1);
                }

                Thread.Sleep(100);
            }

            return (0);
        }

        public override int InQueueCount()
        {
            return (InBuffer.count);
        }
        /// <summary>
        /// Discards only buffered bytes. Data still waiting in the socket is not touched.
        /// </summary>
        public override void PurgeIn()
        {
            InBuffer.reset();
        }
    }


    /// <summary>
    /// Byte queue stored in one flat array: Add writes at endPos+1 and GetNext reads at pos.
    /// Positions rewind only on reset or when Add runs past the end.
    /// </summary>
    public class QueueBuffer
    {
        byte[] buffer;
        int pos;
        int endPos;
        public int count;
        /// <summary>
        /// Capacity of 16384 bytes, and it never grows.
        /// </summary>
        int Max = 16384;

        /// <summary>
        /// pos starts at -1, and reset sets it to 0, so reset is called before reading.
        /// TCPDevice.OpenDevice does this.
        /// </summary>
        public QueueBuffer()
        {
            buffer = new byte[Max];
            pos = -1;
            endPos = -1;
            count = 0;
        }

        /// <summary>
        /// When endPos passes the last slot, writing and reading restart at index 0 and count drops
        /// to 0. Any unread bytes are discarded rather than overwriting the buffer in a ring.
        /// </summary>
        public void Add(byte to_add)
        {
            endPos++;
            if (endPos > Max - 1)
            {
                endPos = 0;
                pos = 0;
                count = 0;
            }
            buffer[endPos] = to_add;
            count++;
        }
        /// <summary>
        /// After reset, Add(7) puts 7 at index 0 with count 1. GetNext returns buffer[0] and leaves
        /// pos 1, count 0. An empty queue returns 0, which looks the same as a real zero byte.
        /// </summary>
        public byte GetNext()
        {
            if (count > 0)
            {
                byte result = buffer[pos];
                if (pos > Max - 1)
                {
                    pos = 0;
                    count = 1;
                }
                pos++;
                count--;
                return result;
            }
            return 0;
        }
        /// <summary>
        /// Clears the queue and rewinds both positions, so the next Add writes at 0 and the next
        /// GetNext reads at 0.
        /// </summary>
        public void reset()
        {
            pos = 0;
            endPos = -1;
            count = 0;
        }
    }

    /// Абстрактная фабрика создает экземпляр необходимого связного класса
    /// Равнозначным классом считать = ComPort и TCPDevice 
    /// либо через свой интерфейс создать класс потомок производный от ConnectionDevice
    
    public static class FabricaClass
    {
        /// <summary>
        /// Maps COMType to ComPort and TCPConn to TCPDevice. The returned object still needs
        /// SetConnection or field setup, and then OpenDevice.
        /// </summary>
        public static ConnectionDevice CreateConnection(ConnParam cConnParam)
        {
            ConnectionDevice Myclient = null;

            if(cConnParam.cConnType == ConnType.COMType)
                Myclient = new ComPort();
            else if(cConnParam.cConnType == ConnType.TCPConn)
                Myclient = new TCPDevice();
            
            // Any other ConnType yields null, so callers check the result before use.
            return (Myclient);
        }
    }
}
