using System;
using System.Collections.Generic;
using HidSharp;

namespace CordovaApp.Windows
{
  /// <summary>
  /// Reports USB HID devices of vendor 0x04D8 as they come and go. HidSharp's Changed event does
  /// not say what changed, so each look compares the devices present with those seen before, and
  /// a removal hands on the same HIDDevice that the arrival did.
  /// </summary>
  internal class HIDWatcher
  {
    private const int VendorID = 0x04D8;

    public delegate void USBLoggerAddedHandler(object sender, HIDDevice Device);
    public delegate void USBLoggerRemovedHandler(object sender, HIDDevice Device);

    public event USBLoggerAddedHandler USBLoggerAdded;
    public event USBLoggerRemovedHandler USBLoggerRemoved;

    private Boolean _Watching;
    // The devices seen at the last look, by path name
    private Dictionary<string, HIDDevice> _Present;
    private Object _Lock;

    public Boolean Watching
    {
      get { return _Watching; }
    }

    public HIDWatcher()
    {
      _Present = new Dictionary<string, HIDDevice>();
      _Lock = new Object();
    }

    public void Start()
    {
      DeviceList.Local.Changed += DeviceListChanged;
      _Watching = true;
    }

    public void Stop()
    {
      DeviceList.Local.Changed -= DeviceListChanged;
      _Watching = false;
    }

    /// <summary>
    /// Reports every device present now as added, and any gone since the last look as removed.
    /// </summary>
    public void GetCurrentList()
    {
      Look(true);
    }

    private void DeviceListChanged(object sender, DeviceListChangedEventArgs e)
    {
      Look(false);
    }

    /// <summary>
    /// Reports the devices that came (or, with ReportAll, all present) and those that went. The
    /// events are raised outside the lock, as their handlers may wait on other threads.
    /// </summary>
    private void Look(Boolean ReportAll)
    {
      List<HIDDevice> Added = new List<HIDDevice>();
      List<HIDDevice> Removed = new List<HIDDevice>();
      lock (_Lock)
      {
        Dictionary<string, HIDDevice> Now = new Dictionary<string, HIDDevice>();
        foreach (HidDevice Device in DeviceList.Local.GetHidDevices(VendorID, null, null, null))
        {
          HIDDevice Known;
          if (!_Present.TryGetValue(Device.DevicePath, out Known))
          {
            Known = new HIDDevice(Device);
            Added.Add(Known);
          }
          else if (ReportAll)
          {
            Added.Add(Known);
          }
          Now[Device.DevicePath] = Known;
        }
        foreach (KeyValuePair<string, HIDDevice> Pair in _Present)
        {
          if (!Now.ContainsKey(Pair.Key))
          {
            Removed.Add(Pair.Value);
          }
        }
        _Present = Now;
      }

      foreach (HIDDevice Device in Removed)
      {
        USBLoggerRemovedHandler Handler = USBLoggerRemoved;
        if (Handler != null)
        {
          Handler(this, Device);
        }
      }
      foreach (HIDDevice Device in Added)
      {
        USBLoggerAddedHandler Handler = USBLoggerAdded;
        if (Handler != null)
        {
          Handler(this, Device);
        }
      }
    }
  }
}
