using System;
using System.IO;
using System.Text;

namespace CordovaApp.Windows
{
    /// <summary>
    /// BGAPI basics shared by the BLED112 driver: advert record types, discover modes, message
    /// classes and ids, and packet building. A packet is a 4-byte header (byte 0: bit 7 set for an
    /// event, bits 2..0 the high bits of the payload length; byte 1 the low 8 bits; byte 2 class;
    /// byte 3 id) then the payload, integers little-endian.
    /// </summary>
    static class BGBase
    {
        public enum ADType : byte
        {
            Flags = 0x01,
            Incomplete_List_Of_16Bit_Service_UUID = 0x02,
            Complete_List_Of_16Bit_Service_UUID = 0x03,
            Incomplete_List_Of_128Bit_Service_UUID = 0x06,
            Complete_List_Of_128Bit_Service_UUID = 0x07,
            Shortened_Local_Name = 0x08,
            Complete_Local_Name = 0x09
        }

        public enum GapDiscoverMode : byte
        {
            General_Discoverable = 1
        }

        // Message classes, and each message as class << 8 | id.
        public const Byte CLASS_SYSTEM = 0;
        public const Byte CLASS_CONNECTION = 3;
        public const Byte CLASS_ATTCLIENT = 4;
        public const Byte CLASS_GAP = 6;
        public const Int32 EVT_CONNECTION_STATUS = 0x0300;
        public const Int32 EVT_CONNECTION_DISCONNECTED = 0x0304;
        public const Int32 EVT_ATTCLIENT_PROCEDURE_COMPLETED = 0x0401;
        public const Int32 EVT_ATTCLIENT_GROUP_FOUND = 0x0402;
        public const Int32 EVT_ATTCLIENT_FIND_INFORMATION_FOUND = 0x0404;
        public const Int32 EVT_ATTCLIENT_ATTRIBUTE_VALUE = 0x0405;
        public const Int32 EVT_GAP_SCAN_RESPONSE = 0x0600;
        // connection_status flags bit 0: connected.
        public const Byte CONNECTION_CONNECTED = 0x01;

        /// <summary>
        /// Builds a command packet from its class, id and payload parts; each part is a Byte, a
        /// UInt16 (little-endian) or a Byte[] written as it is (see LengthPrefixed for arrays).
        /// </summary>
        public static Byte[] BuildCommand(Byte Class, Byte Id, params Object[] Parts)
        {
            MemoryStream Payload = new MemoryStream();
            foreach (Object Part in Parts)
            {
                Byte[] Bytes = (Part is Byte) ? new Byte[] { (Byte)Part } : (Part is UInt16) ? BitConverter.GetBytes((UInt16)Part) : (Byte[])Part;
                Payload.Write(Bytes, 0, Bytes.Length);
            }
            Int32 Length = (Int32)Payload.Length;
            Byte[] Packet = new Byte[4 + Length];
            Packet[0] = (Byte)((Length >> 8) & 0x07);
            Packet[1] = (Byte)Length;
            Packet[2] = Class;
            Packet[3] = Id;
            Payload.ToArray().CopyTo(Packet, 4);
            return Packet;
        }

        /// <summary>
        /// A BGAPI array: its length byte, then the bytes.
        /// </summary>
        public static Byte[] LengthPrefixed(Byte[] Data)
        {
            Byte[] Value = new Byte[Data.Length + 1];
            Value[0] = (Byte)Data.Length;
            Data.CopyTo(Value, 1);
            return Value;
        }

        public static UInt16 GetUInt16(Byte[] Data, Int32 Offset)
        {
            return (UInt16)(Data[Offset] | (Data[Offset + 1] << 8));
        }

        /// <summary>
        /// Takes the array at Offset (length byte first) out of a payload.
        /// </summary>
        public static Byte[] GetArray(Byte[] Data, Int32 Offset)
        {
            Byte[] Value = new Byte[Data[Offset]];
            Array.Copy(Data, Offset + 1, Value, 0, Value.Length);
            return Value;
        }

        /// <summary>
        /// Turns a UUID sent least significant byte first into upper-case hex, most significant
        /// byte first, no dashes: { 0x02, 0x29 } gives "2902".
        /// </summary>
        public static String UUIDToHex(Byte[] Data, Int32 Offset, Int32 Length)
        {
            StringBuilder Hex = new StringBuilder();
            for (Int32 i = Offset + Length - 1; i >= Offset; i--)
            {
                Hex.Append(Data[i].ToString("X2"));
            }
            return Hex.ToString();
        }
    }
}
