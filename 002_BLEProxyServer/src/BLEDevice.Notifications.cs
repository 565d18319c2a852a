using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Reflection;
using System.Linq;
using log4net;
using ProxyWrapper;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

#if GATT_CONNECTION
namespace BLEProxyServer.GuidelineServiceData
{
    #region Enumerations and Structures
    /// <summary>
    /// Each struct in this region holds the last known values of one guideline group and matches
    /// one COMP_* or VENT_* data type and one GATT write. Depth values are doubles, so they are
    /// compared exactly when checking for changes.
    /// </summary>
    struct GuidelineCompressionDepth
    {
        public double m_DepthLowerLimit;
        public double m_DepthUpperLimit;
        public double m_ScorePenalty;
    }

    struct GuidelineCompressionRelease
    {
        public double m_AcceptedReleaseDepth;
    }

    struct GuidelineCompressionRate
    {
        public uint m_CompRateLowerLimit;
        public uint m_CompRateUpperLimit;
    }

    struct GuidelineCompressionInactivity
    {
        public uint m_FlowTimeSingleRescuer;
        public uint m_FlowTimeTwoRescuer;
        public uint m_FlowTimeCompOnly;
        public uint m_FBLevel0Timeout;
        public uint m_FBLevel1Timeout;
        public uint m_FBLevel2Timeout;
        public uint m_FBLevel3Timeout;
    }

    struct GuidelineCompressionCount
    {
        public uint m_CompNumSingleRescuer;
        public uint m_CompNumTwoRescuer;
        public uint m_PerCycleComp;
    }

    struct GuidelineCompressionHandPos
    {
        public uint m_ScoreOnHandPos;
    }

    struct GuidelineVentVolume
    {
        public uint m_VentVolLowerLimit;
        public uint m_VentVolUpperLimit;
    }

    struct GuidelineVentRate
    {
        public uint m_VentVolRateLowerLimit;
        public uint m_VentVolRateUpperLimit;
    }

    struct GuidelineVentCount
    {
        public uint m_VentNumSingleRescuer;
        public uint m_VentNumTwoRescuer;
        public uint m_VentNumOnly;
    }

    struct GuidelineVentInactivity
    {
        public uint m_VentFBLevel3Timeout;
    }

    #endregion
}
#endif

namespace BLEProxyServer
{
    /// <summary>
    /// Bit flags of the guideline flags byte. Bits 0 to 3 carry no flag, and the values are 0x10,
    /// 0x20, 0x40 and 0x80, which all fit in one byte and can be masked against it.
    /// </summary>
    enum GuidelineFlags
    {
        // Bit 0 to Bit 3 Reserved

        GUIDELINE_STATUS_READY = (1 << 4),                 // Ready to acquire guidelines
        GUIDELINE_STATUS_UPDATING = (1 << 5),                // Advertising Guidelines
        CPR_SESSION_CONFIRM_REQ = (1 << 6),                // CPR session confirmation required
        CRESENT_BLE_EVENT_INITIALIZE = (1 << 7),            // BLE stack is initializated
    }

    partial class BLEDevice : IDisposable
    {
        #region Private Members
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        // Static dictionary variable
        private static Dictionary<string, bool> m_ConnectedManikinDict = new Dictionary<string, bool>();
        /// <summary>
        /// Working copy that the connection status handler edits before assigning it to
        /// ConnectedManikinStaticDict.
        /// </summary>
        private static Dictionary<string, bool> m_CopyOfConnectedManikinDict = new Dictionary<string, bool>();

        /// <summary>
        /// Public and static, so every BLEDevice and any outside reader must take this same lock
        /// around ConnectedManikinStaticDict.
        /// </summary>
        public static object m_ConnectedDictLock = new object();

        /// <summary>
        /// Shared by every instance: one manikin disconnecting sets it for all.
        /// </summary>
        public static bool m_TCPDisconnectDetected = false;

        #endregion
        #region Implementation

        #region Save_Previous_Guideline_Data

        /// <summary>
        /// Copies one guideline group from guidelineCompObj into its matching snapshot, which
        /// WriteChangedGuidelines compares against to detect changes. A null object or a type with no
        /// case leaves every snapshot untouched.
        /// </summary>
        private void SavePreviousGuidelineCompressionData(QCPRGuideLineCompression guidelineCompObj, Utility.GuidelineCompDataType compType)
        {
            if (null != guidelineCompObj)
            {
                switch (compType)
                {
                    case Utility.GuidelineCompDataType.COMP_DEPTH:
                        {
                            m_PrevGuidelineCompDepthData.m_DepthLowerLimit = guidelineCompObj.m_QcprGuidelineCompression_Depth_Lower_Limit;
                            m_PrevGuidelineCompDepthData.m_DepthUpperLimit = guidelineCompObj.m_QcprGuidelineCompression_Depth_Upper_Limit;
                            m_PrevGuidelineCompDepthData.m_ScorePenalty = guidelineCompObj.m_QcprGuidelineCompression_Score_Penalty;
                        }
                        break;
                    case Utility.GuidelineCompDataType.COMP_RELEASE:
                        {
                            m_PrevGuidelineCompReleaseData.m_AcceptedReleaseDepth = guidelineCompObj.m_QcprGuidelineCompression_Accepted_Release_Depth;
                        }
                        break;
                    case Utility.GuidelineCompDataType.COMP_RATE:
                        {
                            m_PrevGuidelineCompRateData.m_CompRateLowerLimit = guidelineCompObj.m_QcprGuidelineCompression_Rate_LowerLimit;
                            m_PrevGuidelineCompRateData.m_CompRateUpperLimit = guidelineCompObj.m_QcprGuidelineCompression_Rate_UpperLimit;
                        }
                        break;
                    case Utility.GuidelineCompDataType.COMP_INACTIVITY:
                        {
                            m_PrevGuidelineCompInactivityData.m_FlowTimeSingleRescuer = guidelineCompObj.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Single_Rescuer;
                            m_PrevGuidelineCompInactivityData.m_FlowTimeTwoRescuer = guidelineCompObj.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Two_Rescuer;
                            m_PrevGuidelineCompInactivityData.m_FlowTimeCompOnly = guidelineCompObj.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Compression_Only;
                            m_PrevGuidelineCompInactivityData.m_FBLevel0Timeout = guidelineCompObj.m_QcprGuidelineCompression_FB_Level_0_Timeout_Warning;
                            m_PrevGuidelineCompInactivityData.m_FBLevel1Timeout = guidelineCompObj.m_QcprGuidelineCompression_FB_Level_1_Timeout_Minor_Alert;
                            m_PrevGuidelineCompInactivityData.m_FBLevel2Timeout = guidelineCompObj.m_QcprGuidelineCompression_FB_Level_2_Timeout_Moderate_Alert;
                            m_PrevGuidelineCompInactivityData.m_FBLevel3Timeout = guidelineCompObj.m_QcprGuidelineCompression_FB_Level_3_Timeout_High_Alert;
                        }
                        break;
                    case Utility.GuidelineCompDataType.COMP_COUNT:
                        {
                            m_PrevGuidelineCompCountData.m_CompNumSingleRescuer = guidelineCompObj.m_QcprGuidelineCompressionNumber_Per_Cycle_Single_Rescuer;
                            m_PrevGuidelineCompCountData.m_CompNumTwoRescuer = guidelineCompObj.m_QcprGuidelineCompressionNumber_Per_Cycle_Two_Rescuer;
                            m_PrevGuidelineCompCountData.m_PerCycleComp = guidelineCompObj.m_QcprGuidelineCompressionNumber_Per_Cycle_Compressions_Only;
                        }
                        break;
                    case Utility.GuidelineCompDataType.COMP_HANDPOS:
                        {
                            m_PrevGuidelineCompHandPosData.m_ScoreOnHandPos = guidelineCompObj.m_QcprGuidelineCompression_Score_On_HandPos;
                        }
                        break;
                    default:
                        break;
                }
            }
            return;
        }

        /// <summary>
        /// Ventilation counterpart of SavePreviousGuidelineCompressionData. A null object or an
        /// unlisted type changes nothing.
        /// </summary>
        private void SavePreviousGuidelineVentilationData(QCPRGuideLineVentilation guidelineVentObj, Utility.GuidelineVentDataType ventType)
        {
            if (null != guidelineVentObj)
            {
                switch (ventType)
                {
                    case Utility.GuidelineVentDataType.VENT_VOLUME:
                        {
                            m_PrevGuidelineVentVolData.m_VentVolLowerLimit = guidelineVentObj.m_QcprGuidelineVentilation_Volume_Lower_Limit;
                            m_PrevGuidelineVentVolData.m_VentVolUpperLimit = guidelineVentObj.m_QcprGuidelineVentilation_Volume_Upper_Limit;
                        }
                        break;
                    case Utility.GuidelineVentDataType.VENT_RATE:
                        {
                            m_PrevGuidelineVentRateData.m_VentVolRateLowerLimit = guidelineVentObj.m_QcprGuidelineVentilation_Only_Lower_Limit;
                            m_PrevGuidelineVentRateData.m_VentVolRateUpperLimit = guidelineVentObj.m_QcprGuidelineVentilation_Only_Upper_Limit;
                        }
                        break;
                    case Utility.GuidelineVentDataType.VENT_COUNT:
                        {
                            m_PrevGuidelineVentCountData.m_VentNumSingleRescuer = guidelineVentObj.m_QcprGuidelineVentilation_Num_Ventilation_Per_Cycle_Single_Rescuer;
                            m_PrevGuidelineVentCountData.m_VentNumTwoRescuer = guidelineVentObj.m_QcprGuidelineVentilation_Num_Ventilation_Per_Cycle_Two_Rescuer;
                            m_PrevGuidelineVentCountData.m_VentNumOnly = guidelineVentObj.m_QcprGuidelineVentilation_Num_Min_Ventilation_Ventilations_Only;
                        }
                        break;
                    case Utility.GuidelineVentDataType.VENT_INACTIVITY:
                        {
                            m_PrevGuidelineVentInactivityData.m_VentFBLevel3Timeout = guidelineVentObj.m_QcprGuidelineVentilation_FB_Level_3_Timeout_High_Alert;
                        }
                        break;
                    default:
                        break;
                }
            }
            return;
        }

        #endregion

        #region Write_Changed_Guidelines

#if GATT_CONNECTION
        /// <summary>
        /// Reads the current compression and ventilation guidelines through GattConnection and
        /// writes back only the groups whose values differ from the last snapshot, one GATT write
        /// per group. Returns false only when an exception is thrown; a null read for one side is
        /// logged and the other side is still processed.
        /// </summary>
        private async Task<bool> WriteChangedGuidelines()
        {
            try
            {
                GattCommunicationStatus gattWriteCommStatus;
                QCPRGuideLineCompression guidelineCompObj = await ReadQCPRGuidelineCompressionCharacteristics();

                if (null == guidelineCompObj)
                {
                    log.Error("BLEDevice WriteChangedGuidelines guidelinecompObj is null");
                }
                else
                {
                    // Doubles are compared exactly, so any change in depth limits or score
                    // penalty, however small, triggers a rewrite of the whole depth group.
                    if (m_PrevGuidelineCompDepthData.m_DepthLowerLimit != guidelineCompObj.m_QcprGuidelineCompression_Depth_Lower_Limit ||
                        m_PrevGuidelineCompDepthData.m_DepthUpperLimit != guidelineCompObj.m_QcprGuidelineCompression_Depth_Upper_Limit ||
                        m_PrevGuidelineCompDepthData.m_ScorePenalty != guidelineCompObj.m_QcprGuidelineCompression_Score_Penalty)
                    {
                        // write depth values
                        gattWriteCommStatus = await GattConnection.WriteGuidelineCompressionCharacteristics(guidelineCompObj, Utility.GuidelineCompDataType.COMP_DEPTH);
                    }
                    
                    if (m_PrevGuidelineCompReleaseData.m_AcceptedReleaseDepth != guidelineCompObj.m_QcprGuidelineCompression_Accepted_Release_Depth)
                    {
                        // write release value
                        gattWriteCommStatus = await GattConnection.WriteGuidelineCompressionCharacteristics(guidelineCompObj, Utility.GuidelineCompDataType.COMP_RELEASE);
                    }

                    if (m_PrevGuidelineCompRateData.m_CompRateLowerLimit != guidelineCompObj.m_QcprGuidelineCompression_Rate_LowerLimit ||
                        m_PrevGuidelineCompRateData.m_CompRateUpperLimit != guidelineCompObj.m_QcprGuidelineCompression_Rate_UpperLimit)
                    {
                        // write rate values
                        gattWriteCommStatus = await GattConnection.WriteGuidelineCompressionCharacteristics(guidelineCompObj, Utility.GuidelineCompDataType.COMP_RATE);
                    }

                    if (m_PrevGuidelineCompInactivityData.m_FlowTimeSingleRescuer != guidelineCompObj.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Single_Rescuer || 
                            m_PrevGuidelineCompInactivityData.m_FlowTimeTwoRescuer != guidelineCompObj.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Two_Rescuer ||
                            m_PrevGuidelineCompInactivityData.m_FlowTimeCompOnly != guidelineCompObj.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Compression_Only ||
                            m_PrevGuidelineCompInactivityData.m_FBLevel0Timeout != guidelineCompObj.m_QcprGuidelineCompression_FB_Level_0_Timeout_Warning ||
                            m_PrevGuidelineCompInactivityData.m_FBLevel1Timeout != guidelineCompObj.m_QcprGuidelineCompression_FB_Level_1_Timeout_Minor_Alert ||
                            m_PrevGuidelineCompInactivityData.m_FBLevel2Timeout != guidelineCompObj.m_QcprGuidelineCompression_FB_Level_2_Timeout_Moderate_Alert ||
                            m_PrevGuidelineCompInactivityData.m_FBLevel3Timeout != guidelineCompObj.m_QcprGuidelineCompression_FB_Level_3_Timeout_High_Alert)
                    {
                        // write inactivity values
                        gattWriteCommStatus = await GattConnection.WriteGuidelineCompressionCharacteristics(guidelineCompObj, Utility.GuidelineCompDataType.COMP_INACTIVITY);
                    }

                    if (m_PrevGuidelineCompCountData.m_CompNumSingleRescuer != guidelineCompObj.m_QcprGuidelineCompressionNumber_Per_Cycle_Single_Rescuer ||
                            m_PrevGuidelineCompCountData.m_CompNumTwoRescuer != guidelineCompObj.m_QcprGuidelineCompressionNumber_Per_Cycle_Two_Rescuer || 
                            m_PrevGuidelineCompCountData.m_PerCycleComp != guidelineCompObj.m_QcprGuidelineCompressionNumber_Per_Cycle_Compressions_Only)
                    {
                        // write count values
                        gattWriteCommStatus = await GattConnection.WriteGuidelineCompressionCharacteristics(guidelineCompObj, Utility.GuidelineCompDataType.COMP_COUNT);
                    }

                    if (m_PrevGuidelineCompHandPosData.m_ScoreOnHandPos != guidelineCompObj.m_QcprGuidelineCompression_Score_On_HandPos)
                    {
                        // write handpos values
                        gattWriteCommStatus = await GattConnection.WriteGuidelineCompressionCharacteristics(guidelineCompObj, Utility.GuidelineCompDataType.COMP_HANDPOS);
                    }

                    // The snapshot is refreshed for every group after the writes, so the next call
                    // compares against the values just read and only later edits cause writes.
                    SavePreviousGuidelineCompressionData(guidelineCompObj, Utility.GuidelineCompDataType.COMP_DEPTH);
                    SavePreviousGuidelineCompressionData(guidelineCompObj, Utility.GuidelineCompDataType.COMP_RELEASE);
                    SavePreviousGuidelineCompressionData(guidelineCompObj, Utility.GuidelineCompDataType.COMP_RATE);
                    SavePreviousGuidelineCompressionData(guidelineCompObj, Utility.GuidelineCompDataType.COMP_INACTIVITY);
                    SavePreviousGuidelineCompressionData(guidelineCompObj, Utility.GuidelineCompDataType.COMP_COUNT);
                    SavePreviousGuidelineCompressionData(guidelineCompObj, Utility.GuidelineCompDataType.COMP_HANDPOS);

                }

                // The ventilation side runs even when the compression read returned null, so a
                // failure on one side never blocks the other.
                QCPRGuideLineVentilation guidelineVentObj = await ReadQCPRGuidelineVentilationCharacteristics();
                if (null == guidelineVentObj)
                {
                    log.Error("BLEDevice WriteChangedGuidelines guidelineVentObj is null");
                }
                else
                {
                    // Each ventilation group is written independently. A change in the lower or
                    // upper volume limit rewrites both limits together.
                    if (m_PrevGuidelineVentVolData.m_VentVolLowerLimit != guidelineVentObj.m_QcprGuidelineVentilation_Volume_Lower_Limit ||
                        m_PrevGuidelineVentVolData.m_VentVolUpperLimit != guidelineVentObj.m_QcprGuidelineVentilation_Volume_Upper_Limit)
                    {
                        // write vent volume
                        gattWriteCommStatus = await GattConnection.WriteGuidelineVentilationCharacteristics(guidelineVentObj, Utility.GuidelineVentDataType.VENT_VOLUME);
                    }

                    if (m_PrevGuidelineVentRateData.m_VentVolRateLowerLimit != guidelineVentObj.m_QcprGuidelineVentilation_Only_Lower_Limit ||
                        m_PrevGuidelineVentRateData.m_VentVolRateUpperLimit != guidelineVentObj.m_QcprGuidelineVentilation_Only_Upper_Limit)
                    {
                        // write vent rate
                        gattWriteCommStatus = await GattConnection.WriteGuidelineVentilationCharacteristics(guidelineVentObj, Utility.GuidelineVentDataType.VENT_RATE);
                    }

                    if (m_PrevGuidelineVentCountData.m_VentNumSingleRescuer != guidelineVentObj.m_QcprGuidelineVentilation_Num_Ventilation_Per_Cycle_Single_Rescuer ||
                            m_PrevGuidelineVentCountData.m_VentNumTwoRescuer != guidelineVentObj.m_QcprGuidelineVentilation_Num_Ventilation_Per_Cycle_Two_Rescuer ||
                            m_PrevGuidelineVentCountData.m_VentNumOnly != guidelineVentObj.m_QcprGuidelineVentilation_Num_Min_Ventilation_Ventilations_Only)
                    {
                        // write vent count
                        gattWriteCommStatus = await GattConnection.WriteGuidelineVentilationCharacteristics(guidelineVentObj, Utility.GuidelineVentDataType.VENT_COUNT);
                    }

                    if (m_PrevGuidelineVentInactivityData.m_VentFBLevel3Timeout != guidelineVentObj.m_QcprGuidelineVentilation_FB_Level_3_Timeout_High_Alert)
                    {
                        // write vent inactivity
                        gattWriteCommStatus = await GattConnection.WriteGuidelineVentilationCharacteristics(guidelineVentObj, Utility.GuidelineVentDataType.VENT_INACTIVITY);
                    }

                    // As on the compression side, all ventilation groups are re-snapshotted after
                    // the writes.
                    SavePreviousGuidelineVentilationData(guidelineVentObj, Utility.GuidelineVentDataType.VENT_VOLUME);
                    SavePreviousGuidelineVentilationData(guidelineVentObj, Utility.GuidelineVentDataType.VENT_RATE);
                    SavePreviousGuidelineVentilationData(guidelineVentObj, Utility.GuidelineVentDataType.VENT_COUNT);
                    SavePreviousGuidelineVentilationData(guidelineVentObj, Utility.GuidelineVentDataType.VENT_INACTIVITY);
                    
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Exception Occured in WriteChangedGuidelines, Exception Details {0} ", ex.Message.ToString()));
                return false;
            }
            return true;
        }
#endif

        #endregion
        #region Request_Response_To_Client
        /// <summary>
        /// Reads the standard information and forwards it to the client with the manikin type.
        /// Fields that could not be read go out as zero.
        /// </summary>
        private async void GetFirmwareDetails()
        {
            try
            {
                StandardInfoServiceStructure standardInfoObj = await ReadStandardInformationData();
                if (null != standardInfoObj)
                {
                    m_ProxyWrapper.SendFirmwareData(standardInfoObj, m_ManikinType);
                }
                else
                {
                    log.Error("BLEDevice GetFirmwareDetails standardInfoObj is null");
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Exception Occured in GetFirmwareDetails, Exception Details {0} ", ex.Message.ToString()));
            }
        }

        /// <summary>
        /// Sends the last stored battery level under m_BatteryEventLock. Before any notification
        /// arrives this is whatever m_BatteryLevel held initially.
        /// </summary>
        private void GetBatteryData()
        {
            try
            {
                lock(m_BatteryEventLock)
                {
                    m_ProxyWrapper.SendBatteryLevel(m_BatteryLevel);
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Exception Occured in GetBatteryData, Exception Details {0} ", ex.Message.ToString()));
            }
        }
        #endregion
        #region Session_Start_Stop_Management
#if GATT_CONNECTION
        /// <summary>
        /// Runs the connection sequence: discover and validate every service, authenticate, tell
        /// the client the manikin is connected and send its details, then read the session
        /// characteristic. Returns the session status read from the manikin, NO_ERROR_RETURN_CODE
        /// when the read gives null, and DISCOVER_SERVICE_ERROR_RETURN_CODE when discovery fails or
        /// any step throws.
        /// </summary>
        private async Task<int> ReadSessionValue()
        {
            int p_SessionStatus = Utility.NO_ERROR_RETURN_CODE;
            bool bServiceAlreadyDiscovered = false;
            try
            {
                if (!bServiceAlreadyDiscovered)
                {
                    // verify that all characteristics are available in all the services
                    bool bAllServicesDiscovered = await ReadServiceCharacteristics();

                    if (!bAllServicesDiscovered)
                    {
                        return Utility.DISCOVER_SERVICE_ERROR_RETURN_CODE;
                    }
                    bServiceAlreadyDiscovered = true;

                    // Guideline status is marked ready only after every characteristic has been
                    // validated, overriding the value ReadServiceCharacteristics took from the
                    // flags byte.
                    m_GuidelineStatusReady = true;

                    // Authenticate the proxy and notify the Android Service
                    await WriteAuthenticationValues();
                }

                // The client is told the proxy is ready and the manikin is connected before the
                // session state is known, so the client sees the connection even when the session
                // cannot start.
                ProxyWrapper.ProxyWrapper.ProxyReady();

                log.Info("Send CardioPatch Status Connected");
                m_ProxyWrapper.SendCardioPatchStatus(1);
                m_ProxyWrapper.SendCpatchBLEAddress(m_ConnectedManikinName);
                // GetFirmwareDetails is async void and is not awaited, so its standard-information
                // reads run alongside the session read below.
                GetFirmwareDetails();
                GetBatteryData();

                // read the session value
                byte[] sessionStatus = await (GattConnection.ReadSessionValue());
                // The session characteristic must return at least four bytes. A shorter array
                // makes ToInt32 throw, which ends in the catch and returns the discovery error
                // code.
                if (null != sessionStatus)
                {
                    // The first four bytes are read as one integer in machine byte order, which on
                    // Windows is little-endian: bytes 01 00 00 00 give 1.
                    p_SessionStatus = BitConverter.ToInt32(sessionStatus, 0);

                    // Zero means no session is running yet. Any other value is only logged and
                    // returned to the caller, and no events are registered.
                    if (0 == p_SessionStatus)
                    {
                        // CPR_SESSION_CONFIRM_REQ is bit 6 of the flags byte. When it is clear,
                        // the proxy starts the session itself. When it is set, the start must come
                        // from the client, so only the sample events are registered here.
                        if (0 == (int)(m_guidelineFlags & (byte)GuidelineFlags.CPR_SESSION_CONFIRM_REQ))
                        {
                            // write session value
                            bool bSessionWriteStatus = await WriteSessionValue(Common.CPR_SESSION_START);
                            // Events are registered only when the start write and its read-back
                            // both succeeded, so a failed start leaves no handlers attached.
                            if (bSessionWriteStatus)
                            {
                                // Register for compression events to be thrown
                                RegisterCompressionEvents();

                                // Register for ventialation events to be thrown
                                RegisterVentilaltionEvents();

                                // Register for connection_status_changed_event callback
                                GattConnection.ManikinGattObj.ConnectionStatusChanged += Ble_ConnectionStatusChanged_Event;
                                // m_ConnectedManikinDict is static and shared by every BLEDevice,
                                // keyed by manikin name. The indexer adds the entry if it is not
                                // already there.
                                m_ConnectedManikinDict[m_ConnectedManikinName] = true;

                                // This is set last, after all handlers are attached, because
                                // CompressionWaveEvent drops every sample until this flag is true.
                                m_SessionStartWritten = true;
                            }
                        }
                        else
                        {
                            // register for callback and wait for session start to be issued from client
                            RegisterCompressionEvents();

                            // Register for ventialation events to be thrown
                            RegisterVentilaltionEvents();
                            log.Info(string.Format("ReadSessionValue sessionStatus {0}", p_SessionStatus));
                        }
                    }
                    else
                    {
                        // guideline acquisition is not possible as guideline update still in progress
                        log.Info(string.Format("ReadSessionValue sessionStatus {0}", p_SessionStatus));
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Exception Occured in ReadSessionValue, Exception Details {0} ", ex.Message.ToString()));
                return Utility.DISCOVER_SERVICE_ERROR_RETURN_CODE;
            }
            return p_SessionStatus;
        }
#endif

#if GATT_CONNECTION
        /// <summary>
        /// Writes the session value and reads the characteristic back. Success requires the write
        /// to succeed and the read-back to equal 1, after which any changed guidelines are written.
        /// A null read-back skips the guideline write and still returns true.
        /// </summary>
        private async Task<bool> WriteSessionValue(byte sessionValue)
        {
            int p_SessionStatus = Utility.NO_ERROR_RETURN_CODE;
            GattCommunicationStatus gattWriteCommStatus;

            try
            {
                gattWriteCommStatus = await GattConnection.WriteSessionValue(sessionValue);
                if (GattCommunicationStatus.Success == gattWriteCommStatus)
                {
                    log.Info("WriteSessionValue Successful");
                }
                else
                {
                    log.Error(string.Format("WriteSessionValue Failed with status {0}", gattWriteCommStatus));
                    return false;
                }

                // read the session value
                byte[] sessionStatus = await (GattConnection.ReadSessionValue());
                if (null != sessionStatus)
                {
                    p_SessionStatus = BitConverter.ToInt32(sessionStatus, 0);

                    // Guidelines are written only once the manikin reports the session value as 1.
                    // Any other value fails the start without touching guidelines.
                    if (1 == p_SessionStatus)
                    {
                        // download guidelines if any changes done
                        if (!await WriteChangedGuidelines())
                        {
                            return false;
                        }
                    }
                    else
                    {
                        log.Error(string.Format("WriteSessionValue Returning status {0}", p_SessionStatus));
                        return false;
                    }
                }
            }
            catch(Exception ex)
            {
                log.Error(string.Format("Exception Occured in WriteSessionValue p_SessionStatus {0}, Exception Details {1} ", p_SessionStatus, ex.Message.ToString()));
                return false;
            }
            return true;
        }
#endif
        #endregion
        #region Service_Characteristics_Validation

#if GATT_CONNECTION
        /// <summary>
        /// Reads every characteristic the session needs and validates the layout of each
        /// enumeration. Any null read, any enumeration field whose leading digit is out of place,
        /// or any exception returns false, and ReadSessionValue then stops with the discovery
        /// error.
        /// </summary>
        private async Task<bool> ReadServiceCharacteristics()
        {
            GattCommunicationStatus gattReadCommStatus;
            try
            {
                byte[] guidelineFlag = await (GattConnection.ReadGuidelineFlags());
                // A null flags read is not treated as a failure. The flags are then left as they
                // were and discovery continues.
                if (null != guidelineFlag)
                {
                    // The read value carries the flags in its first byte, whereas the status
                    // notification carries them in its second byte.
                    m_guidelineFlags = guidelineFlag[0];
                    // GUIDELINE_STATUS_READY is bit 4. This path only clears the ready flag;
                    // setting it happens in ReadSessionValue and in the status notification.
                    if (0 == (m_guidelineFlags & (byte)GuidelineFlags.GUIDELINE_STATUS_READY))
                    {
                        m_GuidelineStatusReady = false;
                    }
                }

                /* GUIDELINE STATUS CHARACTERISTICS */

                byte[] guidelineVersion = await (GattConnection.ReadGuidelineVersion());
                if (null == guidelineVersion)
                {
                    log.Error("BLEDevice ReadServiceCharacteristics GuidelineVersion is null");
                    return false;
                }

                byte[] guidelineEnumeration = await (GattConnection.ReadGuidelineEnumeration());
                if ( null == guidelineEnumeration)
                {
                    log.Error("BLEDevice ReadServiceCharacteristics GuidelineEnumeration is null");
                    return false;
                }

                long fieldValue;
                long exponentValue = 0;
                // exponentValue is reset by each inner for loop, so a count from one field never
                // carries into the next. Every field up to MAX_GUIDELINES is checked, and the
                // first mismatch returns false.
                for(int nIndex = 0; nIndex < (int)Utility.GuidelineFieldType.MAX_GUIDELINES; nIndex++)
                {
                    fieldValue = Utility.GetGuidelineField(guidelineEnumeration, nIndex);
                    long safeValue = fieldValue;
                    // Counts how many 4-bit shifts bring the field below 16, which gives the
                    // position of its leading non-zero hex digit. Example: 0x1234 shifts to 0x123,
                    // 0x12 and 0x1, so exponentValue is 3; a field of 0x0F needs no shift and
                    // gives 0, and so does a zero field, which then fails the test below.
                    for (exponentValue = 0; safeValue >= 16; ++exponentValue)
                    {
                        safeValue >>= 4;
                    }
                    // MAX_GUIDE_BYTES << 1 is the number of hex digits in MAX_GUIDE_BYTES bytes,
                    // so every field must have its leading hex digit exactly GUIDE_FIELD_SIZE
                    // digits below the top position. A single field whose leading digit sits
                    // anywhere else fails the whole discovery.
                    if(exponentValue != (Utility.MAX_GUIDE_BYTES << 1) - Utility.GUIDE_FIELD_SIZE)
                    {
                        log.Error("BLEDevice ReadServiceCharacteristics GuidelineEnumeration does not match the enumeration");
                        return false;
                    }
                }

                /* GUIDELINE COMPRESSION CHARACTERISTICS */

                byte[] guidelineCompressionEnumeration = await(GattConnection.ReadGuidelineCompressionCharacteristics(Utility.GuidelineCompDataType.COMP_ENUM));
                if (null == guidelineCompressionEnumeration)
                {
                    log.Error("BLEDevice ReadServiceCharacteristics GuidelineCompressionEnumeration is null");
                    return false;
                }

                for (int nIndex = 0; nIndex < (int)Utility.GuidelineCompressionFieldType.MAX_COMPGUIDE_FIELD; nIndex++)
                {
                    fieldValue = Utility.GetGuidelineField(guidelineCompressionEnumeration, nIndex);
                    long safeValue = fieldValue;
                    // Same leading-digit test as for the guideline enumeration, applied to each
                    // compression enumeration field.
                    for (exponentValue = 0; safeValue >= 16; ++exponentValue)
                    {
                        safeValue >>= 4;
                    }
                    if (exponentValue != (Utility.MAX_GUIDE_BYTES << 1) - Utility.GUIDE_FIELD_SIZE)
                    {
                        log.Error("BLEDevice ReadServiceCharacteristics GuidelineCompressionEnumeration does not match the enumeration");
                        return false;
                    }
                }

                // The compression guideline object is read only to prove that every compression
                // group can be read. The object itself is discarded.
                QCPRGuideLineCompression guidelineCompObj = await ReadQCPRGuidelineCompressionCharacteristics();
                if (null == guidelineCompObj)
                {
                    log.Error("BLEDevice ReadServiceCharacteristics guidelinecompObj is null");
                    return false;
                }

                /* GUIDELINE VENTILATION CHARACTERISTICS */

                byte[] guidelineVentilationEnumeration = await (GattConnection.ReadGuidelineVentilationCharacteristics(Utility.GuidelineVentDataType.VENT_ENUM));
                if (null == guidelineVentilationEnumeration)
                {
                    log.Error("BLEDevice ReadServiceCharacteristics GuidelineVentilationEnumeration is null");
                    return false;
                }

                for (int nIndex = 0; nIndex < (int)Utility.GuidelineVentilationFieldType.MAX_VENTGUIDE_FIELD; nIndex++)
                {
                    fieldValue = Utility.GetGuidelineField(guidelineVentilationEnumeration, nIndex);
                    long safeValue = fieldValue;
                    // Same leading-digit test, applied to each ventilation enumeration field.
                    for (exponentValue = 0; safeValue >= 16; ++exponentValue)
                    {
                        safeValue >>= 4;
                    }
                    if (exponentValue != (Utility.MAX_GUIDE_BYTES << 1) - Utility.GUIDE_FIELD_SIZE)
                    {
                        log.Error("BLEDevice ReadServiceCharacteristics Guidelineventilationenumeration does not match the enumeration");
                        return false;
                    }
                }

                // As with compression, this read only proves that every ventilation group is
                // readable.
                QCPRGuideLineVentilation guidelineVentObj = await ReadQCPRGuidelineVentilationCharacteristics();
                if (null == guidelineVentObj)
                {
                    log.Error("BLEDevice ReadServiceCharacteristics guidelineventObj is null");
                    return false;
                }

                /* GUIDELINE ENUMERATION CHARACTERISTICS */
                byte[] guidelineEnumerationForMissingData = await (GattConnection.ReadGuidelineEnumerationCharacteristics(Utility.GuidelineDataType.CPR_GUIDELINE_ENUM));
                if (null == guidelineEnumerationForMissingData)
                {
                    log.Error("BLEDevice ReadServiceCharacteristics guidelineEnumerationForMissingData is null");
                    return false;
                }

                // The enumeration read from the guideline enumeration service gets the same
                // leading-digit test, so all four enumerations share one layout rule.
                for (int nIndex = 0; nIndex < (int)Utility.GuidelineEnumerationType.MAX_GUIDELINES; nIndex++)
                {
                    fieldValue = Utility.GetGuidelineField(guidelineEnumerationForMissingData, nIndex);
                    long safeValue = fieldValue;
                    for (exponentValue = 0; safeValue >= 16; ++exponentValue)
                    {
                        safeValue >>= 4;
                    }
                    if (exponentValue != (Utility.MAX_GUIDE_BYTES << 1) - Utility.GUIDE_FIELD_SIZE)
                    {
                        log.Error("BLEDevice ReadServiceCharacteristics guidelineEnumerationForMissingData does not match the enumeration");
                        return false;
                    }
                }

                /* GUIDELINE DESCRIPTION CHARACTERISTICS */
                QCPRGuideLineDescriptionStructure guidelineDescriptionObj = await ReadQCPRGuidelineDescriptionCharacteristics();
                // Every description size and data characteristic must be readable, or discovery
                // fails.
                if (null == guidelineDescriptionObj)
                {
                    log.Error("BLEDevice ReadServiceCharacteristics guidelineDescriptionObj is null");
                    return false;
                }

                /* CARDIO PATCH SERVICE CHARACTERISTICS */
                byte[] ventilationSound = await (GattConnection.ReadVentilationSoundCharacteristics());
                // The sound and protocol characteristics are only checked for presence here; their
                // contents are not used.
                if (null == ventilationSound)
                {
                    log.Error("BLEDevice ReadServiceCharacteristics ventilationSound is null");
                    return false;
                }

                byte[] protocolBytes = await (GattConnection.ReadProtocolBytesCharacteristics());
                if (null == protocolBytes)
                {
                    log.Error("BLEDevice ReadServiceCharacteristics protocolBytes is null");
                    return false;
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Exception Occured in ReadServiceCharacteristics, Exception Details {0} ", ex.Message.ToString()));
                return false;
            }

            return true;
        }
#endif
        #endregion
        #region Write_Protocol_Commands
#if GATT_CONNECTION
        /// <summary>
        /// Fire-and-forget write of one protocol byte. The GATT status is not checked, and
        /// exceptions are only logged.
        /// </summary>
        private async void WriteQCPRProtocolValue(byte value)
        {
            try
            {
                GattCommunicationStatus gattWriteCommStatus = await GattConnection.WriteProtocolBytesCharacteristics(value);
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Exception Occured in WriteQCPRProtocolValue, Exception Details {0} ", ex.Message.ToString()));
                return;
            }
        }
#endif
        #endregion
        #region Write_Authentication_Values

#if GATT_CONNECTION
        /// <summary>
        /// Writes the fixed authentication byte. Returns false on a non-success status or an
        /// exception.
        /// </summary>
        private async Task<bool> WriteAuthenticationValues()
        {
            GattCommunicationStatus gattWriteCommStatus;
            try
            {
                /* CARDIO PATCH SERVICE CHARACTERISTICS */
                gattWriteCommStatus = await GattConnection.WriteAuthenticationCharacteristics(0x80);
                if (GattCommunicationStatus.Success == gattWriteCommStatus)
                {
                    log.Info("WriteAuthenticationValues Successful");
                }
                else
                {
                    log.Error(string.Format("WriteAuthenticationValues AUTHENTICATION_BYTES Failed with status {0}", (int)gattWriteCommStatus));
                    return false;
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Exception Occured in WriteAuthenticationValues ex {0}", ex.Message.ToString()));
                return false;
            }
            return true;
        }
#endif
        #endregion

        #region Register_ConnectionStatusChanged_Event
        /// <summary>
        /// Keeps the shared connected-manikin dictionary in step with the BLE link. It is attached
        /// in ConnectToBleDevice, before the services are fetched.
        /// </summary>
        private void Ble_ConnectionStatusChanged_Event(Windows.Devices.Bluetooth.BluetoothLEDevice sender, Object args)
        {
            log.Info(string.Format("Ble_ConnectionStatusChanged_Event {0} is {1}", m_ConnectedManikinName, sender.ConnectionStatus.ToString()));
            try
            {
                if (sender.ConnectionStatus == Windows.Devices.Bluetooth.BluetoothConnectionStatus.Connected)
                {
                    // A repeated Connected notification adds nothing, so a manikin appears at most
                    // once in the copy dictionary. Each manikin's status events come on its own
                    // thread, so the check, the add and the publication are all done under
                    // m_ConnectedDictLock, and readers holding the same lock never see a
                    // half-done change.
                    lock (m_ConnectedDictLock)
                    {
                        if(!m_CopyOfConnectedManikinDict.ContainsKey(m_ConnectedManikinName))
                        {
                            m_CopyOfConnectedManikinDict.Add(m_ConnectedManikinName, true);
                            ConnectedManikinStaticDict = m_CopyOfConnectedManikinDict;
                        }
                    }
                }
                else
                {
                    // Any status other than Connected counts as a disconnect and raises the static
                    // m_TCPDisconnectDetected flag, which nothing in this class resets.
                    m_TCPDisconnectDetected  = true;
                    // The entry is marked false and a copy is published before the name is
                    // removed: the window reads the published dictionary later, on its
                    // dispatcher, and must still find the false entry to drop the name from its
                    // list. All of it is done under m_ConnectedDictLock.
                    lock (m_ConnectedDictLock)
                    {
                        m_CopyOfConnectedManikinDict[m_ConnectedManikinName] = false;
                        ConnectedManikinStaticDict = new Dictionary<string, bool>(m_CopyOfConnectedManikinDict);
                        m_CopyOfConnectedManikinDict.Remove(m_ConnectedManikinName);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Exception Occured in Ble_ConnectionStatusChanged_Event, Exception Details {0} ", ex.Message.ToString()));
            }
        }
        #endregion
        #region Register_Battery_And_HandPos_CallBack_Events

#if GATT_CONNECTION
        /// <summary>
        /// Battery notifications are enabled first, and the handler is attached only when that
        /// write succeeds. Exceptions are logged, and the caller is never told about a failure
        /// because the method is async void.
        /// </summary>
        private async void RegisterBatteryEvent()
        {
            try
            {
                GattCommunicationStatus gattWriteEventStatus = await GattConnection.EnableNotifyingCharacteristics(Utility.GattBLEManikin.BATTERY_CHARACTERISTIC);
                if (GattCommunicationStatus.Success == gattWriteEventStatus)
                {
                    Battery_Characteristic_ValueChanged_Event(GattConnection.BatteryCharacteristics, null);
                    GattConnection.BatteryCharacteristics.ValueChanged += Battery_Characteristic_ValueChanged_Event;
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Exception Occured in RegisterBatteryEvent, Exception Details {0} ", ex.Message.ToString()));
                return;
            }
        }
#endif

        /// <summary>
        /// Only the first byte of the notification is used as the battery level. An empty payload
        /// leaves the previous level in place.
        /// </summary>
        private void Battery_Characteristic_ValueChanged_Event(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            byte[] value = null;
            try
            {
                value = Utility.GetBytesfromBuffer(args.CharacteristicValue);
                if (null != value && value.Length > 0)
                {
                    m_BatteryLevel = Convert.ToUInt32(value.ElementAtOrDefault(0));
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Exception Occured in Battery_Characteristic_ValueChanged_Event, Exception Details {0} ", ex.Message.ToString()));
                return;
            }
        }
        #endregion

        #region Guidelines_and_Scores_Verification
#if GATT_CONNECTION
        /// <summary>
        /// Returns null on an exception, so callers must treat null as a failed read.
        /// </summary>
        private async Task<QCPRSessionStructure> ReadQCPRScores()
        {
            try
            {
                return await GattConnection.ReadQCPRScoresCharacteristics();
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Exception Occured in ReadQCPRScores, Exception Details {0} ", ex.Message.ToString()));
                return null;
            }
        }
#endif
        #endregion
        #region Handle_Service_Callbacks

        private void CompressionCompleteEvent(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            byte[] value = null;
            CompressionCompleteStructure compCompleteObj = null;
            try
            {
                value = Utility.GetBytesfromBuffer(args.CharacteristicValue);
                int valueLength = value.Length;

                // The notification layout is fixed at 12 bytes: start time in bytes 0-3, time to
                // peak in bytes 4-5, maximum depth in byte 6, time to stop in bytes 7-8, rate in
                // byte 9, incomplete-release flag in byte 10 and hand position in byte 11. Shorter
                // payloads are dropped.
                if (null != value && value.Length >= 12)
                {
                    compCompleteObj = new CompressionCompleteStructure();
                    compCompleteObj.m_StartTime = BitConverter.ToUInt32(value, 0);
                    compCompleteObj.m_TimeToPeak = BitConverter.ToUInt16(value, 4);
                    compCompleteObj.m_MaxCompDepth = value.ElementAtOrDefault(6);
                    compCompleteObj.m_TimeToStop = BitConverter.ToUInt16(value, 7);
                    compCompleteObj.m_CompRate = value.ElementAtOrDefault(9);
                    // Any non-zero byte counts as an incomplete release.
                    compCompleteObj.m_IncompleteRelease = Convert.ToBoolean(value.ElementAtOrDefault(10));
                    compCompleteObj.m_HandPos = value.ElementAtOrDefault(11);
                    // Only the hand position is forwarded to the client from here. The other
                    // fields are parsed into compCompleteObj but not sent by this handler.
                    lock (m_CompEventLock)
                    {
                        m_ProxyWrapper.SendHandPos(compCompleteObj.m_HandPos);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Exception Occured in CompressionCompleteEvent, Exception Details {0} ", ex.Message.ToString()));
                return;
            }
        }

        /// <summary>
        /// Zeroing the previous timestamp makes the next wave sample go out without gap filling.
        /// The reset runs under m_SamplingLock so neither wave handler sees a half-reset state.
        /// </summary>
        private void ResetWaveDataMembers()
        {
            lock (m_SamplingLock)
            {
                m_Prev_Sampling_TimeStamp = 0;
                m_VentVolSample = 0;
                m_CompDepthSample = 0;
            }
        }

        private void CompressionWaveEvent(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            short compDepthParam = 0;
            uint timeStampParam = 0;
            byte[] value = null;
            try
            {
                value = Utility.GetBytesfromBuffer(args.CharacteristicValue);
                
                // Compression samples are forwarded only after the session start has been written
                // and m_SessionStartWritten is set. At least five bytes are needed: a four-byte
                // timestamp followed by a one-byte depth.
                if (null != value && value.Length >= 5 && m_SessionStartWritten )
                {
                    timeStampParam = BitConverter.ToUInt32(value, 0);
                    // The depth is a single unsigned byte, so it stays within 0 to 255 when
                    // widened to short.
                    compDepthParam = Convert.ToInt16(value.ElementAtOrDefault(4));
                    int miss_count = 0;
                    // m_SamplingLock is shared with VentilationWaveEvent because both streams
                    // advance the same previous timestamp and send combined depth and volume
                    // pairs. Holding it across the fill and the send keeps one stream's filler
                    // samples from interleaving with the other stream's sample.
                    lock (m_SamplingLock)
                    {
                        // resample for the missing samples
                        if (0 != m_Prev_Sampling_TimeStamp && timeStampParam > m_Prev_Sampling_TimeStamp)
                        {
                            // The gap in timestamps divided by SAMPLING_RATE_INTERVAL, minus one,
                            // is the number of samples missing between the two notifications.
                            // Example: a new timestamp three intervals after the previous one
                            // gives miss_count 2, so the previous pair is repeated twice before
                            // the new sample and the client still gets one sample per interval.
                            // Integer division drops the remainder, so a gap of 3.5 intervals also
                            // fills 2, and a gap under two intervals gives zero or less and fills
                            // nothing.
                            miss_count = (int)((timeStampParam - m_Prev_Sampling_TimeStamp) / Utility.SAMPLING_RATE_INTERVAL) - 1;
                            for (int count = 0; count < miss_count; count++)
                            {
                                m_ProxyWrapper.SendCompressionVentilationSamples(m_CompDepthSample, m_VentVolSample);
                            }
                        }

                        // Each compression sample goes out paired with the most recent ventilation
                        // volume, so the client always receives both channels in one call.
                        m_ProxyWrapper.SendCompressionVentilationSamples(compDepthParam, m_VentVolSample);

                        // These become the base for the next gap fill, whichever of the two wave
                        // handlers fires next.
                        m_Prev_Sampling_TimeStamp = timeStampParam;
                        m_CompDepthSample = compDepthParam;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Exception Occured in CompressionWaveEvent, Exception Details {0} ", ex.Message.ToString()));
                return;
            }
        }

        private void VentilationWaveEvent(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            int ventVolParam = 0;
            byte[] value = null;
            uint timeStampParam = 0;

            try
            {
                value = Utility.GetBytesfromBuffer(args.CharacteristicValue);
                
                // Unlike compression samples, ventilation samples are not gated on
                // m_SessionStartWritten.
                if (null != value && value.Length >= 5)
                {
                    timeStampParam = BitConverter.ToUInt32(value, 0);

                    // With a multiplier of 1 the volume is read as a 16-bit value from bytes 4 and
                    // 5. Any other multiplier reads one byte and scales it, for example a byte of
                    // 50 with a multiplier of 10 gives 500.
                    if (1 == m_ventVolMultiplier)
                    {
                        ventVolParam = BitConverter.ToUInt16(value, 4);
                    }
                    else
                    {
                        ventVolParam = Convert.ToInt32(value.ElementAtOrDefault(4)) * m_ventVolMultiplier;
                    }
                    int miss_count = 0;
                    lock (m_SamplingLock)
                    {
                        // resample for the missing samples
                        if (0 != m_Prev_Sampling_TimeStamp && timeStampParam > m_Prev_Sampling_TimeStamp)
                        {
                            miss_count = (int)((timeStampParam - m_Prev_Sampling_TimeStamp) / Utility.SAMPLING_RATE_INTERVAL) - 1;
                            for (int count = 0; count < miss_count; count++)
                            {
                                m_ProxyWrapper.SendCompressionVentilationSamples(m_CompDepthSample, m_VentVolSample);
                            }
                        }

                        // Each ventilation sample is paired with the last compression depth,
                        // mirroring the compression handler.
                        m_ProxyWrapper.SendCompressionVentilationSamples(m_CompDepthSample, ventVolParam);

                        m_Prev_Sampling_TimeStamp = timeStampParam;
                        // The stored timestamp is shared with the compression stream, so a gap is
                        // measured from the latest sample of either kind.
                        m_VentVolSample = ventVolParam;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Exception Occured in VentilationWaveEvent, Exception Details {0} ", ex.Message.ToString()));
                return;
            }
        }
        #endregion

#if GATT_CONNECTION
        /// <summary>
        /// Reads the guideline enumeration and writes it back four times, tagged as version,
        /// enumeration, description and name, in that order. A failed write is logged but does not
        /// stop the remaining writes, and nothing is reported to the caller.
        /// </summary>
        private async Task WriteGuidelineEnumeration()
        {
            try
            {
                // GUIDELINE STATUS CHARACTERISTICS
                byte[] guidelineEnumeration = await (GattConnection.ReadGuidelineEnumeration());
                if (null == guidelineEnumeration)
                {
                    log.Error("ReadServiceCharacteristics GuidelineEnumeration is null");
                    return;
                }

                GattCommunicationStatus gattWriteCommStatus = await GattConnection.WriteGuidelineEnumerationCharacteristics(Utility.GuidelineEnumerationDataType.SEND_GUIDE_VERSION, guidelineEnumeration );
                if (GattCommunicationStatus.Success != gattWriteCommStatus)
                {
                    log.Error("ReadServiceCharacteristics SEND_GUIDE_VERSION Failed");
                }

                gattWriteCommStatus = await GattConnection.WriteGuidelineEnumerationCharacteristics(Utility.GuidelineEnumerationDataType.SEND_GUIDE_ENUM, guidelineEnumeration);
                if (GattCommunicationStatus.Success != gattWriteCommStatus)
                {
                    log.Error("ReadServiceCharacteristics SEND_GUIDE_ENUM Failed");
                }

                gattWriteCommStatus = await GattConnection.WriteGuidelineEnumerationCharacteristics(Utility.GuidelineEnumerationDataType.SEND_GUIDE_DESC, guidelineEnumeration);
                if (GattCommunicationStatus.Success != gattWriteCommStatus)
                {
                    log.Error("ReadServiceCharacteristics SEND_GUIDE_DESC Failed");
                }

                gattWriteCommStatus = await GattConnection.WriteGuidelineEnumerationCharacteristics(Utility.GuidelineEnumerationDataType.SEND_GUIDE_NAME, guidelineEnumeration);
                if (GattCommunicationStatus.Success != gattWriteCommStatus)
                {
                    log.Error("ReadServiceCharacteristics SEND_GUIDE_NAME Failed");
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Exception Occured in WriteGuidelineEnumeration, Exception Details {0} ", ex.Message.ToString()));
            }
        }
#endif

        /// <summary>
        /// Status notification handler. The flags come from the second byte, so payloads shorter
        /// than two bytes are ignored.
        /// </summary>
        private void Guideline_Status_Characteristics_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            byte[] value = null;
            try
            {
                value = Utility.GetBytesfromBuffer(args.CharacteristicValue);
                if (null != value && value.Length >= 2)
                {
                    // The whole flags byte is stored, so CPR_SESSION_CONFIRM_REQ seen by
                    // ReadSessionValue can change between notifications.
                    m_guidelineFlags = value.ElementAtOrDefault(1);
                    // This handler only sets the ready flag. A notification with bit 4 clear
                    // leaves it as it was.
                    if (0 != (value.ElementAtOrDefault(1) & (byte)GuidelineFlags.GUIDELINE_STATUS_READY))
                    {
                        m_GuidelineStatusReady = true;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Exception Occured in Guideline_Status_Characteristics_ValueChanged, Exception Details  " + ex.Message.ToString());
                return;
            }
        }

        #region Read_Services_Characteristics_Value

#if GATT_CONNECTION
        /// <summary>
        /// Reads every description characteristic, each size before its data. Each getter is called
        /// only after its own read returned Success, and the first failure returns null instead of
        /// a partial description.
        /// </summary>
        private async Task<QCPRGuideLineDescriptionStructure> ReadQCPRGuidelineDescriptionCharacteristics()
        {
            QCPRGuideLineDescriptionStructure guidelineDescriptionObj = null;
            GattCommunicationStatus gattReadCommStatus;
            try
            {
                guidelineDescriptionObj = new QCPRGuideLineDescriptionStructure();

                /* Read CPR Guideline Description Version */
                gattReadCommStatus = await GattConnection.ReadGuidelineDescriptionCharacteristics(Utility.GuidelineDesDataType.CPR_GUIDELINE_VERSION);
                if (GattCommunicationStatus.Success == gattReadCommStatus)
                {
                    guidelineDescriptionObj.m_QcprGuidelineDescriptionVersion = GattConnection.GetGuidelineDescriptionCharacteristicsVersion();
                }
                else
                {
                    log.Error(string.Format("ReadQCPRGuidelineDescriptionCharacteristics CHAR_CPR_GUIDELINE_DESC_VERSION Failed with status {0}", gattReadCommStatus));
                    return null;
                }

                /* Read CPR Guideline ConfigurabilityFlags */
                gattReadCommStatus = await GattConnection.ReadGuidelineDescriptionCharacteristics(Utility.GuidelineDesDataType.CPR_GUIDELINE_CONFIGFLAGS);
                if (GattCommunicationStatus.Success == gattReadCommStatus)
                {
                    guidelineDescriptionObj.m_QcprGuidelineDescriptionConfigurabilityFlags = GattConnection.GetGuidelineDescriptionCharacteristicsConfigFlags();
                }
                else
                {
                    log.Error(string.Format("ReadQCPRGuidelineDescriptionCharacteristics CHAR_CPR_GUIDELINE_DESC_CONFIGFLAGS Failed with status {0} ", gattReadCommStatus));
                    return null;
                }

                /* Read CPR Guideline Common Descriptor Size */
                gattReadCommStatus = await GattConnection.ReadGuidelineDescriptionCharacteristics(Utility.GuidelineDesDataType.CPR_COMMON_DESCRIPTION_SIZE);
                if (GattCommunicationStatus.Success == gattReadCommStatus)
                {
                    guidelineDescriptionObj.m_QcprGuidelineDescriptionCommonSize = GattConnection.GetGuidelineDescriptionCharacteristicsCommonSize();
                }
                else
                {
                    log.Error(string.Format("ReadQCPRGuidelineDescriptionCharacteristics CHAR_CPR_COMMON_DESC_SIZE Failed with status {0}", gattReadCommStatus));
                    return null;
                }

                /* Read CPR Guideline Common Descriptor Data */
                gattReadCommStatus = await GattConnection.ReadGuidelineDescriptionCharacteristics(Utility.GuidelineDesDataType.CPR_COMMON_DESCRIPTION);
                if (GattCommunicationStatus.Success == gattReadCommStatus)
                {
                    guidelineDescriptionObj.m_QcprGuidelineDescriptionCommon = GattConnection.GetGuidelineDescriptionCharacteristicsCommon();
                }
                else
                {
                    log.Error(string.Format("ReadQCPRGuidelineDescriptionCharacteristics CHAR_CPR_COMMON_DESC Failed with status {0}", gattReadCommStatus));
                    return null;
                }

                /* Read CPR Guideline Compression Descriptor Size */
                gattReadCommStatus = await GattConnection.ReadGuidelineDescriptionCharacteristics(Utility.GuidelineDesDataType.CPR_COMP_DESCRIPTION_SIZE);
                if (GattCommunicationStatus.Success == gattReadCommStatus)
                {
                    guidelineDescriptionObj.m_QcprGuidelineDescriptionCompressionSize = GattConnection.GetGuidelineDescriptionCharacteristicsCompressionSize();
                }
                else
                {
                    log.Error(string.Format("ReadQCPRGuidelineDescriptionCharacteristics CHAR_CPR_GUIDELINE_DESC_COMP_SIZE Failed with status {0}", gattReadCommStatus));
                    return null;
                }

                /* Read CPR Guideline Compression Descriptor Data */
                gattReadCommStatus = await GattConnection.ReadGuidelineDescriptionCharacteristics(Utility.GuidelineDesDataType.CPR_COMP_DESCRIPTION);
                if (GattCommunicationStatus.Success == gattReadCommStatus)
                {
                    guidelineDescriptionObj.m_QcprGuidelineDescriptionCompression = GattConnection.GetGuidelineDescriptionCharacteristicsCompression();
                }
                else
                {
                    log.Error(string.Format("ReadQCPRGuidelineDescriptionCharacteristics CHAR_CPR_GUIDELINE_DESC_COMP Failed with status {0}" , gattReadCommStatus));
                    return null;
                }

                /* Read CPR Guideline Ventilation Descriptor Size */
                gattReadCommStatus = await GattConnection.ReadGuidelineDescriptionCharacteristics(Utility.GuidelineDesDataType.CPR_VENT_DESCRIPTION_SIZE);
                if (GattCommunicationStatus.Success == gattReadCommStatus)
                {
                    guidelineDescriptionObj.m_QcprGuidelineDescriptionVentilationSize = GattConnection.GetGuidelineDescriptionCharacteristicsVentilationSize();
                }
                else
                {
                    log.Error(string.Format("ReadQCPRGuidelineDescriptionCharacteristics CHAR_CPR_GUIDELINE_DESC_VENT_SIZE Failed with status {0}", gattReadCommStatus));
                    return null;
                }

                /* Read CPR Guideline Ventilation Descriptor Data */
                gattReadCommStatus = await GattConnection.ReadGuidelineDescriptionCharacteristics(Utility.GuidelineDesDataType.CPR_VENT_DESCRIPTION);
                if (GattCommunicationStatus.Success == gattReadCommStatus)
                {
                    guidelineDescriptionObj.m_QcprGuidelineDescriptionVentilation = GattConnection.GetGuidelineDescriptionCharacteristicsVentilation();
                }
                else
                {
                    log.Error(string.Format("ReadQCPRGuidelineDescriptionCharacteristics CHAR_CPR_GUIDELINE_DESC_VENT Failed with status {0}", gattReadCommStatus));
                    return null;
                }

                /* Read CPR Guideline Scoring Descriptor Size */
                gattReadCommStatus = await GattConnection.ReadGuidelineDescriptionCharacteristics(Utility.GuidelineDesDataType.CPR_SCORING_DESCRIPTION_SIZE);
                if (GattCommunicationStatus.Success == gattReadCommStatus)
                {
                    guidelineDescriptionObj.m_QcprGuidelineDescriptionScoringSize = GattConnection.GetGuidelineDescriptionCharacteristicsScoringSize();
                }
                else
                {
                    log.Error(string.Format("ReadQCPRGuidelineDescriptionCharacteristics CHAR_CPR_GUIDELINE_DESC_SCORE_SIZE Failed with status {0}", gattReadCommStatus));
                    return null;
                }

                /* Read CPR Guideline Scoring Description Data */
                gattReadCommStatus = await GattConnection.ReadGuidelineDescriptionCharacteristics(Utility.GuidelineDesDataType.CPR_SCORING_DESCRIPTION);
                if (GattCommunicationStatus.Success == gattReadCommStatus)
                {
                    guidelineDescriptionObj.m_QcprGuidelineDescriptionScoring = GattConnection.GetGuidelineDescriptionCharacteristicsScoring();
                }
                else
                {
                    log.Error(string.Format("ReadQCPRGuidelineDescriptionCharacteristics CHAR_CPR_GUIDELINE_DESC_SCORE Failed with status {0}", gattReadCommStatus));
                    return null;
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Exception Occured in ReadQCPRGuidelineDescriptionCharacteristics, Exception Details {0} ", ex.Message.ToString()));
                return null;
            }

            return guidelineDescriptionObj;
        }
#endif

#if GATT_CONNECTION
        /// <summary>
        /// Reads the six compression groups in order: depth, release, rate, inactivity, count and
        /// hand position. The first failed read returns null, so callers see either a complete
        /// object or none.
        /// </summary>
        private async Task<QCPRGuideLineCompression> ReadQCPRGuidelineCompressionCharacteristics()
        {
            QCPRGuideLineCompression guidelineCompObj = null;
            GattCommunicationStatus gattReadCommStatus;
            try
            {
                guidelineCompObj = new QCPRGuideLineCompression();

                /* Read CPR Guideline Compression Depth Lower Limit */
                gattReadCommStatus = await GattConnection.ReadGuidelineCompressionCharacteristics(Utility.GuidelineCompDataType.COMP_DEPTH);
                // One read fills several fields. The depth group supplies both limits and the
                // score penalty, matching how WriteChangedGuidelines treats them as one unit.
                if (GattCommunicationStatus.Success == gattReadCommStatus)
                {
                    guidelineCompObj.m_QcprGuidelineCompression_Depth_Lower_Limit = GattConnection.GetGuidelineCompressionCharacteristicsDepthLowerLimit();
                    guidelineCompObj.m_QcprGuidelineCompression_Depth_Upper_Limit = GattConnection.GetGuidelineCompressionCharacteristicsDepthUpperLimit();
                    guidelineCompObj.m_QcprGuidelineCompression_Score_Penalty = GattConnection.GetGuidelineCompressionCharacteristicsScorePenalty();
                }
                else
                {
                    log.Error(string.Format("ReadQCPRGuidelineCompressionCharacteristics CHAR_CPR_COMP_DATA_CMD_COMPDEPTH Failed with status {0}", gattReadCommStatus));
                    return null;
                }

                /* Read CPR Guideline Compression Release Lower Limit */
                gattReadCommStatus = await GattConnection.ReadGuidelineCompressionCharacteristics(Utility.GuidelineCompDataType.COMP_RELEASE);
                if (GattCommunicationStatus.Success == gattReadCommStatus)
                {
                    guidelineCompObj.m_QcprGuidelineCompression_Accepted_Release_Depth = GattConnection.GetGuidelineCompressionCharacteristicsAcceptedReleaseDepth();
                }
                else
                {
                    log.Error(string.Format("ReadQCPRGuidelineCompressionCharacteristics CHAR_CPR_COMP_DATA_CMD_COMPRELEASE Failed with status {0}", gattReadCommStatus));
                    return null;
                }

                /* Read CPR Guideline Compression Rate Lower Limit */
                gattReadCommStatus = await GattConnection.ReadGuidelineCompressionCharacteristics(Utility.GuidelineCompDataType.COMP_RATE);
                if (GattCommunicationStatus.Success == gattReadCommStatus)
                {
                    guidelineCompObj.m_QcprGuidelineCompression_Rate_LowerLimit = GattConnection.GetGuidelineCompressionCharacteristicsRateLowerLimit();
                    guidelineCompObj.m_QcprGuidelineCompression_Rate_UpperLimit = GattConnection.GetGuidelineCompressionCharacteristicsRateUpperLimit();
                }
                else
                {
                    log.Error(string.Format("ReadQCPRGuidelineCompressionCharacteristics CHAR_CPR_COMP_DATA_CMD_COMPRATE Failed with status {0}", gattReadCommStatus));
                    return null;
                }

                /* Read CPR Guideline Compression Inactivity Lower Limit */
                gattReadCommStatus = await GattConnection.ReadGuidelineCompressionCharacteristics(Utility.GuidelineCompDataType.COMP_INACTIVITY);
                if (GattCommunicationStatus.Success == gattReadCommStatus)
                {
                    guidelineCompObj.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Single_Rescuer = GattConnection.GetGuidelineCompressionCharacteristicsInactivityFlowTimeSingle();
                    guidelineCompObj.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Two_Rescuer = GattConnection.GetGuidelineCompressionCharacteristicsInactivityFlowTimeTwoRescuer();
                    guidelineCompObj.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Compression_Only = GattConnection.GetGuidelineCompressionCharacteristicsInactivityFlowTimeOnly();
                    guidelineCompObj.m_QcprGuidelineCompression_FB_Level_0_Timeout_Warning = GattConnection.GetGuidelineCompressionCharacteristicsInactivityFBLevel0();
                    guidelineCompObj.m_QcprGuidelineCompression_FB_Level_1_Timeout_Minor_Alert = GattConnection.GetGuidelineCompressionCharacteristicsInactivityFBLevel1();
                    guidelineCompObj.m_QcprGuidelineCompression_FB_Level_2_Timeout_Moderate_Alert = GattConnection.GetGuidelineCompressionCharacteristicsInactivityFBLevel2();
                    guidelineCompObj.m_QcprGuidelineCompression_FB_Level_3_Timeout_High_Alert = GattConnection.GetGuidelineCompressionCharacteristicsInactivityFBLevel3();
                }
                else
                {
                    log.Error(string.Format("ReadQCPRGuidelineCompressionCharacteristics CHAR_CPR_COMP_DATA_CMD_COMPFLOWTIME Failed with status {0}", gattReadCommStatus));
                    return null;
                }

                /* Read CPR Guideline Compression Count Lower Limit */
                gattReadCommStatus = await GattConnection.ReadGuidelineCompressionCharacteristics(Utility.GuidelineCompDataType.COMP_COUNT);
                if (GattCommunicationStatus.Success == gattReadCommStatus)
                {
                    guidelineCompObj.m_QcprGuidelineCompressionNumber_Per_Cycle_Single_Rescuer = GattConnection.GetGuidelineCompressionCharacteristicsCompCountSingle();
                    guidelineCompObj.m_QcprGuidelineCompressionNumber_Per_Cycle_Two_Rescuer = GattConnection.GetGuidelineCompressionCharacteristicsCompCountTwoRescuer();
                    guidelineCompObj.m_QcprGuidelineCompressionNumber_Per_Cycle_Compressions_Only = GattConnection.GetGuidelineCompressionCharacteristicsCompCountOnly();
                }
                else
                {
                    log.Error(string.Format("ReadQCPRGuidelineCompressionCharacteristics CHAR_CPR_COMP_DATA_CMD_COMPNUM Failed with status {0}", gattReadCommStatus));
                    return null;
                }

                /* Read CPR Guideline Compression Handpos Lower Limit */
                gattReadCommStatus = await GattConnection.ReadGuidelineCompressionCharacteristics(Utility.GuidelineCompDataType.COMP_HANDPOS);
                if (GattCommunicationStatus.Success == gattReadCommStatus)
                {
                    guidelineCompObj.m_QcprGuidelineCompression_Score_On_HandPos = GattConnection.GetGuidelineCompressionCharacteristicsHandposScore();
                }
                else
                {
                    log.Error(string.Format("ReadQCPRGuidelineCompressionCharacteristics CHAR_CPR_COMP_DATA_CMD_COMPHANDPOS Failed with status {0}", gattReadCommStatus));
                    return null;
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Exception Occured in ReadQCPRGuidelineCompressionCharacteristics, Exception Details {0} ", ex.Message.ToString()));
                return null;
            }

            return guidelineCompObj;
        }
#endif

#if GATT_CONNECTION
        /// <summary>
        /// Reads the four ventilation groups in order: volume, rate, count and inactivity. The
        /// first failed read returns null.
        /// </summary>
        private async Task<QCPRGuideLineVentilation> ReadQCPRGuidelineVentilationCharacteristics()
        {
            QCPRGuideLineVentilation guidelineVentObj = null;
            GattCommunicationStatus gattReadCommStatus;
            try
            {
                guidelineVentObj = new QCPRGuideLineVentilation();

                /* Read CPR Guideline Ventilation Volume Lower Limit */
                gattReadCommStatus = await GattConnection.ReadGuidelineVentilationCharacteristics(Utility.GuidelineVentDataType.VENT_VOLUME);
                if (GattCommunicationStatus.Success == gattReadCommStatus)
                {
                    guidelineVentObj.m_QcprGuidelineVentilation_Volume_Lower_Limit = GattConnection.GetGuidelineVentilationCharacteristicsVolumeLowerLimit();
                    guidelineVentObj.m_QcprGuidelineVentilation_Volume_Upper_Limit = GattConnection.GetGuidelineVentilationCharacteristicsVolumeUpperLimit();
                }
                else
                {
                    log.Error(string.Format("ReadQCPRGuidelineVentilationCharacteristics CHAR_CPR_VENT_DATA_CMD_VENTVOLUMES Failed with status {0}", gattReadCommStatus));
                    return null;
                }

                /* Read CPR Guideline Ventilation Rate Lower Limit */
                gattReadCommStatus = await GattConnection.ReadGuidelineVentilationCharacteristics(Utility.GuidelineVentDataType.VENT_RATE);
                if (GattCommunicationStatus.Success == gattReadCommStatus)
                {
                    guidelineVentObj.m_QcprGuidelineVentilation_Only_Lower_Limit = GattConnection.GetGuidelineVentilationCharacteristicsRateLowerLimit();
                    guidelineVentObj.m_QcprGuidelineVentilation_Only_Upper_Limit = GattConnection.GetGuidelineVentilationCharacteristicsRateUpperLimit();
                }
                else
                {
                    log.Error(string.Format("ReadQCPRGuidelineVentilationCharacteristics CHAR_CPR_VENT_DATA_CMD_VENTRATE Failed with status {0}", gattReadCommStatus));
                    return null;
                }

                /* Read CPR Guideline Ventilation Count Lower Limit */
                gattReadCommStatus = await GattConnection.ReadGuidelineVentilationCharacteristics(Utility.GuidelineVentDataType.VENT_COUNT);
                if (GattCommunicationStatus.Success == gattReadCommStatus)
                {
                    guidelineVentObj.m_QcprGuidelineVentilation_Num_Ventilation_Per_Cycle_Single_Rescuer = GattConnection.GetGuidelineVentilationCharacteristicsVentCountSingle();
                    guidelineVentObj.m_QcprGuidelineVentilation_Num_Ventilation_Per_Cycle_Two_Rescuer = GattConnection.GetGuidelineVentilationCharacteristicsVentCountTwoRescuer();
                    guidelineVentObj.m_QcprGuidelineVentilation_Num_Min_Ventilation_Ventilations_Only = GattConnection.GetGuidelineVentilationCharacteristicsVentCountOnly();
                }
                else
                {
                    log.Error(string.Format("ReadQCPRGuidelineVentilationCharacteristics CHAR_CPR_VENT_DATA_CMD_VENTNUM Failed with status {0}", gattReadCommStatus));
                    return null;
                }

                /* Read CPR Guideline Ventilation Inactivity Lower Limit */
                gattReadCommStatus = await GattConnection.ReadGuidelineVentilationCharacteristics(Utility.GuidelineVentDataType.VENT_INACTIVITY);
                if (GattCommunicationStatus.Success == gattReadCommStatus)
                {
                    guidelineVentObj.m_QcprGuidelineVentilation_FB_Level_3_Timeout_High_Alert = GattConnection.GetGuidelineVentilationCharacteristicsInactivityFBLevel3();
                }
                else
                {
                    log.Error(string.Format("ReadQCPRGuidelineVentilationCharacteristics GuidelineVentilation CHAR_CPR_VENT_DATA_CMD_VENTFBLEVEL3 Failed with status {0}", gattReadCommStatus));
                    return null;
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Exception Occured in ReadQCPRGuidelineVentilationCharacteristics, Exception Details {0} ", ex.Message.ToString()));
                return null;
            }

            return guidelineVentObj;
        }
#endif

#if GATT_CONNECTION
        /// <summary>
        /// Reads the standard information characteristics in a fixed order. The first failed read
        /// returns null, so a partly filled object is never returned.
        /// </summary>
        private async Task<StandardInfoServiceStructure> ReadStandardInformationData()
        {
            StandardInfoServiceStructure standardInfoObj = null;
            GattCommunicationStatus gattReadCommStatus;
            try
            {
                standardInfoObj = new StandardInfoServiceStructure();

                /* Read Standard Information Service Software Version */
                gattReadCommStatus = await GattConnection.ReadStandardInformationCharacteristics(Utility.StandardInfoDataType.SW_REV);
                if (GattCommunicationStatus.Success == gattReadCommStatus)
                {
                    standardInfoObj.m_SoftwareVersion = GattConnection.GetSoftwareCharacteristics();
                }
                else
                {
                    log.Error(string.Format("ReadStandardInformationData CHAR_STD_INFO_SW_UID Failed with status {0}", gattReadCommStatus));
                    return null;
                }

                /* Read Standard Information Service Firmware Version */
                gattReadCommStatus = await GattConnection.ReadStandardInformationCharacteristics(Utility.StandardInfoDataType.FW_REV);
                if (GattCommunicationStatus.Success == gattReadCommStatus)
                {
                    standardInfoObj.m_FirmwareVersion = GattConnection.GetFirmwareCharacteristics();
                }
                else
                {
                    log.Error(string.Format("ReadStandardInformationData CHAR_STD_INFO_FW_UID Failed with status {0}", gattReadCommStatus));
                    return null;
                }

                /* Read Standard Information Service FPGA Version */
                if (Utility.IsCrescentManikin(m_ConnectedManikinName, Utility.CrescentModelVersion3))
                {
                    // The FPGA revision is read only for Crescent model version 3 manikins. A
                    // failed read on those models fails the whole call.
                    gattReadCommStatus = await GattConnection.ReadStandardInformationCharacteristics(Utility.StandardInfoDataType.FPGA_REV);
                    if (GattCommunicationStatus.Success == gattReadCommStatus)
                    {
                        standardInfoObj.m_FpgaVersion = GattConnection.GetFpgaCharacteristics();
                    }
                    else
                    {
                        log.Error(string.Format("ReadStandardInformationData CHAR_STD_INFO_FPGA_UID Failed with status {0}", gattReadCommStatus));
                        return null;
                    }
                }
                else
                {
                    // Manikins other than model version 3 report 0xFFFF as their FPGA version.
                    standardInfoObj.m_FpgaVersion = 0xFFFF;
                }

                /* Read Standard Information Service Firmware Update Time */
                gattReadCommStatus = await GattConnection.ReadStandardInformationCharacteristics(Utility.StandardInfoDataType.FW_UPDATE_TIME);
                if (GattCommunicationStatus.Success == gattReadCommStatus)
                {
                    standardInfoObj.m_FirmwareUpdateTime = GattConnection.GetFirmwareUpdateTimeCharacteristics();
                }
                else
                {
                    log.Error(string.Format("ReadStandardInformationData CHAR_STD_INFO_FW_UPDATE_TIME Failed with status {0}", gattReadCommStatus));
                    return null;
                }

                /* Read Standard Information Service Software Version */
                if (Utility.GATT_MANUFACTURER_SW_UID == (int)Utility.StandardInfoServiceSupportCommandTransferred.NFC_MASK)
                {
                    // This branch depends only on two constants, so it is taken either on every
                    // call or never.
                    gattReadCommStatus = await GattConnection.ReadStandardInformationCharacteristics(Utility.StandardInfoDataType.SN_UUID);
                    if (GattCommunicationStatus.Success == gattReadCommStatus)
                    {
                        standardInfoObj.m_SerialNumber = GattConnection.GetSerialNumberCharacteristics();
                        // Bit 24 is set on top of the serial number. Example: serial 0x1234 gives
                        // 0x01001234. A serial that already uses bit 24 or higher merges with it.
                        standardInfoObj.m_ManikinTracked = 0x01000000 | (int)standardInfoObj.m_SerialNumber;
                    }
                    else
                    {
                        log.Error(string.Format("ReadStandardInformationData CHAR_STD_INFO_SN_UUID Failed with status {0}", gattReadCommStatus));
                        return null;
                    }
                }

                /* Read Standard Information Service Manikin Tracked */
                gattReadCommStatus = await GattConnection.ReadStandardInformationCharacteristics(Utility.StandardInfoDataType.MANIKIN_TRACKED);
                if (GattCommunicationStatus.Success == gattReadCommStatus)
                {
                    standardInfoObj.m_ManikinTrackedCount = GattConnection.GetManikinTrackedCharacteristics();
                }
                else
                {
                    log.Error(string.Format("ReadStandardInformationData CHAR_STD_INFO_FW_MANIKIN_TRACKED Failed with status {0}", gattReadCommStatus));
                    return null;
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Exception Occured in ReadStandardInformationData, Exception Details {0} ", ex.Message.ToString()));
                return null;
            }

            return standardInfoObj;
        }
#endif
        #endregion

        /// <summary>
        /// Only the managed path does any work, by dropping the reference to m_ProxyWrapper. The
        /// m_Disposed flag makes repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_Disposed)
            {
                if (disposing)
                {
                    // Free any other managed objects here.
                    if (null != m_ProxyWrapper)
                    {
                        // After Dispose, calls that use m_ProxyWrapper, such as the wave and
                        // battery sends, throw inside their handlers and are only logged.
                        m_ProxyWrapper = null;
                    }
                }

                m_Disposed = true;
            }
        }

        // Implement IDisposable.
        // Do not make this method virtual.
        // A derived class should not be able to override this method.
        public void Dispose()
        {

            Dispose(true);
            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue 
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
