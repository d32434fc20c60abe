/*
 * Base for the exchange protocols. It holds the connection device, CRC switch, byte-poll limit,
 * logging header and send/response timestamps, and its default Transmit does nothing and returns
 * 0.
 */
using System;
using DatabaseLib;
using Serilog;
using Serilog.Events;

namespace SensorPompage
{
  public class Protocols
  {
    public int bNeedCRC = 1;
    public int TimeByte = 40;
    public ConnectionDevice CDevice;
    public string AddHeader;
    public DateTime SendNow;
    public DateTime RespNow;
    protected int QNum;
    
    public  string fAddHeader()
    {
        string retstr = AddHeader;
        AddHeader = "";
        return retstr;
    }

    public Protocols()
    {
      QNum = 1; 
    }

    public virtual int Transmit(ProtocolExchangingData pReq)
    {
      return 0;
    }
    

   }
}
