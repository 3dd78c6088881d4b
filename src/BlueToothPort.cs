using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace CordovaApp.Windows
{
    /// <summary>
    /// The BLED112 dongle's serial port (named by the setting BLEPort, 115200 8N1). A reader
    /// thread takes BGAPI packets off the port: each response goes to the command waiting for
    /// it, each event is queued and raised, in order, on one event thread, so handlers may send
    /// commands and wait for their responses.
    /// </summary>
    class BlueToothPort
    {
        public event EventHandler<AdvertEventArgs> AdvertPacketReceived;
        public event EventHandler<ConnectionEventArgs> BluetoothDeviceConnected;
        public event EventHandler<DisconnectEventArgs> BluetoothDeviceDisconnected;
        public event EventHandler<ServiceEventArgs> AttributeFound;
        public event EventHandler<ClientProcCompleteEventArgs> ProcedureComplete;
        public event EventHandler<ClientInfoEventArgs> ClientInfoReceived;
        public event EventHandler<ClientValueEventArgs> AttributeValueReceived;

        // A read gives up after READ_TIMEOUT ms so the reader can see Close; a command waits
        // RESPONSE_TIMEOUT ms for its response.
        private const Int32 READ_TIMEOUT = 200;
        private const Int32 RESPONSE_TIMEOUT = 1000;
        // BGCommands sends through the port opened last.
        private static BlueToothPort _Active;

        private SerialPort _Port;
        private Thread _Reader;
        private volatile Boolean _Running;
        private BlockingCollection<Action> _Events;
        private Object _CommandLock = new Object();
        private Object _ResponseLock = new Object();
        private Int32 _Expected = -1;
        private Byte[] _Response;

        public Boolean PortOpen { get { return (_Port != null) && _Port.IsOpen; } }

        private static String PortName { get { return ConfigurationManager.AppSettings["BLEPort"]; } }

        /// <summary>
        /// True when the port named by BLEPort is there: a serial port name, or a path that
        /// exists (a pty link on Linux).
        /// </summary>
        public Boolean CheckBGBLE()
        {
            String Name = PortName;
            if (String.IsNullOrEmpty(Name))
            {
                return false;
            }
            return (Array.IndexOf(SerialPort.GetPortNames(), Name) >= 0) || File.Exists(Name);
        }

        public Boolean Open()
        {
            if (PortOpen)
            {
                return true;
            }
            try
            {
                SerialPort Port = new SerialPort(PortName, 115200, Parity.None, 8, StopBits.One);
                Port.ReadTimeout = READ_TIMEOUT;
                Port.Open();
                // Bytes left from before this session are dropped.
                Port.DiscardInBuffer();
                _Port = Port;
            }
            catch (Exception)
            {
                return false;
            }
            _Running = true;
            _Events = new BlockingCollection<Action>();
            new Thread(RaiseEvents) { IsBackground = true, Name = "BGAPI events" }.Start(_Events);
            _Reader = new Thread(ReadPackets) { IsBackground = true, Name = "BGAPI reader" };
            _Reader.Start(_Port);
            _Active = this;
            return true;
        }

        public void Close()
        {
            if (_Port == null)
            {
                return;
            }
            // The reader stops before the port closes, so it never reads a later port.
            _Running = false;
            _Reader.Join();
            try
            {
                _Port.Close();
            }
            catch (Exception) { }
            _Port = null;
            _Events.CompleteAdding();
            if (_Active == this)
            {
                _Active = null;
            }
        }

        public void DisconnectFromPeripheral(Byte Handle)
        {
            SendCommand(true, BGBase.CLASS_CONNECTION, 0, Handle);
        }

        /// <summary>
        /// Sends a command through the port opened last and returns its response payload (an
        /// empty one when WaitResponse is false), or null when no port is open, the write fails
        /// or no response came in time. One command is in flight at a time.
        /// </summary>
        public static Byte[] SendCommand(Boolean WaitResponse, Byte Class, Byte Id, params Object[] Parts)
        {
            BlueToothPort BTPort = _Active;
            if (BTPort == null)
            {
                return null;
            }
            return BTPort.Send(WaitResponse, Class, Id, Parts);
        }

        private Byte[] Send(Boolean WaitResponse, Byte Class, Byte Id, Object[] Parts)
        {
            Byte[] Packet = BGBase.BuildCommand(Class, Id, Parts);
            lock (_CommandLock)
            {
                lock (_ResponseLock)
                {
                    _Expected = (Class << 8) | Id;
                    _Response = null;
                }
                try
                {
                    _Port.Write(Packet, 0, Packet.Length);
                }
                catch (Exception)
                {
                    return null;
                }
                if (!WaitResponse)
                {
                    return new Byte[0];
                }
                lock (_ResponseLock)
                {
                    if (_Response == null)
                    {
                        Monitor.Wait(_ResponseLock, RESPONSE_TIMEOUT);
                    }
                    _Expected = -1;
                    return _Response;
                }
            }
        }

        private void ReadPackets(Object State)
        {
            SerialPort Port = (SerialPort)State;
            Byte[] Header = new Byte[4];
            while (ReadAll(Port, Header))
            {
                Byte[] Payload = new Byte[((Header[0] & 0x07) << 8) | Header[1]];
                if (!ReadAll(Port, Payload))
                {
                    return;
                }
                Int32 Message = (Header[2] << 8) | Header[3];
                if ((Header[0] & 0x80) != 0)
                {
                    QueueEvent(Message, Payload);
                    continue;
                }
                lock (_ResponseLock)
                {
                    if (Message == _Expected)
                    {
                        _Response = Payload;
                        Monitor.PulseAll(_ResponseLock);
                    }
                }
            }
        }

        /// <summary>
        /// Fills Buffer from the port; false once Close has been asked for or the port fails.
        /// </summary>
        private Boolean ReadAll(SerialPort Port, Byte[] Buffer)
        {
            Int32 Count = 0;
            while (Count < Buffer.Length)
            {
                if (!_Running)
                {
                    return false;
                }
                try
                {
                    Count += Port.Read(Buffer, Count, Buffer.Length - Count);
                }
                catch (TimeoutException) { }
                catch (Exception)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Turns an event packet into its event args and queues the raising of its event.
        /// Events the driver does not use are dropped.
        /// </summary>
        private void QueueEvent(Int32 Message, Byte[] P)
        {
            switch (Message)
            {
                case BGBase.EVT_GAP_SCAN_RESPONSE:
                    // [rssi, packet type, sender address, address type, bond, data array]
                    Byte[] Sender = new Byte[6];
                    Array.Copy(P, 2, Sender, 0, 6);
                    AdvertisementData Data = new AdvertisementData(BGBase.GetArray(P, 10));
                    Data.Parse();
                    Queue(AdvertPacketReceived, new AdvertEventArgs(new BluetoothPeripheral(Sender, P[8]), Data));
                    break;
                case BGBase.EVT_CONNECTION_STATUS:
                    // [connection, flags, address, address type, interval, timeout, latency, bonding]
                    if ((P[1] & BGBase.CONNECTION_CONNECTED) != 0)
                    {
                        Byte[] Address = new Byte[6];
                        Array.Copy(P, 2, Address, 0, 6);
                        Queue(BluetoothDeviceConnected, new ConnectionEventArgs(P[0], Address));
                    }
                    break;
                case BGBase.EVT_CONNECTION_DISCONNECTED:
                    Queue(BluetoothDeviceDisconnected, new DisconnectEventArgs(P[0]));
                    break;
                case BGBase.EVT_ATTCLIENT_PROCEDURE_COMPLETED:
                    Queue(ProcedureComplete, new ClientProcCompleteEventArgs(P[0]));
                    break;
                case BGBase.EVT_ATTCLIENT_GROUP_FOUND:
                    // [connection, start, end, uuid array]
                    Byte[] Group = BGBase.GetArray(P, 5);
                    Queue(AttributeFound, new ServiceEventArgs(P[0], BGBase.GetUInt16(P, 1), BGBase.GetUInt16(P, 3), BGBase.UUIDToHex(Group, 0, Group.Length)));
                    break;
                case BGBase.EVT_ATTCLIENT_FIND_INFORMATION_FOUND:
                    // [connection, handle, uuid array]
                    Byte[] Info = BGBase.GetArray(P, 3);
                    Queue(ClientInfoReceived, new ClientInfoEventArgs(P[0], BGBase.GetUInt16(P, 1), BGBase.UUIDToHex(Info, 0, Info.Length)));
                    break;
                case BGBase.EVT_ATTCLIENT_ATTRIBUTE_VALUE:
                    // [connection, handle, type, value array]
                    Queue(AttributeValueReceived, new ClientValueEventArgs(P[0], BGBase.GetArray(P, 4)));
                    break;
            }
        }

        private void Queue<T>(EventHandler<T> Handler, T Args)
        {
            if (Handler != null)
            {
                _Events.Add(() => Handler(this, Args));
            }
        }

        private static void RaiseEvents(Object State)
        {
            foreach (Action Raise in ((BlockingCollection<Action>)State).GetConsumingEnumerable())
            {
                // A failing handler must not stop the events after it.
                try
                {
                    Raise();
                }
                catch (Exception Ex)
                {
                    System.Diagnostics.Debug.WriteLine(Ex);
                }
            }
        }

        public class AdvertEventArgs : EventArgs
        {
            private BluetoothPeripheral _Peripheral;
            private AdvertisementData _AdvertData;
            public BluetoothPeripheral Peripheral { get { return _Peripheral; } }
            public AdvertisementData AdvertData { get { return _AdvertData; } }
            public AdvertEventArgs(BluetoothPeripheral Peripheral, AdvertisementData AdvertData)
            {
                _Peripheral = Peripheral;
                _AdvertData = AdvertData;
            }
        }

        public class ConnectionEventArgs : TransportWiFi.ConnectionEventArgs
        {
            public ConnectionEventArgs(Byte Handle, Byte[] Address) : base(Handle, Address) { }
        }

        public class DisconnectEventArgs : EventArgs
        {
            private Byte _Handle;
            public Byte Handle { get { return _Handle; } }
            public DisconnectEventArgs(Byte Handle)
            {
                _Handle = Handle;
            }
        }

        public class ServiceEventArgs : EventArgs
        {
            private Byte _ConnectionHandle;
            private UInt16 _StartHandle;
            private UInt16 _EndHandle;
            private String _ServiceUUID;
            public Byte ConnectionHandle { get { return _ConnectionHandle; } }
            public UInt16 StartHandle { get { return _StartHandle; } }
            public UInt16 EndHandle { get { return _EndHandle; } }
            public String ServiceUUID { get { return _ServiceUUID; } }
            public ServiceEventArgs(Byte ConnectionHandle, UInt16 StartHandle, UInt16 EndHandle, String ServiceUUID)
            {
                _ConnectionHandle = ConnectionHandle;
                _StartHandle = StartHandle;
                _EndHandle = EndHandle;
                _ServiceUUID = ServiceUUID;
            }
        }

        public class ClientProcCompleteEventArgs : EventArgs
        {
            private Byte _ConnectionHandle;
            public Byte ConnectionHandle { get { return _ConnectionHandle; } }
            public ClientProcCompleteEventArgs(Byte ConnectionHandle)
            {
                _ConnectionHandle = ConnectionHandle;
            }
        }

        public class ClientInfoEventArgs : EventArgs
        {
            private Byte _ConnectionHandle;
            private UInt16 _CharacteristicHandle;
            private String _UUID;
            public Byte ConnectionHandle { get { return _ConnectionHandle; } }
            public UInt16 CharacteristicHandle { get { return _CharacteristicHandle; } }
            public String UUID { get { return _UUID; } }
            public ClientInfoEventArgs(Byte ConnectionHandle, UInt16 CharacteristicHandle, String UUID)
            {
                _ConnectionHandle = ConnectionHandle;
                _CharacteristicHandle = CharacteristicHandle;
                _UUID = UUID;
            }
        }

        public class ClientValueEventArgs : EventArgs
        {
            private Byte _ConnectionHandle;
            private Byte[] _Payload;
            public Byte ConnectionHandle { get { return _ConnectionHandle; } }
            public Byte[] Payload { get { return _Payload; } }
            public ClientValueEventArgs(Byte ConnectionHandle, Byte[] Payload)
            {
                _ConnectionHandle = ConnectionHandle;
                _Payload = Payload;
            }
        }
    }
}
