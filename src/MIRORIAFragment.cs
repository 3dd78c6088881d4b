/*
 * Converts between a fragment's raw bytes and its parts: a packet ID byte, a second byte with a
 * 7-bit fragment number and a last-fragment flag in its top bit, then the payload. ParseFragment
 * splits received bytes and EncodeFragment builds bytes from parts. Both fill the fields behind
 * the read-only properties.
 */
using System;

namespace CordovaApp.Windows
{
    class MIRORIAFragment
    {
        public byte[] RawBytes
        {
            get { return _RawBytes; }
        }

        public int FragmentNumber
        {
            get { return _FragmentNumber; }
        }

        public int PacketID
        {
            get { return _PacketID; }
        }

        public byte[] Payload
        {
            get { return _Payload; }
        }

        public bool LastFragment
        {
            get { return _LastFragment; }
        }

        public bool FragmentValid
        {
            get { return _FragmentValid; }
        }

        private byte[] _RawBytes;

        private int _FragmentNumber;

        private int _PacketID;

        private byte[] _Payload;

        // Mask for last fragment flag in second byte of fragment
        private const int LAST_FRAGMENT_FLAG = 128;

        // Mask for fragment number in second byte of fragment
        private const int FRAGMENT_NUMBER_MASK = 127;

        // Length of fragment header
        private const int FRAGMENT_HEADER_LENGTH = 2;

        private bool _LastFragment;

        private bool _FragmentValid;

        /// <summary>
        /// The values -1 and null mark a fragment that has been neither parsed nor encoded.
        /// </summary>
        public MIRORIAFragment()
        {
            _RawBytes = null;
            _FragmentNumber = -1;
            _PacketID = -1;
            _Payload = null;
            _LastFragment = false;
            _FragmentValid = false;
        }

        public void ParseFragment(byte[] Bytes)
        {
            // Input shorter than the header only clears FragmentValid and leaves fields from any
            // earlier call as they were.
            if (Bytes.Length < FRAGMENT_HEADER_LENGTH)
            {
                _FragmentValid = false;
                return;
            }
            // Stores a reference to the caller's array, not a copy.
            _RawBytes = Bytes;
            _PacketID = Bytes[0];
            // Example: a second byte of 131 gives fragment number 3 and, through bit 128,
            // LastFragment true.
            _FragmentNumber = Bytes[1] & FRAGMENT_NUMBER_MASK;
            _LastFragment = false;
            if ((Bytes[1] & LAST_FRAGMENT_FLAG) == LAST_FRAGMENT_FLAG)
            {
                _LastFragment = true;
            }
            // A header-only input yields an empty payload that still counts as valid.
            _Payload = new byte[Bytes.Length - FRAGMENT_HEADER_LENGTH];
            Array.Copy(Bytes, FRAGMENT_HEADER_LENGTH, _Payload, 0, _Payload.Length);
            _FragmentValid = true;
        }

        public void EncodeFragment(byte[] Bytes, int FragmentNumber, int PacketID, bool LastFragment)
        {
            // The payload is kept by reference, while the raw array is newly allocated.
            _Payload = Bytes;
            _FragmentNumber = FragmentNumber;
            _PacketID = PacketID;
            _LastFragment = LastFragment;
            _RawBytes = new byte[FRAGMENT_HEADER_LENGTH + _Payload.Length];
            _RawBytes[0] = (byte)_PacketID;
            // Fragment numbers must stay within 0 to 127 so they do not reach the flag bit.
            _RawBytes[1] = (byte)_FragmentNumber;
            if (_LastFragment)
            {
                _RawBytes[1] |= LAST_FRAGMENT_FLAG;
            }
            Array.Copy(_Payload, 0, _RawBytes, FRAGMENT_HEADER_LENGTH, _Payload.Length);
            _FragmentValid = true;
        }
    }
}
