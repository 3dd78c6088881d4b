using System;
using System.Collections.Generic;
using System.IO;

namespace CordovaApp.Windows
{
    /// <summary>
    /// A packet in MIRORIA packaging: split into fragments for sending, or rebuilt from the
    /// fragments received, numbered from 0 with the last one flagged.
    /// </summary>
    class MIRORIAPacket
    {
        // A fragment's 2-byte header and at most 18 payload bytes fit one 20-byte write.
        private const Int32 MAX_FRAGMENT_PAYLOAD = 18;

        private List<MIRORIAFragment> _Fragments;
        private Boolean _FullPacket;

        public List<MIRORIAFragment> Fragments { get { return _Fragments; } }

        /// <summary>
        /// True once the last fragment is in.
        /// </summary>
        public Boolean FullPacket { get { return _FullPacket; } }

        /// <summary>
        /// The fragments' payloads joined in order.
        /// </summary>
        public Byte[] Payload
        {
            get
            {
                MemoryStream Whole = new MemoryStream();
                foreach (MIRORIAFragment F in _Fragments)
                {
                    Whole.Write(F.Payload, 0, F.Payload.Length);
                }
                return Whole.ToArray();
            }
        }

        public MIRORIAPacket()
        {
            _Fragments = new List<MIRORIAFragment>();
            _FullPacket = false;
        }

        /// <summary>
        /// Splits Payload into Fragments, all carrying PacketID. An empty payload gives one
        /// empty last fragment.
        /// </summary>
        public void FormatForTransfer(Byte[] Payload, Int32 PacketID)
        {
            _Fragments.Clear();
            Int32 Position = 0;
            do
            {
                Byte[] Part = new Byte[Math.Min(MAX_FRAGMENT_PAYLOAD, Payload.Length - Position)];
                Array.Copy(Payload, Position, Part, 0, Part.Length);
                Position += Part.Length;
                MIRORIAFragment Fragment = new MIRORIAFragment();
                Fragment.EncodeFragment(Part, _Fragments.Count, PacketID, Position == Payload.Length);
                _Fragments.Add(Fragment);
            }
            while (Position < Payload.Length);
            _FullPacket = true;
        }

        /// <summary>
        /// Appends a received fragment. False for an invalid one, or one whose number is not the
        /// next or whose packet id differs from the first fragment's.
        /// </summary>
        public Boolean AddFragment(MIRORIAFragment Fragment)
        {
            if (!Fragment.FragmentValid || (Fragment.FragmentNumber != _Fragments.Count))
            {
                return false;
            }
            if ((_Fragments.Count > 0) && (Fragment.PacketID != _Fragments[0].PacketID))
            {
                return false;
            }
            _Fragments.Add(Fragment);
            _FullPacket = Fragment.LastFragment;
            return true;
        }
    }
}
