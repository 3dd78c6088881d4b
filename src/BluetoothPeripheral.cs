using System;
using System.Collections.Generic;

namespace CordovaApp.Windows
{
    /// <summary>
    /// One BLE peripheral seen by the dongle: its address, what discovery found on it once
    /// connected (services, characteristics, client config handles) and its packet aggregator.
    /// </summary>
    class BluetoothPeripheral
    {
        public enum DiscoveryState { ServiceDiscovery, CharacteristicDiscovery, DescriptorDiscovery, Connected }

        // Characteristic properties bit for notify.
        private const Byte PROPERTY_NOTIFY = 0x10;

        public class BLEService
        {
            private UInt16 _StartHandle;
            private UInt16 _EndHandle;
            private String _UUID;
            public UInt16 StartHandle { get { return _StartHandle; } }
            public UInt16 EndHandle { get { return _EndHandle; } }
            public String UUID { get { return _UUID; } }
            public BLEService(UInt16 StartHandle, UInt16 EndHandle, String UUID)
            {
                _StartHandle = StartHandle;
                _EndHandle = EndHandle;
                _UUID = UUID;
            }
        }

        public class BLECharacteristic
        {
            private UInt16 _Handle;
            private String _UUID;
            private Boolean _Notify;
            private UInt16 _ConfigHandle;
            /// <summary>
            /// The value handle.
            /// </summary>
            public UInt16 Handle { get { return _Handle; } }
            public String UUID { get { return _UUID; } }
            public Boolean Notify { get { return _Notify; } }
            public UInt16 ConfigHandle
            {
                get { return _ConfigHandle; }
                set { _ConfigHandle = value; }
            }
            public BLECharacteristic(UInt16 Handle, String UUID, Boolean Notify)
            {
                _Handle = Handle;
                _UUID = UUID;
                _Notify = Notify;
            }
        }

        private Byte[] _RawAddress;
        private Byte _AddressType;
        private String _ServiceUUID;
        private Boolean _IsSmart;
        private MiroriaConnection _MIRORIAConnection;
        private DateTime _ConnectTime;
        private Byte _ConnectionHandle;
        private UInt16 _WriteHandle;
        private DiscoveryState _DiscoveryStatus;
        private List<BLEService> _Services;
        private List<BLECharacteristic> _Characteristics;
        private Aggregator _PacketAggregator;

        /// <summary>
        /// The address bytes as the dongle gives them, least significant first, written as
        /// ConnectionEventArgs.GetAddressString writes them, so connect events find this address.
        /// </summary>
        public String Address { get { return new TransportWiFi.ConnectionEventArgs(0, _RawAddress).GetAddressString(); } }
        public Byte[] RawAddress { get { return _RawAddress; } }
        public Byte AddressType { get { return _AddressType; } }
        public String ServiceUUID
        {
            get { return _ServiceUUID; }
            set { _ServiceUUID = value; }
        }
        public Boolean IsSmart
        {
            get { return _IsSmart; }
            set { _IsSmart = value; }
        }
        public MiroriaConnection MIRORIAConnection
        {
            get { return _MIRORIAConnection; }
            set { _MIRORIAConnection = value; }
        }
        public DateTime ConnectTime
        {
            get { return _ConnectTime; }
            set { _ConnectTime = value; }
        }
        public Byte ConnectionHandle
        {
            get { return _ConnectionHandle; }
            set { _ConnectionHandle = value; }
        }
        public UInt16 WriteHandle
        {
            get { return _WriteHandle; }
            set { _WriteHandle = value; }
        }
        public DiscoveryState DiscoveryStatus
        {
            get { return _DiscoveryStatus; }
            set { _DiscoveryStatus = value; }
        }
        public List<BLEService> Services { get { return _Services; } }
        public List<BLECharacteristic> Characteristics { get { return _Characteristics; } }
        public Aggregator PacketAggregator { get { return _PacketAggregator; } }

        public BluetoothPeripheral(Byte[] RawAddress, Byte AddressType)
        {
            _RawAddress = RawAddress;
            _AddressType = AddressType;
            _ServiceUUID = "";
            _Services = new List<BLEService>();
            _Characteristics = new List<BLECharacteristic>();
            _PacketAggregator = new Aggregator();
        }

        public void AddService(UInt16 StartHandle, UInt16 EndHandle, String UUID)
        {
            _Services.Add(new BLEService(StartHandle, EndHandle, UUID));
        }

        /// <summary>
        /// Adds the characteristic a declaration value describes: properties byte, value handle
        /// (u16), then its UUID (2 or 16 bytes, least significant first), kept as upper-case hex,
        /// most significant byte first, no dashes.
        /// </summary>
        public void AddCharacteristic(Byte[] Declaration)
        {
            String UUID = BGBase.UUIDToHex(Declaration, 3, Declaration.Length - 3);
            _Characteristics.Add(new BLECharacteristic(BGBase.GetUInt16(Declaration, 1), UUID, (Declaration[0] & PROPERTY_NOTIFY) != 0));
        }

        /// <summary>
        /// A client config descriptor belongs to the characteristic it follows: the one with the
        /// highest value handle below it.
        /// </summary>
        public void AddConfigHandle(UInt16 Handle)
        {
            BLECharacteristic Owner = null;
            foreach (BLECharacteristic C in _Characteristics)
            {
                if ((C.Handle < Handle) && ((Owner == null) || (C.Handle > Owner.Handle)))
                {
                    Owner = C;
                }
            }
            if (Owner != null)
            {
                Owner.ConfigHandle = Handle;
            }
        }

        /// <summary>
        /// Milliseconds since 1970-01-01 UTC.
        /// </summary>
        public Double GetTimestampNow()
        {
            return Aggregator.Timestamp(DateTime.UtcNow);
        }

        public Double GetConnectionTime()
        {
            return Aggregator.Timestamp(_ConnectTime.ToUniversalTime());
        }
    }
}
