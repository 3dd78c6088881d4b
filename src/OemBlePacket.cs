using System.Collections.Generic;
using System;

namespace CordovaApp.Windows
{
  /// <summary>
  /// Class that can be instantiated and takes a payload
  /// byte array which is then fragmented into message sizes
  /// that are suitable for a BLE characteristic.
  /// </summary>
  class OemBlePacket
  {
    private Byte[] _Payload;
    private Int32 _PayloadLength;
    private List<byte[]> _Fragments;

    //
    // Max MTU minus 3 bytes for the GATT command + ATT handle
    //
    private const Int32 MAX_FRAGMENT_PAYLOAD = 20; //bytes

    public List<byte[]> Fragments { get { return _Fragments; } }

    public OemBlePacket()
    {
      _Fragments = new List<byte[]>();
      _PayloadLength = 0;
    }

    public void FormatForTransfer(byte[] Payload)
    {
      _Payload = Payload;
      _PayloadLength = Payload.Length;

      SplitPayloadIntoFragments();
    }

    /// <summary>
    /// A 45-byte payload gives fragments of 20, 20 and 5 bytes. An empty payload gives none.
    /// </summary>
    private void SplitPayloadIntoFragments()
    {
      Int32 position = 0;
      int thisSend = 0;
      Int32 remaining = _PayloadLength;

      //
      // Split the packet using the max fragment payload size
      //
      while (remaining > 0)
      {
        byte[] buff;
        //
        // See how much to send
        //
        if (remaining >= MAX_FRAGMENT_PAYLOAD)
        {
          thisSend = MAX_FRAGMENT_PAYLOAD;
          buff = new byte[thisSend];
          Array.Copy(_Payload, position, buff, 0, thisSend);
        }
        else
        {
          thisSend = remaining;
          buff = new byte[thisSend];
          Array.Copy(_Payload, position, buff, 0, thisSend);
        }

        //
        // Save the packet
        //
        _Fragments.Add(buff);
        position += thisSend;
        remaining -= thisSend;
      }
    }
  }
}
