/*
 * Collects the GATT service and characteristic UUIDs the proxy uses to address a BLE device, as
 * plain strings grouped into one nested static class per service. Vendor entries share the suffix
 * d746-4092-84e7-dad34863fe4a and differ only in the first group. A service's characteristics
 * mostly take numbers just above the service's own, so service 000001b0 is followed by 000001b1
 * and 000001b2. Standard entries use the Bluetooth base UUID 0000xxxx-0000-1000-8000-00805f9b34fb
 * with a 16-bit assigned number in xxxx. The values are lowercase strings, so matching them
 * against a GUID formatted elsewhere needs a case-insensitive compare or parsing both sides with
 * Guid.Parse.
 */
namespace BLEProxyServer
{
    /// <summary>
    /// BLEServiceConstants : for BLE device Services
    /// </summary>
    public static class BLEServiceConstants
    {
        /// <summary>
        /// Service UUIDs. The nested classes that follow hold the characteristic UUIDs for each of
        /// these services, in the same order as the services are listed here.
        /// </summary>
        public static class BLEDeviceServices
        {
            /// <summary>
            /// Authentication service 000001b0; its two characteristics in
            /// BLEAuthServiceCharacteristics are 000001b1 and 000001b2.
            /// </summary>
            public static string ZalrevelAuthenticationService = "000001b0-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelQCPRSessionService    = "00000126-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelCompressionService    = "00000026-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelVentilationService    = "00500050-d746-4092-84e7-dad34863fe4a";
            /// <summary>
            /// Standard service written in base UUID form, with 180f in the 16-bit slot; its level
            /// characteristic 2a19 is defined further below.
            /// </summary>
            public static string StandardBatteryService       = "0000180f-0000-1000-8000-00805f9b34fb";
            /// <summary>
            /// The guidelines service is 00000231, while its characteristics run from 00000232 to
            /// 00000247 and then from 00000250 to 00000254, so the second group does not directly
            /// follow the service number.
            /// </summary>
            public static string ZalrevelQCPRGuidelinesService = "00000231-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelUsageDataService      = "00001060-d746-4092-84e7-dad34863fe4a";
            public static string StandardDeviceInfoService    = "0000180a-0000-1000-8000-00805f9b34fb";
            /// <summary>
            /// Unlike the other vendor services, this one is written with the standard base UUID
            /// suffix, as is its single characteristic 000001e1 at the end of the file, so lookups
            /// must use the full string exactly as written here.
            /// </summary>
            public static string ZalrevelDeviceService         = "000001e0-0000-1000-8000-00805f9b34fb";
        }
        /// <summary>
        /// class representing characteristics for ZalrevelAuthenticationService
        /// </summary>
        public static class BLEAuthServiceCharacteristics
        {
            public static string ZalrevelAuthenticationAttr   = "000001b1-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelAuthenticationStatus = "000001b2-d746-4092-84e7-dad34863fe4a";
        }
        /// <summary>
        /// class representing characteristics for ZalrevelQCPRSessionService
        /// </summary>
        public static class BLEQCPRSessionServiceCharacteristics
        {
            /// <summary>
            /// Characteristics of session service 00000126: the control entry at 00000127,
            /// configuration and scoring entries from 0000012a to 00000131, then statistics in two
            /// separate ranges below.
            /// </summary>
            public static string ZalrevelQCPRSessionControlAttr     = "00000127-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelQCPREpisodeDuration         = "0000012a-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelQCPRCPRProtocol             = "0000012b-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelQCPRCPRInactivityConfig     = "0000012c-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelQCPRCPRInactivityControl    = "0000012d-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelQCPRFeedbackControl         = "0000012e-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelQCPRScoringMode             = "0000012f-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelQCPRAvgScoringMode          = "00000130-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelQCPRScoring                 = "00000131-d746-4092-84e7-dad34863fe4a";
            /// <summary>
            /// Compression statistics occupy 00000151 to 00000154.
            /// </summary>
            public static string ZalrevelQCPRGeneralCompressionStatistics   = "00000151-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelQCPRGeneralHandPosStatistics       = "00000152-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelQCPRCompressionDepthStatistics     = "00000153-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelQCPRCompressionRateStatistics      = "00000154-d746-4092-84e7-dad34863fe4a";
            /// <summary>
            /// Ventilation statistics start again at 00000200 and run to 00000202, a range separate
            /// from the compression statistics above.
            /// </summary>
            public static string ZalrevelQCPRGeneralVentilationStatistics   = "00000200-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelQCPRVentilationVolumeStatistics    = "00000201-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelQCPRVentilationRateStatistics      = "00000202-d746-4092-84e7-dad34863fe4a";
        }
        /// <summary>
        /// class representing characteristics for ZalrevelCompressionService
        /// </summary>
        public static class BLECompressionServiceCharacteristics
        {
            /// <summary>
            /// Characteristics of compression service 00000026; the numbers jump from 00000028 to
            /// 00000030, leaving 00000029 to 0000002f unused here.
            /// </summary>
            public static string ZalrevelCompressionWave            = "00000027-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelCompressionCompleteEvent   = "00000028-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelCompressionInactivityTime  = "00000030-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelCompressionInactivityStartEvent = "00000031-d746-4092-84e7-dad34863fe4a";
        }
        /// <summary>
        /// class representing characteristics for ZalrevelVentilationService 5ml/1ml
        /// </summary>
        public static class BLEVentilationServiceCharacteristics
        {
            /// <summary>
            /// Characteristics of ventilation service 00500050 come in 5ml and 1ml variants of the
            /// wave and complete-event entries. The 5ml ones sit at 00500051 and 00500054, and the
            /// 1ml ones at 00500059 and 0050005a.
            /// </summary>
            public static string ZalrevelVentilationWave_5ml        = "00500051-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelVentilationWave_1ml        = "00500059-d746-4092-84e7-dad34863fe4a";
            /// <summary>
            /// The inactivity time entry has no 5ml or 1ml variant.
            /// </summary>
            public static string ZalrevelVentilationInactivityTime  = "00500053-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelVentilationCompleteEvent_5ml = "00500054-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelVentilationCompleteEvent_1ml = "0050005a-d746-4092-84e7-dad34863fe4a";
        }
        /// <summary>
        /// class representing characteristics for standard battery service
        /// </summary>
        public static class BLEBatteryServiceCharacteristics
        {
            /// <summary>
            /// Battery level in standard base UUID form, belonging to StandardBatteryService.
            /// </summary>
            public static string StandardBatteryLevel                = "00002a19-0000-1000-8000-00805f9b34fb";
        }
        /// <summary>
        /// class representing characteristics for ZalrevelQCPRGuidelinesService
        /// </summary>
        public static class BLEQCPRGuidelineServiceCharacteristics
        {
            /// <summary>
            /// Description, status, available, enum and activation entries, at 00000250 to
            /// 00000254.
            /// </summary>
            public static string ZalrevelQCPRGuidelinesDescription    = "00000250-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelQCPRGuidelinesStatus         = "00000251-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelQCPRGuidelinesAvailable      = "00000252-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelQCPRGuidelinesEnum           = "00000253-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelQCPRGuidelinesActivation     = "00000254-d746-4092-84e7-dad34863fe4a";
            /// <summary>
            /// Compression guideline entries, from 00000232 to 00000239.
            /// </summary>
            public static string ZalrevelQCPRGuidelinesCompDetect     = "00000232-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelQCPRGuidelinesCompDepth      = "00000233-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelQCPRGuidelinesCompRelease    = "00000234-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelQCPRGuidelinesCompRate       = "00000235-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelQCPRGuidelinesCompInactive   = "00000236-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelQCPRGuidelinesCompCount      = "00000237-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelQCPRGuidelinesHandPos        = "00000238-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelQCPRGuidelinesCompCycles     = "00000239-d746-4092-84e7-dad34863fe4a";
            /// <summary>
            /// Ventilation guideline entries run from 00000240 to 00000247. Because these are hex
            /// digits, 0000023a to 0000023f lie between the two groups and are not used here.
            /// </summary>
            public static string ZalrevelQCPRGuidelinesVentDetect     = "00000240-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelQCPRGuidelinesVentVolume     = "00000241-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelQCPRGuidelinesVentRate       = "00000242-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelQCPRGuidelinesVentInflaTime  = "00000243-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelQCPRGuidelinesVentCount      = "00000244-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelQCPRGuidelinesVentCycles     = "00000245-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelQCPRGuidelinesVentInactiveTime = "00000246-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelQCPRGuidelinesPreVentilation = "00000247-d746-4092-84e7-dad34863fe4a";
        }
        /// <summary>
        /// class representing characteristics for ZalrevelUsageDataService
        /// </summary>
        public static class BLEUsageDataServiceCharacteristics
        {
            /// <summary>
            /// Characteristics of usage data service 00001060 run upward from 00001061; 00001067
            /// has no entry between the battery alarms and skillguide entries.
            /// </summary>
            public static string ZalrevelUsageCPRStatistics            = "00001061-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelUsageHandPosStatistics        = "00001062-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelUsageRuntimeStatistics        = "00001063-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelUsageDisposableBatteryStatistics = "00001064-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelRechargeableBatteryStatistics  = "00001065-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelUsageBatteryAlarmsStatistics   = "00001066-d746-4092-84e7-dad34863fe4a";
            public static string ZalrevelUsageSkillguideStatistics      = "00001068-d746-4092-84e7-dad34863fe4a";
        }
        /// <summary>
        /// class representing characteristics for StandardDeviceInfoService
        /// </summary>
        public static class BLEStandardServiceCharacteristics
        {
            /// <summary>
            /// Device information entries are standard base UUIDs listed out of numeric order. For
            /// example, manufacturer name 2a29 comes first, ahead of model number 2a24 and serial
            /// number 2a25.
            /// </summary>
            public static string StandardDeviceManufacturerName = "00002a29-0000-1000-8000-00805f9b34fb";
            public static string StandardDeviceModelNumber      = "00002a24-0000-1000-8000-00805f9b34fb";
            public static string StandardDeviceSerialNumber     = "00002a25-0000-1000-8000-00805f9b34fb";
            public static string StandardDeviceHardwareRevision = "00002a27-0000-1000-8000-00805f9b34fb";
            public static string StandardDeviceFirmwareRev      = "00002a26-0000-1000-8000-00805f9b34fb";
            public static string StandardDeviceSoftwareRevision = "00002a28-0000-1000-8000-00805f9b34fb";
            public static string StandardDeviceSystemID         = "00002a23-0000-1000-8000-00805f9b34fb";
            public static string StandardDeviceIEEERegulations   = "00002a2a-0000-1000-8000-00805f9b34fb";
            /// <summary>
            /// PnP ID at 2a50 lies outside the 2a23 to 2a2a range of the other entries in this
            /// class.
            /// </summary>
            public static string StandardDevicePnPID             = "00002a50-0000-1000-8000-00805f9b34fb";
        }
        /// <summary>
        /// class representing characteristics for ZalrevelDeviceService
        /// </summary>
        public static class ZalrevelDeviceServiceCharacteristics
        {
            /// <summary>
            /// Single characteristic of ZalrevelDeviceService: 000001e1 with the standard base
            /// suffix, one above the service's 000001e0.
            /// </summary>
            public static string ZalrevelDeviceName = "000001e1-0000-1000-8000-00805f9b34fb";
        }
    }// BLEServiceConstants
}// end name space
