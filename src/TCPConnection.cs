using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CordovaApp.Windows.SocketExtensions;

namespace CordovaApp.Windows
{
  /// <summary>
  /// The TCP connection to a WiFi logger or group. Each message either way is preceded by its
  /// length as a 4-byte little-endian integer (SendWithoutLength sends the bytes as they are).
  /// Each received message is raised through DataReceived and added to PacketAggregator, whose
  /// packets are raised through DataReceivedWithTimestamps. Events come on the reading thread,
  /// with the transport as sender and the remote IP string as Address.
  /// </summary>
  class TCPConnection
  {
    public delegate void DataReceivedHandler(object sender, DataReceivedArgs e);
    public delegate void SocketDisconnectedHandler(object sender, IPAddress RemoteAddress);

    public event DataReceivedHandler DataReceived;
    public event DataReceivedHandler DataReceivedWithTimestamps;
    public event SocketDisconnectedHandler SocketDisconnected;

    private TransportWiFi _Transport;
    private IPAddress _RemoteAddress;
    private int _Port;
    private TcpClient _Client;
    private NetworkStream _Stream;
    private Aggregator _PacketAggregator;
    private double _ConnectTime;
    private Boolean _Closed;

    public Aggregator PacketAggregator { get { return _PacketAggregator; } }

    /// <summary>
    /// Status is the device's status when it answered; nothing here needs it.
    /// </summary>
    public TCPConnection(TransportWiFi Transport, IPAddress Address, string Port, string Status)
    {
      _Transport = Transport;
      _RemoteAddress = Address;
      _Port = Int32.Parse(Port);
      _PacketAggregator = new Aggregator();
      _PacketAggregator.ID = Address.ToString();
      _PacketAggregator.PacketsAvailable += HandleAggregatedPackets;
    }

    /// <summary>
    /// Connects, blocking until done (throws if refused), then starts the reading thread.
    /// </summary>
    public void Open()
    {
      _Client = new TcpClient();
      _Client.Connect(_RemoteAddress, _Port);
      _Stream = _Client.GetStream();
      _ConnectTime = Aggregator.Timestamp(DateTime.UtcNow);
      Thread Reader = new Thread(ReadMessages);
      Reader.IsBackground = true;
      Reader.Start();
    }

    public void Close()
    {
      _Closed = true;
      _Client.Close();
    }

    public async Task SendData(Byte[] Data)
    {
      Byte[] Message = new Byte[4 + Data.Length];
      BitConverter.GetBytes(Data.Length).CopyTo(Message, 0);
      Data.CopyTo(Message, 4);
      await _Stream.WriteAsync(Message, 0, Message.Length);
    }

    public async Task SendWithoutLength(Byte[] Data)
    {
      await _Stream.WriteAsync(Data, 0, Data.Length);
    }

    /// <summary>
    /// When Open connected, in ms since 1970-01-01 UTC.
    /// </summary>
    public double GetConnectionTime()
    {
      return _ConnectTime;
    }

    /// <summary>
    /// Hands on message after message until a read fails or the socket ends (a handler's failure
    /// ends it too). Unless Close ended it, a socket that IsSocketConnected finds gone raises
    /// SocketDisconnected.
    /// </summary>
    private void ReadMessages()
    {
      try
      {
        Byte[] Length;
        Byte[] Message;
        while (((Length = ReadBytes(4)) != null) &&
               ((Message = ReadBytes(BitConverter.ToInt32(Length, 0))) != null))
        {
          if (DataReceived != null)
          {
            DataReceived(_Transport, new DataReceivedArgs(_PacketAggregator.ID, Message));
          }
          _PacketAggregator.AddPacketWithTimestamp(Message, Aggregator.Timestamp(DateTime.UtcNow));
        }
      }
      catch
      {
      }

      // Stops the aggregator's timer, if an interval was set
      _PacketAggregator.SetInterval(0);
      if (!_Closed && !SocketConnectedExtension.IsSocketConnected(_Client.Client) && (SocketDisconnected != null))
      {
        SocketDisconnected(_Transport, _RemoteAddress);
      }
    }

    /// <summary>
    /// Exactly Count bytes, or null when the other side closed first.
    /// </summary>
    private Byte[] ReadBytes(int Count)
    {
      Byte[] Data = new Byte[Count];
      int Got = 0;
      while (Got < Count)
      {
        int n = _Stream.Read(Data, Got, Count - Got);
        if (n == 0)
        {
          return null;
        }
        Got += n;
      }
      return Data;
    }

    private void HandleAggregatedPackets(Object sender, EventArgs e)
    {
      Byte[] Packets = _PacketAggregator.GetPacketsWithTimestamps();
      if ((DataReceivedWithTimestamps != null) && (Packets.Length > 0))
      {
        DataReceivedWithTimestamps(_Transport, new DataReceivedArgs(_PacketAggregator.ID, Packets));
      }
    }
  }
}
