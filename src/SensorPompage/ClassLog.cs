using System;

namespace SensorPompage
{
    /// <summary>
    /// Exchange log: each call writes one line through PompageLogger.log, the channel name first.
    /// </summary>
    public class ClassLog
    {
        public void WriteLogByCan(string sCan, string sMess)
        {
            PompageLogger.log.Information(sCan + " " + sMess);
        }

        public void WriteLineHexByCan(string sCan, byte[] pBuff, int nCount)
        {
            WriteLogByCan(sCan, BitConverter.ToString(pBuff, 0, nCount).Replace('-', ' '));
        }

        public void WriteByteHexByCan(string sCan, byte b)
        {
            WriteLogByCan(sCan, b.ToString("X2"));
        }

        public void WriteByteHex(byte b)
        {
            PompageLogger.log.Information(b.ToString("X2"));
        }
    }
}
