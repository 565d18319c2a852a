/*
 * Simulates a manikin as a BluetoothLEDevice. The constructor creates each service with its
 * characteristics and starting values, hands a copy of the list to the device, and then hooks two
 * characteristics so that writes to them trigger the manikin's replies. Every characteristic made
 * through Characteristic records its writes into one shared list under a lock, and WritesTo and
 * Writes copy that list out. The indexer finds a characteristic by UUID across all services. The
 * public byte arrays serve both as starting values and as parts that GuidelineFields joins into
 * the bytes a guideline transfer should carry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using static BLEProxyServer.BLEServiceConstants;

namespace BLEProxyServer.Tests
{
    /// <summary>
    /// A manikin on the stand-in radio with every service and characteristic of
    /// BLEServiceConstants. It answers an enumeration request with a ready guideline status and
    /// a stop with config, as a manikin does, and records every write in order.
    /// </summary>
    internal class SimulatedManikin
    {
        /// <summary>
        /// Duration equals StopTimestamp minus StartTimestamp (61000 - 1000 = 60000). All three go
        /// into the episode duration characteristic as little-endian uints in this order, and the
        /// score test expects 60000 back.
        /// </summary>
        public const uint StartTimestamp = 1000;
        public const uint StopTimestamp = 61000;
        public const uint Duration = 60000;

        /// <summary>
        /// Starting values of the guideline characteristics with matching names. They are public so
        /// that GuidelineFields and the tests can build the expected bytes from the same data.
        /// </summary>
        public static readonly byte[] Description = { 2, 0, 0xDF, 0x07, 1, 2, 3, 10, 11, 0xE0, 0x07 };
        public static readonly byte[] CompDetect = { 5, 6 };
        public static readonly byte[] CompDepth = { 50, 60, 0, 0 };
        public static readonly byte[] CompRelease = { 5, 0x2C, 0x01 };
        public static readonly byte[] CompRate = { 100, 120 };
        public static readonly byte[] CompInactive = { 80, 80, 60, 10, 20, 30, 40 };
        public static readonly byte[] CompCount = { 30, 15, 100, 0 };
        public static readonly byte[] HandPos = { 1 };
        public static readonly byte[] VentDetect = { 7 };
        public static readonly byte[] VentVolume = { 0xF4, 0x01, 0x58, 0x02 };
        public static readonly byte[] VentRate = { 10, 12 };
        public static readonly byte[] VentCount = { 2, 2, 10, 0 };
        public static readonly byte[] VentInactiveTime = { 9 };

        /// <summary>
        /// Twenty bytes with a first byte of 0, long enough for both score groups.
        /// </summary>
        public static readonly byte[] Scoring = { 0, 88, 90, 1, 2, 3, 4, 5, 6, 7, 8, 9, 80, 11, 12, 13, 14, 15, 16, 17 };

        /// <summary>
        /// Services in the order added. The device gets a copy of this list, so every service must
        /// be added before Device is built.
        /// </summary>
        private readonly List<GattDeviceService> m_Services = new List<GattDeviceService>();
        /// <summary>
        /// Each write is stored as the UUID string the characteristic was created with plus the
        /// bytes written. Every access takes the lock on this list.
        /// </summary>
        private readonly List<Tuple<string, byte[]>> m_Writes = new List<Tuple<string, byte[]>>();

        /// <summary>
        /// Passing false for withVentilationService leaves the ventilation service out, so the
        /// indexer throws for its wave characteristic.
        /// </summary>
        public SimulatedManikin(ulong address, bool withVentilationService = true)
        {
            AddService(BLEDeviceServices.ZalrevelAuthenticationService,
                       Characteristic(BLEAuthServiceCharacteristics.ZalrevelAuthenticationAttr),
                       Characteristic(BLEAuthServiceCharacteristics.ZalrevelAuthenticationStatus));
            // Session control starts at 255, and SessionState overwrites it when a test needs
            // another state. The statistics values are packed with BinaryWriter, so multi-byte
            // fields are little-endian; for example, (ushort)120 becomes 0x78, 0x00.
            AddService(BLEDeviceServices.ZalrevelQCPRSessionService,
                       Characteristic(BLEQCPRSessionServiceCharacteristics.ZalrevelQCPRSessionControlAttr, 255),
                       Characteristic(BLEQCPRSessionServiceCharacteristics.ZalrevelQCPRCPRProtocol, 0),
                       Characteristic(BLEQCPRSessionServiceCharacteristics.ZalrevelQCPREpisodeDuration,
                                      Bytes(w => { w.Write(StartTimestamp); w.Write(StopTimestamp); w.Write(Duration); })),
                       Characteristic(BLEQCPRSessionServiceCharacteristics.ZalrevelQCPRScoring, Scoring),
                       Characteristic(BLEQCPRSessionServiceCharacteristics.ZalrevelQCPRGeneralCompressionStatistics,
                                      Bytes(w => { w.Write((ushort)120); w.Write((ushort)4); w.Write(new byte[6]); w.Write((ushort)2); w.Write(new byte[2]); w.Write((ushort)55); w.Write((byte)0); })),
                       Characteristic(BLEQCPRSessionServiceCharacteristics.ZalrevelQCPRGeneralHandPosStatistics, 93),
                       Characteristic(BLEQCPRSessionServiceCharacteristics.ZalrevelQCPRCompressionDepthStatistics,
                                      Bytes(w => { w.Write((byte)52); w.Write(1.5f); w.Write((byte)85); w.Write((ushort)0); w.Write((byte)90); })),
                       Characteristic(BLEQCPRSessionServiceCharacteristics.ZalrevelQCPRCompressionRateStatistics,
                                      Bytes(w => { w.Write((byte)110); w.Write(2.5f); w.Write((byte)80); w.Write((byte)15); w.Write((byte)0); })),
                       Characteristic(BLEQCPRSessionServiceCharacteristics.ZalrevelQCPRGeneralVentilationStatistics,
                                      Bytes(w => { w.Write((ushort)8); w.Write((ushort)4); w.Write(new byte[8]); })),
                       Characteristic(BLEQCPRSessionServiceCharacteristics.ZalrevelQCPRVentilationVolumeStatistics,
                                      Bytes(w => { w.Write((ushort)520); w.Write(3.5f); w.Write((byte)70); w.Write((byte)20); w.Write((byte)0); })),
                       Characteristic(BLEQCPRSessionServiceCharacteristics.ZalrevelQCPRVentilationRateStatistics,
                                      Bytes(w => { w.Write((byte)10); w.Write(0.5f); w.Write((byte)75); w.Write((byte)0); w.Write((byte)12); })));
            AddService(BLEDeviceServices.ZalrevelCompressionService,
                       Characteristic(BLECompressionServiceCharacteristics.ZalrevelCompressionWave),
                       Characteristic(BLECompressionServiceCharacteristics.ZalrevelCompressionCompleteEvent));
            if (withVentilationService)
            {
                AddService(BLEDeviceServices.ZalrevelVentilationService,
                           Characteristic(BLEVentilationServiceCharacteristics.ZalrevelVentilationWave_5ml));
            }
            AddService(BLEDeviceServices.StandardBatteryService,
                       Characteristic(BLEBatteryServiceCharacteristics.StandardBatteryLevel, 100));
            AddService(BLEDeviceServices.ZalrevelQCPRGuidelinesService,
                       Characteristic(BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesDescription, Description),
                       Characteristic(BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesStatus, 0, 0),
                       Characteristic(BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesAvailable, 3),
                       Characteristic(BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesEnum, 0),
                       Characteristic(BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesActivation, 0),
                       Characteristic(BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesCompDetect, CompDetect),
                       Characteristic(BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesCompDepth, CompDepth),
                       Characteristic(BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesCompRelease, CompRelease),
                       Characteristic(BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesCompRate, CompRate),
                       Characteristic(BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesCompInactive, CompInactive),
                       Characteristic(BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesCompCount, CompCount),
                       Characteristic(BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesHandPos, HandPos),
                       Characteristic(BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesVentDetect, VentDetect),
                       Characteristic(BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesVentVolume, VentVolume),
                       Characteristic(BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesVentRate, VentRate),
                       Characteristic(BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesVentCount, VentCount),
                       Characteristic(BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesVentInactiveTime, VentInactiveTime));
            AddService(BLEDeviceServices.StandardDeviceInfoService,
                       Characteristic(BLEStandardServiceCharacteristics.StandardDeviceSoftwareRevision, Encoding.UTF8.GetBytes("2.1.7.15")));

            // ToArray copies the list, so a service added after this line would not reach the
            // device.
            Device = new BluetoothLEDevice(address, m_Services.ToArray());

            // Any write to the enumeration characteristic, whatever its bytes, triggers a status
            // notification of 0 followed by the ready flag. This handler is added after the
            // recording handler from Characteristic, so the write is recorded first.
            this[BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesEnum].ValueWritten +=
                (c, value) => this[BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesStatus].Notify(0, (byte)GuidelineFlags.GUIDELINE_STATUS_READY);
            // A stop write makes the characteristic hold config, which lets a start from the
            // running state go on to auto start. No other written value gets a reply here.
            this[BLEQCPRSessionServiceCharacteristics.ZalrevelQCPRSessionControlAttr].ValueWritten += (c, value) =>
            {
                if (value[0] == Utility.SESSION_VALUE_STOP)
                {
                    c.Value = new[] { Utility.SESSION_VALUE_CONFIG };
                }
            };
        }

        public BluetoothLEDevice Device { get; private set; }

        public GattCharacteristic this[string uuid]
        {
            // Characteristics from all services are flattened and matched by parsed Guid, so
            // letter case in the UUID string does not matter. Single throws when the UUID is
            // missing or appears twice, and .Result blocks until the list is available.
            get { return m_Services.SelectMany(s => s.GetCharacteristicsAsync().Result.Characteristics).Single(c => c.Uuid == new Guid(uuid)); }
        }

        public byte SessionState
        {
            // This property is write-only: it replaces the session control value with the single
            // state byte a test wants the manikin to report.
            set { this[BLEQCPRSessionServiceCharacteristics.ZalrevelQCPRSessionControlAttr].Value = new[] { value }; }
        }

        /// <summary>
        /// The bytes written to the characteristic, in order.
        /// </summary>
        public List<byte[]> WritesTo(string uuid)
        {
            lock (m_Writes)
            {
                // The UUID string must match exactly, so pass the same constant the characteristic
                // was created with. The returned list is new, but its byte arrays are the recorded
                // ones.
                return m_Writes.Where(w => w.Item1 == uuid).Select(w => w.Item2).ToList();
            }
        }

        /// <summary>
        /// Every write in order, as characteristic UUID and bytes.
        /// </summary>
        public List<Tuple<string, byte[]>> Writes()
        {
            lock (m_Writes)
            {
                // The copy is taken under the lock, so callers can enumerate it while writes keep
                // arriving.
                return m_Writes.ToList();
            }
        }

        /// <summary>
        /// Guidelines in the link's layout (description, compression, ventilation fields in
        /// declaration order), with this manikin's values but for the ones given.
        /// </summary>
        public static byte[] GuidelineFields(byte[] description, byte flags, byte[] compDepth, byte[] ventVolume)
        {
            // Only the first three bytes of compDepth are used, so the manikin's four-byte
            // CompDepth loses its last zero. Two zero bytes follow VentRate and three more end the
            // run. With this manikin's values the result is 51 bytes: 11 for the description, 1
            // for the flag, then 2, 3, 3, 2, 7, 4, 1, 1, 4, 2, 2, 4, 1 and 3.
            return description.Concat(new[] { flags }).Concat(CompDetect).Concat(compDepth.Take(3)).Concat(CompRelease)
                              .Concat(CompRate).Concat(CompInactive).Concat(CompCount).Concat(HandPos)
                              .Concat(VentDetect).Concat(ventVolume).Concat(VentRate).Concat(new byte[2])
                              .Concat(VentCount).Concat(VentInactiveTime).Concat(new byte[3]).ToArray();
        }

        public static byte[] Bytes(Action<BinaryWriter> write)
        {
            // BinaryWriter writes little-endian, and ToArray returns everything written, whatever
            // the stream position.
            MemoryStream stream = new MemoryStream();
            write(new BinaryWriter(stream));
            return stream.ToArray();
        }

        /// <summary>
        /// With params, a call can give no bytes for an empty value, a single byte, or a whole
        /// array.
        /// </summary>
        private GattCharacteristic Characteristic(string uuid, params byte[] value)
        {
            GattCharacteristic characteristic = new GattCharacteristic(new Guid(uuid), value);
            // Each characteristic built here records its writes, tagged with the UUID string
            // passed in. WritesTo matches against that string.
            characteristic.ValueWritten += (c, written) =>
            {
                lock (m_Writes)
                {
                    m_Writes.Add(Tuple.Create(uuid, written));
                }
            };
            return characteristic;
        }

        private void AddService(string uuid, params GattCharacteristic[] characteristics)
        {
            m_Services.Add(new GattDeviceService(new Guid(uuid), characteristics));
        }
    }
}
