using System;
using System.IO;
using System.Threading;

namespace CordovaApp.Windows
{
    /// <summary>
    /// Collects a connection's received packets with their timestamps until they are read. Each
    /// record is an 8-byte little-endian double timestamp (ms since 1970-01-01 UTC), a 4-byte
    /// little-endian length, then the packet. PacketsAvailable is raised for every packet while
    /// the interval is 0, otherwise once each interval while packets wait.
    /// </summary>
    class Aggregator
    {
        public event EventHandler PacketsAvailable;

        private static readonly DateTime EPOCH = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private String _ID;
        private MemoryStream _Pending;
        private Int32 _Interval;
        private System.Threading.Timer _Timer;
        private Object _Lock;

        public String ID
        {
            get { return _ID; }
            set { _ID = value; }
        }

        public Aggregator()
        {
            _ID = "";
            _Pending = new MemoryStream();
            _Interval = 0;
            _Lock = new Object();
        }

        /// <summary>
        /// A record's timestamp for a UTC time.
        /// </summary>
        public static Double Timestamp(DateTime Utc)
        {
            return (Utc - EPOCH).TotalMilliseconds;
        }

        public void SetInterval(Int32 Interval)
        {
            lock (_Lock)
            {
                _Interval = Interval;
                if (_Timer != null)
                {
                    _Timer.Dispose();
                    _Timer = null;
                }
                if (Interval > 0)
                {
                    _Timer = new System.Threading.Timer(IntervalElapsed, null, Interval, Interval);
                }
            }
        }

        public void AddPacketWithTimestamp(Byte[] Packet, Double Timestamp)
        {
            Boolean Immediate;
            lock (_Lock)
            {
                _Pending.Write(BitConverter.GetBytes(Timestamp), 0, 8);
                _Pending.Write(BitConverter.GetBytes(Packet.Length), 0, 4);
                _Pending.Write(Packet, 0, Packet.Length);
                Immediate = (_Interval == 0);
            }
            if (Immediate)
            {
                RaisePacketsAvailable();
            }
        }

        /// <summary>
        /// Returns every record added since the last call, as one array, and empties the store.
        /// </summary>
        public Byte[] GetPacketsWithTimestamps()
        {
            lock (_Lock)
            {
                Byte[] Records = _Pending.ToArray();
                _Pending.SetLength(0);
                return Records;
            }
        }

        private void IntervalElapsed(Object State)
        {
            Boolean Waiting;
            lock (_Lock)
            {
                Waiting = (_Pending.Length > 0);
            }
            if (Waiting)
            {
                RaisePacketsAvailable();
            }
        }

        private void RaisePacketsAvailable()
        {
            EventHandler Handler = PacketsAvailable;
            if (Handler != null)
            {
                Handler(this, EventArgs.Empty);
            }
        }
    }
}
