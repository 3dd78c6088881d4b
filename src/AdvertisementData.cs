/*
 * Decodes a raw Bluetooth LE advertisement payload into its local names and service UUIDs. The
 * constructor only stores the bytes and sets empty defaults, and Parse must then be called. Parse
 * walks the length-prefixed records and sends each name or UUID-list record to a helper, which
 * writes the matching field and sets its valid flag. Both 16-bit and 128-bit service UUIDs end up
 * as full 128-bit strings in one shared array.
 */
using System;
using System.Text;

namespace CordovaApp.Windows
{
    class AdvertisementData
    {
        /// <summary>
        /// The four question marks are replaced by a 16-bit UUID's hex digits to give its full
        /// form, so 0x180D becomes 0000180D-0000-1000-8000-00805F9B34FB.
        /// </summary>
        private const string BLANK_UUID = "0000????-0000-1000-8000-00805F9B34FB";
        private byte[] _RawData;
        private bool _ShortLocalNameValid;
        private string _ShortLocalName;
        private bool _CompleteLocalNameValid;
        private string _CompleteLocalName;
        private bool _UUIDS128BitValid;
        private string[] _UUIDS128Bit;

        public bool ShortLocalNameValid { get { return _ShortLocalNameValid; } }
        public string ShortLocalName { get { return _ShortLocalName; } }
        
        public bool CompleteLocalNameValid { get { return _CompleteLocalNameValid; } }
        public string CompleteLocalName { get { return _CompleteLocalName; } }

        public bool UUIDS128BitValid { get { return _UUIDS128BitValid; } }
        public string[] UUIDS128Bit { get { return _UUIDS128Bit; } }

        /// <summary>
        /// Nothing is read here. Defaults are empty rather than null, so the getters return usable
        /// values before parsing or when a record is absent. Callers should check each valid flag.
        /// </summary>
        public AdvertisementData(byte[] RawData)
        {
            _RawData = RawData;

            _ShortLocalNameValid = false;
            _ShortLocalName = "";

            _CompleteLocalNameValid = false;
            _CompleteLocalName = "";

            _UUIDS128BitValid = false;
            _UUIDS128Bit = new string[0];
        }

        /// <summary>
        /// Returns false if any read or copy runs past the end of the buffer. Fields filled by
        /// records before the failure keep their values.
        /// </summary>
        public bool Parse()
        {
            bool Success;
            int Index = 0;
            try
            {
                while (Index < _RawData.Length)
                {
                    // The length byte counts the type byte and the data but not itself. A zero
                    // length is treated as padding and advances one byte.
                    int Length = _RawData[Index];
                    if (Length == 0)
                    {
                        Index++;
                        continue;
                    }

                    BGBase.ADType ADType = (BGBase.ADType)_RawData[Index + 1];
                    // Data is the record minus its type byte. A record with Length 1 gives an
                    // empty array, and for a name type that yields "" with the flag set.
                    byte[] Data = new byte[Length - 1];
                    Array.Copy(_RawData, Index + 2, Data, 0, Length - 1);

                    switch (ADType)
                    {
                        case BGBase.ADType.Shortened_Local_Name:
                            ParseShortLocalName(Data);
                            break;
                        case BGBase.ADType.Complete_Local_Name:
                            ParseCompleteLocalName(Data);
                            break;
                        case BGBase.ADType.Incomplete_List_Of_16Bit_Service_UUID:
                        case BGBase.ADType.Complete_List_Of_16Bit_Service_UUID:
                            // 16-bit UUIDs go into the same array as 128-bit ones, expanded to
                            // their full form.
                            Parse16BitUUIDS(Data, ref _UUIDS128Bit);
                            break;
                        case BGBase.ADType.Incomplete_List_Of_128Bit_Service_UUID:
                        case BGBase.ADType.Complete_List_Of_128Bit_Service_UUID:
                            Parse128BitUUIDS(Data, ref _UUIDS128Bit);
                            break;
                        case BGBase.ADType.Flags:
                        default:
                            break;
                    }
                    // Skips the length byte plus Length bytes. For example, the record 03 03 0D 18
                    // has Length 3, type 0x03 and data 0D 18, and the next record starts four
                    // bytes on.
                    Index += Length + 1;
                }
                Success = true;
            }
            catch
            {
                Success = false;
            }

            return Success;
        }

        private void ParseShortLocalName(byte[] Data)
        {
            ParseStringParameter(Data, ref _ShortLocalName);
            _ShortLocalNameValid = true;
        }

        private void ParseCompleteLocalName(byte[] Data)
        {
            ParseStringParameter(Data, ref _CompleteLocalName);
            _CompleteLocalNameValid = true;
        }

        private void ParseStringParameter(byte[] Data, ref string Parameter)
        {
            Parameter = Encoding.ASCII.GetString(Data);
        }

        private void Parse16BitUUIDS(byte[] Data, ref string[] UUIDS)
        {
            // Each entry is two bytes, low byte first. An odd data length makes the last Data[i +
            // 1] read fail, so Parse returns false. Entries are added after those of earlier records.
            int Count = Data.Length / 2;
            int Index = UUIDS.Length;
            Array.Resize(ref UUIDS, Index + Count);
            for (int i = 0; i < Data.Length; i += 2)
            {
                int UUID = Data[i + 1] * 256 + Data[i];
                string UUID4Chars = string.Format("{0:X4}", UUID);
                string ActualUUID = BLANK_UUID;
                ActualUUID = ActualUUID.Replace("????", UUID4Chars);
                UUIDS[Index++] = ActualUUID;
            }
            _UUIDS128BitValid = true;
        } 

        private void Parse128BitUUIDS(byte[] Data, ref string[] UUIDS)
        {
            // Each entry is 16 bytes. A trailing partial entry makes Array.Copy throw, so Parse
            // returns false. Entries are added after those of earlier records.
            int Count = Data.Length / 16;
            int Index = UUIDS.Length;
            Array.Resize(ref UUIDS, Index + Count);
            for (int i = 0; i < Data.Length; i += 16)
            {
                byte[] UUIDBytes = new byte[16];
                Array.Copy(Data, i, UUIDBytes, 0, 16);
                UUIDS[Index++] = Parse128BitUUID(UUIDBytes);
            }
            _UUIDS128BitValid = true;
        }

        /// <summary>
        /// Reads the 16 bytes from the end in pairs, so the output is the byte-reversed hex.
        /// Hyphens added after the pairs at 13, 11, 9 and 7 give the 8-4-4-4-12 layout. Bytes 00
        /// through 0F give 0F0E0D0C-0B0A-0908-0706-050403020100.
        /// </summary>
        private string Parse128BitUUID(byte[] Data)
        {
            string sUUID = "";
            for (int i = Data.Length - 1; i >= 0; i -= 2)
            {
                int UUIDPart = Data[i] * 256 + Data[i - 1];
                sUUID += string.Format("{0:X4}", UUIDPart);
                if ((i == 13) || (i == 11) || (i == 9) || (i == 7)) sUUID += "-";
            }
            return sUUID;
        }
    }
}
