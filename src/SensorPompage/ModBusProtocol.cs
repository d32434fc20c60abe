/*
 * Runs one Modbus RTU request-response exchange over the ConnectionDevice held in the Protocols
 * base. Transmit opens the device, clears its input queue, sends the request with a CRC-16
 * appended by SendReq, and then calls GetResp. GetResp reads the reply byte by byte through
 * GetByte, decides from the function code how many bytes follow, and checks the trailing CRC.
 * Every received byte, CRC included, is appended to the same ProtocolExchangingData through
 * AddRes. A timeout or a CRC mismatch is raised as an exception, which Transmit turns into -1
 * after closing the device.
 */
using System;
using DatabaseLib;
using Serilog;
using Serilog.Events;

namespace SensorPompage
{
  public class ModBusProtocol : Protocols
  {
    byte RFunc;


    public override int Transmit(ProtocolExchangingData pReq)
    {
      try
      {
            // A non-zero result from OpenDevice returns -1 at once, without calling CloseDevice.
            if (CDevice.OpenDevice() != 0)
                return -1;

          if (CDevice.CLog != null)
              CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(), "");
                
          if (CDevice.CLog != null)
              CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(), "ModBus. " + "Запрос № 1. " + fAddHeader());
          
          // Discards bytes already queued, so GetResp starts at the first byte of this reply
          // rather than at leftovers from an earlier exchange.
          CDevice.PurgeIn();

          // SendNow marks the moment just before sending. RespNow is set in GetResp when the first
          // reply byte arrives, so the two bracket the device's reaction time.
          SendNow = System.DateTime.Now;
          SendReq(pReq);

          if (CDevice.CLog != null)
              CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(), "Ответ.");
          
          // The result is 0 for a normal reply and -2 when the function byte is 0xF0 or 0xF1.
          // Timeouts and a bad CRC throw instead and land in the catch.
          int rr = GetResp(pReq);
          
          if (CDevice.CLog != null)
              CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(), "Ответ принят.");
          
          CDevice.CloseDevice();
          return rr;

         }
         catch (Exception e)
         {
             // Reached from GetByte timeouts, the CRC check and device errors. The device is
             // closed here because the normal CloseDevice call was skipped.
             PompageLogger.log.Write(LogEventLevel.Error, e.Message, e.HelpLink, DateTime.Now);
             CDevice.CloseDevice();

             if (CDevice.CLog != null)
                 CDevice.CLog.WriteLogByCan(CDevice.cConnParam.sConnPrivate(), "Ошибка обмена.");
             
             return -1;

          }
      
      }

    /// <summary>
    /// Copies the request into a new buffer, feeding each byte to FCrcModbus as it goes, so pReq
    /// keeps its bytes without the CRC. When bNeedCRC is 1 the CRC is sent low byte first: a CRC of
    /// 0x1234 goes out as 0x34, 0x12.
    /// </summary>
    private int SendReq(ProtocolExchangingData pReq)
    {
        UInt16 lCRC = 65535;
        byte b;
      
        ProtocolExchangingData NewReq = new ProtocolExchangingData(pReq.RFunc);
        for (int i = 0; i < pReq.CountReq; i++)
        {
            b = pReq.Request[i];
            lCRC = FCrcModbus(b, lCRC);
            NewReq.AddReq(new byte[] { b });
        }
      
        if (bNeedCRC == 1)
            NewReq.AddReq(new byte[] { ProtocolExchangingData.Lo(lCRC), ProtocolExchangingData.Hi(lCRC) });
            
            CDevice.WriteString(NewReq.Request, NewReq.CountReq);
            return 0;
      
      }

    /// <summary>
    /// Polls the input queue up to TimeByte times (40 by default), with WaitByte(10) between polls.
    /// If no byte appears it throws, which aborts the whole reply.
    /// </summary>
    private byte GetByte()
    {
      for (int i = 0; i < TimeByte; i++)
      {
        if (CDevice.InQueueCount() > 0)
        {
            return CDevice.ReadByte();
        }
        else
          CDevice.WaitByte(10);
      }
      throw new Exception("Ошибка приема ответа в функции");
      }

    /// <summary>
    /// Reads the reply in frame order: first byte, function code, then a body whose length depends
    /// on the code. Each byte goes into the running CRC and is appended to pReq, so Response holds
    /// the whole frame including the two CRC bytes.
    /// </summary>
    private int GetResp(ProtocolExchangingData pReq)
    {
      int res = 0;
      int j;
      byte b, b2, b4, b5, b6;
      UInt16 oldcrc = 65535;
      b = GetByte();
      RespNow = System.DateTime.Now;
      oldcrc = FCrcModbus(b, oldcrc);

      pReq.AddRes(new byte[] { b });
   
      
      
      b = GetByte();
      oldcrc = FCrcModbus(b, oldcrc);
      pReq.AddRes(new byte[] { b });

       // A function code not listed here reads no body bytes and goes straight to the CRC.
       switch (b)
       {
           
            case 0x02: // Read DiscreteInputs (0x02)
                    b4 = GetByte();
                    oldcrc = FCrcModbus(b4, oldcrc);
                    pReq.AddRes(new byte[] {b4});

                    // b4 is the byte count the device announces, and the loop reads exactly that
                    // many data bytes.
                    for (j = 1; j <= b4; j++)
                    {
                        b5 = GetByte();
                        oldcrc = FCrcModbus(b5, oldcrc);
                        pReq.AddRes(new byte[] { b5 });
                    }
             break;
               
           case 0x01: //Read Coil Status (01)
           case 0x03: //Read Holding Registers (03)
           case 0x04: //Read Input Registers (04)
                b4 = GetByte();
                oldcrc = FCrcModbus(b4, oldcrc);
                pReq.AddRes(new byte[] {b4});

                // Bytes are read in pairs; an odd byte count, as coil status gives, has one more.
                for (j = 1; j <= b4 / 2; j++)
                {
                    b5 = GetByte();
                    oldcrc = FCrcModbus(b5, oldcrc);
                    b6 = GetByte();
                    oldcrc = FCrcModbus(b6, oldcrc);

                    pReq.AddRes(new byte[] { b5 });
                    pReq.AddRes(new byte[] { b6 });
                }
                // With b4 = 5 the pair loop reads 4 bytes and this branch reads the fifth.
                if (b4 % 2 == 1)
                {
                    b5 = GetByte();
                    oldcrc = FCrcModbus(b5, oldcrc);
                    pReq.AddRes(new byte[] { b5 });
                }

               
                break;

            // These replies have a fixed body of four bytes, read without a count byte.
            case 0x06: //Preset Single Register (06)
            case 0x0F:

                b5 = GetByte();
                oldcrc = FCrcModbus(b5, oldcrc);
                pReq.AddRes(new byte[] { b5 });

                b5 = GetByte();
                oldcrc = FCrcModbus(b5, oldcrc);
                pReq.AddRes(new byte[] { b5 });

                b5 = GetByte();
                oldcrc = FCrcModbus(b5, oldcrc);
                pReq.AddRes(new byte[] { b5 });

                b5 = GetByte();
                oldcrc = FCrcModbus(b5, oldcrc);
                pReq.AddRes(new byte[] { b5 });
                break;

            case 0x10: //Preset Multiple Registers  (0x10)
                
                b5 = GetByte();
                oldcrc = FCrcModbus(b5, oldcrc);
                pReq.AddRes(new byte[] { b5 });

                b5 = GetByte();
                oldcrc = FCrcModbus(b5, oldcrc);
                pReq.AddRes(new byte[] { b5 });

                b5 = GetByte();
                oldcrc = FCrcModbus(b5, oldcrc);
                pReq.AddRes(new byte[] { b5 });

                b5 = GetByte();
                oldcrc = FCrcModbus(b5, oldcrc);
                pReq.AddRes(new byte[] { b5 });
                break;
    
            // Codes 112 and 113 carry a count byte followed by that many bytes, read the same way
            // as code 0x02.
            case 112: //0x70:

                b4 = GetByte();
                oldcrc = FCrcModbus(b4, oldcrc);
                pReq.AddRes(new byte[] { b4 });

                for (j = 0; j < b4; j++)
                {
                    b5 = GetByte();
                    pReq.AddRes(new byte[] {b5});
                    oldcrc = FCrcModbus(b5, oldcrc);
                }
                break;

                   
          case 113:
                    b4 = GetByte();
                    oldcrc = FCrcModbus(b4, oldcrc);
                    pReq.AddRes(new byte[] { b4 });

                    for (j = 0; j < b4; j++)
                    {
                        b5 = GetByte();
                        pReq.AddRes(new byte[] { b5 });
                        oldcrc = FCrcModbus(b5, oldcrc);
                    }
                    break;

       // 0xF0 and 0xF1 replies carry one body byte and make GetResp return -2 once the CRC has
       // matched.
       case 0xF0:

                    b5 = GetByte();
                    pReq.AddRes(new byte[] {b5});
                    oldcrc = FCrcModbus(b5, oldcrc);
                    res = -2;
                    break;

       case 0xF1:

                    b5 = GetByte();
                    pReq.AddRes(new byte[] {b5});
                    oldcrc = FCrcModbus(b5, oldcrc);
                    res = -2;
                    break;
      }

       



      // The CRC arrives low byte first, so b is the low half and b2 the high half. The comparison
      // covers every byte read before them.
      b = GetByte();
      b2 = GetByte();
      pReq.AddRes(new byte[] { b });
      pReq.AddRes(new byte[] { b2 });
      
      UInt16 crc = Convert.ToUInt16((b2 << 8) + b);

      if (crc != oldcrc)
        throw new Exception("Ошибка приема - неверная контрольная сумма"); 
      
      return res;
    }

    /// <summary>
    /// One step of the Modbus CRC-16: the byte is XORed into the low bits, then eight right shifts
    /// apply the reflected polynomial 0xA001 whenever a 1 bit drops out. Callers start from 65535
    /// (0xFFFF) and chain the result through every byte.
    /// </summary>
    private UInt16 FCrcModbus(byte c, UInt16 crc)
      {
      // Вычислить контрольную сумму для последовательной шины
      crc ^= c;
     
      for (int i = 0; i <= 7; i++)
      {
        if ((crc & 1) == 1)
        {
          crc >>= 1;
          crc ^= 0xA001;
        }
        else
        {
          crc >>= 1;
        }
      }

      return crc;
    }


   
  }
}
