using System;
using System.Collections.Generic;

namespace CordovaApp.Windows
{
    /// <summary>
    /// Holds one logger's connection details as strings, with booleans for the BLE mode and
    /// grouping.
    /// </summary>
    public class MiroriaConnection
    {
        public string LoggerName
        {
            get { return _LoggerName; }
            set { _LoggerName = value; }
        }

        public string LoggerTransport
        {
            get { return _loggerTransport; }
            set { _loggerTransport = value; }
        }

        public string LoggerAddress
        {
            get { return _LoggerAddress; }
            set { _LoggerAddress = value; }
        }

        public string LoggerRSSI
        {
            get { return _LoggerRSSI; }
            set { _LoggerRSSI = value; }
        }

        /// <summary>
        /// Although described as a bool, presence is stored as a string and copied as-is into the
        /// details dictionary.
        /// </summary>
        public string LoggerPresent
        {
            get { return _LoggerPresent; }
            set { _LoggerPresent = value; }
        }

        public string LoggerStatus
        {
            get { return _LoggerStatus; }
            set { _LoggerStatus = value; }
        }

        public string LoggerHandle
        {
            get { return _LoggerHandle; }
            set { _LoggerHandle = value; }
        }

        public string LoggerPort
        {
            get { return _LoggerPort; }
            set { _LoggerPort = value; }
        }

        public string LoggerProtocol
        {
            get { return _LoggerProtocol; }
            set { _LoggerProtocol = value; }
        }

        public bool NativeBLE
        {
            get { return _NativeBLE; }
            set { _NativeBLE = value; }
        }

        public bool GroupLogger
        {
            get { return _GroupLogger; }
            set { _GroupLogger = value; }
        }

        private string _LoggerName;

        //String The radio type for the logger: “classic”, “le”, “wifi”.
        private string _loggerTransport;

        private string _LoggerAddress;

        private string _LoggerRSSI;


        // Bool If present=False this logger is broadcasting, but not paired or connected
        private string _LoggerPresent;


        // Also called the “link state” : “OnDemand”, “Connected”, “Armed”, “Sampling”, “Offloading”, “Disarmed”; “InService”. The uncertainty in the search value indicates the amount of time which has elapsed since the discovery process took place in the platform layer (since we don’t instantiate a BLE service until after a BLE pairing, we don’t actually know whether a logger is in service until after we pair to the logger.)
        private string _LoggerStatus;


        // Handle Identifier of the logger for use in BluetoothClient connect (not relevant for BLE)
        private string _LoggerHandle;


        // Port Port number of the logger for use in BluetoothClient connect (not relevant for BLE)
        private string _LoggerPort;


        // Protocol Protocol number of the logger for use in BluetoothClient connect (not relevant for BLE)
        private string _LoggerProtocol;

        // Specifies whether or not the logger is in native mode on Windows Bluetooth LE, or using SPP (serial port profile) emulation mode
        private bool _NativeBLE;

        private bool _GroupLogger;

        /// <summary>
        /// Every string starts empty rather than null, so GetDetailsDictionary always yields nine
        /// entries with non-null values unless a setter stores null.
        /// </summary>
        public MiroriaConnection()
        {
            _LoggerName = "";
            _loggerTransport = "";
            _LoggerAddress = "";
            _LoggerRSSI = "";
            _LoggerPresent = "";
            _LoggerStatus = "";
            _LoggerHandle = "";
            _LoggerPort = "";
            _LoggerProtocol = "";
            _NativeBLE = false;
            _GroupLogger = false;
        }

        /// <summary>
        /// Builds a new dictionary on each call, so callers may change it without affecting this
        /// object.
        /// </summary>
        public Dictionary<string, string> GetDetailsDictionary()
        {
            // Keys are fixed camel-case names, so a consumer reading them must match this spelling
            // exactly.
            Dictionary<string, string> DicSpecs = new Dictionary<string, string>();
               // NativeBLE and GroupLogger are never added, so only the nine string fields appear
               // in the result.
               DicSpecs.Add("loggerName", _LoggerName);
               DicSpecs.Add("loggerAddress", _LoggerAddress);
               DicSpecs.Add("loggerTransport", _loggerTransport);
               DicSpecs.Add("loggerRSSI", _LoggerRSSI);
               DicSpecs.Add("loggerPresent", _LoggerPresent);
               DicSpecs.Add("loggerStatus", _LoggerStatus);
               DicSpecs.Add("loggerHandle", _LoggerHandle);
               DicSpecs.Add("loggerPort", _LoggerPort);
               DicSpecs.Add("loggerProtocol", _LoggerProtocol);

            return DicSpecs;
        }
    }
}
