/*
 * Drives a BLE dongle through BlueToothPort and BGCommands to find, connect to and exchange data
 * with loggers. Adverts carrying a known 128-bit service UUID put a peripheral in _Discovered, and
 * once a complete local name is seen for it a MiroriaConnection is built and announced.
 * ConnectToPeripheral moves a peripheral into _Connecting under a timer, and the port's connect
 * event moves it into _Connected. That event starts a GATT chain of service, characteristic and
 * descriptor discovery, which ProcedureComplete advances by each peripheral's DiscoveryStatus
 * until notifications are enabled and BLELoggerConnected is raised. Incoming values are
 * reassembled where the service uses packaging and batched by the peripheral's aggregator, while
 * WriteValue fragments outgoing data the same way.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace CordovaApp.Windows
{
	class TransportBLE
	{
		public delegate void BLELoggerConnectionFailHandler(object sender, Dictionary<string, string> Details);
		public delegate void BLELoggerConnectionHandler(object sender, Dictionary<string, string> Details);
		public delegate void BLELoggerDisconnectedHandler(object sender, Dictionary<string, string> Details);
		public delegate void BLELoggerFoundHandler(object sender, MiroriaConnection Connection);
		public delegate void BLEDataReceivedHandler(object sender, DataReceivedArgs e);
		public delegate void BLEDataWithTimestampsReceivedHandler(object sender, DataReceivedArgs e);
		public event BLELoggerFoundHandler BLELoggerFound;
		public event BLELoggerConnectionHandler BLELoggerConnected;
		public event BLELoggerConnectionFailHandler BLELoggerConnectionFailed;
		public event BLEDataReceivedHandler BLEDataReceived;
		public event BLEDataWithTimestampsReceivedHandler BLEDataWithTimestampsReceived;
		public event BLELoggerDisconnectedHandler BLELoggerDisconnected;

		private BlueToothPort _BTPort;
		/// <summary>
		/// Peripherals whose adverts carried a known service UUID, keyed by address. It is cleared
		/// at the start of each discovery run, and ConnectToPeripheral accepts only addresses found
		/// here.
		/// </summary>
		private ConcurrentDictionary<String, BluetoothPeripheral> _Discovered;
		/// <summary>
		/// Addresses already passed to BLELoggerFound in the current run. AdvertPacketReceived
		/// checks this first, so further adverts from such an address are ignored until
		/// StartDiscovering empties it.
		/// </summary>
		private ConcurrentBag<String> _Announced;
		/// <summary>
		/// Peripherals waiting for a connect event, keyed by address. An entry leaves on the
		/// connect event or when the timeout removes it.
		/// </summary>
		private ConcurrentDictionary<String, BluetoothPeripheral> _Connecting;
		/// <summary>
		/// Peripherals with an open link, keyed by address. The port's events identify a link only
		/// by handle, so handlers find entries through GetConnectedWithHandle.
		/// </summary>
		private ConcurrentDictionary<String, BluetoothPeripheral> _Connected;
		/// <summary>
		/// Partly reassembled incoming packet for each connection handle, kept between value events
		/// until the packet is full.
		/// </summary>
		private ConcurrentDictionary<Byte, MIRORIAPacket> _RxPackets;
		private enum DiscoveryState { DiscoverServices, DiscoverCharacteristics, FindInfo, Connecting }
		/// <summary>
		/// Address of the one connection attempt the timeout acts on; a new ConnectToPeripheral
		/// overwrites it.
		/// </summary>
		private String _ConnectingAddress;
		private System.Threading.Timer _ConnectTimer;
		private const int CONNECTION_TIMEOUT = 5000;

		/// <summary>
		/// Subscribes to the port's events here but does not open the port; only StartDiscovering
		/// and ResetDongle open it.
		/// </summary>
		public TransportBLE()
		{
			_Discovered = new ConcurrentDictionary<String, BluetoothPeripheral>();
			_Announced = new ConcurrentBag<String>();
			_Connecting = new ConcurrentDictionary<String, BluetoothPeripheral>();
			_Connected = new ConcurrentDictionary<String, BluetoothPeripheral>();
			_RxPackets = new ConcurrentDictionary<Byte, MIRORIAPacket>();
			_BTPort = new BlueToothPort();
			_BTPort.AdvertPacketReceived += AdvertPacketReceived;
			_BTPort.BluetoothDeviceConnected += BluetoothDeviceConnected;
			_BTPort.BluetoothDeviceDisconnected += BluetoothDeviceDisconnected;
			_BTPort.AttributeFound += AttributeFound;
			_BTPort.ProcedureComplete += ProcedureComplete;
			_BTPort.ClientInfoReceived += ClientInfoReceived;
			_BTPort.AttributeValueReceived += AttributeValueReceived;
		}

		public class ConnectionEventArgs
		{
			private Boolean _Connected;
			public Boolean Connected { get { return _Connected; } }
			public ConnectionEventArgs(Boolean Connected)
			{
				_Connected = Connected;
			}
		}

		public class DataReceivedArgs
		{
			private String _Address;
			private Byte[] _Data;
			public String Address { get { return _Address; } }
			public Byte[] Data { get { return _Data; } }
			public DataReceivedArgs(String Address, Byte[] Data)
			{
				_Address = Address;
				_Data = Data;
			}
		}

		public Boolean CheckBGBLE()
		{
			return _BTPort.CheckBGBLE();
		}

		/// <summary>
		/// Acts only when the dongle check passes and the port is closed. It opens the port, sends
		/// a system reset and closes it again, so a port already in use is left alone.
		/// </summary>
		public void ResetDongle()
		{
			if(CheckBGBLE() && !_BTPort.PortOpen)
			{
				if(_BTPort.Open())
				{
					BGCommands.System_Reset();
					_BTPort.Close();
				}
			}
		}

		/// <summary>
		/// Opens the port if needed, then clears per-run state: the pending connection address, the
		/// discovered peripherals and the announced addresses. Loggers seen in an earlier run are
		/// therefore announced again.
		/// </summary>
		public Boolean StartDiscovering()
		{
			if (!_BTPort.PortOpen)
			{
				if (!_BTPort.Open())
				{
					return false;
				}
			}

			_ConnectingAddress = null;
			_Discovered.Clear();
			// The bag is emptied by taking items one at a time until its count reaches zero.
			while (_Announced.Count > 0)
			{
				String s;
				_Announced.TryTake(out s);
			}

			// The stop result is ignored, so a scan that was not running does not prevent the
			// restart; failing to set parameters or start scanning returns false.
			if (!BGCommands.Gap_StopScanning()) { }
			if (!BGCommands.Gap_SetScanParameters(200, 200, true))
			{
				return false;
			}
			if (!BGCommands.Gap_StartScanning(BGBase.GapDiscoverMode.General_Discoverable))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Does nothing when the port is closed; otherwise it sends a stop-scan command and ignores
		/// the result.
		/// </summary>
		public void StopDiscovering()
		{
			if (!_BTPort.PortOpen)
			{
				return;
			}

			if (!BGCommands.Gap_StopScanning()) { }
		}

		/// <summary>
		/// Scanning is stopped before closing, because StopDiscovering needs the open port to send
		/// its command.
		/// </summary>
		public void Shutdown()
		{
			StopDiscovering();
			_BTPort.Close();
		}

		private void AdvertPacketReceived(object sender, BlueToothPort.AdvertEventArgs e)
		{
			BluetoothPeripheral p = e.Peripheral;
			foreach (String s in _Announced)
			{
				if(s == e.Peripheral.Address)
				{
					return;
				}
			}
			// The first known UUID seen for an address is kept, since later ones are skipped once
			// the address is in _Discovered. IsSmart is set only when that UUID is a smart-service
			// UUID.
			foreach(String s in e.AdvertData.UUIDS128Bit)
			{
				if(ProtocolsBLE.IsServiceUUIDKnown(s))
				{
					if(!_Discovered.ContainsKey(p.Address))
					{
						p.ServiceUUID = s;
						p.IsSmart = false;
						if(ProtocolsBLE.IsSmartServiceUUID(s))
						{
							p.IsSmart = true;
						}
						_Discovered[p.Address] = p;
					}
				}
			}
			// The name may come in a later advert than the UUID. The logger is reported only when
			// a non-empty complete local name arrives for an address already in _Discovered.
			String LoggerName = e.AdvertData.CompleteLocalName;
			if (LoggerName != "")
			{
				if (_Discovered.ContainsKey(p.Address))
				{
					BluetoothPeripheral BTP = _Discovered[p.Address];
					MiroriaConnection Connection = new MiroriaConnection();
					Connection.LoggerName = LoggerName;
					Connection.LoggerTransport = "BLE";
					Connection.LoggerAddress = BTP.Address;
					Connection.LoggerRSSI = "1";
					Connection.LoggerPresent = "true";
					Connection.LoggerStatus = "controller";
					Connection.NativeBLE = false;
					Connection.LoggerProtocol = ProtocolsBLE.GetProtocolType(BTP.ServiceUUID);
					BTP.MIRORIAConnection = Connection;
					// The address is marked announced only when a listener exists. With no
					// subscriber the connection is rebuilt on each named advert and can still be
					// announced later.
					if (BLELoggerFound != null)
					{
						_Announced.Add(BTP.Address);
						BLELoggerFound(this, Connection);
					}
				}
			}
		}

		private void StartConnectTimer()
		{
			// This is a one-shot timer with no period. ConnectTimeout runs on a thread pool thread
			// once CONNECTION_TIMEOUT (5000 ms) has passed. A previous timer is stopped first.
			StopConnectTimer();
			_ConnectTimer = new System.Threading.Timer(ConnectTimeout, null, CONNECTION_TIMEOUT, Timeout.Infinite); 
		}

		private void StopConnectTimer()
		{
			if(_ConnectTimer != null)
			{
				_ConnectTimer.Change(Timeout.Infinite, Timeout.Infinite);
			}
		}

		/// <summary>
		/// Runs on a timer thread when no connect event came in time. It ends the pending GAP
		/// procedure and, if the attempt is still in _Connecting, removes it and raises
		/// BLELoggerConnectionFailed with loggerPresent set to "false". If the connect event
		/// removed the entry first, TryRemove fails and no failure is reported.
		/// </summary>
		private void ConnectTimeout(Object state)
		{
			if (!BGCommands.Gap_EndProcedure()) { }
			StopConnectTimer();
			BluetoothPeripheral BTP;
			if(_ConnectingAddress != null)
			{
				if(_Connecting.TryRemove(_ConnectingAddress, out BTP))
				{
					if (BLELoggerConnectionFailed != null)
					{
						Dictionary<String, String> Details = BTP.MIRORIAConnection.GetDetailsDictionary();
						Details["loggerPresent"] = "false";
						BLELoggerConnectionFailed(this, Details);
					}
				}
			}
			_ConnectingAddress = null;
		}

		/// <summary>
		/// Needs an open port and an address from the current discovery run, and stops scanning
		/// first. The entry and timer are set up before the connect command is sent; when the
		/// command returns false, the entry stays until the timer clears it.
		/// </summary>
		public Boolean ConnectToPeripheral(String Address)
		{
			if(!_BTPort.PortOpen)
			{
				return false;
			}
			StopDiscovering();
			BluetoothPeripheral BTP;
			if (!_Discovered.TryGetValue(Address, out BTP))
			{
				return false;
			}
			_ConnectingAddress = Address;
			_Connecting[Address] = BTP;
			StartConnectTimer();
			// The handle from the command is not kept; the one stored on the peripheral comes from
			// the connect event.
			byte handle;
			if (!BGCommands.ConnectToPeripheral(BTP, out handle))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// After stopping the timer, connect events for addresses not in _Connecting are ignored.
		/// Otherwise the peripheral moves to _Connected with its handle and connect time. It then
		/// reads primary services (GATT type 0x2800) over handles 0x0001 to 0xFFFF, and each
		/// service arrives in AttributeFound.
		/// </summary>
		private void BluetoothDeviceConnected(object sender, BlueToothPort.ConnectionEventArgs e)
		{
			StopConnectTimer();
			BluetoothPeripheral BTP;
			if (!_Connecting.TryRemove(e.GetAddressString(), out BTP))
			{
				return;
			}
			BTP.ConnectTime = DateTime.UtcNow;
			BTP.ConnectionHandle = e.Handle;
			_Connected.TryAdd(e.GetAddressString(), BTP);
			BTP.DiscoveryStatus = BluetoothPeripheral.DiscoveryState.ServiceDiscovery;
			if (!BGCommands.AttributeClient_ReadByGroupType(BTP.ConnectionHandle, 0x0001, 0xFFFF, 0x2800)) { }
		}

		private void BluetoothDeviceDisconnected(object sender, BlueToothPort.DisconnectEventArgs e)
		{
			// The disconnected peripheral is removed from _Connected here, so later lookups by
			// handle or address fail for it. A partly received packet on the handle is dropped, so
			// a later connection reusing the handle starts afresh.
			BluetoothPeripheral BTP = GetConnectedWithHandle(e.Handle, true);
			MIRORIAPacket Partial;
			_RxPackets.TryRemove(e.Handle, out Partial);
			if (BTP != null)
			{
				// The aggregator is given interval 0 and unsubscribed, so later batches from it no
				// longer reach HandleAggregatedPacket.
				BTP.PacketAggregator.SetInterval(0);
				BTP.PacketAggregator.PacketsAvailable -= HandleAggregatedPacket;
				var args = new Dictionary<String, String>() { { "loggerAddress", BTP.Address } };
				if (BLELoggerDisconnected != null)
				{
					BLELoggerDisconnected(this, args);
				}
			}
		}

		/// <summary>
		/// Services are recorded only during service discovery; the raw UUID is formatted so
		/// ServicesDiscovered can test it against ProtocolsBLE's known UUIDs.
		/// </summary>
		private void AttributeFound(object sender, BlueToothPort.ServiceEventArgs e)
		{
			BluetoothPeripheral BTP = GetConnectedWithHandle(e.ConnectionHandle);
			if (BTP == null)
			{
				return;
			}
			if (BTP.DiscoveryStatus == BluetoothPeripheral.DiscoveryState.ServiceDiscovery)
			{
				BTP.AddService(e.StartHandle, e.EndHandle, ProtocolsBLE.FormatRawUUID(e.ServiceUUID));
				return;
			}
		}

		/// <summary>
		/// Each completed GATT procedure moves the chain on by the peripheral's state: services
		/// lead to characteristic reads, characteristics lead to descriptor lookups, and
		/// descriptors lead to enabling notifications. Handles not in _Connected are ignored.
		/// </summary>
		private void ProcedureComplete(object sender, BlueToothPort.ClientProcCompleteEventArgs e)
		{
			BluetoothPeripheral BTP = GetConnectedWithHandle(e.ConnectionHandle);
			if (BTP == null)
			{
				return;
			}
			if (BTP.DiscoveryStatus == BluetoothPeripheral.DiscoveryState.ServiceDiscovery)
			{
				ServicesDiscovered(BTP);
				return;
			}
			if (BTP.DiscoveryStatus == BluetoothPeripheral.DiscoveryState.CharacteristicDiscovery)
			{
				CharacteristicsDiscovered(BTP);
				return;
			}
			if (BTP.DiscoveryStatus == BluetoothPeripheral.DiscoveryState.DescriptorDiscovery)
			{
				EnableNotifications(BTP);
				return;
			}
		}

		/// <summary>
		/// Issues one characteristic read per known service, back to back; each call sets the state
		/// to CharacteristicDiscovery.
		/// </summary>
		private void ServicesDiscovered(BluetoothPeripheral ThisPeripheral)
		{
			foreach(BluetoothPeripheral.BLEService S in ThisPeripheral.Services)
			{
				if(ProtocolsBLE.IsServiceUUIDKnown(S.UUID))
				{
					DiscoverCharacteristics(ThisPeripheral, S);
				}
			}
		}

		private void DiscoverCharacteristics(BluetoothPeripheral ThisPeripheral, BluetoothPeripheral.BLEService ThisService)
		{
			ThisPeripheral.DiscoveryStatus = BluetoothPeripheral.DiscoveryState.CharacteristicDiscovery;
			// 0x2803 is the GATT characteristic declaration type. While this state holds, each
			// declaration comes back through AttributeValueReceived and HandleCharacteristic
			// stores it.
			if (!BGCommands.AttributeClient_ReadByType(ThisPeripheral.ConnectionHandle, ThisService.StartHandle, ThisService.EndHandle, 0x2803)) { }
			return;
		}

		/// <summary>
		/// Classifies characteristics under the first known service UUID. A write-UUID match sets
		/// WriteHandle, with the last match winning, and each notification-UUID match starts a
		/// descriptor lookup. With no known service, discovery stops here.
		/// </summary>
		private void CharacteristicsDiscovered(BluetoothPeripheral ThisPeripheral)
		{
			String ServiceUUID = "";
			foreach (BluetoothPeripheral.BLEService S in ThisPeripheral.Services)
			{
				if (ProtocolsBLE.IsServiceUUIDKnown(S.UUID))
				{
					ServiceUUID = S.UUID;
					break;
				}
			}
			if (ServiceUUID != "")
			{
				foreach (BluetoothPeripheral.BLECharacteristic C in ThisPeripheral.Characteristics)
				{
					if (ProtocolsBLE.IsWriteUUID(ServiceUUID, C.UUID))
					{
						ThisPeripheral.WriteHandle = C.Handle;
					}
					if (ProtocolsBLE.IsNotificationUUID(ServiceUUID, C.UUID))
					{
						DiscoverDescriptors(ThisPeripheral, C);
					}
				}
			}
		}

		private void DiscoverDescriptors(BluetoothPeripheral ThisPeripheral, BluetoothPeripheral.BLECharacteristic ThisCharacteristic)
		{
			ThisPeripheral.DiscoveryStatus = BluetoothPeripheral.DiscoveryState.DescriptorDiscovery;
			// The search covers only the characteristic handle and the one after it, where the
			// client config is expected; matches arrive in ClientInfoReceived.
			if (!BGCommands.AttributeClient_FindInfo(ThisPeripheral.ConnectionHandle, ThisCharacteristic.Handle, (UInt16)(ThisCharacteristic.Handle + 1))) { }
			return;
		}

		/// <summary>
		/// A descriptor whose UUID is the client-config UUID for the first known service has its
		/// handle passed to AddConfigHandle.
		/// </summary>
		private void ClientInfoReceived(object sender, BlueToothPort.ClientInfoEventArgs e)
		{
			BluetoothPeripheral BTP = GetConnectedWithHandle(e.ConnectionHandle);
			if (BTP == null)
			{
				return;
			}
			String ServiceUUID = "";
			foreach(BluetoothPeripheral.BLEService S in BTP.Services)
			{
				if(ProtocolsBLE.IsServiceUUIDKnown(S.UUID))
				{
					ServiceUUID = S.UUID;
					break;
				}
			}
			if(ServiceUUID != "")
			{
				if(ProtocolsBLE.IsClientConfigUUID(ServiceUUID, e.UUID))
				{
					BTP.AddConfigHandle(e.CharacteristicHandle);
				}
			}
		}

		/// <summary>
		/// 0x01 0x00 is the little-endian value 1, which turns on notifications in a Client
		/// Characteristic Configuration descriptor. The first failed write returns without
		/// finalising, so the peripheral stays in descriptor discovery.
		/// </summary>
		private void EnableNotifications(BluetoothPeripheral ThisPeripheral)
		{
			Byte[] EnableNotifyBuffer = new Byte[] { 0x01, 0x00 };
			foreach (BluetoothPeripheral.BLECharacteristic C in ThisPeripheral.Characteristics)
			{
				if(C.Notify)
				{
					if(C.ConfigHandle != 0)
					{
						if (!BGCommands.AttributeClient_AttributeWrite(ThisPeripheral.ConnectionHandle, C.ConfigHandle, EnableNotifyBuffer))
						{
							return;
						}
					}
				}
			}
			FinaliseConnection(ThisPeripheral);
			return;
		}

		/// <summary>
		/// The aggregator ID is set to the address, which HandleAggregatedPacket reports as the
		/// source of the data.
		/// </summary>
		private void FinaliseConnection(BluetoothPeripheral ThisPeripheral)
		{
			ThisPeripheral.DiscoveryStatus = BluetoothPeripheral.DiscoveryState.Connected;
			ThisPeripheral.PacketAggregator.PacketsAvailable += HandleAggregatedPacket;
			ThisPeripheral.PacketAggregator.ID = ThisPeripheral.Address;
			if (BLELoggerConnected != null)
			{
				Dictionary<String, String> args = new Dictionary<string, string>() { { "loggerAddress", ThisPeripheral.Address }, { "loggerTransport", "BLE" } };
				BLELoggerConnected(this, args);
			}
		}

		/// <summary>
		/// During characteristic discovery, values are characteristic declarations; after it they
		/// are data.
		/// </summary>
		private void AttributeValueReceived(object sender, BlueToothPort.ClientValueEventArgs e)
		{
			BluetoothPeripheral BTP = GetConnectedWithHandle(e.ConnectionHandle);
			if (BTP == null)
			{
				return;
			}
			if(BTP.DiscoveryStatus == BluetoothPeripheral.DiscoveryState.CharacteristicDiscovery)
			{
				HandleCharacteristic(BTP, e);
			}
			else if(ProtocolsBLE.GetPackaging(BTP.ServiceUUID) == "None")
			{
				BTP.PacketAggregator.AddPacketWithTimestamp(e.Payload, BTP.GetTimestampNow());
			}
			else
			{
				// Each payload is one fragment. The handle's partial packet is taken out, or a new
				// one is started. A rejected fragment drops the partial packet; a full packet goes
				// to the aggregator; otherwise the packet is stored again to wait for more.
				MIRORIAPacket p;
				if(!_RxPackets.TryRemove(e.ConnectionHandle, out p))
				{
					p = new MIRORIAPacket();
				}
				MIRORIAFragment f = new MIRORIAFragment();
				f.ParseFragment(e.Payload);
				if(!p.AddFragment(f))
				{
					p = null;
					return;
				}
				if (p.FullPacket)
				{
					BTP.PacketAggregator.AddPacketWithTimestamp(p.Payload, BTP.GetTimestampNow());
					return;
				}
				_RxPackets.TryAdd(e.ConnectionHandle, p);
			}
		}

		private void HandleCharacteristic(BluetoothPeripheral ThisPeripheral, BlueToothPort.ClientValueEventArgs e)
		{
			ThisPeripheral.AddCharacteristic(e.Payload);
		}

		/// <summary>
		/// Raises the aggregator's buffered packets with timestamps under its ID, and empty batches
		/// are not raised.
		/// </summary>
		private void HandleAggregatedPacket(Object sender, EventArgs e)
		{
			Aggregator a = (sender as Aggregator);
			Byte[] t = a.GetPacketsWithTimestamps();
			if ((BLEDataWithTimestampsReceived != null) && (t.Length > 0))
			{
				DataReceivedArgs args = new DataReceivedArgs(a.ID, t);
				BLEDataWithTimestampsReceived(this, args);
			}
		}

		/// <summary>
		/// Ignored for addresses that are not connected.
		/// </summary>
		public void SetAggregationInterval(String Address, Int32 Interval)
		{
			BluetoothPeripheral BTP;
			if(!_Connected.TryGetValue(Address, out BTP))
			{
				return;
			}
			BTP.PacketAggregator.SetInterval(Interval);
		}

		/// <summary>
		/// Returns 0 for null data, a closed port or an unknown address; otherwise it returns the
		/// peripheral's timestamp after sending. Fragments are written to WriteHandle in order, and
		/// failed writes are ignored.
		/// </summary>
		public Double WriteValue(String Address, Byte[] TxData)
		{
			if(TxData == null)
			{
				return 0;
			}
			if (!_BTPort.PortOpen)
			{
				return 0;
			}
			BluetoothPeripheral BTP;
			if (!_Connected.TryGetValue(Address, out BTP))
			{
				return 0;
			}
			List<byte[]> frags = new List<byte[]>();

			// Outgoing framing matches incoming packaging: OemBlePacket fragments for "None",
			// MIRORIA fragments otherwise.
			if (ProtocolsBLE.GetPackaging(BTP.ServiceUUID) == "None")
			{
				OemBlePacket OemPacket = new OemBlePacket();
				OemPacket.FormatForTransfer(TxData);
				frags = OemPacket.Fragments;
			}
			else
			{
				MIRORIAPacket txPacket = new MIRORIAPacket();
				txPacket.FormatForTransfer(TxData, 0);
				foreach (MIRORIAFragment frag in txPacket.Fragments)
				{
					frags.Add(frag.RawBytes);
				}
			}
			
			for (int f = 0; f < frags.Count; f++)
			{
				if (!BGCommands.AttributeClient_Write(BTP.ConnectionHandle, BTP.WriteHandle, frags[f])) { }
			}
			return BTP.GetTimestampNow();
		}

		/// <summary>
		/// Returns 0 for addresses that are not connected.
		/// </summary>
		public Double GetConnectTimeForAddress(String Address)
		{
			BluetoothPeripheral BTP;
			if(!_Connected.TryGetValue(Address, out BTP))
			{
				return 0;
			}
			return BTP.GetConnectionTime();
		}

		/// <summary>
		/// Only asks the port to drop the link; the bookkeeping happens when the disconnect event
		/// reaches BluetoothDeviceDisconnected.
		/// </summary>
		public void Disconnect(String Address)
		{
			if(!_BTPort.PortOpen)
			{
				return;
			}
			BluetoothPeripheral BTP;
			if (!_Connected.TryGetValue(Address, out BTP))
			{
				return;
			}
			_BTPort.DisconnectFromPeripheral(BTP.ConnectionHandle);
		}

		/// <summary>
		/// Linear search of _Connected for the first peripheral with this handle, which it also
		/// removes when Remove is true. Returns null on no match, and because an empty key means no
		/// match, an entry stored under an empty address is never returned.
		/// </summary>
		private BluetoothPeripheral GetConnectedWithHandle(Byte Handle, Boolean Remove = false)
		{
			BluetoothPeripheral BTP = null;
			String BTPKey = "";
			foreach (KeyValuePair<String, BluetoothPeripheral> kvp in _Connected)
			{
				if (kvp.Value.ConnectionHandle == Handle)
				{
					BTPKey = kvp.Key;
					break;
				}
				BTPKey = "";
			}
			if (BTPKey != "")
			{
				if (!Remove)
				{
					_Connected.TryGetValue(BTPKey, out BTP);
				}
				else
				{
					_Connected.TryRemove(BTPKey, out BTP);
				}
			}
			return BTP;
		}

		/// <summary>
		/// Same search and removal as GetConnectedWithHandle, applied to _Connecting.
		/// </summary>
		private BluetoothPeripheral GetConnectingWithHandle(Byte Handle, Boolean Remove = false)
		{
			BluetoothPeripheral BTP = null;
			String BTPKey = "";
			foreach (KeyValuePair<String, BluetoothPeripheral> kvp in _Connecting)
			{
				if (kvp.Value.ConnectionHandle == Handle)
				{
					BTPKey = kvp.Key;
					break;
				}
				BTPKey = "";
			}
			if (BTPKey != "")
			{
				if (!Remove)
				{
					_Connecting.TryGetValue(BTPKey, out BTP);
				}
				else
				{
					_Connecting.TryRemove(BTPKey, out BTP);
				}
			}
			return BTP;
		}
	}
}
