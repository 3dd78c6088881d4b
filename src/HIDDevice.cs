using System;
using System.Threading;
using HidSharp;

namespace CordovaApp.Windows
{
  /// <summary>
  /// One USB HID logger, wrapped around its HidSharp device. Connect opens it and reads its input
  /// reports on a thread of its own; each report's payload goes out through DataReceived and into
  /// PacketAggregator, whose packets come out through DataWithTimestampsReceived.
  /// </summary>
  internal class HIDDevice
  {
    /// <summary>
    /// HID0 reports carry the report id and then the data; HID1 reports put a length byte after
    /// the report id. A device of release 1.xx speaks HID1.
    /// </summary>
    public enum HidVersion
    {
      HID0,
      HID1
    }

    public delegate void DataReceivedHandler(object sender, byte[] Data);

    public event DataReceivedHandler DataReceived;
    public event DataReceivedHandler DataWithTimestampsReceived;

    private HidDevice _Device;
    private HidStream _Stream;
    private MiroriaConnection _ConnectionDetails;
    private Aggregator _PacketAggregator;
    private double _ConnectTime;

    public HIDDevice(HidDevice Device)
    {
      _Device = Device;
      _PacketAggregator = new Aggregator();
      _PacketAggregator.ID = Device.DevicePath;
      _PacketAggregator.PacketsAvailable += PacketsAvailable;
    }

    public string PathName
    {
      get { return _Device.DevicePath; }
    }

    public string DeviceName
    {
      get { return _Device.GetFriendlyName(); }
    }

    public MiroriaConnection ConnectionDetails
    {
      get { return _ConnectionDetails; }
      set { _ConnectionDetails = value; }
    }

    public Aggregator PacketAggregator
    {
      get { return _PacketAggregator; }
    }

    /// <summary>
    /// The output report length, report id included.
    /// </summary>
    public int OutputReportLength
    {
      get { return _Device.GetMaxOutputReportLength(); }
    }

    public HidVersion GetHidVersion()
    {
      return (_Device.ReleaseNumberBcd >> 8) == 1 ? HidVersion.HID1 : HidVersion.HID0;
    }

    /// <summary>
    /// Opens the device and starts reading it. False when it can't be opened.
    /// </summary>
    public Boolean Connect()
    {
      HidStream Stream;
      if (!_Device.TryOpen(out Stream))
      {
        return false;
      }
      Stream.ReadTimeout = Timeout.Infinite;
      _Stream = Stream;
      _ConnectTime = GetTimestampNow();
      Thread Reader = new Thread(() => ReadReports(Stream));
      Reader.IsBackground = true;
      Reader.Start();
      return true;
    }

    /// <summary>
    /// Closing the stream ends the reading thread.
    /// </summary>
    public void Disconnect()
    {
      if (_Stream != null)
      {
        _Stream.Close();
        _Stream = null;
      }
      _PacketAggregator.SetInterval(0);
    }

    /// <summary>
    /// Sends one output report, report id first. HidSharp pads it to the report length.
    /// </summary>
    public void WriteOpReport(byte[] Report)
    {
      _Stream.Write(Report);
    }

    public double GetTimestampNow()
    {
      return Aggregator.Timestamp(DateTime.UtcNow);
    }

    public double GetConnectionTime()
    {
      return _ConnectTime;
    }

    private void ReadReports(HidStream Stream)
    {
      byte[] Report = new byte[_Device.GetMaxInputReportLength()];
      while (true)
      {
        int Count;
        try
        {
          Count = Stream.Read(Report, 0, Report.Length);
        }
        catch (Exception)
        {
          // Disconnect closed the stream or the device was unplugged.
          return;
        }

        // The payload follows the report id, and for HID1 the length byte too.
        int Start = 1;
        int Length = Count - 1;
        if (GetHidVersion() == HidVersion.HID1)
        {
          Start = 2;
          Length = Math.Min(Report[1], Count - 2);
        }
        byte[] Payload = new byte[Length];
        Array.Copy(Report, Start, Payload, 0, Length);

        // Copied first: Disconnect may unsubscribe from another thread meanwhile.
        DataReceivedHandler Handler = DataReceived;
        if (Handler != null)
        {
          Handler(this, Payload);
        }
        _PacketAggregator.AddPacketWithTimestamp(Payload, GetTimestampNow());
      }
    }

    private void PacketsAvailable(object sender, EventArgs e)
    {
      byte[] Packets = _PacketAggregator.GetPacketsWithTimestamps();
      DataReceivedHandler Handler = DataWithTimestampsReceived;
      if ((Handler != null) && (Packets.Length > 0))
      {
        Handler(this, Packets);
      }
    }
  }
}
