// Stand-in for the sensor, a device these machines lack: a Modbus RTU slave (or, with --simple, the
// Simple protocol) on 127.0.0.1 with a table of 64 holding registers, register i starting at 100 + i.
// Usage: mono SensorDevice.exe [PORT] [ADDRESS] [--simple]   (port 5020 and address 1 by default)
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

static class SensorDevice
{
    static readonly ushort[] Registers = new ushort[64];
    static byte Address = 1;
    static bool Simple;

    static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 5020;
        if (args.Length > 1 && args[1] != "--simple")
            Address = byte.Parse(args[1]);
        Simple = Array.IndexOf(args, "--simple") >= 0;
        for (int i = 0; i < Registers.Length; i++)
            Registers[i] = (ushort)(100 + i);

        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("Sensor stand-in: address {0}, {1}, 127.0.0.1:{2}", Address, Simple ? "Simple" : "Modbus RTU", port);
        while (true)
        {
            Socket client = listener.AcceptSocket();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    // Gathers bytes into a frame; bytes that make no frame are dropped after a pause of 20 ms.
    static void Serve(Socket client)
    {
        List<byte> frame = new List<byte>();
        byte[] one = new byte[1];
        try
        {
            while (true)
            {
                if (!client.Poll(20000, SelectMode.SelectRead))
                {
                    frame.Clear();
                    continue;
                }
                if (client.Receive(one) == 0)
                    break;
                frame.Add(one[0]);
                if (frame.Count < 2 || frame.Count != FrameLength(frame))
                    continue;
                byte[] reply = Answer(frame.ToArray());
                if (reply != null)
                    client.Send(reply);
                frame.Clear();
            }
        }
        catch (SocketException)
        {
        }
        client.Close();
    }

    // Bytes a request needs: address, function, start and count or value, byte count and values for 16.
    static int FrameLength(List<byte> frame)
    {
        int crc = Simple ? 0 : 2;
        if (frame[1] != 16)
            return 6 + crc;
        return frame.Count < 7 ? int.MaxValue : 7 + frame[6] + crc;
    }

    static byte[] Answer(byte[] request)
    {
        int length = request.Length;
        if (!Simple)
        {
            length -= 2;
            ushort crc = Crc(request, length);
            if (request[length] != (byte)crc || request[length + 1] != (byte)(crc >> 8))
                return null;
        }
        if (request[0] != Address)
            return null;

        byte func = request[1];
        int start = (request[2] << 8) | request[3];
        int count = (request[4] << 8) | request[5];
        List<byte> reply = new List<byte> { request[0], func };
        // The Modbus standard answers a read count outside 1 to 125 with exception code 3. Here a
        // count of 0 gets a normal reply with byte count 0, and counts past the table get code 2.
        if (func == 3 && start + count <= Registers.Length)
        {
            reply.Add((byte)(2 * count));
            for (int i = start; i < start + count; i++)
                reply.AddRange(new[] { (byte)(Registers[i] >> 8), (byte)Registers[i] });
            if (Simple)
                reply.RemoveRange(0, 2);
        }
        else if (func == 6 && start < Registers.Length && !Simple)
        {
            Registers[start] = (ushort)count;
            reply.AddRange(new[] { request[2], request[3], request[4], request[5] });
        }
        else if (func == 16 && start + count <= Registers.Length && !Simple)
        {
            for (int i = 0; i < count; i++)
                Registers[start + i] = (ushort)((request[7 + 2 * i] << 8) | request[8 + 2 * i]);
            reply.AddRange(new[] { request[2], request[3], request[4], request[5] });
        }
        else if (Simple)
            return null;
        else
            reply = new List<byte> { request[0], (byte)(func | 0x80), (byte)(func == 3 || func == 6 || func == 16 ? 2 : 1) };

        if (!Simple)
        {
            ushort crc = Crc(reply.ToArray(), reply.Count);
            reply.AddRange(new[] { (byte)crc, (byte)(crc >> 8) });
        }
        return reply.ToArray();
    }

    // CRC-16 of Modbus RTU: start 0xFFFF, reflected polynomial 0xA001.
    static ushort Crc(byte[] data, int count)
    {
        ushort crc = 0xFFFF;
        for (int i = 0; i < count; i++)
        {
            crc ^= data[i];
            for (int bit = 0; bit < 8; bit++)
                crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
        }
        return crc;
    }
}
