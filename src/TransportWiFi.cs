using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Net;
using System.Threading;
using System.Net.NetworkInformation;
using System.Net.Sockets;



namespace CordovaApp.Windows
{
  /// <summary>
  /// Finds loggers by UDP broadcast on every local IPv4 network, then confirms each one through a
  /// TCP status request before announcing it. A connection attempt has CONNECTION_TIMEOUT ms to
  /// succeed before the failure event fires.
  /// </summary>
  public class TransportWiFi
  {
    private List<DHGUDPClient> _DHGUDPClients;
    private ConcurrentDictionary<string, LoggerConnection> _Loggers;
    private ConcurrentDictionary<string, LoggerConnection> _Found;
    private ConcurrentDictionary<string, LoggerConnection> _Connected;
    private ConcurrentBag<string> _Announced;
    private ConcurrentBag<string> _Groups;

    /// <summary>
    /// Only one pending connection is tracked, so a second ConnectToDevice before the first
    /// finishes replaces the address reported on timeout.
    /// </summary>
    private string _ConnectingAddress;
    private System.Threading.Timer _ConnectTimer;
    private Boolean _Discovering;
    const int CONNECTION_TIMEOUT = 5000;// in ms

    public delegate void WiFiLoggerFoundHandler(object sender, MiroriaConnection ConnectionDetails);
    public delegate void WiFiLoggerConnectionHandler(object sender, Dictionary<string, string> Details);
    public delegate void WiFiLoggerConnectionFailHandler(object sender, Dictionary<string, string> Details);
    public delegate void WiFiDataReceivedHandler(object sender, DataReceivedArgs e);
    public delegate void WiFiDataWithTimestampsReceivedHandler(object sender, DataReceivedArgs e);
    public delegate void WiFiLoggerDisconnectedHandler(object sender, Dictionary<string, string> Details);
    public delegate void GroupDetailsHandler(object sender, MiroriaConnection ConnectionDetails);

    public event WiFiLoggerConnectionHandler WiFiLoggerConnected;
    public event WiFiLoggerConnectionFailHandler WiFiLoggerConnectionFailed;
    public event WiFiLoggerDisconnectedHandler WiFiLoggerDisconnected;
    public event WiFiLoggerFoundHandler WiFiLoggerFound;
    public event WiFiDataReceivedHandler WiFiDataReceived;
    public event WiFiDataWithTimestampsReceivedHandler WiFiDataWithTimestampsReceived;
    // Events for the MAC string
    public event GroupDetailsHandler NewGroupDetailsReceived;


    public TransportWiFi()
    {
      _Loggers = new ConcurrentDictionary<string, LoggerConnection>();
      _Found = new ConcurrentDictionary<string, LoggerConnection>();
      _Announced = new ConcurrentBag<string>();
      _Groups = new ConcurrentBag<string>();
      _Connected = new ConcurrentDictionary<string, LoggerConnection>();

      _DHGUDPClients = new List<DHGUDPClient>();
    }

    public void Shutdown()
    {
      //
      // Close the ports we were using to service discovery
      //
      CloseUDPPorts();
    }

    private void CloseUDPPorts()
    {
      foreach (DHGUDPClient client in _DHGUDPClients)
      {
        client.Stop();
      }
      _DHGUDPClients.Clear();
    }

    public Boolean StartDiscovering()
    {
      //
      // Clear the dictionary and announced devices
      //
      _Found.Clear();
      String wd;
      while (_Announced.Count > 0)
      {
        _Announced.TryTake(out wd);
      }
      while (_Groups.Count > 0)
      {
        _Groups.TryTake(out wd);
      }
      _Discovering = true;
      // Runs on the calling thread and sleeps 300 ms for each local address, so this call blocks
      // for that long.
      SendMIRORIA0();
      return true;
    }

    public void StopDiscovering()
    {
      //
      // Stop the MIRORIA announcements
      //
      _Discovering = false;
    }

    private void SendMIRORIA0()
    {
      //
      // Repeatedly send the discover request on each IP network
      // until we're told to stop discovering
      //
      CloseUDPPorts();
      foreach (IPAddress localAddress in DHGUDPClient.GetIpAddresses())
      {
        if (_Discovering)
        {
          //
          // Create an UDPClient, send the packet then wait for response
          //
          DHGUDPClient client = new DHGUDPClient(localAddress, 0);
          client.LoggerDetailsReceived += LoggerDetailsReceived;
          client.GroupDetailsReceived += GroupDetailsReceived;
          _DHGUDPClients.Add(client);
          // Sent three times, 100 ms apart, because single UDP broadcasts can be lost.
          for (int i = 0; i < 3; i++)
          {
            client.SendWhosThere();
            client.SendGroupRequest();
            Thread.Sleep(100);
          }
        }
      }
    }

    /// <summary>
    /// A logger is not added to _Announced here, only after its status reply arrives. Repeated
    /// adverts before that reply each start another status request.
    /// </summary>
    private void LoggerDetailsReceived(object sender, LoggerConnection Details)
    {
      //
      // Check we haven't announced this device before
      //
      foreach (var addr in _Announced)
      {
        if (addr == Details.ConnectionDetails.LoggerAddress)
        {
          //
          // Already announced, ignore it
          //
          return;
        }
      }

      //
      // Save it for further use when the
      // Javascript code presents the address for connection
      //
      _Found[Details.ConnectionDetails.LoggerAddress] = Details;

      //
      // Get the current status and pass back the details
      //
      GetCurrentStatus(Details);
    }

    private void GroupDetailsReceived(object sender, MiroriaConnection Details)
    {
      //
      // Check we haven't announced this before
      //
      foreach (var mac in _Groups)
      {
        if (mac == Details.LoggerAddress)
        {
          //
          // Already announced, no point in doing it again 
          //
          return;
        }
      }

      //
      // Save it and send to the client
      //
      _Groups.Add(Details.LoggerAddress);
      if (NewGroupDetailsReceived != null)
      {
        NewGroupDetailsReceived(this, Details);
      }
    }

    private void GetCurrentStatus(LoggerConnection Details)
    {
      //
      // Create an UDPClient, send the packet then wait for response
      //
      DHGUDPClient client = new DHGUDPClient(Details.LocalAddress, 0);
      _DHGUDPClients.Add(client);
      client.TCPConnectRequest += TCPStatusRequest;
      client.SendConnectRequest(Details.RemoteAddress, Details.RemotePort);
    }

    /// <summary>
    /// A reply for an address no longer in _Found, as after discovery restarted, or already
    /// announced, as when repeated adverts asked more than once, is ignored.
    /// </summary>
    private void TCPStatusRequest(object sender,
                                  string Address,
                                  string RemotePort,
                                  string Status)
    {
      //
      // Pass back the details, give preference to the protocol returned from MIRORIA1 since it
      // will contain the most up to dte information
      //
      LoggerConnection Details = GetFoundDetails(Address, false);
      lock (_Announced)
      {
        if ((Details == null) || _Announced.Contains(Address))
        {
          return;
        }
        _Announced.Add(Address);
      }
      Details.ConnectionDetails.LoggerStatus = Status;

      //
      // Save it for further use when the
      // Javascript code presents the address for connection
      //
      _Found[Details.ConnectionDetails.LoggerAddress] = Details;

      //
      // Don't need to find this object again so announce the logger found
      //
      if (WiFiLoggerFound != null)
      {
        WiFiLoggerFound(this, Details.ConnectionDetails);
      }
    }

    private LoggerConnection GetFoundDetails(String Address, Boolean Remove)
    {
      LoggerConnection val = null;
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

    private LoggerConnection GetConnectedDetails(String Address, Boolean Remove)
    {
      LoggerConnection val = null;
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

    private LoggerConnection GetLoggerDetails(String Name, Boolean Remove)
    {
      LoggerConnection val = null;
      if (!Remove)
      {
        _Loggers.TryGetValue(Name, out val);
      }
      else
      {
        _Loggers.TryRemove(Name, out val);
      }
      return val;
    }

    private LoggerConnection GetLoggerDetails(IPAddress RemoteAddress)
    {
      LoggerConnection val = null;
      foreach (KeyValuePair<string, LoggerConnection> entry in _Loggers)
      {
        if (RemoteAddress.ToString() == entry.Value.RemoteAddress.ToString())
        {
          val = entry.Value;
          break;
        }
      }
      return val;
    }

    /// <summary>
    /// Unlike the overload below, this starts no timer and sets no connecting address, so a device
    /// that never answers raises no failure event.
    /// </summary>
    public Boolean ConnectToDevice(String Address)
    {
      try
      {
        //
        // Go find the device using the tag saved when we found it
        //
        LoggerConnection lDetails = GetFoundDetails(Address, false);
        if (lDetails == null)
        {
          return false;
        }

        //
        // Connect to the device
        //
        SendMIRORIA2(lDetails);
        return true;
      }
      catch
      {
        //
        // Just fail the call
        //
        return false;
      }
    }

    public Boolean ConnectToDevice(MiroriaConnection Conn)
    {
      try
      {
        LoggerConnection lDetails;
        if (Conn.LoggerTransport == "WiFi")
        {
          //
          // Go find the device using the tag saved when we found it
          //
          lDetails = GetFoundDetails(Conn.LoggerAddress, false);
          if (lDetails == null)
          {
            return false;
          }

          //
          // Update the details since we now have a more complete picture from the advert packets
          // that were scanned
          //
          lDetails.ConnectionDetails = Conn;

          //
          // Connect to the device
          //
          SendMIRORIA2(lDetails);
          // The timer starts after the request is sent, and the address is set only further down.
          // A reply that comes first still stops the timer, but a timeout racing with it may see a
          // null address and report nothing.
          StartConnectionTimer();
        }
        else
        {
          //
          // This is a group
          //
          Conn.GroupLogger = true;
          // Groups skip the UDP exchange. The local address is IPAddress.None, and the TCP
          // connection is opened straight away through the same handler a UDP reply would use.
          lDetails = new LoggerConnection(IPAddress.None,
                                          IPAddress.Parse(Conn.LoggerAddress),
                                          Conn.LoggerPort,
                                          Conn);

          //
          // Add this logger connection to the list of found connections 
          //
          _Found[Conn.LoggerAddress] = lDetails;

          //
          // Start a timer in case the call back never happens
          //
          StartConnectionTimer();

          //
          // Fire the callback so we can move to the child view page
          //
          TCPConnectRequest(this, Conn.LoggerAddress, Conn.LoggerPort, Conn.LoggerStatus);
        }

        //
        // Save the connecting address, if we get a timeout we pass this back
        //
        _ConnectingAddress = Conn.LoggerAddress;

        return true;
      }
      catch
      {
        //
        // Just fail the call
        //
        return false;
      }
    }

    /// <summary>
    /// Each call stops the previous timer before making a new one, so only the latest can fire.
    /// </summary>
    private void StartConnectionTimer()
    {
      StopConnectionTimer();
      //
      // This timer fires once only by specifying Timeout.Infinite for the interval
      //
      _ConnectTimer = new System.Threading.Timer(ConnectTimeout,
                                                 null,
                                                 TransportWiFi.CONNECTION_TIMEOUT,
                                                 Timeout.Infinite);
    }

    private void StopConnectionTimer()
    {
      if (_ConnectTimer != null)
      {
        _ConnectTimer.Change(Timeout.Infinite, Timeout.Infinite);
      }
    }

    /// <summary>
    /// Runs on a thread-pool thread. The failure event reports loggerPresent as "false" and leaves
    /// the stored details unchanged.
    /// </summary>
    private void ConnectTimeout(Object state)
    {
      // Find the connecting device, set the present false and fire the connection failed event
      if (_ConnectingAddress != null)
      {
        LoggerConnection Details = GetFoundDetails(_ConnectingAddress, false);
        if (Details != null)
        {
          if (WiFiLoggerConnectionFailed != null)
          {
            Dictionary<string, string> d = Details.ConnectionDetails.GetDetailsDictionary();
            d["loggerPresent"] = "false";
            WiFiLoggerConnectionFailed(this,
                                       d);
          }
        }
      }
      _ConnectingAddress = null;
      StopConnectionTimer();
    }

    private void SendMIRORIA2(LoggerConnection LD)
    {
      //
      // Close the ports again since sending on two port numbers from the same (IP,port) appears to
      // have issues with broadcast sending then receiving TCP
      //
      CloseUDPPorts();

      //
      // Create an UDPClient, send the packet then wait for response
      //
      DHGUDPClient client = new DHGUDPClient(LD.LocalAddress, 0);
      _DHGUDPClients.Add(client);
      client.TCPConnectRequest += TCPConnectRequest;
      client.SendConnectRequest(LD.RemoteAddress, LD.RemotePort);
    }

    /// <summary>
    /// Reached from both a UDP reply and the group path. Expects Address to be the same string form
    /// used as the _Found key, since it is reparsed and turned back with ToString.
    /// </summary>
    private void TCPConnectRequest(object sender,
                                   string Address,
                                   string RemotePort,
                                   string Status)
    {
      //
      // Close the UDP ports again as we're not using them anymore
      //
      CloseUDPPorts();

      //
      // Create a TCP client to connect to the device
      //
      LoggerConnection Details;
      IPAddress RemoteAddress = IPAddress.Parse(Address);
      TCPConnection tc = new TCPConnection(this,
                                           RemoteAddress,
                                           RemotePort,
                                           Status);
      // The connection is opened before the handlers are attached, so data arriving in between is
      // not forwarded.
      tc.Open();
      tc.DataReceived += TCPConnection_DataReceived;
      tc.DataReceivedWithTimestamps += TCPConnection_DataWithTimestampsReceived;
      tc.SocketDisconnected += TCPConnection_SocketDisconnected;

      //
      // Save the TCP connection
      //
      Details = GetFoundDetails(RemoteAddress.ToString(), false);
      Details.TCPConnection = tc;

      //
      // Create an entry in the loggers table
      //
      _Connected[RemoteAddress.ToString()] = Details;

      //
      // Stop the timer
      //
      StopConnectionTimer();

      //
      // Pass back that the connection happened
      //
      if (WiFiLoggerConnected != null)
      {
        WiFiLoggerConnected(this, Details.ConnectionDetails.GetDetailsDictionary());
      }
    }

    public void SetAggregationInterval(string Address, Int32 Interval)
    {
      var d = GetConnectedDetails(Address, false);
      if (d == null)
      {
        return;
      }
      d.TCPConnection.PacketAggregator.SetInterval(Interval);
    }

    /// <summary>
    /// Blocks the caller until the send finishes. Any exception, including a send to a lost socket,
    /// is swallowed with no report.
    /// </summary>
    public void SendData(string Address, Byte[] TxData)
    {
      //
      // Get the connection
      //
      LoggerConnection ThisConnection = GetConnectedDetails(Address, false);
      if (ThisConnection == null)
      {
        return;
      }

      //
      // Send it using the client
      //
      try
      {
        Task.Run(async () =>
        {
          await ThisConnection.TCPConnection.SendData(TxData);
        }).Wait();
      }
      catch
      {
      }
    }

    public void SendDataWithoutLength(string Address, Byte[] TxData)
    {
      //
      // Get the connection
      //
      LoggerConnection ThisConnection = GetConnectedDetails(Address, false);
      if (ThisConnection == null)
      {
        return;
      }

      //
      // Send it using the client
      //
      try
      {
        Task.Run(async () =>
        {
          await ThisConnection.TCPConnection.SendWithoutLength(TxData);
        }).Wait();
      }
      catch
      {
      }
    }

    /// <summary>
    /// Removes from _Connected first, so a SocketDisconnected raised while closing finds nothing
    /// and does not fire a second disconnected event.
    /// </summary>
    public void Disconnect(string Address)
    {
      //
      // Shutdown any current connection
      //
      var existing = GetConnectedDetails(Address, true);
      if (existing == null)
        return;

      //
      // Stop talking to the device
      //
      existing.TCPConnection.DataReceived -= TCPConnection_DataReceived;
      existing.TCPConnection.DataReceivedWithTimestamps -= TCPConnection_DataWithTimestampsReceived;
      existing.TCPConnection.SocketDisconnected -= TCPConnection_SocketDisconnected;

      //
      // Close the connection
      //
      existing.TCPConnection.Close();

      //
      // Pass back connection changed event
      //
      if (WiFiLoggerDisconnected != null)
      {
        Dictionary<string, string> d = existing.ConnectionDetails.GetDetailsDictionary();
        WiFiLoggerDisconnected(this, d);
      }
    }

    public double GetConnectTimeForAddress(string Address)
    {
      //
      // Get the connection
      //
      LoggerConnection ThisConnection = GetConnectedDetails(Address, false);
      if (ThisConnection == null)
      {
        return 0.0;
      }
      else
      {
        //
        // Return the connect time
        //
        return ThisConnection.TCPConnection.GetConnectionTime();
      }
    }


    public class ConnectionEventArgs : EventArgs
    {
      private byte _Handle;
      private byte[] _Address;

      public byte Handle
      {
        get { return _Handle; }
      }
      public byte[] Address
      {
        get { return _Address; }
      }

      public ConnectionEventArgs(byte Handle, byte[] Address)
      {
        _Handle = Handle;
        _Address = Address;
      }

      /// <summary>
      /// Formats the bytes as upper-case hex pairs joined by colons. { 0x0A, 0xFF } gives "0A:FF".
      /// </summary>
      public string GetAddressString()
      {
        string addr = "";
        for (int i = 0; i < _Address.Length; i++)
        {
          addr += String.Format("{0:X2}", _Address[i]);
          if (i < (_Address.Length - 1))
          {
            addr += ":";
          }
        }
        return addr;
      }
    }
    private void TCPConnection_DataReceived(Object Sender, DataReceivedArgs Args)
    {
      //
      // Fire the data received event
      //
      if (WiFiDataReceived != null)
      {
        WiFiDataReceived(Sender, Args);
      }
    }

    private void TCPConnection_DataWithTimestampsReceived(Object Sender, DataReceivedArgs Args)
    {
      //
      // Fire the data received event
      //
      if (WiFiDataWithTimestampsReceived != null)
      {
        WiFiDataWithTimestampsReceived(Sender, Args);
      }
    }

    /// <summary>
    /// The socket is already gone, so this only unhooks handlers and tells the app. Close is not
    /// called.
    /// </summary>
    private void TCPConnection_SocketDisconnected(Object Sender, IPAddress RemoteAddress)
    {
      //
      // The device went away, clean it up
      //
      var existing = GetConnectedDetails(RemoteAddress.ToString(), true);
      if (existing == null)
      {
        return;
      }
      existing.TCPConnection.DataReceived -= TCPConnection_DataReceived;
      existing.TCPConnection.DataReceivedWithTimestamps -= TCPConnection_DataWithTimestampsReceived;
      existing.TCPConnection.SocketDisconnected -= TCPConnection_SocketDisconnected;

      //
      // Pass back that the connection was lost
      //
      if (WiFiLoggerDisconnected != null)
      {
        Dictionary<string, string> d = existing.ConnectionDetails.GetDetailsDictionary();
        WiFiLoggerDisconnected(this, d);
      }
    }
  }
}
