/*
 * Holds one exchange: a request buffer and a response buffer of 256 bytes each, with CountReq and
 * CountResp as their fill levels and append positions. The protocol classes append bytes with
 * AddReq and AddRes. The static helpers convert between bytes, strings and 32-bit values.
 */
using System;
using System.Text;
using System.Data;

namespace SensorPompage
{
  public  class ProtocolExchangingData
  {
    public byte[] Request; 
    public byte[] Response;
	public int CountReq;
    public int CountResp;
    public int RFunc;
    public int ReqType;

    public ProtocolExchangingData(int pRFunc)
    {
    	Init();
      RFunc = pRFunc;
    }
    
 
    /// <summary>
    /// Replaces both buffers with fresh zeroed arrays. Any add method that writes past index 255
    /// throws IndexOutOfRangeException.
    /// </summary>
    public void Init()
    {
    	Request = new byte[256];
      	Response = new byte[256];
   		CountReq = 0;
		CountResp = 0;
    }
    
    public void InitResp()
    {
      Array.Clear(Response, 0, Response.Length);   
      CountResp = 0;
    }
    
    public void AddReq(params byte[] pmByte)
    {
      foreach (byte bv in pmByte)
      {
          Request[CountReq] = bv;
          CountReq++;
      }     
    }

    public void AddReq(byte[] pmByte, int pIndex, int pLen)
    {
      for (int i = pIndex; i < (pIndex + pLen); i++)
      {
        Request[CountReq] = pmByte[i];
        CountReq++;
      }     
    }

    /// <summary>
    /// Shifts the tail right by pmByte.Length, starting from the end so no byte is overwritten
    /// before it moves. Inserting X at index 1 into A,B,C gives A,X,B,C with CountReq 4.
    /// </summary>
    public void InsertReq(int pIndex, params byte[] pmByte)
    {
        int ind = pIndex;
        for (int i = CountReq-1; i >= pIndex; i--)
        {
            Request[i + pmByte.Length] = Request[i];
        }
        foreach (byte bv in pmByte)
        {
            Request[ind] = bv;
            ind++;
            CountReq++;
        }


    }
    
    /// <summary>
    /// Array.Clone gives the copy its own byte arrays, so later appends to either object do not
    /// show in the other.
    /// </summary>
    public ProtocolExchangingData Clone()
    {
      ProtocolExchangingData lRes;
      lRes = new ProtocolExchangingData(RFunc);
      lRes.Request = (byte[])Request.Clone();
      lRes.Response = (byte[])Response.Clone();
      lRes.CountReq = CountReq;
      lRes.CountResp = CountResp;
      lRes.ReqType = ReqType;
      return lRes;
    }
    
    public void AddRes(params byte[] pmByte)
    {
      foreach (byte bv in pmByte)
      {
          Response[CountResp] = bv;
          CountResp++;
      }
    }

    /// <summary>
    /// BitConverter uses host byte order, so on little-endian hosts index 1 is the high byte and
    /// index 0 the low byte.
    /// </summary>
    public static byte Hi(UInt16 pVar)
    {
        return BitConverter.GetBytes(pVar)[1];
    }
    public static byte Lo(UInt16 pVar)
    {
        return BitConverter.GetBytes(pVar)[0];
    }

    /// <summary>
    /// Decodes pCount bytes starting at pIndex as windows-1251 text. index counts only the bytes
    /// that are kept.
    /// </summary>
    public static string BytesToString(byte[] pBuff, int pIndex, int pCount)
    {
        int i;
        int index = 0;
        // Zero bytes are skipped.
        byte[] resbuff = new byte[pCount];
        for (i = pIndex; i < pIndex + pCount; i++)
        {
            if (pBuff[i] != 0x00)
            {
                resbuff[index] = pBuff[i];
                index++;
            }
        }
        return Encoding.GetEncoding("windows-1251").GetString(resbuff, 0, index);
    }

    /// <summary>
    /// Keeps the low 8 bits of each UTF-16 character, giving one byte per character.
    /// </summary>
    public static byte[] StringToBytes(string pMess)
    {
        byte[] resB = new byte[pMess.Length];
        for (int i = 0; i < pMess.Length; i++)
        {
            resB[i] = (byte)pMess[i];
        }
        return resB;
    }


    /// <summary>
    /// Returns 1 when the response byte at index 5 equals 0xFF, otherwise 0.
    /// </summary>
    public int GetMBArhEnd()
    {
        if (Response[5] == 0xFF)
            return 1;
        else
            return 0;
    }





    /// <summary>
    /// Reads two big-endian 16-bit words, with the second word as the high half (BitConverter
    /// assumes a little-endian host). Bytes 00 01 00 02 give 0x00020001.
    /// </summary>
    public static UInt32 BytesToLong(byte[] pReq, int CurPos)
    {
        byte[] mass = new byte[4] { 0x00, 0x00, 0x00, pReq[CurPos + 2] };
        mass[2] = pReq[CurPos + 3];
        mass[1] = pReq[CurPos + 0];
        mass[0] = pReq[CurPos + 1];

        return BitConverter.ToUInt32(mass, 0);
    }


    /// <summary>
    /// Reads four bytes as one big-endian value: bytes 00 01 00 02 give 0x00010002.
    /// </summary>
    public static UInt32 BytesToLongUSP(byte[] pReq, int CurPos)
    {
        byte[] mass = new byte[4] { 0x00, 0x00, 0x00, pReq[CurPos+0] };
        mass[2] = pReq[CurPos + 1];
        mass[1] = pReq[CurPos + 2];
        mass[0] = pReq[CurPos + 3];

        return BitConverter.ToUInt32(mass, 0);
    }

  }
}
