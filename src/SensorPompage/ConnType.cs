namespace SensorPompage
{
        /// <summary>
        /// Selects the transport, either a serial port or a TCP connection.
        /// </summary>
        public enum ConnType { ComPort, TCPConn }
}
