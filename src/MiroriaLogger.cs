/*
 * Routes the page's logger calls to three transports and keeps per-address state in three
 * concurrent dictionaries, since transport events can arrive on other threads, such as a HID
 * device's reading thread. The connect method picks a transport from loggerTransport and records
 * the callback. When that transport reports the connection, the event's sender is stored in
 * _Connected under the logger address. Every later call for that address finds its transport
 * there, and a call for an address not in _Connected gets an error. A disconnected event clears
 * all three entries for the address, so later data for it is dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CordovaApp.Windows
{
    /// <summary>
    /// The page's logger module, over the BLE dongle, USB HID and WiFi transports. Discovery
    /// results go to the latest getLoggerList callback; a connection's events go to the callback
    /// of its connect call, and the logger's replies to the callback of its latest sendMessage.
    /// </summary>
    public sealed class MiroriaLogger : CordovaModule
    {
        private TransportBLE _BLE;
        private TransportUSBHID _USB;
        private TransportWiFi _WiFi;
        /// <summary>
        /// Null until getLoggerList is first called. It is then kept, so disconnect can restart
        /// discovery for the same caller.
        /// </summary>
        private string _ListCallback;
        /// <summary>
        /// Set before a connect starts and kept after a successful connection, so the later
        /// disconnected event still reaches the same callback. It is removed on failure or
        /// disconnection.
        /// </summary>
        private ConcurrentDictionary<string, string> _ConnectCallbacks;
        /// <summary>
        /// Replaced by each sendMessage for an address and removed when that logger disconnects.
        /// </summary>
        private ConcurrentDictionary<string, string> _MessageCallbacks;
        // The transport that holds each connected logger's address
        private ConcurrentDictionary<string, object> _Connected;

        public MiroriaLogger() : base("MiroriaLogger")
        {
            _ListCallback = null;
            _ConnectCallbacks = new ConcurrentDictionary<string, string>();
            _MessageCallbacks = new ConcurrentDictionary<string, string>();
            _Connected = new ConcurrentDictionary<string, object>();

            _BLE = new TransportBLE();
            _BLE.BLELoggerFound += LoggerFound;
            _BLE.BLELoggerConnected += LoggerConnected;
            _BLE.BLELoggerConnectionFailed += LoggerConnectionFailed;
            _BLE.BLELoggerDisconnected += LoggerDisconnected;
            // Only the timestamped data events are forwarded, and the sender is dropped, so
            // received data is routed by its address string alone. Addresses from all three
            // transports share the same dictionary keys.
            _BLE.BLEDataWithTimestampsReceived += (s, e) => DataReceived(e.Address, e.Data);

            _USB = new TransportUSBHID();
            _USB.USBLoggerFound += LoggerFound;
            _USB.USBLoggerRemoved += LoggerRemoved;
            _USB.USBLoggerConnected += LoggerConnected;
            _USB.USBLoggerDisconnected += LoggerDisconnected;
            _USB.USBDataWithTimestampsReceived += (s, e) => DataReceived(e.Address, e.Data);

            _WiFi = new TransportWiFi();
            _WiFi.WiFiLoggerFound += LoggerFound;
            // WiFi group replies go to the same handler as loggers, so groups appear in the page's
            // logger list too.
            _WiFi.NewGroupDetailsReceived += LoggerFound;
            _WiFi.WiFiLoggerConnected += LoggerConnected;
            _WiFi.WiFiLoggerConnectionFailed += LoggerConnectionFailed;
            _WiFi.WiFiLoggerDisconnected += LoggerDisconnected;
            _WiFi.WiFiDataWithTimestampsReceived += (s, e) => DataReceived(e.Address, e.Data);

            _BLE.ResetDongle();
        }

        /// <summary>
        /// Stops all three transports whatever SafeToDispose is. The USB watcher, which
        /// StopDiscovery leaves running, is stopped only here.
        /// </summary>
        public override void Dispose(bool SafeToDispose)
        {
            _BLE.Shutdown();
            _USB.StopWatching();
            _WiFi.Shutdown();
        }

        // args: []
        public void getLoggerList(string callbackId, string args)
        {
            // Only the most recent caller receives discovery results.
            _ListCallback = callbackId;
            StartDiscovery();
        }

        /// <summary>
        /// Called from getLoggerList, and from disconnect once a list callback exists.
        /// </summary>
        private void StartDiscovery()
        {
            // Without a dongle BLE discovery answers false; the other transports still discover.
            _BLE.StartDiscovering();
            _USB.StartWatching();
            // WiFi discovery sleeps between its broadcasts, so it runs off the UI thread.
            Task.Run(() => _WiFi.StartDiscovering());
        }

        private void StopDiscovery()
        {
            // The USB watcher only listens, and keeps running so that an unplugged logger is seen.
            _BLE.StopDiscovering();
            _WiFi.StopDiscovering();
        }

        // args: [details], the logger or group as discovery gave it
        public void connect(string callbackId, string args)
        {
            // Discovery stays stopped while connected. Only disconnect restarts it.
            StopDiscovery();
            // args is a JSON array whose first element is the details object. A key that is
            // missing or null becomes "" through GetDetail.
            Dictionary<string, object> Details = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(args)[0];
            MiroriaConnection Connection = new MiroriaConnection()
            {
                LoggerName = GetDetail(Details, "loggerName"),
                LoggerAddress = GetDetail(Details, "loggerAddress"),
                LoggerTransport = GetDetail(Details, "loggerTransport"),
                LoggerRSSI = GetDetail(Details, "loggerRSSI"),
                LoggerPresent = GetDetail(Details, "loggerPresent"),
                LoggerStatus = GetDetail(Details, "loggerStatus"),
                LoggerHandle = GetDetail(Details, "loggerHandle"),
                LoggerPort = GetDetail(Details, "loggerPort"),
                LoggerProtocol = GetDetail(Details, "loggerProtocol")
            };
            // This address is the key for the connect, message and connected dictionaries.
            string Address = Connection.LoggerAddress;
            // Kept before connecting, since a transport may report the connection at once.
            _ConnectCallbacks[Address] = callbackId;

            Boolean Started;
            // Only "BLE" and "USB" are matched exactly. Any other value, including "WiFi",
            // "WiFiGroup" or an empty string, goes to the WiFi transport.
            if (Connection.LoggerTransport == "BLE")
            {
                Started = _BLE.ConnectToPeripheral(Address);
            }
            else if (Connection.LoggerTransport == "USB")
            {
                Started = _USB.ConnectToDevice(Address);
            }
            else
            {
                // WiFi loggers and WiFi groups
                Started = _WiFi.ConnectToDevice(Connection);
            }
            // Covers only a refusal to start. A failure reported later arrives through
            // LoggerConnectionFailed, which also removes the callback and reports the error.
            if (!Started)
            {
                string Callback;
                _ConnectCallbacks.TryRemove(Address, out Callback);
                CordovaWebView.callbackError(callbackId, false, "false");
            }
        }

        // args: [address]
        public void disconnect(string callbackId, string args)
        {
            // An address that isn't connected is not an error: the caller is still answered with
            // success below.
            string Address = new JavaScriptSerializer().Deserialize<string[]>(args)[0];
            object Transport;
            if (_Connected.TryGetValue(Address, out Transport))
            {
                // Compared by reference with the transport fields, because _Connected holds the
                // event sender that LoggerConnected stored.
                if (Transport == _BLE)
                {
                    _BLE.Disconnect(Address);
                }
                else if (Transport == _USB)
                {
                    _USB.Disconnect(Address);
                }
                else
                {
                    _WiFi.Disconnect(Address);
                }
            }
            // Answered before the transport reports the disconnection. The connect callback
            // receives that later report through LoggerDisconnected.
            CordovaWebView.cordovaSuccess(callbackId, true, null);
            // Discovery resumes once the page has asked for the list.
            if (_ListCallback != null)
            {
                StartDiscovery();
            }
        }

        // args: [address, base64 message]
        public void sendMessage(string callbackId, string args)
        {
            string Address = new JavaScriptSerializer().Deserialize<string[]>(args)[0];
            object Transport = FindTransport(callbackId, Address);
            if (Transport == null)
            {
                return;
            }
            // Element 1 of args holds the message.
            Byte[] Message = CordovaWebView.getByteArray(1, args);
            // The logger's replies come to this callback, which is kept.
            _MessageCallbacks[Address] = callbackId;
            if (Transport == _BLE)
            {
                _BLE.WriteValue(Address, Message);
            }
            else if (Transport == _USB)
            {
                _USB.SendReport(Address, Message);
            }
            else
            {
                _WiFi.SendData(Address, Message);
            }
        }

        // args: [address, interval in ms]
        public void setAggregationInterval(string callbackId, string args)
        {
            // DeserializeObject turns the JSON array into object[], and Convert.ToInt32 accepts
            // whichever numeric type the serializer produced. For example, ["A", 250] gives
            // Address "A" and Interval 250.
            object[] Args = (object[])new JavaScriptSerializer().DeserializeObject(args);
            string Address = (string)Args[0];
            Int32 Interval = Convert.ToInt32(Args[1]);
            object Transport = FindTransport(callbackId, Address);
            if (Transport == null)
            {
                return;
            }
            if (Transport == _BLE)
            {
                _BLE.SetAggregationInterval(Address, Interval);
            }
            else if (Transport == _USB)
            {
                _USB.SetAggregationInterval(Address, Interval);
            }
            else
            {
                _WiFi.SetAggregationInterval(Address, Interval);
            }
            CordovaWebView.cordovaSuccess(callbackId, false, "true");
        }

        // args: [address]; answers the connection time in ms since 1970-01-01 UTC
        public void getConnectTime(string callbackId, string args)
        {
            string Address = new JavaScriptSerializer().Deserialize<string[]>(args)[0];
            object Transport = FindTransport(callbackId, Address);
            if (Transport == null)
            {
                return;
            }
            Double Time;
            if (Transport == _BLE)
            {
                Time = _BLE.GetConnectTimeForAddress(Address);
            }
            else if (Transport == _USB)
            {
                Time = _USB.GetConnectTimeForAddress(Address);
            }
            else
            {
                Time = _WiFi.GetConnectTimeForAddress(Address);
            }
            // "R" keeps every digit of the double, and the invariant culture makes the decimal
            // separator '.' whatever the machine's locale.
            CordovaWebView.cordovaSuccess(callbackId, false, Time.ToString("R", CultureInfo.InvariantCulture));
        }

        // args: [{service, writeCharacteristic, notifyCharacteristic}, protocol name]
        public void addProtocol(string callbackId, string args)
        {
            object[] Args = (object[])new JavaScriptSerializer().DeserializeObject(args);
            // The protocol's success is reported as the string "true" or "false", not through the
            // error callback.
            Boolean Added = ProtocolsBLE.AddProtocol((Dictionary<string, object>)Args[0], (string)Args[1]);
            CordovaWebView.cordovaSuccess(callbackId, false, Added ? "true" : "false");
        }

        /// <summary>
        /// The transport that holds a connected address; otherwise the callback gets an error and
        /// this returns null.
        /// </summary>
        private object FindTransport(string callbackId, string Address)
        {
            object Transport;
            if (!_Connected.TryGetValue(Address, out Transport))
            {
                CordovaWebView.callbackError(callbackId, false, "false");
                return null;
            }
            return Transport;
        }

        /// <summary>
        /// Values other than strings come back through ToString, so a numeric RSSI of -60 becomes
        /// "-60".
        /// </summary>
        private static string GetDetail(Dictionary<string, object> Details, string Key)
        {
            object Value;
            if (!Details.TryGetValue(Key, out Value) || Value == null)
            {
                return "";
            }
            return Value.ToString();
        }

        private static string ToJson(object Value)
        {
            return new JavaScriptSerializer().Serialize(Value);
        }

        private void LoggerFound(object sender, MiroriaConnection Connection)
        {
            SendToList(Connection.GetDetailsDictionary());
        }

        /// <summary>
        /// Raised only by the USB transport here. The logger is still sent to the list, but with
        /// loggerPresent forced to "false" whatever its details held.
        /// </summary>
        private void LoggerRemoved(object sender, MiroriaConnection Connection)
        {
            Dictionary<string, string> Details = Connection.GetDetailsDictionary();
            Details["loggerPresent"] = "false";
            SendToList(Details);
        }

        private void SendToList(Dictionary<string, string> Details)
        {
            // Read once into a local, because getLoggerList may replace the field from another
            // thread while a transport event is being handled.
            string Callback = _ListCallback;
            if (Callback != null)
            {
                CordovaWebView.cordovaSuccess(Callback, true, ToJson(Details));
            }
        }

        private void LoggerConnected(object sender, Dictionary<string, string> Details)
        {
            string Callback;
            // The sender becomes this address's transport, replacing any earlier one. TryGetValue
            // rather than TryRemove keeps the connect callback for the later disconnected event.
            _Connected[Details["loggerAddress"]] = sender;
            if (_ConnectCallbacks.TryGetValue(Details["loggerAddress"], out Callback))
            {
                CordovaWebView.cordovaSuccess(Callback, true, ToJson(Details));
            }
        }

        private void LoggerConnectionFailed(object sender, Dictionary<string, string> Details)
        {
            string Callback;
            // Removed so that a failed address holds no stale callback for the next connect.
            if (_ConnectCallbacks.TryRemove(Details["loggerAddress"], out Callback))
            {
                CordovaWebView.callbackError(Callback, false, ToJson(Details));
            }
        }

        private void LoggerDisconnected(object sender, Dictionary<string, string> Details)
        {
            string Callback;
            object Transport;
            // Both removals happen before the page is told, so data arriving for this address
            // after the report finds no message callback.
            _Connected.TryRemove(Details["loggerAddress"], out Transport);
            _MessageCallbacks.TryRemove(Details["loggerAddress"], out Callback);
            if (_ConnectCallbacks.TryRemove(Details["loggerAddress"], out Callback))
            {
                CordovaWebView.cordovaSuccess(Callback, false, ToJson(Details));
            }
        }

        private void DataReceived(string Address, Byte[] Data)
        {
            string Callback;
            // Data that arrives before any sendMessage for its address has no callback and is
            // dropped.
            if (_MessageCallbacks.TryGetValue(Address, out Callback))
            {
                CordovaWebView.cordovaByteArraySuccess(Callback, true, Data);
            }
        }
    }
}
