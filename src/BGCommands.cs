using System;

namespace CordovaApp.Windows
{
    /// <summary>
    /// The BGAPI commands the driver sends to the dongle, each true when the dongle accepts it
    /// (its response carries result 0).
    /// </summary>
    static class BGCommands
    {
        // Connection interval 60 to 76 (x 1.25 ms), supervision timeout 100 (x 10 ms), latency 0.
        private const UInt16 CONNECT_INTERVAL_MIN = 60;
        private const UInt16 CONNECT_INTERVAL_MAX = 76;
        private const UInt16 CONNECT_TIMEOUT = 100;
        private const UInt16 CONNECT_LATENCY = 0;

        /// <summary>
        /// Restarts the dongle into its normal firmware (dfu 0). The dongle sends no response,
        /// so this is true once the command is written.
        /// </summary>
        public static Boolean System_Reset()
        {
            return BlueToothPort.SendCommand(false, BGBase.CLASS_SYSTEM, 0, (Byte)0) != null;
        }

        public static Boolean Gap_StopScanning()
        {
            return Gap_EndProcedure();
        }

        public static Boolean Gap_EndProcedure()
        {
            return Accepted(BlueToothPort.SendCommand(true, BGBase.CLASS_GAP, 4), 0);
        }

        public static Boolean Gap_SetScanParameters(UInt16 Interval, UInt16 Window, Boolean Active)
        {
            return Accepted(BlueToothPort.SendCommand(true, BGBase.CLASS_GAP, 7, Interval, Window, (Byte)(Active ? 1 : 0)), 0);
        }

        public static Boolean Gap_StartScanning(BGBase.GapDiscoverMode Mode)
        {
            return Accepted(BlueToothPort.SendCommand(true, BGBase.CLASS_GAP, 2, (Byte)Mode), 0);
        }

        /// <summary>
        /// gap_connect_direct; its response gives the connection handle, and connection_status
        /// follows once connected.
        /// </summary>
        public static Boolean ConnectToPeripheral(BluetoothPeripheral Peripheral, out Byte Handle)
        {
            Byte[] Response = BlueToothPort.SendCommand(true, BGBase.CLASS_GAP, 3, Peripheral.RawAddress, Peripheral.AddressType,
                CONNECT_INTERVAL_MIN, CONNECT_INTERVAL_MAX, CONNECT_TIMEOUT, CONNECT_LATENCY);
            Handle = 0;
            if (!Accepted(Response, 0))
            {
                return false;
            }
            Handle = Response[2];
            return true;
        }

        public static Boolean AttributeClient_ReadByGroupType(Byte Connection, UInt16 Start, UInt16 End, UInt16 UUID)
        {
            return Accepted(BlueToothPort.SendCommand(true, BGBase.CLASS_ATTCLIENT, 1, Connection, Start, End, BGBase.LengthPrefixed(BitConverter.GetBytes(UUID))), 1);
        }

        public static Boolean AttributeClient_ReadByType(Byte Connection, UInt16 Start, UInt16 End, UInt16 UUID)
        {
            return Accepted(BlueToothPort.SendCommand(true, BGBase.CLASS_ATTCLIENT, 2, Connection, Start, End, BGBase.LengthPrefixed(BitConverter.GetBytes(UUID))), 1);
        }

        public static Boolean AttributeClient_FindInfo(Byte Connection, UInt16 Start, UInt16 End)
        {
            return Accepted(BlueToothPort.SendCommand(true, BGBase.CLASS_ATTCLIENT, 3, Connection, Start, End), 1);
        }

        /// <summary>
        /// Acknowledged write: procedure_completed follows once the peripheral has answered.
        /// </summary>
        public static Boolean AttributeClient_AttributeWrite(Byte Connection, UInt16 Handle, Byte[] Data)
        {
            return Accepted(BlueToothPort.SendCommand(true, BGBase.CLASS_ATTCLIENT, 5, Connection, Handle, BGBase.LengthPrefixed(Data)), 1);
        }

        /// <summary>
        /// Write command: no acknowledgement from the peripheral.
        /// </summary>
        public static Boolean AttributeClient_Write(Byte Connection, UInt16 Handle, Byte[] Data)
        {
            return Accepted(BlueToothPort.SendCommand(true, BGBase.CLASS_ATTCLIENT, 6, Connection, Handle, BGBase.LengthPrefixed(Data)), 1);
        }

        /// <summary>
        /// True when a response came and its result (a u16 at Offset) is 0.
        /// </summary>
        private static Boolean Accepted(Byte[] Response, Int32 Offset)
        {
            return (Response != null) && (Response.Length >= Offset + 2) && (BGBase.GetUInt16(Response, Offset) == 0);
        }
    }
}
