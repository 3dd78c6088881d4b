using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;

namespace CordovaApp.Windows
{
  /// <summary>
  /// Tracks USB HID loggers in two stages: devices reported by the watcher go into _Found keyed by
  /// path name, and only those opened through ConnectToDevice move into _Connected. Removal of a
  /// device tears down both.
  /// </summary>
  internal class TransportUSBHID
  {
    private HIDWatcher _Watcher;
    private ConcurrentDictionary<string, HIDDevice> _Found;
    private ConcurrentBag<string> _Announced;
    private ConcurrentDictionary<string, HIDDevice> _Connected;

    public delegate void USBLoggerFoundHandler(object sender, MiroriaConnection ConnectionDetails);
    public delegate void USBLoggerConnectionHandler(object sender, Dictionary<string, string> Details);
    public delegate void USBDataReceivedHandler(object sender, DataReceivedArgs e);
    public delegate void USBDataWithTimestampsReceivedHandler(object sender, DataReceivedArgs e);
    public delegate void USBLoggerDisconnectedHandler(object sender, Dictionary<string, string> Details);
    public delegate void USBLoggerRemovedHandler(object sender, MiroriaConnection Connection);

    public event USBLoggerFoundHandler USBLoggerFound;
    public event USBLoggerConnectionHandler USBLoggerConnected;
    public event USBDataReceivedHandler USBDataReceived;
    public event USBDataWithTimestampsReceivedHandler USBDataWithTimestampsReceived;
    public event USBLoggerDisconnectedHandler USBLoggerDisconnected;
    public event USBLoggerRemovedHandler USBLoggerRemoved;

    public TransportUSBHID()
    {
      _Found = new ConcurrentDictionary<string, HIDDevice>();
      _Announced = new ConcurrentBag<string>();
      _Connected = new ConcurrentDictionary<string, HIDDevice>();

      _Watcher = new HIDWatcher();
      _Watcher.USBLoggerAdded += new HIDWatcher.USBLoggerAddedHandler(USBLoggerAdded);
      _Watcher.USBLoggerRemoved += new HIDWatcher.USBLoggerRemovedHandler(HIDUSBLoggerRemoved);
    }

    /// <summary>
    /// Clearing before GetCurrentList lets devices that are already plugged in be reported again on
    /// each start, so the app can rebuild its list from nothing.
    /// </summary>
    public void StartWatching()
    {
      //
      // Clear the dictionaries
      //
      _Found.Clear();
      // ConcurrentBag has no Clear on this framework, so it is emptied one item at a time.
      while (_Announced.Count > 0)
      {
        string addr;
        _Announced.TryTake(out addr);
      }

      if (!_Watcher.Watching)
      {
        _Watcher.Start();
      }

      //
      // Walk all previously found HID devices which are VID/PID
      // matches, since we may not get these events after pairing/unpairing
      // cycles without a reboot.
      //
      // This does not actively find USB HID devices, that happens
      // in the Discover method called by the Action thread since it can
      // take 100s of msec.
      //
      _Watcher.GetCurrentList();
    }

    public void StopWatching()
    {
      if (_Watcher.Watching)
      {
        _Watcher.Stop();
      }
    }

    /// <summary>
    /// Builds the connection record handed to the app. The path name serves as the logger address,
    /// and the same key is used later by ConnectToDevice, Disconnect and SendReport.
    /// </summary>
    void USBLoggerAdded(object sender, HIDDevice Device)
    {
      MiroriaConnection conn;
      //
      // Check we haven't announced this device before
      //
      foreach (var name in _Announced)
      {
        if (name == Device.PathName)
        {
          //
          // Already announced, ignore it
          //
          return;
        }
      }

      //
      // Pass back the connection details
      //
      conn = new MiroriaConnection()
      {
        LoggerName = Device.DeviceName,
        LoggerAddress = Device.PathName,
        LoggerTransport = "USB",
        LoggerRSSI = "1",
        LoggerPresent = "true",
        LoggerStatus = "controller",
        LoggerProtocol = "gp"
      };
      // Only a path holding vid_04d8 and pid_ef69 switches to the smart protocol. Any other path,
      // including one with no vid_ or pid_, stays "gp".
      if (IsSmart(Device.PathName))
      {
        conn.LoggerProtocol = "smart";
      }

      //
      // Save it for further use when the
      // Javascript code presents the address for connection
      //
      Device.ConnectionDetails = conn;
      _Found[conn.LoggerAddress] = Device;
      _Announced.Add(conn.LoggerAddress);

      if (USBLoggerFound != null)
      {
        USBLoggerFound(this, conn);
      }
    }

    /// <summary>
    /// Disconnect runs first so the app sees a disconnected event before the removed event. The
    /// removed event fires only for devices still in _Found.
    /// </summary>
    void HIDUSBLoggerRemoved(object sender, HIDDevice Device)
    {
      HIDDevice dev;
      //
      // Cleanup any connected devices
      //
      dev = GetConnectedDevice(Device.PathName, false);
      if (dev != null)
      {
        Disconnect(dev.PathName);
      }

      //
      // Cleanup our data
      //
      _Announced = new ConcurrentBag<string>(_Announced.Where(name => name != Device.PathName));
      dev = GetFoundDevice(Device.PathName, true);
      if (dev == null)
      {
        return;
      }

      if (USBLoggerRemoved != null)
      {
        USBLoggerRemoved(this, dev.ConnectionDetails);
      }
    }

    /// <summary>
    /// Reads the four hex digits that follow "vid_" and "pid_". For example
    /// "...vid_04d8&amp;pid_ef69..." gives VID 0x04D8 and PID 0xEF69. The search is case-sensitive,
    /// so an upper-case "VID_" returns false. Fewer than four characters after the tag, or non-hex
    /// digits, throw from Substring or Parse.
    /// </summary>
    private Boolean ParseVidAndPid(string Id, out ushort VID, out ushort PID)
    {
      int iPos = 0;

      VID = 0;
      PID = 0;

      iPos = Id.IndexOf("vid_");
      if (iPos == -1)
      {
        return false;
      }
      string sValue = Id.Substring(iPos + "vid_".Length, 4);
      VID = ushort.Parse(sValue, System.Globalization.NumberStyles.HexNumber);

      iPos = Id.IndexOf("pid_");
      if (iPos == -1)
      {
        return false;
      }
      sValue = Id.Substring(iPos + "pid_".Length, 4);
      PID = ushort.Parse(sValue, System.Globalization.NumberStyles.HexNumber);
      return true;
    }

    public Boolean IsSmart(string Id)
    {
      bool ret = false;
      ushort VID, PID;

      if (!ParseVidAndPid(Id, out VID, out PID))
      {
        return ret;
      }

      if (VID == 0x04d8 &&
        PID == 0xEF69)
      {
        ret = true;
      }
      return ret;
    }

    /// <summary>
    /// Returns false when the address was never found or the device fails to open. In either case
    /// nothing is added to _Connected and no event fires.
    /// </summary>
    public Boolean ConnectToDevice(string Address)
    {
      //
      // Get the device to connect
      //
      HIDDevice device = GetFoundDevice(Address, false);
      if (device == null)
      {
        return false;
      }

      //
      // Register for the notification and read the device
      //
      if (!device.Connect())
      {
        return false;
      }
      // The handler is attached only after Connect succeeds, so a failed open leaves no
      // subscription behind.
      device.DataReceived += new HIDDevice.DataReceivedHandler(HIDDevice_DataReceived);
      device.DataWithTimestampsReceived += new HIDDevice.DataReceivedHandler(DataWithTimestampsReceived);

      // Send it to the connected 
      _Connected[device.PathName] = device;

      // Pass back the information
      if (USBLoggerConnected != null)
      {
        USBLoggerConnected(this, device.ConnectionDetails.GetDetailsDictionary());
      }

      return true;
    }

    public void Disconnect(string Address)
    {
      //
      // Shutdown any current connection
      //
      var existing = GetConnectedDevice(Address, true);
      // A device that is not connected is ignored without raising a disconnected event. This also
      // makes a second call harmless.
      if (existing == null)
        return;

      //
      // Stop reading the device
      //
      existing.DataReceived -= new HIDDevice.DataReceivedHandler(HIDDevice_DataReceived);
      existing.DataWithTimestampsReceived -= new HIDDevice.DataReceivedHandler(DataWithTimestampsReceived);

      //
      // Disconnect
      //
      existing.Disconnect();

      //
      // Pass back connection changed event
      //
      if (USBLoggerDisconnected != null)
      {
        USBLoggerDisconnected(this, existing.ConnectionDetails.GetDetailsDictionary());
      }
    }

    /// <summary>
    /// Returns 0.0 when the address is not connected, otherwise the send time on the same clock
    /// used for receive timestamps.
    /// </summary>
    public double SendReport(string Address, byte[] TxData)
    {
      //
      // Get the device
      //
      var device = GetConnectedDevice(Address, false);
      if (device == null)
      {
        return 0.0;
      }

      HIDDevice.HidVersion ver = device.GetHidVersion();

      Boolean bSmart = IsSmart(Address);

      Int32 headerLength = 1; // report id always 1 byte header


      if (ver == HIDDevice.HidVersion.HID1)
      {
        headerLength = 2; // length 1 byte
      }

      // The smart header replaces the HID1 one rather than adding to it. With a 64-byte output
      // report, packets carry 63, 62 or 60 payload bytes for the plain, HID1 and smart cases.
      if (bSmart)
      {
        headerLength = 4; // outLngth 4, where outLength is [outId][dataLen1][dataLen2][payLoadLen1]
      }

      Int32 packetLen = device.OutputReportLength - headerLength;

      //
      // Split into packets
      //
      HidPacketManager pm = new HidPacketManager();
      pm.SplitIntoPackets(TxData, packetLen);

      List<byte[]> packets = pm.Packets;
      // Starts at the total byte count and drops by each packet's size, so each smart header
      // carries the bytes still to send, this packet included. For 150 bytes in 60-byte packets
      // the headers hold 150, 90 and 30.
      int payloadLength = pm.TotalPacketLength;
      for (int i = 0; i < packets.Count; i++)
      {
        var thisPacket = packets[i];

        //
        // Alloc with proper header
        //
        var thisOp = new System.Byte[thisPacket.Length + headerLength];
        thisOp[0] = 1; // [REPORT ID]

        if (ver == HIDDevice.HidVersion.HID1)
        {
          // [Rptid][length]....


          thisOp[1] = (Byte)thisPacket.Length; // [length]

        }

        if (bSmart)
        {
          // Big-endian remaining length, high byte first. 300 gives 0x01 and 0x2C.
          thisOp[1] = (Byte)(payloadLength / 256);//HID1 smart length is not a single byte
          thisOp[2] = (Byte)(payloadLength % 256); //HID1 smart length is not a single byte
          thisOp[3] = (Byte)(thisPacket.Length);//HID1 smart length is not a single byte
        }

        //
        // Copy in the packet
        //
        Array.Copy(thisPacket, 0, thisOp, headerLength, thisPacket.Length);

        //
        // Send it and remove the length we have sent
        //
        device.WriteOpReport(thisOp);
        payloadLength -= thisPacket.Length;
      }

      //
      // Return the current time with msec resolution
      // (same as what is used for rx timestamp so it
      // can be used to compute latency)
      //
      return device.GetTimestampNow();
    }

    public double GetConnectTimeForAddress(string Address)
    {
      //
      // Get the device
      //
      var device = GetConnectedDevice(Address, false);
      if (device == null)
      {
        return 0.0;
      }

      //
      // Return the connect time
      //
      return device.GetConnectionTime();
    }

    public class ConnectionEventArgs : EventArgs
    {
      private Boolean _Connected;

      public Boolean Connected
      {
        get { return _Connected; }
      }

      public ConnectionEventArgs(Boolean Connected)
      {
        _Connected = Connected;
      }
    }

    internal class HidPacketManager
    {
      private Int32 _TotalPacketLength;
      private List<byte[]> _Packets;

      public HidPacketManager()
      {
        _TotalPacketLength = 0;
        _Packets = new List<byte[]>();
      }

      public Int32 TotalPacketLength { get { return _TotalPacketLength; } }
      public List<byte[]> Packets { get { return _Packets; } }

      /// <summary>
      /// Cuts the data into chunks of at most PayloadLength bytes, and only the last chunk can be
      /// shorter. Empty input gives no packets. A PayloadLength of zero or less never advances the
      /// offset, so the loop does not end.
      /// </summary>
      public void SplitIntoPackets(byte[] TxData, Int32 PayloadLength)
      {
        Int32 offset = 0;
        while (offset < TxData.Length)
        {
          //
          // See how much to send
          //
          Int32 thisSend = Math.Min(PayloadLength, TxData.Length - offset);
          var buff = new Byte[thisSend];
          Array.Copy(TxData, offset, buff, 0, thisSend);

          //
          // Save the packet
          //
          _Packets.Add(buff);
          _TotalPacketLength += thisSend;
          offset += thisSend;
        }
      }

    }


    public class DataReceivedArgs : EventArgs
    {
      private string _Address;
      private Byte[] _Data;

      public string Address { get { return _Address; } }
      public Byte[] Data { get { return _Data; } }
      public DataReceivedArgs(string Address, Byte[] Data)
      {
        _Address = Address;
        _Data = Data;
      }
    }

    private void HIDDevice_DataReceived(Object sender, Byte[] RxPacket)
    {
      var d = sender as HIDDevice;

      if (USBDataReceived != null)
      {
        DataReceivedArgs Args = new DataReceivedArgs(d.PathName, RxPacket);
        USBDataReceived(this, Args);
      }
    }

    private void DataWithTimestampsReceived(Object sender, Byte[] RxPacket)
    {
      var d = sender as HIDDevice;

      if (USBDataWithTimestampsReceived != null)
      {
        DataReceivedArgs Args = new DataReceivedArgs(d.PathName, RxPacket);
        USBDataWithTimestampsReceived(this, Args);
      }
    }

    /// <summary>
    /// Remove true takes the entry out and returns it in one atomic step. When the address is
    /// absent it returns null either way.
    /// </summary>
    private HIDDevice GetFoundDevice(String Address, Boolean Remove)
    {
      HIDDevice val = null;
      if (!Remove)
      {
        _Found.TryGetValue(Address, out val);
      }
      else
      {
        _Found.TryRemove(Address, out val);
      }
      return val;
    }


    private HIDDevice GetConnectedDevice(String Address, Boolean Remove)
    {
      HIDDevice val = null;
      if (!Remove)
      {
        _Connected.TryGetValue(Address, out val);
      }
      else
      {
        _Connected.TryRemove(Address, out val);
      }
      return val;
    }

    /// <summary>
    /// Throws NullReferenceException when the address is not connected.
    /// </summary>
    public void SetAggregationInterval(string Address, Int32 Interval)
    {
      var d = GetConnectedDevice(Address, false);
      d.PacketAggregator.SetInterval(Interval);
    }
  }

}
