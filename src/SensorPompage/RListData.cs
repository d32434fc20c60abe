/*
 * Holds a data count, two data byte arrays, an output buffer and a stop flag.
 */
namespace SensorPompage
{
    public class RListData
    {
        public int DataCount;
        public byte[] DataArr;
        public byte[] DataArr2;
        public byte[] OutBuf;
        public int bStopProc;   //1 останавливает цикл считывания
    }
}
