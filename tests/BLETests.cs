/*
 * Calls the BLE pieces directly, without the page: MIRORIAPacket splitting and reassembly,
 * AdvertisementData record parsing, the static ProtocolsBLE and ProtocolDetailsBLE registries,
 * Aggregator record layout and timing, and BluetoothPeripheral characteristic declarations. Hex
 * builds the byte fixtures from hex digit pairs. Because the registries are static and keep
 * entries across tests, each registry test uses a fresh random service UUID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CordovaApp.Windows;
using Xunit;

namespace CordovaApp.Tests
{
    public class BLETests
    {
        private static Byte[] Hex(String H)
        {
            // Reads two digits per byte, so "0700AABB" gives 07 00 AA BB; an odd last digit is
            // dropped by the integer division.
            return Enumerable.Range(0, H.Length / 2).Select(i => Convert.ToByte(H.Substring(i * 2, 2), 16)).ToArray();
        }

        private static MIRORIAFragment Fragment(Byte[] Raw)
        {
            MIRORIAFragment F = new MIRORIAFragment();
            F.ParseFragment(Raw);
            return F;
        }

        [Fact]
        public void MIRORIAPacketSplitsInto20ByteWritesAndReassembles()
        {
            // 45 payload bytes at 18 per 20-byte write (two header bytes each) give 18 + 18 + 9,
            // so writes of 20, 20 and 11 bytes.
            Byte[] Message = Enumerable.Range(0, 45).Select(i => (Byte)(i * 3)).ToArray();
            MIRORIAPacket Tx = new MIRORIAPacket();
            Tx.FormatForTransfer(Message, 7);
            Assert.Equal(new[] { 20, 20, 11 }, Tx.Fragments.Select(f => f.RawBytes.Length));
            // Byte 0 of every fragment is the packet id 7; byte 1 is the index 0, 1, 2 with 0x80
            // set on the last, so 0x82.
            Assert.Equal(new[] { 0x07, 0x07, 0x07 }, Tx.Fragments.Select(f => (Int32)f.RawBytes[0]));
            Assert.Equal(new[] { 0x00, 0x01, 0x82 }, Tx.Fragments.Select(f => (Int32)f.RawBytes[1]));

            MIRORIAPacket Rx = new MIRORIAPacket();
            foreach (MIRORIAFragment F in Tx.Fragments)
            {
                // FullPacket stays false until the fragment flagged as last has been added.
                Assert.False(Rx.FullPacket);
                Assert.True(Rx.AddFragment(Fragment(F.RawBytes)));
            }
            Assert.True(Rx.FullPacket);
            // The payload is the fragments' data joined without their two header bytes.
            Assert.Equal(Message, Rx.Payload);
        }

        [Theory]
        [InlineData("0702AABB")] // fragment 2 where 1 is next
        [InlineData("0801AABB")] // fragment 1 of another packet
        [InlineData("07")]       // too short to be a fragment
        public void MIRORIAPacketRefusesFragmentOutOfSequence(String Second)
        {
            MIRORIAPacket Rx = new MIRORIAPacket();
            // Fragment 0 of packet 7 holds AA BB; each refused second fragment must leave that
            // intact, so 0x81 (index 1, last) still completes it as AA BB CC.
            Assert.True(Rx.AddFragment(Fragment(Hex("0700AABB"))));
            Assert.False(Rx.AddFragment(Fragment(Hex(Second))));
            Assert.True(Rx.AddFragment(Fragment(Hex("0781CC"))));
            Assert.Equal(Hex("AABBCC"), Rx.Payload);
        }

        [Theory]
        [InlineData("0303" + "0D18", "0000180D-0000-1000-8000-00805F9B34FB")]
        [InlineData("1107" + "547A725401722D912A4EBBCE92592166", "66215992-CEBB-4E2A-912D-720154727A54")]
        public void AdvertisementDataReadsServiceLists(String Record, String UUID)
        {
            // The leading flags record (length 2, type 1, value 6) must be skipped. Type 3 holds
            // the 16-bit UUID 0x180D little-endian, widened into the Bluetooth base UUID; type 7
            // holds a 128-bit UUID whose 16 bytes are read in reverse order.
            AdvertisementData Data = new AdvertisementData(Hex("020106" + Record));
            Assert.True(Data.Parse());
            Assert.True(Data.UUIDS128BitValid);
            Assert.Equal(new[] { UUID }, Data.UUIDS128Bit);
        }

        [Fact]
        public void AdvertisementDataReadsBothNamesAndStopsAtRecordPastTheEnd()
        {
            // "BLE" as the shortened name, "BLE Logger" as the complete one.
            Byte[] Names = Hex("0408" + "424C45" + "0B09" + "424C45204C6F67676572");
            AdvertisementData Data = new AdvertisementData(Names);
            Assert.True(Data.Parse());
            Assert.Equal("BLE", Data.ShortLocalName);
            Assert.Equal("BLE Logger", Data.CompleteLocalName);

            // The appended record claims 0x11 = 17 bytes but only 3 follow, so Parse returns
            // false, yet names read before it are kept.
            AdvertisementData Cut = new AdvertisementData(Names.Concat(Hex("1107547A")).ToArray());
            Assert.False(Cut.Parse());
            Assert.Equal("BLE Logger", Cut.CompleteLocalName);
        }

        [Fact]
        public void AddProtocolNeedsServiceWriteAndNotifyAndPackagesNone()
        {
            // A fresh UUID keeps this test clear of services registered by other tests in the same
            // process.
            String Service = Guid.NewGuid().ToString().ToUpper();
            var Missing = new Dictionary<String, Object> { { "service", Service }, { "writeCharacteristic", "AAAA" } };
            // Without notifyCharacteristic the protocol is refused and the service stays unknown.
            Assert.False(ProtocolsBLE.AddProtocol(Missing, "custom"));
            Assert.False(ProtocolsBLE.IsServiceUUIDKnown(Service));

            Missing["notifyCharacteristic"] = "BBBB";
            Assert.True(ProtocolsBLE.AddProtocol(Missing, "custom"));
            // No packaging was given, so the registry reports "None".
            Assert.Equal("None", ProtocolsBLE.GetPackaging(Service));
            Assert.Equal("custom", ProtocolsBLE.GetProtocolType(Service));
            Assert.True(ProtocolsBLE.IsNotificationUUID(Service, "BBBB"));
        }

        [Fact]
        public void ProtocolDetailsRefuseAServiceAlreadyRegisteredAndKeepTheFirst()
        {
            String Service = Guid.NewGuid().ToString().ToUpper();
            Assert.True(ProtocolDetailsBLE.AddProtocol(new Dictionary<String, Object> { { "service", Service }, { "characteristic", "AAAA" } }, "first"));
            // A second registration of the same service is refused, its characteristic BBBB is not
            // recorded and the first protocol name stays.
            Assert.False(ProtocolDetailsBLE.AddProtocol(new Dictionary<String, Object> { { "service", Service }, { "characteristic", "BBBB" } }, "second"));
            Assert.False(ProtocolDetailsBLE.IsCharacteristicUUIDKnown("BBBB"));
            Assert.Equal("first", ProtocolDetailsBLE.GetBLEProtocol(Service));
        }

        [Fact]
        public void AggregatorRecordsEachPacketWithTimestampAndLength()
        {
            Aggregator A = new Aggregator();
            Int32 Raised = 0;
            A.PacketsAvailable += (s, e) => Raised++;
            // Each record is an 8-byte double timestamp, a 4-byte little-endian length, then the
            // bytes: 8 + 4 + 3 = 15 for the first, so the second starts at 15 and its length bytes
            // 1,0,0,0 sit at 23. Without an interval every add raises the event, and reading
            // empties the store.
            A.AddPacketWithTimestamp(new Byte[] { 1, 2, 3 }, 1234.5);
            A.AddPacketWithTimestamp(new Byte[] { 9 }, 99);
            Assert.Equal(2, Raised);
            Byte[] Records = A.GetPacketsWithTimestamps();
            Assert.Equal(1234.5, BitConverter.ToDouble(Records, 0));
            Assert.Equal(3, BitConverter.ToInt32(Records, 8));
            Assert.Equal(new Byte[] { 1, 2, 3 }, Records.Skip(12).Take(3));
            Assert.Equal(99.0, BitConverter.ToDouble(Records, 15));
            Assert.Equal(new Byte[] { 1, 0, 0, 0, 9 }, Records.Skip(23));
            Assert.Empty(A.GetPacketsWithTimestamps());
        }

        [Fact]
        public void AggregatorWithIntervalRaisesLaterForWaitingPackets()
        {
            Aggregator A = new Aggregator();
            ManualResetEventSlim Raised = new ManualResetEventSlim();
            A.PacketsAvailable += (s, e) => Raised.Set();
            // With a 300 ms interval adds do not raise at once; the later event finds two 13-byte
            // records, 26 bytes. SetInterval(0) afterwards stops the timer.
            A.SetInterval(300);
            A.AddPacketWithTimestamp(new Byte[] { 1 }, 1);
            A.AddPacketWithTimestamp(new Byte[] { 2 }, 2);
            Assert.False(Raised.IsSet);
            Assert.True(Raised.Wait(3000));
            Assert.Equal(26, A.GetPacketsWithTimestamps().Length);
            A.SetInterval(0);
        }

        [Theory]
        [InlineData("180300" + "1FB635BE8488C2B8FA40AAD09780D7DC", 3, "DCD78097D0AA40FAB8C28884BE35B61F", true)]
        [InlineData("081000" + "0229", 16, "2902", false)]
        public void AddCharacteristicReadsDeclaration(String Declaration, Int32 Handle, String UUID, Boolean Notify)
        {
            // Declarations are properties, a little-endian handle, then the UUID reversed. 0x18
            // has the notify bit 0x10 set and handle 0x0003; 0x08 lacks it, with handle 0x0010 =
            // 16 and 0x2902 read from 02 29.
            BluetoothPeripheral P = new BluetoothPeripheral(new Byte[6], 0);
            P.AddCharacteristic(Hex(Declaration));
            Assert.Equal(Handle, P.Characteristics[0].Handle);
            Assert.Equal(UUID, P.Characteristics[0].UUID);
            Assert.Equal(Notify, P.Characteristics[0].Notify);
        }
    }
}
