/*
 * Bridges one manikin reached over Bluetooth LE to a reporting application reached over a TCP
 * channel held by ProxyWrapper. StartDeviceCommunication opens the socket, connects to the
 * manikin, then loops: each pass fills local flags through GetCommandMessages, turns at most one
 * of them into a command id and passes it to ProcessIncomingCommandMessages. That method drives
 * the manikin's session value through stop, config and auto-start, writes the chosen protocol and
 * any pending guideline changes, and sends scores back. Guideline sets move both ways through the
 * m_ fields: sets read from the manikin are kept as the previous set and forwarded, and sets
 * changed in the reporting application wait for the next CMD_START. ReleaseResouces undoes what a
 * session attached, using the m_Is...Registered flags.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Windows.Foundation;
using Windows.Devices;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;


using ProxyWrapper;

using log4net;

namespace BLEProxyServer
{
    internal partial class BLEDevice : IDisposable
    {
        #region Declarations

        #region Private Variables

        /// <summary>
        /// Starts true. It is the loop condition of CreateConnectionAndDataChannels and of the wait
        /// in SendGuidelineValuesToSkillReporter, so setting SkillReporterRunning to false ends
        /// both at their next check rather than at once.
        /// </summary>
        bool m_SkillReporterRunning = true;
        /// <summary>
        /// Holds the services of the connected device. ReleaseResouces disposes each one and then
        /// empties the list.
        /// </summary>
        List<GattDeviceService> m_BleServices;
        List<ulong> m_BleAddressList;
        BluetoothLEDevice m_bleDevice;

        /// <summary>
        /// Per-service characteristic results. ReleaseResouces walks
        /// m_GattBatteryCharResult.Characteristics to detach the battery handler, so that result
        /// must still be set whenever m_IsBatteryEventRegistered is true.
        /// </summary>
        GattCharacteristicsResult m_GattAuthCharResult;
        GattCharacteristicsResult m_GattQCPRSessionCharResult;
        GattCharacteristicsResult m_GattCompressionCharResult;
        GattCharacteristicsResult m_GattVentilationCharResult;
        GattCharacteristicsResult m_GattBatteryCharResult;
        GattCharacteristicsResult m_GattQCPRGuidelineCharResult;
        GattCharacteristicsResult m_GattStandardDeviceCharResult;

        GattCharacteristic m_GuideLineDescriptionCharacteristic;
        GattCharacteristic m_GuideLineActivationCharacteristic;
        GattCharacteristic m_GuidelineStatusCharacteristic;

        GattCharacteristic m_GuideLineCompDetectionCharacteristic;
        GattCharacteristic m_GuideLineCompDepthCharacteristic;
        GattCharacteristic m_GuideLineCompReleaseCharacteristic;
        GattCharacteristic m_GuideLineCompRateCharacteristic;
        GattCharacteristic m_GuideLineCompmInactivityCharacteristic;
        GattCharacteristic m_GuideLineCompCountCharacteristic;
        GattCharacteristic m_GuideLineCompHandPosCharacteristic;

        GattCharacteristic m_GuideLineVentDetectionCharacteristic;
        GattCharacteristic m_GuideLineVentVolumeCharacteristic;
        GattCharacteristic m_GuideLineVentRateCharacteristic;
        GattCharacteristic m_GuideLineVentCountCharacteristic;
        GattCharacteristic m_GuideLineVentInactivityCharacteristic;

        /// <summary>
        /// ReleaseResouces detaches the ValueChanged handlers on these characteristics only when
        /// the matching m_Is...Registered flag is set, so each field must be non-null whenever its
        /// flag is true.
        /// </summary>
        GattCharacteristic m_CompCompleteEventCharacteristic;
        GattCharacteristic m_CompCompleteWaveCharacteristic;
        GattCharacteristic m_VentCompleteWaveCharacteristic;
        GattCharacteristic m_BatteryCharacteristic;

        byte m_AvailableGuideline;
        /// <summary>
        /// The protocol written to the manikin at each CMD_START. In this code only
        /// CMD_CPR_PROTOCOL_CTRL changes it, so until that command arrives every session starts
        /// with PROTOCOL_TWO_CPR.
        /// </summary>
        byte m_protocolType = Utility.PROTOCOL_TWO_CPR;
        byte m_prevProtocolType = Utility.PROTOCOL_AUTOMATIC;
        int m_ventVolMultiplier = 5;

        ProxyWrapper.ProxyWrapper m_ProxyWrapper;

        /// <summary>
        /// Scores of the last stopped session. It is set to null whenever a session is started and
        /// filled by ReadQCPRScores on a stop, and SendCPRStatistics logs instead of sending while
        /// it is null.
        /// </summary>
        QCPRSessionStructure m_QcprStats;
        /// <summary>
        /// Filled by ReadChangedGuidelinesFromSettingsMenu. These sets are written to the manikin
        /// by WriteChangedGuidelines at the next CMD_START, and only while m_ChangedGuidelinesRead
        /// is true.
        /// </summary>
        QCPRGuideLineDescriptionStructure m_ChangedGuidelineDescription;
        QCPRGuideLineCompression m_ChangedGuidelineCompression;
        QCPRGuideLineVentilation m_ChangedGuidelineVentilation;
        /// <summary>
        /// Set in SendGuidelineValuesToSkillReporter to the sets just read from the manikin. These
        /// fields refer to the same objects as the ...ReadFromManikin fields, not to copies.
        /// </summary>
        QCPRGuideLineDescriptionStructure m_PrevChangedGuidelineDesciption;
        QCPRGuideLineCompression m_PrevChangedGuidelineCompression;
        QCPRGuideLineVentilation m_PrevChangedGuidelineVentilation;

        QCPRGuideLineDescriptionStructure m_GuidelineDescriptionReadFromManikin;
        QCPRGuideLineCompression m_GuidelineCompressionReadFromManikin;
        QCPRGuideLineVentilation m_GuidelineVentilationReadFromManikin;
        GattReadResult m_QcprGuidelineDescResult;
        bool m_GuidelineServiceRead;
        /// <summary>
        /// Set when a changed guideline set has been read from the reporting application. It is
        /// cleared only when WriteChangedGuidelines reports success, so a failed write is tried
        /// again at the following CMD_START.
        /// </summary>
        bool m_ChangedGuidelinesRead;
        /// <summary>
        /// The result of CreateTCPConnection. CreateConnectionAndDataChannels treats zero as
        /// failure and any other value as a created socket.
        /// </summary>
        short m_TcpSocketCreationStatus;
        bool m_SessionStartWritten;
        byte m_guidelineFlags;
        int m_ManikinType;
        string m_ConnectedManikinName;

        GuidelineComparer m_Comparer;
        GuidelineServiceData m_GuidelineServiceData;
        /// <summary>
        /// One previous-value holder for each compression field (six) and each ventilation field
        /// (four). InitializeGuidelineData creates them, and the SavePreviousGuideline...Data calls
        /// fill them after a successful read from the manikin.
        /// </summary>
        GuidelineServiceData.GuidelineCompressionDepth m_PrevGuidelineCompDepthData;
        GuidelineServiceData.GuidelineCompressionRelease m_PrevGuidelineCompReleaseData;
        GuidelineServiceData.GuidelineCompressionRate m_PrevGuidelineCompRateData;
        GuidelineServiceData.GuidelineCompressionInactivity m_PrevGuidelineCompInactivityData;
        GuidelineServiceData.GuidelineCompressionCount m_PrevGuidelineCompCountData;
        GuidelineServiceData.GuidelineCompressionHandPos m_PrevGuidelineCompHandPosData;

        GuidelineServiceData.GuidelineVentVolume m_PrevGuidelineVentVolData;
        GuidelineServiceData.GuidelineVentRate m_PrevGuidelineVentRateData;
        GuidelineServiceData.GuidelineVentCount m_PrevGuidelineVentCountData;
        GuidelineServiceData.GuidelineVentInactivity m_PrevGuidelineVentInactivityData;

        object m_SamplingLock = new object();
        uint m_Prev_Sampling_TimeStamp;
        int m_VentVolSample;
        short m_CompDepthSample;

        /// <summary>
        /// Registration flags. ReleaseResouces removes a handler only when its flag is set, so a
        /// handler that was never attached is never detached.
        /// </summary>
        bool m_IsCompCompleteEventRegistered;
        bool m_IsCompWaveRegistered;
        bool m_IsVentWaveRegistered;

        object m_CompEventLock = new object();
        object m_BatteryEventLock = new object();
        bool m_IsBatteryEventRegistered;
        bool m_IsGuidelineStatusEventRegistered;
        bool m_IsConnectionStatusChangedRegistered;
        /// <summary>
        /// SendGuidelineValuesToSkillReporter waits up to 5000 ms for this to become true before it
        /// reads the guideline characteristics.
        /// </summary>
        bool m_GuidelineStatusReady;
        bool m_Disposed;

        uint m_BatteryLevel = Utility.BATTERY_DEFAULT_VALUE;
        #endregion

        #region Public Variables

        public string ConnectedManikinName
        {
            get { return m_ConnectedManikinName; }
            set { m_ConnectedManikinName = value; }
        }

        public List<GattDeviceService> BLEDeviceService
        {
            get { return m_BleServices; }
        }

        public BluetoothLEDevice BLEDeviceReference
        {
            get { return m_bleDevice; }
            set { m_bleDevice = value; }
        }

        /// <summary>
        /// A static event shared by every BLEDevice instance. It is raised from the setter of
        /// ConnectedManikinStaticDict.
        /// </summary>
        public static event EventHandler m_EConnectedManikinName;
        public static EventHandler EConnectedManikinName
        {
            get { return m_EConnectedManikinName; }
            set { m_EConnectedManikinName = value; }
        }
        /// <summary>
        /// Assigning a dictionary raises m_EConnectedManikinName, with the dictionary as sender and
        /// null event arguments. Adding to or removing from the current dictionary does not raise
        /// the event; only a new assignment does.
        /// </summary>
        public static Dictionary<string, bool> ConnectedManikinStaticDict
        {
            get { return m_ConnectedManikinDict; }
            set
            {
                m_ConnectedManikinDict = value;
                m_EConnectedManikinName(m_ConnectedManikinDict, null);
            }
        }

        /// <summary>
        /// A plain static store shared by all instances. Unlike ConnectedManikinStaticDict, setting
        /// it raises no event.
        /// </summary>
        public static Dictionary<string, bool> CopyOfConnectedManikinDict
        {
            get { return m_CopyOfConnectedManikinDict; }
            set { m_CopyOfConnectedManikinDict = value; }
        }

        public bool SkillReporterRunning
        {
            get { return m_SkillReporterRunning; }
            set { m_SkillReporterRunning = value; }
        }

        #endregion

        #endregion

        #region Public Functions

        /// <summary>
        /// Builds the proxy wrapper, the service and address lists, and the guideline holders.
        /// Failures are only logged, so an instance can exist with some of these fields still null.
        /// </summary>
        public BLEDevice()
        {
            InitializeMemberVariables();
        }

        /// <summary>
        /// Runs only when Dispose has not already suppressed finalization. It passes false so that
        /// the Dispose path can tell it was not called from user code.
        /// </summary>
        ~BLEDevice()
        {
            Dispose(false);
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Creates the comparer, the service data and one empty holder for each previous
        /// compression and ventilation value. An exception is logged and not rethrown, so holders
        /// created after the failing step stay null.
        /// </summary>
        private void InitializeGuidelineData()
        {
            try
            {
            m_Comparer = new GuidelineComparer();
            m_GuidelineServiceData = new GuidelineServiceData();

            m_PrevGuidelineCompDepthData = new GuidelineServiceData.GuidelineCompressionDepth();
            m_PrevGuidelineCompReleaseData = new GuidelineServiceData.GuidelineCompressionRelease();
            m_PrevGuidelineCompRateData = new GuidelineServiceData.GuidelineCompressionRate();
            m_PrevGuidelineCompInactivityData = new GuidelineServiceData.GuidelineCompressionInactivity();
            m_PrevGuidelineCompCountData = new GuidelineServiceData.GuidelineCompressionCount();
            m_PrevGuidelineCompHandPosData = new GuidelineServiceData.GuidelineCompressionHandPos();

            m_PrevGuidelineVentVolData = new GuidelineServiceData.GuidelineVentVolume();
            m_PrevGuidelineVentRateData = new GuidelineServiceData.GuidelineVentRate();
            m_PrevGuidelineVentCountData = new GuidelineServiceData.GuidelineVentCount();
            m_PrevGuidelineVentInactivityData = new GuidelineServiceData.GuidelineVentInactivity();
            }
            catch (Exception e)
            {
                log.Error(string.Format("Exception Occured in InitializeGuidelineData, Exception Details {0} ", e.Message.ToString()));
            }
        }

        /// <summary>
        /// The proxy wrapper must exist before CreateConnectionAndDataChannels calls
        /// CreateTCPConnection on it. InitializeGuidelineData runs last, so an exception from the
        /// lists also skips the guideline holders.
        /// </summary>
        private void InitializeMemberVariables()
        {
            try
            {
            m_ProxyWrapper = new ProxyWrapper.ProxyWrapper();
            m_BleServices = new List<GattDeviceService>();
            m_BleAddressList = new List<ulong>();

            InitializeGuidelineData();
            }
            catch (Exception e)
            {
                log.Error(string.Format("Exception Occured in InitializeMemberVariables, Exception Details {0} ", e.Message.ToString()));
            }
        }

        /// <summary>
        /// Does nothing when the wrapper was never created. Errors from the wrapper are logged and
        /// not rethrown, so callers such as ReleaseResouces go on to their next step.
        /// </summary>
        public void CloseSocket()
        {
            try
            {
            if (m_ProxyWrapper != null)
            {
                m_ProxyWrapper.CloseSocket();
            }
            }
            catch (Exception e)
            {
                log.Error(string.Format("Exception Occured in CloseSocket, Exception Details {0} ", e.Message.ToString()));
            }
        }

        /// <summary>
        /// Releases what the session took: detaches the handlers that were attached, closes the
        /// link to the reporting application so that its port can be listened on again, and lets
        /// go of the device and its services.
        /// </summary>
        public void ReleaseResouces()
        {
            try
            {
                // Every step sits in one try block, so an exception in any detach step skips the
                // socket close and the disposal that follow, and it is only logged.
                if (m_IsCompCompleteEventRegistered)
                {
                    m_CompCompleteEventCharacteristic.ValueChanged -= CompressionCompleteEvent;
                }
                if (m_IsCompWaveRegistered)
                {
                    m_CompCompleteWaveCharacteristic.ValueChanged -= CompressionWaveEvent;
                }
                if (m_IsVentWaveRegistered)
                {
                    m_VentCompleteWaveCharacteristic.ValueChanged -= VentilationWaveEvent;
                }
                if (m_IsBatteryEventRegistered)
                {
                    // Every characteristic of the battery service got the handler.
                    foreach (GattCharacteristic characteristic in m_GattBatteryCharResult.Characteristics)
                    {
                        characteristic.ValueChanged -= Battery_Characteristic_ValueChanged_Event;
                    }
                }
                if (m_IsGuidelineStatusEventRegistered)
                {
                    m_GuidelineStatusCharacteristic.ValueChanged -= Guideline_Status_Characteristics_ValueChanged;
                }
                if (m_IsConnectionStatusChangedRegistered)
                {
                    m_bleDevice.ConnectionStatusChanged -= Ble_ConnectionStatusChanged_Event;
                }

                // The socket is closed before the BLE objects are disposed, so the reporting
                // application loses the link even if disposing a service fails.
                CloseSocket();

                foreach (GattDeviceService service in m_BleServices)
                {
                    service.Dispose();
                }
                // Emptying the list after disposal means a second call to ReleaseResouces does not
                // dispose the same services again.
                m_BleServices.Clear();
                if (m_bleDevice != null)
                {
                    m_bleDevice.Dispose();
                    // Setting the field to null makes a repeated call skip the device disposal.
                    m_bleDevice = null;
                }
            }
            catch (Exception e)
            {
                log.Error(string.Format("Exception Occured in ReleaseResouces, Exception Details {0} ", e.Message.ToString()));
            }
        }

        /// <summary>
        /// Opens the TCP channel, connects over BLE, then polls the reporting application for
        /// commands until SkillReporterRunning turns false or the socket drops. Returns false when
        /// the socket cannot be created, the BLE connection fails or the socket disconnects.
        /// </summary>
        async Task<bool> CreateConnectionAndDataChannels(UInt16 devicePortNumber, int manikinType, UInt64 manikinAddress)
        {
            // Starts true and becomes false only on the three failure paths. When an exception is
            // caught, the method returns whatever value the flag held at that moment, so the
            // result can still be true.
            bool tcpConnectionStatus = true;
            // These locals go by ref into GetCommandMessages on every pass, so their values carry
            // over from one pass to the next unless they are reset below.
            Int32 bufferOffset = 0;
            bool guideLineDataChanged = false;
            // The "no command" marker. ProcessIncomingCommandMessages ignores it.
            int cmdId = (int)Utility.CommandID.CMD_NOT_DEFINED;
            int cprStatsType = -1;
            int sessionCommand = -1;
            int sessionStop = -1;
            bool commandStartReceived = false;
            bool commandIdleReceived = false;
            bool commandProtocolReceived = false;
            int protocolType = -1;
            int guidelineMode = -1;
            try
            {
            m_TcpSocketCreationStatus = m_ProxyWrapper.CreateTCPConnection(devicePortNumber,manikinType);
            // The BLE connection is tried only after the socket exists, so a manikin is never
            // connected without a channel to report on.
            if(m_TcpSocketCreationStatus != 0)
            {
                // Saved only after the socket has been created.
                m_ManikinType = manikinType;
                bool connectionStatus = await ConnectToBleDevice(manikinAddress);
                if (connectionStatus == true )
                {
                    string manikinName = Utility.GetManikinName(m_ConnectedManikinName);
                    log.Info(string.Format("Connected {0}", manikinName));

                    while (m_SkillReporterRunning)
                    {
                        m_ProxyWrapper.GetCommandMessages(ref bufferOffset,
                                                          ref cmdId,
                                                          ref guideLineDataChanged,
                                                          ref cprStatsType,
                                                          ref sessionCommand,
                                                          ref sessionStop,
                                                          ref commandStartReceived,
                                                          ref commandIdleReceived,
                                                          ref commandProtocolReceived,
                                                          ref protocolType,
                                                          ref guidelineMode
                                                          );

                        // Leaving the loop here makes the method return false, which
                        // StartDeviceCommunication passes on to its caller.
                        if (bufferOffset == Utility.SOCKET_DISCONNECT_VALUE)
                        {
                            tcpConnectionStatus = false;
                            break;
                        }

                        // At most one request is turned into a command per pass, in this order:
                        // guideline change, stats request, start, idle, protocol. For example, if
                        // the stats type and the start flag arrive together, this pass issues
                        // CMD_REQ_CPR_STATS, and commandStartReceived stays true for a later pass.
                        // A guideline read that fails leaves guideLineDataChanged true, so the
                        // read is tried again on the next pass and the other requests wait behind
                        // it.
                        if (guideLineDataChanged)
                        {
                            if (ReadChangedGuidelinesFromSettingsMenu())
                            {
                                m_ChangedGuidelinesRead = true;
                                guideLineDataChanged = false;
                            }
                        }
                        else if (cprStatsType != -1)
                        {
                            // The switch in ProcessIncomingCommandMessages does nothing for
                            // CMD_REQ_CPR_STATS.
                            cmdId = (int)Utility.CommandID.CMD_REQ_CPR_STATS;
                        }
                        else if (commandStartReceived == true)
                        {
                            cmdId = (int)Utility.CommandID.CMD_START;
                            commandStartReceived = false;
                        }
                        else if (commandIdleReceived == true)
                        {
                            cmdId = (int)Utility.CommandID.CMD_ENTER_IDLE_STATE;
                            commandIdleReceived = false;
                        }
                        else if (commandProtocolReceived)
                        {
                            cmdId = (int)Utility.CommandID.CMD_CPR_PROTOCOL_CTRL;
                            commandProtocolReceived = false;
                        }

                        // The call is async void and is not awaited, so the loop polls again while
                        // the session reads and writes of this command may still be running.
                        ProcessIncomingCommandMessages(cmdId,
                                                       sessionCommand,
                                                       sessionStop,
                                                       protocolType,
                                                       cprStatsType,
                                                       guidelineMode);
                        // These values are reset after each pass so that one value received is
                        // acted on only once.
                        sessionCommand = -1;
                        sessionStop = -1;
                        protocolType = -1;
                        cprStatsType = -1;
                    }
                }
                else
                {
                    tcpConnectionStatus = false;
                    log.Info(string.Format("{0} failed to connect on BLE", Utility.GetManikinName(m_ConnectedManikinName)));
                }
            }
            else
            {
                tcpConnectionStatus = false;
            }
            }
            catch (Exception e)
            {
                log.Error(string.Format("Exception Occured in CreateConnectionAndDataChannels, Exception Details {0} ", e.Message.ToString()));
            }
            return tcpConnectionStatus;
        }

        /// <summary>
        /// The public entry point. Its result is the result of CreateConnectionAndDataChannels, so
        /// true means the loop ended because SkillReporterRunning became false or an exception was
        /// caught, and false means a socket, BLE or disconnect failure.
        /// </summary>
        public async Task<bool> StartDeviceCommunication(UInt16 devicePortNumber, int manikinType, UInt64 manikinAddress)
        {
            bool socketConnectionStatus = true;
            try
            {
            socketConnectionStatus = await CreateConnectionAndDataChannels(devicePortNumber, manikinType,manikinAddress);
            }
            catch (Exception e)
            {
                log.Error(string.Format("Exception Occured in StartDeviceCommunication, Exception Details {0} ", e.Message.ToString()));
            }
            return socketConnectionStatus;
        }

        /// <summary>
        /// Runs as async void, so callers cannot await it or see its exceptions. Anything thrown
        /// after an await is caught and logged here.
        /// </summary>
        async void ProcessIncomingCommandMessages(int commandId,
                                                 int sessionCommand,
                                                 int sessionStop,
                                                 int protocolType,
                                                 int cprStatsType,
                                                 int guidelineMode)
        {
            try
            {
            // CMD_NOT_DEFINED is the "no command" value passed on passes where nothing arrived.
            if (commandId != (int)Utility.CommandID.CMD_NOT_DEFINED)
            {
                switch ((Utility.CommandID)commandId)
                {
                    case Utility.CommandID.CMD_REQ_VERSIONINFO:
                        {
                            GetFirmwareDetails();
                            break;
                        }

                    // A keep-alive ping from the reporting application is answered with the
                    // battery data.
                    case Utility.CommandID.CMD_CLIENT_ALIVE_PING:
                        {
                            GetBatteryData();
                            break;
                        }

                    // The action depends on the session value the manikin reports. A running
                    // session is stopped and moved to config first, a finished, aborted or
                    // auto-started session is sent straight to config, and a session already in
                    // config is used as it is. Each path then writes the protocol and any pending
                    // guidelines, clears the old scores and writes auto-start. Any other session
                    // value makes this command do nothing. The three paths share the same tail, so
                    // a change to one of them needs the same change in the other two.
                    case Utility.CommandID.CMD_START:
                        {
                            int sessionValueCmdStart = await ReadSessionValue();
                            if (sessionValueCmdStart == Utility.SESSION_START)
                            {
                                // If the stop write fails, the session is left as it is and
                                // nothing else is written.
                                bool sessionSetStatus = await WriteSessionValue(Utility.SESSION_VALUE_STOP);

                                if (sessionSetStatus)
                                {
                                    // The elapsed time is a difference of TickCount values in
                                    // milliseconds. It stays correct when the counter wraps
                                    // because int subtraction is unchecked by default: a start of
                                    // 2,147,483,000 and a later reading of -2,147,483,296 give
                                    // 1000.
                                    int tickCount = Environment.TickCount;
                                    do
                                    {
                                        // The loop has no delay, so it keeps reading until the
                                        // manikin reports config. After more than 1000 ms it
                                        // writes config itself and moves on.
                                        if (Environment.TickCount - tickCount > 1000)
                                        {
                                            await WriteSessionValue(Utility.SESSION_VALUE_CONFIG);
                                            break;
                                        }
                                    } while (await ReadSessionValue() != Utility.SESSION_CONFIG);

                                    WriteQCPRProtocolValues(m_protocolType);
                                    if (m_ChangedGuidelinesRead == true)
                                    {
                                        bool wGuidelines = await WriteChangedGuidelines();
                                        if (wGuidelines == true)
                                        {
                                            m_ChangedGuidelinesRead = false;
                                        }
                                    }
                                    // Cleared so that SendCPRStatistics cannot send the scores of
                                    // the previous session while this one runs.
                                    m_QcprStats = null;
                                    ResetWaveDataMembers();
                                    bool sessionWriteStatus = await WriteSessionValue(Utility.SESSION_VALUE_AUTO_START);
                                    if (!sessionWriteStatus)
                                    {
                                        break;
                                    }
                                }
                            }
                            else if ((sessionValueCmdStart == Utility.SESSION_AUTO_START) ||
                                    (sessionValueCmdStart == Utility.SESSION_ABORT) ||
                                    (sessionValueCmdStart == Utility.SESSION_STOP))
                            {
                                // If the move to config fails, the protocol, the guidelines and
                                // the auto-start are not written.
                                bool gotoConfigStatus = await WriteSessionValue(Utility.SESSION_VALUE_CONFIG);
                                if (!gotoConfigStatus)
                                {
                                    break;
                                }

                                WriteQCPRProtocolValues(m_protocolType);
                                if (m_ChangedGuidelinesRead == true)
                                {
                                    bool wGuidelines = await WriteChangedGuidelines();
                                    if (wGuidelines == true)
                                    {
                                        m_ChangedGuidelinesRead = false;
                                    }
                                }
                                m_QcprStats = null;
                                ResetWaveDataMembers();
                                bool sessionWriteStatus = await WriteSessionValue(Utility.SESSION_VALUE_AUTO_START);
                                if (!sessionWriteStatus)
                                {
                                    break;
                                }
                            }
                            else if (sessionValueCmdStart == Utility.SESSION_CONFIG)
                            {
                                // The manikin is already in config, so no session value is written
                                // before the protocol.
                                WriteQCPRProtocolValues(m_protocolType);
                                if (m_ChangedGuidelinesRead == true)
                                {
                                    bool wGuidelines = await WriteChangedGuidelines();
                                    if (wGuidelines == true)
                                    {
                                        m_ChangedGuidelinesRead = false;
                                    }
                                }
                                m_QcprStats = null;
                                ResetWaveDataMembers();
                                bool sessionWriteStatus = await WriteSessionValue(Utility.SESSION_VALUE_AUTO_START);
                                if (!sessionWriteStatus)
                                {
                                    break;
                                }
                            }
                            break;
                        }

                    // Neither command needs any work here. A stats request only produces scores
                    // through CMD_SESSION_CONTROL.
                    case Utility.CommandID.CMD_GUIDELINES:
                    case Utility.CommandID.CMD_REQ_CPR_STATS:
                        {
                            break;
                        }

                    case Utility.CommandID.CMD_SESSION_CONTROL:
                        {
                            // Only the pair of config plus stop acts on the session. Any other
                            // combination leaves the command without effect.
                            if ((sessionCommand == Utility.SESSION_CMD_CONFIG) &&
                                (sessionStop == Utility.SESSION_CMD_STOP))
                            {
                                // A running session is stopped and its scores are sent. A session
                                // that was auto-started but not yet begun is aborted instead, and
                                // no scores are sent for it.
                                int sessionValueSessionControl = await ReadSessionValue();
                                if (sessionValueSessionControl == Utility.SESSION_START)
                                {
                                    bool sessionStatus = await WriteSessionValue(Utility.SESSION_VALUE_STOP);
                                    if (sessionStatus)
                                    {
                                        // Reads until the manikin reports SESSION_CONFIG, then
                                        // reads the scores. As in CMD_START, after more than
                                        // 1000 ms it stops waiting and moves on.
                                        int sessionValueAfterStop = 0;
                                        int tickCount = Environment.TickCount;
                                        do
                                        {
                                            if (Environment.TickCount - tickCount > 1000)
                                            {
                                                break;
                                            }
                                            sessionValueAfterStop = await ReadSessionValue();
                                        } while (sessionValueAfterStop != Utility.SESSION_CONFIG);
                                        // This read runs whether the wait ended on config or on
                                        // the timeout. If it yields null, each of the three sends
                                        // below only logs.
                                        m_QcprStats = await ReadQCPRScores();
                                        // The types 0, 3 and 5 are the three cases
                                        // SendCPRStatistics handles: guideline-independent stats,
                                        // guideline-dependent stats and scores.
                                        SendCPRStatistics(0);
                                        SendCPRStatistics(3);
                                        SendCPRStatistics(5);
                                    }
                                }
                                else if (sessionValueSessionControl == Utility.SESSION_AUTO_START)
                                {
                                    bool abortStatus = await WriteSessionValue(Utility.SESSION_VALUE_ABORT);
                                    if (abortStatus == true)
                                    {
                                        break;
                                    }
                                }
                                else
                                {
                                    break;
                                }
                            }
                            else
                            {
                                break;
                            }
                            break;
                        }

                    case Utility.CommandID.CMD_CPR_PROTOCOL_CTRL:
                        {
                            // Maps the reporting application's protocol index 0-5 onto the manikin
                            // constants and echoes the index back. Any other index changes nothing
                            // and sends no reply. The choice reaches the manikin only at the next
                            // CMD_START, through WriteQCPRProtocolValues.
                            switch (protocolType)
                            {
                                case 0:
                                    {
                                        m_protocolType = Utility.PROTOCOL_SINGLE_CPR;
                                        m_ProxyWrapper.SendProtocolTypeReply(protocolType);
                                        break;
                                    }
                                case 1:
                                    {
                                        m_protocolType = Utility.PROTOCOL_COMP_ONLY;
                                        m_ProxyWrapper.SendProtocolTypeReply(protocolType);
                                        break;
                                    }
                                case 2:
                                    {
                                        m_protocolType = Utility.PROTOCOL_VENTS_ONLY;
                                        m_ProxyWrapper.SendProtocolTypeReply(protocolType);
                                        break;
                                    }
                                case 3:
                                    {
                                        m_protocolType = Utility.PROTOCOL_AUTOMATIC;
                                        m_ProxyWrapper.SendProtocolTypeReply(protocolType);
                                        break;
                                    }
                                case 4:
                                    {
                                        m_protocolType = Utility.PROTOCOL_TWO_CPR;
                                        m_ProxyWrapper.SendProtocolTypeReply(protocolType);
                                        break;
                                    }
                                case 5:
                                    {
                                        m_protocolType = Utility.PROTOCOL_HIGH_PERF;
                                        m_ProxyWrapper.SendProtocolTypeReply(protocolType);
                                        break;
                                    }
                            }

                            break;
                        }
                } // end of switch
            }
            }
            catch (Exception e)
            {
                log.Error(string.Format("Exception Occured in ProcessIncomingCommandMessages, Exception Details {0} ", e.Message.ToString()));
            }
        }

        /// <summary>
        /// Writes the guideline enumeration, waits for the manikin to report guideline status, then
        /// reads the description, compression and ventilation characteristics. Only when all three
        /// reads give a set does it save them as the previous set and send them to the reporting
        /// application. It returns false on a timeout, on any null read and on an exception.
        /// </summary>
        async Task<bool> SendGuidelineValuesToSkillReporter()
        {
            bool status = false;
            try
            {
            await WriteGuidelineEnumeration();
            int tickCount = Environment.TickCount;
            // The flag is polled every 100 ms, about 50 times before the 5000 ms limit. If
            // SkillReporterRunning becomes false, the loop ends without the flag and the reads
            // below still run.
            while (m_GuidelineStatusReady == false && m_SkillReporterRunning == true)
            {
                if (Environment.TickCount - tickCount > 5000)
                {
                    log.Info(string.Format("m_GuidelineStatusReady not received for {0}", Utility.GetManikinName(m_ConnectedManikinName)));
                    return false;
                }
                await Task.Delay(100);
            }

            m_GuidelineDescriptionReadFromManikin = await ReadQCPRGuidelineDescriptionCharacteristics();
            m_GuidelineCompressionReadFromManikin = await ReadQCPRGuidelineCompressionCharacteristics();
            m_GuidelineVentilationReadFromManikin = await ReadQCPRGuidelineVentilationCharacteristics();


            // A partial read saves and sends nothing, so the previous set keeps its earlier
            // values.
            if (m_GuidelineDescriptionReadFromManikin != null &&
                m_GuidelineCompressionReadFromManikin != null &&
                m_GuidelineVentilationReadFromManikin != null)
            {
                m_PrevChangedGuidelineDesciption = m_GuidelineDescriptionReadFromManikin;
                m_PrevChangedGuidelineCompression = m_GuidelineCompressionReadFromManikin;
                m_PrevChangedGuidelineVentilation = m_GuidelineVentilationReadFromManikin;

                // Splits the compression set into its six fields and the ventilation set into its
                // four, each stored in its own m_PrevGuideline... holder.
                SavePreviousGuidelineCompressionData(m_PrevChangedGuidelineCompression, Utility.GuidelineCompDataType.COMP_DEPTH);
                SavePreviousGuidelineCompressionData(m_PrevChangedGuidelineCompression, Utility.GuidelineCompDataType.COMP_RATE);
                SavePreviousGuidelineCompressionData(m_PrevChangedGuidelineCompression, Utility.GuidelineCompDataType.COMP_RELEASE);
                SavePreviousGuidelineCompressionData(m_PrevChangedGuidelineCompression, Utility.GuidelineCompDataType.COMP_COUNT);
                SavePreviousGuidelineCompressionData(m_PrevChangedGuidelineCompression, Utility.GuidelineCompDataType.COMP_INACTIVITY);
                SavePreviousGuidelineCompressionData(m_PrevChangedGuidelineCompression, Utility.GuidelineCompDataType.COMP_HANDPOS);

                SavePreviousGuidelineVentilationData(m_PrevChangedGuidelineVentilation, Utility.GuidelineVentDataType.VENT_VOLUME);
                SavePreviousGuidelineVentilationData(m_PrevChangedGuidelineVentilation, Utility.GuidelineVentDataType.VENT_RATE);
                SavePreviousGuidelineVentilationData(m_PrevChangedGuidelineVentilation, Utility.GuidelineVentDataType.VENT_COUNT);
                SavePreviousGuidelineVentilationData(m_PrevChangedGuidelineVentilation, Utility.GuidelineVentDataType.VENT_INACTIVITY);

                // Sends exactly the three sets that were just saved, so what the reporting
                // application holds matches the previous set.
                m_ProxyWrapper.SendQCPRGuidelineData(m_GuidelineDescriptionReadFromManikin,
                                                        m_GuidelineCompressionReadFromManikin,
                                                        m_GuidelineVentilationReadFromManikin);

                status = true;
            }
            }
            catch (Exception e)
            {
                status = false;
                log.Error(string.Format("Exception Occured in SendGuidelineValuesToSkillReporter, Exception Details {0} ", e.Message.ToString()));
            }
            return status;
        }

        /// <summary>
        /// Picks the message by type: 0 sends the guideline-independent stats, 3 the
        /// guideline-dependent stats and 5 the CPR scores. Any other type sends nothing and logs
        /// nothing.
        /// </summary>
        void SendCPRStatistics(int cprStatType)
        {
            try
            {
            switch (cprStatType)
            {
                case 0:
                    {
                        // Stays null between a session start and the next score read, so a request
                        // in that gap is only logged.
                        if (m_QcprStats != null)
                        {
                            m_ProxyWrapper.SendGLIndependentStats(m_QcprStats);
                        }
                        else
                        {
                            log.Info(string.Format("SendGLIndependentStats while no data: {0}", m_ConnectedManikinName));
                        }
                        break;
                    }

                case 3:
                    {
                        if (m_QcprStats != null)
                        {
                            m_ProxyWrapper.SendGLDependentStats(m_QcprStats);
                        }
                        else
                        {
                            log.Info(string.Format("SendGLDependentStats while no data: {0}", m_ConnectedManikinName));
                        }
                        break;
                    }

                case 5:
                    {
                        if (m_QcprStats != null)
                        {
                            m_ProxyWrapper.SendCPRScores(m_QcprStats);
                        }
                        else
                        {
                            log.Info(string.Format("SendCPRScores while no data: {0}", m_ConnectedManikinName));
                        }
                        break;
                    }
            }
            }
            catch (Exception e)
            {
                log.Error(string.Format("Exception Occured in SendCPRStatistics, Exception Details {0} ", e.Message.ToString()));
            }
        }

        /// <summary>
        /// Fresh objects are created before the wrapper fills them through ref. Success needs all
        /// three to be non-null after the call, and on false the caller keeps its change flag set
        /// and tries again on the next pass.
        /// </summary>
        bool ReadChangedGuidelinesFromSettingsMenu()
        {
            bool success = false;
            // These fields are replaced even when the read then fails, so sets that were read
            // earlier and are still pending are lost.
            m_ChangedGuidelineDescription = new QCPRGuideLineDescriptionStructure();
            m_ChangedGuidelineCompression = new QCPRGuideLineCompression();
            m_ChangedGuidelineVentilation = new QCPRGuideLineVentilation();
            try
            {
            m_ProxyWrapper.ReadChangedGuideLineData(ref m_ChangedGuidelineDescription, ref m_ChangedGuidelineCompression, ref m_ChangedGuidelineVentilation);
            if (m_ChangedGuidelineDescription != null && m_ChangedGuidelineCompression != null && m_ChangedGuidelineVentilation != null)
            {
                success = true;
            }
            }
            catch (Exception e)
            {
                success = false;
                // An exception from the wrapper is treated like a failed read: it is logged and
                // false is returned, so the caller tries again.
                log.Error("Exception in ReadChangedGuidelinesFromSettingsMenu, exception details " + e.Message.ToString());
            }

            return success;
        }
        #endregion
    }
}
