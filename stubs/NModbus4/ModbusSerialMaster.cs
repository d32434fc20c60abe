// Small replacement for the parts of NModbus4 that the program calls (not served by the registry):
// a Modbus RTU master that reads holding registers (function 3, CRC-16) over an IStreamResource.
using System;
using System.IO;
using Modbus.IO;

namespace Modbus.IO
{
    public interface IStreamResource
    {
        void DiscardInBuffer();
        int Read(byte[] buffer, int offset, int count);
        void Write(byte[] buffer, int offset, int count);
    }
}

namespace Modbus.Device
{
    public interface IModbusSerialMaster
    {
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
    }

    public class ModbusSerialMaster : IModbusSerialMaster
    {
        private readonly IStreamResource _transport;

        private ModbusSerialMaster(IStreamResource transport)
        {
            _transport = transport;
        }

        public static ModbusSerialMaster CreateRtu(IStreamResource streamResource)
        {
            return new ModbusSerialMaster(streamResource);
        }

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] request = WithCrc(new byte[] { slaveAddress, 3, (byte)(startAddress >> 8), (byte)startAddress,
                (byte)(numberOfPoints >> 8), (byte)numberOfPoints }, 6);
            _transport.DiscardInBuffer();
            _transport.Write(request, 0, request.Length);

            byte[] reply = new byte[5 + 2 * numberOfPoints];
            int length = reply.Length;
            for (int got = 0; got < length; )
            {
                int n = _transport.Read(reply, got, length - got);
                if (n <= 0)
                    throw new TimeoutException("No reply from device " + slaveAddress);
                got += n;
                if (got >= 2 && (reply[1] & 0x80) != 0)
                    length = 5;
            }
            byte[] crc = WithCrc(reply, length - 2);
            if (crc[length - 2] != reply[length - 2] || crc[length - 1] != reply[length - 1])
                throw new IOException("Wrong CRC in the reply");
            // An exception reply throws IOException here, whereas NModbus4 throws its
            // SlaveException carrying the exception code.
            if (reply[1] != 3)
                throw new IOException("Exception reply, code " + reply[2]);

            ushort[] registers = new ushort[numberOfPoints];
            for (int i = 0; i < numberOfPoints; i++)
                registers[i] = (ushort)((reply[3 + 2 * i] << 8) | reply[4 + 2 * i]);
            return registers;
        }

        // Copies the first count bytes and appends their CRC-16 (polynomial 0xA001), low byte first.
        private static byte[] WithCrc(byte[] frame, int count)
        {
            ushort crc = 0xFFFF;
            byte[] result = new byte[count + 2];
            for (int i = 0; i < count; i++)
            {
                result[i] = frame[i];
                crc ^= frame[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            result[count] = (byte)crc;
            result[count + 1] = (byte)(crc >> 8);
            return result;
        }
    }
}
