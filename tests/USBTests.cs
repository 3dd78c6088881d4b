/*
 * Drives TransportUSBHID against HidSharp devices made here: TestDevice hands out a TestStream
 * when opened, whose reads block on reports the test queues and whose writes are kept for
 * checking. Tests make the transport see a device in one of two ways. Most fire its watcher's
 * private events through reflection (Raise, FindAndConnect). The bridge test instead edits the
 * shared Local list, which TestPage installs as HidSharp's device list, and signals a change. A
 * device must be announced as added before ConnectToDevice succeeds, and connecting is what opens
 * the stream that FindAndConnect returns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CordovaApp.Windows;
using HidSharp;
using Xunit;

namespace CordovaApp.Tests
{
  // No USB logger can be had here: HidSharp is handed a device of our own with 64-byte reports.
  public class USBTests
  {
    /// <summary>
    /// Both paths carry vendor 04d8; only the product id differs, and ef69 is the one IsSmart
    /// accepts.
    /// </summary>
    const string Plain = @"\\?\hid#vid_04d8&pid_0001#7&2b&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";
    const string Smart = @"\\?\hid#vid_04d8&pid_ef69#7&2b&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";

    class TestDevice : HidDevice
    {
      string _Path; int _Release;
      public TestStream Stream;
      public TestDevice(string Path, int Release) { _Path = Path; _Release = Release; }
      public override string DevicePath { get { return _Path; } }
      public override int VendorID { get { return 0x04D8; } }
      public override int ProductID { get { return 1; } }
      /// <summary>
      /// Release feeds ReleaseNumberBcd; the framing test shows a plain device at 0x0000 gets only
      /// the report id, while 0x0100 adds a length byte.
      /// </summary>
      public override int ReleaseNumberBcd { get { return _Release; } }
      public override string GetFileSystemName() { return _Path; }
      public override string GetFriendlyName() { return "Test logger"; }
      public override int GetMaxInputReportLength() { return 64; }
      public override int GetMaxOutputReportLength() { return 64; }
      public override int GetMaxFeatureReportLength() { return 0; }
      /// <summary>
      /// Stream is set only when the transport opens the device, so it stays null until
      /// ConnectToDevice has opened it.
      /// </summary>
      protected override DeviceStream OpenDeviceDirectly(OpenConfiguration Config) { return Stream = new TestStream(this); }
    }

    // Input reports are queued by the test; output reports are kept; closing ends the reading.
    class TestStream : HidStream
    {
      public BlockingCollection<byte[]> Input = new BlockingCollection<byte[]>();
      public List<byte[]> Written = new List<byte[]>();
      public TestStream(HidDevice Device) : base(Device) { }
      public override int Read(byte[] Buffer, int Offset, int Count)
      {
        // Take blocks until the test queues a report; once Dispose has completed adding and the
        // queue is empty it throws instead, which is how closing ends the reading.
        byte[] Report = Input.Take();
        Array.Copy(Report, 0, Buffer, Offset, Report.Length);
        return Report.Length;
      }
      /// <summary>
      /// Only the written range is copied and kept, so later reuse of the caller's buffer cannot
      /// change what the test checks.
      /// </summary>
      public override void Write(byte[] Buffer, int Offset, int Count) { Written.Add(Buffer.Skip(Offset).Take(Count).ToArray()); }
      public override void GetFeature(byte[] Buffer, int Offset, int Count) { }
      public override void SetFeature(byte[] Buffer, int Offset, int Count) { }
      public override int ReadTimeout { get; set; }
      public override int WriteTimeout { get; set; }
      protected override void Dispose(bool Disposing) { Input.CompleteAdding(); base.Dispose(Disposing); }
    }

    // The devices HidSharp reports to the watcher: TestPage makes it the local list.
    internal class TestDeviceList : DeviceList
    {
      public List<Device> Devices = new List<Device>();
      /// <summary>
      /// A snapshot is returned under the same lock the tests take when adding or removing devices.
      /// </summary>
      public override IEnumerable<Device> GetAllDevices() { lock (Devices) { return Devices.ToArray(); } }
      public override bool AreDriversBeingInstalled { get { return false; } }
    }

    /// <summary>
    /// Static and shared by every test in the assembly; tests run one at a time because TestPage's
    /// assembly attribute disables parallel runs.
    /// </summary>
    internal static readonly TestDeviceList Local = new TestDeviceList();

    // Raises one of the transport's HIDWatcher events as the watcher would.
    static void Raise(TransportUSBHID Transport, string Event, HIDDevice Device)
    {
      BindingFlags F = BindingFlags.NonPublic | BindingFlags.Instance;
      // The event is looked up by name as a private field of HIDWatcher and invoked with the
      // watcher as sender, so the transport must already have subscribed to it.
      object Watcher = typeof(TransportUSBHID).GetField("_Watcher", F).GetValue(Transport);
      ((Delegate)typeof(HIDWatcher).GetField(Event, F).GetValue(Watcher)).DynamicInvoke(Watcher, Device);
    }

    static TestStream FindAndConnect(TransportUSBHID Transport, string Path, int Release)
    {
      TestDevice Device = new TestDevice(Path, Release);
      Raise(Transport, "USBLoggerAdded", new HIDDevice(Device));
      // The added event must come first: ConnectToDevice answers false for a path the watcher has
      // not reported.
      Assert.True(Transport.ConnectToDevice(Path));
      return Device.Stream;
    }

    [Theory]
    [InlineData(Smart, true)]
    [InlineData(Plain, false)]
    [InlineData(@"\\?\HID#VID_04D8&PID_EF69#7&2b&0&0000", false)]
    [InlineData("/dev/hidraw0", false)]
    public void IsSmartReadsVidAndPidFromThePath(string Path, bool Expected)
    {
      // The upper-case path without the class GUID suffix and the hidraw path must both answer
      // false, though the first names the same vendor and product.
      Assert.Equal(Expected, new TransportUSBHID().IsSmart(Path));
    }

    // 300 bytes in 64-byte reports: report id 1, then for HID1 the packet length, for a smart
    // logger (whatever its version) the bytes still to send, high byte first, and the packet length.
    [Theory]
    [InlineData(Plain, 0x0000, 1)]
    [InlineData(Plain, 0x0100, 2)]
    [InlineData(Smart, 0x0100, 4)]
    public void SendReportFramesEachPacket(string Path, int Release, int Header)
    {
      TransportUSBHID Transport = new TransportUSBHID();
      TestStream Stream = FindAndConnect(Transport, Path, Release);
      byte[] Data = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();

      // SendReport answers 0.0 when nothing is sent (as after removal below), so any other value
      // counts as success.
      Assert.NotEqual(0.0, Transport.SendReport(Path, Data));

      // Size is the payload per report. With a 4-byte header Size is 60, so 300 bytes take
      // (300+59)/60 = 5 reports, and the first header is 1, 0x01, 0x2C, 60 since 300 is 0x012C.
      // With a 1-byte header Size is 63: again 5 reports, the last holding 48 bytes.
      int Size = 64 - Header, Sent = 0;
      Assert.Equal((300 + Size - 1) / Size, Stream.Written.Count);
      foreach (byte[] Report in Stream.Written)
      {
        int Length = Math.Min(Size, 300 - Sent);
        byte[] Expected = Header == 1 ? new byte[] { 1 } : Header == 2 ? new byte[] { 1, (byte)Length }
          : new byte[] { 1, (byte)((300 - Sent) >> 8), (byte)(300 - Sent), (byte)Length };
        // Comparing whole reports shows the last, short report is not padded out to 64 bytes.
        Assert.Equal(Expected.Concat(Data.Skip(Sent).Take(Length)), Report);
        Sent += Length;
      }
    }

    [Fact]
    public void ConnectNeedsAFoundDeviceAndRemovalDisconnectsFirst()
    {
      TransportUSBHID Transport = new TransportUSBHID();
      Assert.False(Transport.ConnectToDevice(Plain));
      FindAndConnect(Transport, Plain, 0);
      List<string> Events = new List<string>();
      Transport.USBLoggerDisconnected += (s, d) => Events.Add("disconnected " + d["loggerAddress"]);
      Transport.USBLoggerRemoved += (s, c) => Events.Add("removed " + c.LoggerAddress);

      // A new TestDevice with the same path is enough for the transport to match the connected
      // one.
      Raise(Transport, "USBLoggerRemoved", new HIDDevice(new TestDevice(Plain, 0)));

      // Order matters: the disconnect is reported before the removal.
      Assert.Equal(new[] { "disconnected " + Plain, "removed " + Plain }, Events);
      // Afterwards the path is forgotten: sending does nothing and reconnecting fails until it is
      // announced again.
      Assert.Equal(0.0, Transport.SendReport(Plain, new byte[1]));
      Assert.False(Transport.ConnectToDevice(Plain));
    }

    // Through the module as CordovaModules.Initialise registers it: a connected logger that is
    // unplugged reaches the connect callback as disconnected, then the list callback as removed.
    [Fact]
    public void ConnectedLoggerUnpluggedIsDisconnectedThenRemoved()
    {
      TestDevice Device = new TestDevice("/dev/hidraw-test", 0);
      // The device is added to the shared Local list under its lock, so getLoggerList finds it
      // through HidSharp's enumeration rather than through Raise.
      lock (Local.Devices) { Local.Devices.Add(Device); }
      string List = TestPage.Exec("MiroriaLogger", "getLoggerList", "[]");
      // One callback id keeps receiving scripts, so WaitFor is given text to pick this logger's
      // script; Json lifts its details object to pass back to connect.
      string Details = TestPage.Json(TestPage.WaitFor(List, "\"loggerName\":\"Test logger\""));
      string Connect = TestPage.Exec("MiroriaLogger", "connect", "[" + Details + "]");
      TestPage.WaitFor(Connect, "'true'");

      lock (Local.Devices) { Local.Devices.Remove(Device); }
      // RaiseChanged signals the change so the removal is noticed.
      Local.RaiseChanged();

      // The connect callback's disconnect script is recognised by its ending; the list callback
      // then reports the same address as not present.
      Assert.Contains("\"loggerAddress\":\"/dev/hidraw-test\"", TestPage.WaitFor(Connect, "],false);"));
      Assert.Contains("\"loggerAddress\":\"/dev/hidraw-test\"", TestPage.WaitFor(List, "\"loggerPresent\":\"false\""));
    }

    // An HID1 input report gives its payload to USBDataReceived, then a timestamped record of it
    // to USBDataWithTimestampsReceived (8-byte time, 4-byte length, the bytes).
    [Fact]
    public void ReceivedReportReachesBothDataEvents()
    {
      TransportUSBHID Transport = new TransportUSBHID();
      TestStream Stream = FindAndConnect(Transport, Plain, 0x0100);
      BlockingCollection<byte[]> Got = new BlockingCollection<byte[]>();
      Transport.USBDataReceived += (s, e) => Got.Add(e.Data);
      Transport.USBDataWithTimestampsReceived += (s, e) => Got.Add(e.Data);

      // Report id 1, payload length 3, payload 7, 8, 9, then padding the length leaves out.
      Stream.Input.Add(new byte[] { 1, 3, 7, 8, 9, 0, 0 });

      byte[] Payload, Record;
      // Got holds both events' bytes in arrival order, so the payload is expected before the
      // record.
      Assert.True(Got.TryTake(out Payload, 5000));
      Assert.True(Got.TryTake(out Record, 5000));
      Assert.Equal(new byte[] { 7, 8, 9 }, Payload);
      // The first 8 bytes are the time and go unchecked; the 4-byte length follows lowest byte
      // first.
      Assert.Equal(new byte[] { 3, 0, 0, 0, 7, 8, 9 }, Record.Skip(8));
    }
  }
}
