using System.Net;

namespace CordovaApp.Windows
{
  /// <summary>
  /// A WiFi logger or group as found: the local address it answered on, its own address and UDP
  /// port, its details for the page and, once connected, its TCP connection.
  /// </summary>
  class LoggerConnection
  {
    private IPAddress _LocalAddress;
    private IPAddress _RemoteAddress;
    private string _RemotePort;
    private MiroriaConnection _ConnectionDetails;
    private TCPConnection _TCPConnection;

    public IPAddress LocalAddress { get { return _LocalAddress; } }
    public IPAddress RemoteAddress { get { return _RemoteAddress; } }
    public string RemotePort { get { return _RemotePort; } }

    public MiroriaConnection ConnectionDetails
    {
      get { return _ConnectionDetails; }
      set { _ConnectionDetails = value; }
    }

    public TCPConnection TCPConnection
    {
      get { return _TCPConnection; }
      set { _TCPConnection = value; }
    }

    public LoggerConnection(IPAddress Local, IPAddress Remote, string RemotePort, MiroriaConnection ConnectionDetails)
    {
      _LocalAddress = Local;
      _RemoteAddress = Remote;
      _RemotePort = RemotePort;
      _ConnectionDetails = ConnectionDetails;
    }
  }
}
