/*
 * Exchanges a request and a length-prefixed reply over the shared ConnectionDevice without any
 * CRC. Transmit clears bProc, opens the device, empties its input queue and writes the request
 * bytes unchanged. It then reads one length byte and that many more bytes into the response. Any
 * failure, timeouts included, ends as -1.
 */
using System;
using DatabaseLib;


namespace SensorPompage
{
  public class SimpleProtocol : Protocols
  {
    
    public override int Transmit(ProtocolExchangingData pReq)
    {
      
        try
        {
            CDevice.bProc = 0;
            if (CDevice.OpenDevice() != 0)
                return -1;
            
            CDevice.PurgeIn();
         
            if (SendReq(pReq) == -1)
                return -1;
            else
                return GetResp(pReq);
        }
        catch
        {
            return -1;
        }
    }
      

    private int SendReq(ProtocolExchangingData pReq)
    {
        if (CDevice.WriteString(pReq.Request, pReq.CountReq) == -1)
                return -1;
            
            return 0;
      }

    private byte GetByte()
    {
      // Gives up after TimeByte polls of 5 units each per byte.
      for (int i = 0; i < TimeByte; i++)
      {
          if (CDevice.InQueueCount() > 0) {
              return CDevice.ReadByte();
          }
          else
          CDevice.WaitByte(5);
      }
      throw new Exception("Ошибка приема ответа в функции");
      }

    private int GetResp(ProtocolExchangingData pReq)
    {
      CDevice.bProc = 0; 
      
      byte Len, b;
      
      Len = GetByte();
      pReq.AddRes(new byte[] { Len });
       // The length byte is stored too, so Len 3 leaves CountResp at 4.
       for (int i = 0; i < Len; i++)
       {
         b = GetByte();
         pReq.AddRes(new byte[] { b });
       }

       return 0;
    }
    }
}
