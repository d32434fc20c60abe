using System.IO.Ports;

namespace SensorPompage
{
    public enum ParamEnum
    {
        PETimePage1 = 1,
        PETimePage2,
        PETimePage3,
        PETimePage4,
        PETimeComm,
        PECurrPage,
        PEVersion
    }
    public enum Param
    {
        COMPortParity
    }
    public static class ClassParam
    {
        public static string ComPort;    //Порт
        public static int BaudRate;     //Скорость
        public static int Address;      //адрес модуля связи в сети
        /// <summary>
        /// Length of the most recent span to request, in minutes.
        /// </summary>
        public static int Period;       //информации за последний указать час (минуты)
        public static int BLog;         //Логи выводить = 1;
        /// <summary>
        /// Receive timeout; the main window's timeout field sets it, 500 by default.
        /// </summary>
        public static int cTimeOut;     //время по умолчанию при приеме данных в потоке по запросу | по умолчанию 500

        public static Parity Parity;         //Четность
        public static StopBits stopBits;    //Стоповые биты
    }
}
