/*
 * Keeps a static registry that maps BLE service UUID strings to protocol entries. Each entry holds
 * write, notify and client-config characteristic UUID lists plus a protocol type and packaging
 * label. Two entries are preloaded and AddProtocol can add more at runtime. The lookup methods
 * find the entry for a service UUID and compare a characteristic UUID against one list by exact,
 * case-sensitive string equality; unknown services yield false or the defaults "gp" and "None".
 * FormatRawUUID turns 4-, 8- or 32-character UUID strings into dashed form. The registry is shared
 * static state with no locking.
 */
using System;
using System.Collections.Generic;

namespace CordovaApp.Windows
{
    public static class ProtocolsBLE
    {
        /// <summary>
        /// The field defaults (empty lists, type "gp", packaging "None") apply wherever an
        /// initializer leaves a field out.
        /// </summary>
        private class BLEProtocol
        {
            public List<string> ServiceUUIDs = new List<string>();
            public List<string> WriteUUIDs = new List<string>();
            public List<string> NotifyUUIDs = new List<string>();
            public List<string> ConfigUUIDs = new List<string>();
            public string ProtocolType = "gp";
            public string Packaging = "None";
        }

        /// <summary>
        /// FormatRawUUID replaces the "????" placeholder with a 4-character short UUID.
        /// </summary>
        private const string BLANK_UUID = "0000????-0000-1000-8000-00805F9B34FB";
        private const string GP_SERVICE_UUID = "66215992-CEBB-4E2A-912D-720154727A54";
        private const string SMART_SERVICE_UUID = "D49172C2-DC80-99A8-124F-03171C553F40";
        /// <summary>
        /// This characteristic appears in three spellings: dashed, undashed and its last four hex
        /// digits. Both preloaded protocols list all three, so a caller matches whichever form it
        /// holds, as long as the letter case also matches.
        /// </summary>
        private const string MIRORIA_CHARACTERISTIC_UUID = "DCD78097-D0AA-40FA-B8C2-8884BE35B61F";
        private const string MIRORIA_LONG_CHARACTERISTIC_UUID = "DCD78097D0AA40FAB8C28884BE35B61F";
        private const string MIRORIA_SHORT_CHARACTERISTIC_UUID = "B61F";
        /// <summary>
        /// This is the only entry in every protocol's config list, including the protocols that
        /// AddProtocol creates.
        /// </summary>
        private const string CONFIG_UUID = "2902";

        private static BLEProtocol GpProtocol = new BLEProtocol
        {
            ServiceUUIDs = new List<string> { GP_SERVICE_UUID },
            WriteUUIDs = new List<string> { MIRORIA_CHARACTERISTIC_UUID, MIRORIA_LONG_CHARACTERISTIC_UUID, MIRORIA_SHORT_CHARACTERISTIC_UUID },
            NotifyUUIDs = new List<string> { MIRORIA_CHARACTERISTIC_UUID, MIRORIA_LONG_CHARACTERISTIC_UUID, MIRORIA_SHORT_CHARACTERISTIC_UUID },
            ConfigUUIDs = new List<string> { CONFIG_UUID },
            ProtocolType = "gp",
            Packaging = "MIRORIA"
        };

        /// <summary>
        /// This entry differs from GpProtocol only in its service UUID and ProtocolType.
        /// </summary>
        private static BLEProtocol SmartProtocol = new BLEProtocol
        {
            ServiceUUIDs = new List<string> { SMART_SERVICE_UUID },
            WriteUUIDs = new List<string> { MIRORIA_CHARACTERISTIC_UUID, MIRORIA_LONG_CHARACTERISTIC_UUID, MIRORIA_SHORT_CHARACTERISTIC_UUID },
            NotifyUUIDs = new List<string> { MIRORIA_CHARACTERISTIC_UUID, MIRORIA_LONG_CHARACTERISTIC_UUID, MIRORIA_SHORT_CHARACTERISTIC_UUID },
            ConfigUUIDs = new List<string> { CONFIG_UUID },
            ProtocolType = "smart",
            Packaging = "MIRORIA"
        };

        /// <summary>
        /// Keys must match a caller's service UUID string exactly, including case and dashes.
        /// </summary>
        private static Dictionary<string, BLEProtocol> _KnownProtocols = new Dictionary<string, BLEProtocol>
        {
            { GP_SERVICE_UUID, GpProtocol },
            { SMART_SERVICE_UUID, SmartProtocol }
        };

        /// <summary>
        /// Only the keys "service", "writeCharacteristic" and "notifyCharacteristic" are used and
        /// others are ignored. Each list therefore ends up with at most one UUID. A null value
        /// makes ToString throw.
        /// </summary>
        public static bool AddProtocol(Dictionary<string, object> ProtocolIds, string Protocol)
        {
            var keys = ProtocolIds.Keys;
            var serviceUuids = new List<string>();
            var writeUuids = new List<string>();
            var notifyUuids = new List<string>();
            var configUuids = new List<string> { CONFIG_UUID };

            foreach (string key in keys)
            {
                object value;
                if (ProtocolIds.TryGetValue(key, out value))
                {
                    if (key == "service")
                        serviceUuids.Add(value.ToString());
                    else if (key == "writeCharacteristic")
                        writeUuids.Add(value.ToString());
                    else if (key == "notifyCharacteristic")
                        notifyUuids.Add(value.ToString());
                }
                else
                {
                    return false;
                }
            }

            // All three keys are required. For example, input with only "service" and
            // "writeCharacteristic" returns false and registers nothing.
            if (serviceUuids.Count == 0 || writeUuids.Count == 0 || notifyUuids.Count == 0)
            {
                return false;
            }

            var newProtocol = new BLEProtocol
            {
                ServiceUUIDs = serviceUuids,
                WriteUUIDs = writeUuids,
                NotifyUUIDs = notifyUuids,
                ConfigUUIDs = configUuids,
                ProtocolType = Protocol,
                Packaging = "None"
            };

            // Dictionary.Add throws ArgumentException for a service UUID that is already
            // registered, for example GP_SERVICE_UUID.
            _KnownProtocols.Add(serviceUuids[0], newProtocol);
            return true;
        }

        public static bool IsServiceUUIDKnown(string UUID)
        {
            return _KnownProtocols.ContainsKey(UUID);
        }

        /// <summary>
        /// Example: (GP_SERVICE_UUID, "B61F") returns true, but "b61f" returns false because the
        /// comparison is case-sensitive.
        /// </summary>
        public static bool IsNotificationUUID(string ServiceUUID, string UUID)
        {
            bool retVal = false;
            BLEProtocol protocol;

            if (_KnownProtocols.ContainsKey(ServiceUUID) && _KnownProtocols.TryGetValue(ServiceUUID, out protocol))
            {
                foreach (string protocolUUID in protocol.NotifyUUIDs)
                {
                    if (protocolUUID == UUID)
                    {
                        retVal = true;
                        break;
                    }
                }
            }

            return retVal;
        }

        public static bool IsWriteUUID(string ServiceUUID, string UUID)
        {
            bool retVal = false;
            BLEProtocol protocol;

            if (_KnownProtocols.ContainsKey(ServiceUUID) && _KnownProtocols.TryGetValue(ServiceUUID, out protocol))
            {
                foreach (string protocolUUID in protocol.WriteUUIDs)
                {
                    if (protocolUUID == UUID)
                    {
                        retVal = true;
                        break;
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Example: (SMART_SERVICE_UUID, "2902") returns true. The same pair with an unregistered
        /// service returns false.
        /// </summary>
        public static bool IsClientConfigUUID(string ServiceUUID, string UUID)
        {
            bool retVal = false;
            BLEProtocol protocol;

            if (_KnownProtocols.ContainsKey(ServiceUUID) && _KnownProtocols.TryGetValue(ServiceUUID, out protocol))
            {
                foreach (string protocolUUID in protocol.ConfigUUIDs)
                {
                    if (protocolUUID == UUID)
                    {
                        retVal = true;
                        break;
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// This checks only the constant and ignores the registry, so a protocol added with type
        /// "smart" under another service UUID returns false.
        /// </summary>
        public static bool IsSmartServiceUUID(string UUID)
        {
            return UUID == SMART_SERVICE_UUID;
        }

        /// <summary>
        /// Unknown services fall back to "gp", which is the same value a real GP entry returns.
        /// </summary>
        public static string GetProtocolType(string ServiceUUID)
        {
            string retVal = "gp";
            BLEProtocol protocol;

            if (_KnownProtocols.ContainsKey(ServiceUUID) && _KnownProtocols.TryGetValue(ServiceUUID, out protocol))
            {
                retVal = protocol.ProtocolType;
            }

            return retVal;
        }

        public static string GetPackaging(string ServiceUUID)
        {
            string retVal = "None";
            BLEProtocol protocol;

            if (_KnownProtocols.ContainsKey(ServiceUUID) && _KnownProtocols.TryGetValue(ServiceUUID, out protocol))
            {
                retVal = protocol.Packaging;
            }

            return retVal;
        }

        /// <summary>
        /// Example: "2902" becomes "00002902-0000-1000-8000-00805F9B34FB", and "12345678" becomes
        /// "1234-5678". Any other length returns an empty string, and a null Raw throws.
        /// </summary>
        public static string FormatRawUUID(string Raw)
        {
            string retVal = "";

            if (Raw.Length == 4)
            {
                retVal = BLANK_UUID;
                retVal = retVal.Replace("????", Raw);
            }
            else if (Raw.Length == 8)
            {
                retVal = Raw;
                retVal = retVal.Insert(4, "-");
            }
            else if (Raw.Length == 32)
            {
                retVal = Raw;
                // Each insert position counts the dashes added before it, so 8, 13, 18 and 23 give
                // 8-4-4-4-12 groups. For example, MIRORIA_LONG_CHARACTERISTIC_UUID becomes
                // MIRORIA_CHARACTERISTIC_UUID.
                retVal = retVal.Insert(8, "-");
                retVal = retVal.Insert(13, "-");
                retVal = retVal.Insert(18, "-");
                retVal = retVal.Insert(23, "-");
            }

            return retVal;
        }
    }
}
