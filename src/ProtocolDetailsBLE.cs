using System.Collections.Generic;
using System.Linq;
using System;

namespace CordovaApp.Windows
{
  /// <summary>
  /// Maps BLE advertised service UUIDs to the protocol and packaging used with a device.
  /// AddProtocol grows these shared static tables at runtime, so lookups depend on what has been
  /// registered so far.
  /// </summary>
  public static class ProtocolDetailsBLE
  {
    // MIRORIA has a short and long 128 bit UUID for the characteristic
    // We'll use the embedded short UUID to uniquely 
    // ID the devices and figure out what their protocol
    // and packaging is.
    //
    // byte 2-3  which is normally 0000 will contain the short UUID
    //
    private const string ADVERT_MIRORIA_SERVICE_UUID = "66215992-CEBB-4E2A-912D-720154727A54";
    private const string ADVERT_SMART_SERVICE_UUID = "D49172C2-DC80-99A8-124F-03171C553F40";
    private const string MIRORIA_LONG_CHARACTERISTIC = "DCD78097D0AA40FAB8C28884BE35B61F";
    private const string MIRORIA_SHORT_CHARACTERISTIC_UUID = "B61F";
    private const string MIRORIA_CHARACTERISTIC_UUID = "DCD78097-D0AA-40FA-B8C2-8884BE35B61F";
    private const string OHAUS_CHARACTERISTIC_UUID = "2456E1B9-26E2-8F83-E744-F34F01E9D703";
    private const string CLIENT_CONFIG_UUID = "2902";
    /// <summary>
    /// All lookups are exact and case-sensitive string comparisons, so UUIDs must match the case of
    /// these constants.
    /// </summary>
    private static readonly List<string> _AdvertUUIDS = new List<string>(
                              new string[] { ADVERT_MIRORIA_SERVICE_UUID, ADVERT_SMART_SERVICE_UUID });
    private static readonly List<string> _ShortCharacteristicUUIDS = new List<string>(
                              new string[] { MIRORIA_SHORT_CHARACTERISTIC_UUID, MIRORIA_LONG_CHARACTERISTIC });
    private static readonly List<string> _CharacteristicUUIDS = new List<string>(
                              new string[] { MIRORIA_CHARACTERISTIC_UUID });
    private enum BlePackaging
    {
      None,
      MIRORIA
    }
    private enum BleProtocol
    {
      gp,
      smart,
      ohaus
    }
    private static readonly Dictionary<string, string> MIRORIA_GP =
      new Dictionary<string, string>() { 
      {"Protocol", BleProtocol.gp.ToString()},
                {"Packaging", BlePackaging.MIRORIA.ToString()}
                };
    private static readonly Dictionary<string, string> MIRORIA_SMART =
                      new Dictionary<string, string>() { 
      {"Protocol", BleProtocol.smart.ToString()},
                {"Packaging", BlePackaging.MIRORIA.ToString()}
                };
    private static readonly Dictionary<string, Dictionary<string, string>> _Protocols =
      new Dictionary<string, Dictionary<string, string>>() { 
                                        {ADVERT_MIRORIA_SERVICE_UUID,MIRORIA_GP },
                                        {ADVERT_SMART_SERVICE_UUID, MIRORIA_SMART}};

    /// <summary>
    /// Returns false, changing nothing, unless both "service" and "characteristic" are present and
    /// the service UUID is not yet in _Protocols.
    /// </summary>
    public static Boolean AddProtocol(Dictionary<string, Object> ProtocolIds, string Protocol)
    {
      string advUUID = null;
      string charUUID = null;
      Object retObj = null;

      //
      // Initialize the optional BLE adverstising UUID, used by the DeviceScan class
      // to find the device by saving off the UUIDs that we are to use for
      // scanning
      //
      if (ProtocolIds.ContainsKey("service"))
      {
        ProtocolIds.TryGetValue("service", out retObj);
        advUUID = (string)retObj;
      }
      else
      {
        return false;
      }

      //
      // Initialize the required BLE Characteristic UUID, we only support
      // using the single characteristic for read/write purposes
      //
      if (ProtocolIds.ContainsKey("characteristic"))
      {
        ProtocolIds.TryGetValue("characteristic", out retObj);
        charUUID = (string)retObj;
      }
      else
      {
        return false;
      }

      if (_Protocols.ContainsKey(advUUID))
      {
        return false;
      }

      _AdvertUUIDS.Add(advUUID);
      System.Collections.Generic.Dictionary<string, string> p =
        new System.Collections.Generic.Dictionary<string, string>() {     
                { "Protocol", Protocol},
                { "Packaging", "None"}
              };

      _Protocols.Add(advUUID, p);
      _CharacteristicUUIDS.Add(charUUID);
      // The dashless form is stored as well, to match the long characteristic form kept in
      // _ShortCharacteristicUUIDS.
      charUUID = charUUID.Replace("-", "");
      _ShortCharacteristicUUIDS.Add(charUUID);
      return true;
    }

    public static Boolean IsAdvertUUIDKnown(string UUID)
    {
      return _AdvertUUIDS.Contains(UUID);
    }

    public static Boolean IsShortCharacteristicUUIDKnown(string UUID)
    {
      return _ShortCharacteristicUUIDS.Contains(UUID);
    }

    public static Boolean IsCharacteristicUUIDKnown(string UUID)
    {
      return _CharacteristicUUIDS.Contains(UUID);
    }

    public static bool IsClientConfigUUID(string UUID)
    {
      return (UUID == CLIENT_CONFIG_UUID);
    }

    public static bool IsSmartServiceUUID(string UUID)
    {
      return (UUID == ADVERT_SMART_SERVICE_UUID);
    }

    /// <summary>
    /// An unknown UUID falls back to "gp".
    /// </summary>
    public static String GetBLEProtocol(string UUID)
    {
      string ret = BleProtocol.gp.ToString();
      if (_Protocols.ContainsKey(UUID))
      {
        ret = _Protocols[UUID]["Protocol"];
      }
      return ret;
    }

    /// <summary>
    /// An unknown UUID falls back to MIRORIA packaging, while registered custom protocols get
    /// "None".
    /// </summary>
    public static String GetBLEPackaging(string UUID)
    {
      string ret = BlePackaging.MIRORIA.ToString();
      if (_Protocols.ContainsKey(UUID))
      {
        ret = _Protocols[UUID]["Packaging"];
      }
      return ret;
    }
  }
}
