/*
 * Runs the protocol classes and byte helpers over scripted input. Replying subclasses
 * ConnectionDevice, so Transmit reads a queued reply after a set number of empty polls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace SensorPompage.Tests
{
    public class ProtocolTests
    {
        // A device that stays silent for its first WaitByte polls, then has the whole reply queued.
        class Replying : ConnectionDevice
        {
            readonly Queue<byte> reply;
            /// <summary>
            /// May go negative; InQueueCount only tests for a positive value.
            /// </summary>
            int silent;

            public Replying(int silent, params byte[] reply)
            {
                this.silent = silent;
                this.reply = new Queue<byte>(reply);
            }

            public override int InQueueCount() => silent > 0 ? 0 : reply.Count;
            public override int WaitByte(int nCount)
            {
                silent--;
                return 0;
            }

            /// <summary>
            /// Queue.Dequeue throws when empty, so reading past the scripted reply fails the test.
            /// </summary>
            public override byte ReadByte() => reply.Dequeue();
        }

        [Fact]
        public void ModbusKeepsTheDataBytesOfCoilAndInputReplies()
        {
            var coils = new ProtocolExchangingData(1);
            Assert.Equal(0, new ModBusProtocol { CDevice = new Replying(0, 0x01, 0x01, 0x01, 0x05, 0x91, 0x8B) }.Transmit(coils));
            // Response keeps the whole frame; the data byte follows address, function and byte
            // count at index 3.
            Assert.Equal(5, coils.Response[3]);

            var inputs = new ProtocolExchangingData(2);
            Assert.Equal(0, new ModBusProtocol { CDevice = new Replying(0, 0x01, 0x02, 0x02, 0x05, 0x0A, 0x3A, 0xEF) }.Transmit(inputs));
            Assert.Equal(new byte[] { 0x05, 0x0A }, inputs.Response.Skip(3).Take(2));
        }

        [Fact]
        public void SimpleWaitsTimeBytePollsForEachByte()
        {
            var req = new ProtocolExchangingData(3);
            // TimeByte is 40 by default
            Assert.Equal(0, new SimpleProtocol { CDevice = new Replying(30, 2, 0, 9) }.Transmit(req));
            Assert.Equal(new byte[] { 2, 0, 9 }, req.Response.Take(3));
        }

        [Fact]
        public void ConvertsBytesToValuesAndText()
        {
            // Bytes 1, 2 form the low word 0x0102 and bytes 3, 4 the high word 0x0304, each high
            // byte first.
            Assert.Equal(0x03040102u, ProtocolExchangingData.BytesToLong(new byte[] { 1, 2, 3, 4 }, 0));
            string text = "Датчик давления ДД-100 №42";
            // windows-1251 has one byte per character, so text.Length is also the byte count.
            Assert.Equal(text, ProtocolExchangingData.BytesToString(Encoding.GetEncoding("windows-1251").GetBytes(text), 0, text.Length));
        }

        [Fact]
        public void QueueBufferReadsOnWhenWritingStartsAgainAtItsBeginning()
        {
            var queue = new QueueBuffer();
            queue.reset();
            // Each Add is read at once; 16384 writes are expected to bring writing back to the
            // start, where GetNext must follow.
            for (int i = 0; i < 16384; i++)
            {
                queue.Add(1);
                queue.GetNext();
            }
            queue.Add(7);
            Assert.Equal(7, queue.GetNext());
        }
    }
}
