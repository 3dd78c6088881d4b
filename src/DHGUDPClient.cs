using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CordovaApp.Windows
{
  /// <summary>
  /// One UDP socket on a local IPv4 address: sends the WiFi discovery and connect requests and
  /// raises an event for each reply that comes back to it.
  /// </summary>
  class DHGUDPClient
  {
    //
    // The UDP exchange with WiFi loggers and groups. Each message is one datagram of ASCII text,
    // its fields split by ';' (so no field holds one). A reply comes back to the socket that sent
    // the request, from the device's own IP address, which is then its address here.
    //  - who's there: WHOS_THERE broadcast to LOGGER_PORT; each logger answers LOGGER_REPLY with
    //    its name, its protocol and the UDP port that takes its connect requests.
    //  - group request: GROUP_REQUEST broadcast to LOGGER_PORT; each group answers GROUP_REPLY
    //    with its name, the TCP port to connect to and its status.
    //  - connect request: CONNECT_REQUEST sent to a logger's address and UDP port; it answers
    //    CONNECT_REPLY with the TCP port it listens on and its status. Also sent to read the
    //    status of a logger just found.
    // The stand-in stubs/WiFiLogger/wifilogger.py reads these lines from this file.
    //
    public const int LOGGER_PORT = 25000;
    public const string WHOS_THERE = "MIRORIA0";
    public const string LOGGER_REPLY = "MIRORIA1;{0};{1};{2}";
    public const string GROUP_REQUEST = "MIRORIAG0";
    public const string GROUP_REPLY = "MIRORIAG1;{0};{1};{2}";
    public const string CONNECT_REQUEST = "MIRORIA2";
    public const string CONNECT_REPLY = "MIRORIA3;{0};{1}";

    public delegate void LoggerDetailsHandler(object sender, LoggerConnection Details);
    public delegate void GroupDetailsHandler(object sender, MiroriaConnection Details);
    public delegate void TCPConnectRequestHandler(object sender, string Address, string TcpPort, string Status);

    public event LoggerDetailsHandler LoggerDetailsReceived;
    public event GroupDetailsHandler GroupDetailsReceived;
    public event TCPConnectRequestHandler TCPConnectRequest;

    private IPAddress _LocalAddress;
    private UdpClient _Client;
    private Boolean _Stopped;

    /// <summary>
    /// Every IPv4 address of the interfaces that are up. Mono on Linux reports the loopback's
    /// state as Unknown, so the loopback is taken whatever its state.
    /// </summary>
    public static List<IPAddress> GetIpAddresses()
    {
      List<IPAddress> Addresses = new List<IPAddress>();
      foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
      {
        if ((ni.OperationalStatus == OperationalStatus.Up) ||
            (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback))
        {
          foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
          {
            if (ua.Address.AddressFamily == AddressFamily.InterNetwork)
            {
              Addresses.Add(ua.Address);
            }
          }
        }
      }
      return Addresses;
    }

    public DHGUDPClient(IPAddress Local, int Port)
    {
      _LocalAddress = Local;
      _Client = new UdpClient(new IPEndPoint(Local, Port));
      _Client.EnableBroadcast = true;
      Thread Receiver = new Thread(ReceiveReplies);
      Receiver.IsBackground = true;
      Receiver.Start();
    }

    public void SendWhosThere()
    {
      Send(WHOS_THERE, GetBroadcastAddress(), LOGGER_PORT);
    }

    public void SendGroupRequest()
    {
      Send(GROUP_REQUEST, GetBroadcastAddress(), LOGGER_PORT);
    }

    public void SendConnectRequest(IPAddress Address, string Port)
    {
      Send(CONNECT_REQUEST, Address, Int32.Parse(Port));
    }

    /// <summary>
    /// Closes the socket, which ends the receiving thread. Handlers of this client's events may
    /// call it.
    /// </summary>
    public void Stop()
    {
      _Stopped = true;
      _Client.Close();
    }

    private void Send(string Message, IPAddress Address, int Port)
    {
      Byte[] Data = Encoding.ASCII.GetBytes(Message);
      _Client.Send(Data, Data.Length, new IPEndPoint(Address, Port));
    }

    /// <summary>
    /// The directed broadcast address of the local address's network, from its interface's mask:
    /// 127.255.255.255 for 127.0.0.1/8.
    /// </summary>
    private IPAddress GetBroadcastAddress()
    {
      Byte[] Address = _LocalAddress.GetAddressBytes();
      foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
      {
        foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
        {
          if (ua.Address.Equals(_LocalAddress))
          {
            Byte[] Mask = ua.IPv4Mask.GetAddressBytes();
            for (int i = 0; i < Address.Length; i++)
            {
              Address[i] |= (Byte)~Mask[i];
            }
          }
        }
      }
      return new IPAddress(Address);
    }

    /// <summary>
    /// Runs on its own thread until Stop. A failure, of the socket (Windows reports an ICMP
    /// error on the next receive) or of a handler, is dropped and the next reply awaited.
    /// </summary>
    private void ReceiveReplies()
    {
      while (!_Stopped)
      {
        try
        {
          IPEndPoint From = new IPEndPoint(IPAddress.Any, 0);
          Byte[] Data = _Client.Receive(ref From);
          HandleReply(From.Address, Encoding.ASCII.GetString(Data).Split(';'));
        }
        catch
        {
        }
      }
    }

    private void HandleReply(IPAddress From, string[] Fields)
    {
      MiroriaConnection Details = new MiroriaConnection();
      Details.LoggerAddress = From.ToString();
      Details.LoggerPresent = "true";
      if ((Fields[0] == MessageName(LOGGER_REPLY)) && (LoggerDetailsReceived != null))
      {
        Details.LoggerTransport = "WiFi";
        Details.LoggerName = Fields[1];
        Details.LoggerProtocol = Fields[2];
        Details.LoggerPort = Fields[3];
        LoggerDetailsReceived(this, new LoggerConnection(_LocalAddress, From, Fields[3], Details));
      }
      else if ((Fields[0] == MessageName(GROUP_REPLY)) && (GroupDetailsReceived != null))
      {
        // Anything but "WiFi" makes TransportWiFi.ConnectToDevice take it as a group
        Details.LoggerTransport = "WiFiGroup";
        Details.GroupLogger = true;
        Details.LoggerName = Fields[1];
        Details.LoggerPort = Fields[2];
        Details.LoggerStatus = Fields[3];
        GroupDetailsReceived(this, Details);
      }
      else if ((Fields[0] == MessageName(CONNECT_REPLY)) && (TCPConnectRequest != null))
      {
        TCPConnectRequest(this, Details.LoggerAddress, Fields[1], Fields[2]);
      }
    }

    private static string MessageName(string Format)
    {
      return Format.Split(';')[0];
    }
  }
}
