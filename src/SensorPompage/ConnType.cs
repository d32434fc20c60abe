namespace SensorPompage
{
        /// <summary>
        /// Selects the transport, either a serial port or a TCP connection.
        /// </summary>
        public enum ConnType { COMType, TCPConn }

        /// <summary>
        /// Selects the exchange protocol.
        /// </summary>
        public enum ProtocolType { ModBus, Simple }
}
