/*
 * Exercises TransportWiFi's UDP discovery and connection, and TCPConnection's message framing. In
 * the UDP tests the logger is a UdpClient bound to DHGUDPClient.LOGGER_PORT with address reuse. It
 * answers the transport's broadcasts from a background task using the DHGUDPClient message
 * formats, while the test waits on events set by that task or by the transport's event handlers.
 * Each UDP test calls Shutdown on the transport it started. The TCP test plays the far end with a
 * TcpListener on a free loopback port.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CordovaApp.Windows;
using Xunit;

namespace CordovaApp.Tests
{
  // Tests that use the loggers' UDP port share this collection so they don't run at once
  [Collection("WiFi")]
  public class WiFiTests
  {
    [Fact]
    public void ConnectToAnAddressNeverFoundAnswersFalse()
    {
      TransportWiFi Transport = new TransportWiFi();
      Assert.False(Transport.ConnectToDevice(new MiroriaConnection { LoggerTransport = "WiFi", LoggerAddress = "127.0.0.9" }));
      Assert.False(Transport.ConnectToDevice("127.0.0.9"));
    }

    [Fact]
    public void ConnectTimeoutReportsTheLoggerNotPresent()
    {
      using (UdpClient Logger = new UdpClient())
      {
        // A logger that answers the first who's-there, then nothing
        Logger.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        Logger.Client.Bind(new IPEndPoint(IPAddress.Any, DHGUDPClient.LOGGER_PORT));
        // Set once the transport has taken the reply in: it then asks the logger for its status.
        ManualResetEvent Found = new ManualResetEvent(false);
        Task.Run(() =>
        {
          IPEndPoint From = null;
          // Anything else arriving on the port is skipped until the who's-there broadcast comes.
          while (Encoding.ASCII.GetString(Logger.Receive(ref From)) != DHGUDPClient.WHOS_THERE)
          {
          }
          Byte[] Reply = Encoding.ASCII.GetBytes(String.Format(DHGUDPClient.LOGGER_REPLY, "L", "gp", DHGUDPClient.LOGGER_PORT));
          // From is the endpoint the broadcast came from, so the reply goes straight back to the
          // transport.
          Logger.Send(Reply, Reply.Length, From);
          // No status reply is ever sent, which is what makes the later connect fail.
          while (Encoding.ASCII.GetString(Logger.Receive(ref From)) != DHGUDPClient.CONNECT_REQUEST)
          {
          }
          Found.Set();
        });

        TransportWiFi Transport = new TransportWiFi();
        Dictionary<string, string> Failed = null;
        ManualResetEvent Done = new ManualResetEvent(false);
        Transport.WiFiLoggerConnectionFailed += (s, d) => { Failed = d; Done.Set(); };
        Transport.StartDiscovering();
        // Discovery stops right after it starts, yet Found is still expected: the reply already
        // sent is taken in and the status request follows.
        Transport.StopDiscovering();
        Assert.True(Found.WaitOne(8000));
        Stopwatch Watch = Stopwatch.StartNew();
        // ConnectToDevice answers true at once; the failure arrives later through
        // WiFiLoggerConnectionFailed.
        Assert.True(Transport.ConnectToDevice(new MiroriaConnection { LoggerTransport = "WiFi", LoggerAddress = "127.0.0.1", LoggerPresent = "true" }));
        Assert.True(Done.WaitOne(8000));
        // At least 4.9 s must pass before the failure is reported, so the transport has to keep
        // waiting for a status reply that long.
        Assert.True(Watch.ElapsedMilliseconds >= 4900);
        Assert.Equal("127.0.0.1", Failed["loggerAddress"]);
        Assert.Equal("false", Failed["loggerPresent"]);
        Transport.Shutdown();
      }
    }

    [Fact]
    public void ALoggerWhoseStatusRepliesComeLateAndItsGroupAreFoundOnce()
    {
      using (UdpClient Logger = new UdpClient())
      {
        // A logger and group that answer each broadcast at once, but the logger's status only after three requests for it
        Logger.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        Logger.Client.Bind(new IPEndPoint(IPAddress.Any, DHGUDPClient.LOGGER_PORT));
        ManualResetEvent Replied = new ManualResetEvent(false);
        Task.Run(() =>
        {
          List<IPEndPoint> Asking = new List<IPEndPoint>();
          Byte[] Reply = Encoding.ASCII.GetBytes(String.Format(DHGUDPClient.LOGGER_REPLY, "L", "gp", DHGUDPClient.LOGGER_PORT));
          Byte[] Group = Encoding.ASCII.GetBytes(String.Format(DHGUDPClient.GROUP_REPLY, "G", "5000", "OnDemand"));
          // Status requests are held, not answered, until three have come, so the transport must
          // ask repeatedly while logger and group replies keep flowing.
          while (Asking.Count < 3)
          {
            IPEndPoint From = null;
            string Message = Encoding.ASCII.GetString(Logger.Receive(ref From));
            if (Message == DHGUDPClient.WHOS_THERE)
            {
              Logger.Send(Reply, Reply.Length, From);
            }
            else if (Message == DHGUDPClient.GROUP_REQUEST)
            {
              Logger.Send(Group, Group.Length, From);
            }
            else if (Message == DHGUDPClient.CONNECT_REQUEST)
            {
              Asking.Add(From);
            }
          }
          Byte[] Status = Encoding.ASCII.GetBytes(String.Format(DHGUDPClient.CONNECT_REPLY, "5000", "OnDemand"));
          foreach (IPEndPoint To in Asking)
          {
            // Each held request gets its own late reply, three in all for one logger.
            Logger.Send(Status, Status.Length, To);
          }
          Replied.Set();
        });

        TransportWiFi Transport = new TransportWiFi();
        int Found = 0;
        int Groups = 0;
        // Interlocked counts because the handlers may run on the transport's own threads.
        Transport.WiFiLoggerFound += (s, d) => Interlocked.Increment(ref Found);
        Transport.NewGroupDetailsReceived += (s, d) => Interlocked.Increment(ref Groups);
        Transport.StartDiscovering();
        Assert.True(Replied.WaitOne(8000));
        // Gives the transport time to handle the late replies before counting.
        Thread.Sleep(500);
        // Despite three status replies and repeated broadcast answers, the logger and its group
        // must each be reported once.
        Assert.Equal(1, Found);
        Assert.Equal(1, Groups);
        Transport.Shutdown();
      }
    }

    [Fact]
    public async Task MessagesCarryALengthPrefixBothWays()
    {
      // Port 0 lets the system pick a free port, read back from LocalEndpoint.
      TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
      Listener.Start();
      TCPConnection Connection = new TCPConnection(new TransportWiFi(), IPAddress.Loopback,
                                                   ((IPEndPoint)Listener.LocalEndpoint).Port.ToString(), "");
      BlockingCollection<string> Received = new BlockingCollection<string>();
      Connection.DataReceived += (s, e) => Received.Add(e.Address + ":" + String.Join(",", e.Data));
      Connection.Open();
      using (Socket Peer = Listener.AcceptSocket())
      {
        await Connection.SendData(new Byte[] { 1, 2, 3 });
        Byte[] Sent = new Byte[7];
        Assert.Equal(7, Peer.Receive(Sent));
        // The prefix is a 4-byte length, lowest byte first, before the payload.
        Assert.Equal(new Byte[] { 3, 0, 0, 0, 1, 2, 3 }, Sent);

        // Two messages in one write, then one split over two writes: each comes whole, alone
        Peer.Send(new Byte[] { 2, 0, 0, 0, 9, 8, 1, 0, 0, 0, 7 });
        Peer.Send(new Byte[] { 3, 0, 0, 0, 4 });
        // The pause lets the first part of the third message arrive alone, so the connection must
        // hold a partial message until the rest comes.
        Thread.Sleep(100);
        Peer.Send(new Byte[] { 5, 6 });
        // Each message is reported as the sender's loopback address and its bytes, in send order.
        foreach (string Expected in new[] { "127.0.0.1:9,8", "127.0.0.1:7", "127.0.0.1:4,5,6" })
        {
          string Message;
          Assert.True(Received.TryTake(out Message, 2000));
          Assert.Equal(Expected, Message);
        }
      }
      Connection.Close();
      Listener.Stop();
    }
  }
}
