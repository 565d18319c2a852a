/*
 * Carries requests from the reporting application into the program and sends replies and
 * unsolicited messages back over a single TCP connection. OpenConnection blocks until one client
 * connects, then keeps the listener, socket, stream and reader in fields beside the unmanaged
 * controller struct, whose m_IsConnected flag tracks the link. GetCommandMessages pulls one frame
 * at a time through ReadFrame and turns each request into ref outputs. A guidelines request also
 * stores its payload, which ReadChangedGuideLineData unpacks later. Every send builds the whole
 * frame in memory and writes it through SendFrame under one lock. The guideline and version
 * structures are packed by reflection over their public fields in declaration order; the
 * statistics are packed field by field.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ProxyWrapper
{
    /// <summary>
    /// The TCP link to the reporting application. Every message is one frame: an id byte, a
    /// little-endian UInt16 payload length, then the payload. Numbers are little-endian and
    /// structures go field by field in declaration order.
    /// </summary>
    public partial class ProxyWrapper
    {
        // bufferOffset once the link is closed (BLEProxyServer's Utility.SOCKET_DISCONNECT_VALUE).
        private const int LINK_CLOSED = -1;

        // Request ids, the values of BLEProxyServer's Utility.CommandID. Replies go back under
        // the id of their request.
        private const int CMD_NOT_DEFINED = -10;
        /// <summary>
        /// These ids are bytes, so SendFrame writes each as the single id byte. CMD_NOT_DEFINED
        /// above is an int outside 0 to 255, so it can never equal an id read from a frame.
        /// </summary>
        private const byte CMD_REQ_VERSIONINFO = 9;
        private const byte CMD_GUIDELINES = 22;
        private const byte CMD_CLIENT_ALIVE_PING = 42;
        private const byte CMD_SESSION_CONTROL = 117;
        private const byte CMD_CPR_PROTOCOL_CTRL = 120;
        private const byte CMD_START = 21;
        private const byte CMD_ENTER_IDLE_STATE = 4;
        private const byte CMD_REQ_CPR_STATS = 39;

        // Ids of the messages that are sent without a request.
        private const byte MSG_COMPRESSION_VENTILATION_SAMPLES = 50;
        private const byte MSG_HAND_POSITION = 51;
        private const byte MSG_GL_INDEPENDENT_BIN_STATS_TEST = 52;

        // Statistics types, as in the statistics request: the first payload byte of a statistics
        // message.
        private const byte STATS_GL_INDEPENDENT = 0;
        private const byte STATS_GL_DEPENDENT = 3;
        private const byte STATS_SCORES = 5;

        // How long one GetCommandMessages call waits for a message.
        private const int COMMAND_WAIT_MICROSECONDS = 50000;

        /// <summary>
        /// One client at a time: OpenConnection sets all four fields, and the reader wraps the same
        /// stream that SendFrame writes to.
        /// </summary>
        private TcpListener m_Listener;
        private TcpClient m_Client;
        private NetworkStream m_Stream;
        private BinaryReader m_Reader;
        /// <summary>
        /// Serialises the stream writes in SendFrame, so frames from different threads never
        /// interleave.
        /// </summary>
        private object m_SendLock = new object();

        // Payload of the last guidelines request after its mode byte, for ReadChangedGuideLineData.
        private byte[] m_ChangedGuidelines;

        /// <summary>
        /// AllocHGlobal leaves the memory uninitialised, so a default struct is written over it at
        /// once, giving port 0 and m_IsConnected 0 until OpenConnection sets them.
        /// </summary>
        public unsafe ProxyWrapper()
        {
            m_lock = new object();
            m_pVirtualBoardCommController = (VirtualBoardCommController*)Marshal.AllocHGlobal(sizeof(VirtualBoardCommController));
            *m_pVirtualBoardCommController = new VirtualBoardCommController();
        }

        ~ProxyWrapper()
        {
            Dispose(false);
        }

        /// <summary>
        /// The pointer is nulled after FreeHGlobal, so a second call finds null and frees nothing
        /// twice.
        /// </summary>
        private unsafe void DisposeNative()
        {
            if (m_pVirtualBoardCommController != null)
            {
                Marshal.FreeHGlobal((IntPtr)m_pVirtualBoardCommController);
                m_pVirtualBoardCommController = null;
            }
        }

        /// <summary>
        /// Any nonzero flag counts as connected.
        /// </summary>
        private unsafe bool IsConnected(VirtualBoardCommController* controller)
        {
            return controller->m_IsConnected != 0;
        }

        /// <summary>
        /// Listens on the port on every local address and returns once the reporting application
        /// has connected.
        /// </summary>
        private unsafe bool OpenConnection(VirtualBoardCommController* controller, UInt16 portNumber)
        {
            controller->m_PortNumber = portNumber;
            m_Listener = new TcpListener(IPAddress.Any, controller->m_PortNumber);
            m_Listener.Start();
            // Blocks until a client connects. Only this one client is accepted, and the listener
            // stays started until CloseConnection stops it.
            m_Client = m_Listener.AcceptTcpClient();
            m_Stream = m_Client.GetStream();
            m_Reader = new BinaryReader(m_Stream);
            controller->m_IsConnected = 1;
            // Failures do not return false; they surface as exceptions from Start or
            // AcceptTcpClient.
            return true;
        }

        /// <summary>
        /// Closes the link and the listener, so that the port can be listened on again.
        /// </summary>
        private unsafe void CloseConnection(VirtualBoardCommController* controller)
        {
            // The flag is cleared first, so the link reads as closed even if Close or Stop throws.
            controller->m_IsConnected = 0;
            // The null checks let this run before OpenConnection has set the fields. The stream
            // and reader stay in their fields.
            if (m_Client != null)
            {
                m_Client.Close();
            }
            if (m_Listener != null)
            {
                m_Listener.Stop();
            }
        }

        private unsafe void SetPercentBatteryPower(VirtualBoardCommController* controller, UInt32 batteryLevel)
        {
            // The battery level goes out as a 4-byte little-endian UInt32; for 80 the frame is 2A
            // 04 00 50 00 00 00.
            SendFrame(CMD_CLIENT_ALIVE_PING, writer => writer.Write(batteryLevel));
        }

        private unsafe void RunGLIndependentBinStatsTestCommand(VirtualBoardCommController* controller)
        {
            // Empty payload: the whole frame is 34 00 00, which is id 52 followed by a zero
            // length.
            SendFrame(MSG_GL_INDEPENDENT_BIN_STATS_TEST, writer => { });
        }

        private unsafe void RunCompressionVentilationSamplesTestCommand(VirtualBoardCommController* controller, int compDepth, int ventVol)
        {
            // Depth and then volume, each as a 4-byte Int32: an 8-byte payload in an 11-byte
            // frame.
            SendFrame(MSG_COMPRESSION_VENTILATION_SAMPLES, writer =>
            {
                writer.Write(compDepth);
                writer.Write(ventVol);
            });
        }

        private unsafe void SendHandPosition(VirtualBoardCommController* controller, byte handPos)
        {
            // A 4-byte frame: id, length 01 00, then the position byte.
            SendFrame(MSG_HAND_POSITION, writer => writer.Write(handPos));
        }

        /// <summary>
        /// Echoes the protocol index as the request carried it, in one byte.
        /// </summary>
        private unsafe void SendProtocolType(VirtualBoardCommController* controller, int protocolType)
        {
            // protocolType comes from payload[0] in GetCommandMessages, so it is 0 to 255 and the
            // cast returns it unchanged. A larger value would keep only its low byte; 300 gives
            // 44.
            SendFrame(CMD_CPR_PROTOCOL_CTRL, writer => writer.Write((byte)protocolType));
        }

        /// <summary>
        /// Waits briefly for the next request and turns it into the outputs the command loop
        /// reads. cmdId is set on every call, to the request's id or to CMD_NOT_DEFINED when none
        /// came; bufferOffset becomes -1 once the link is closed. Flags are only set here; the
        /// caller clears what it consumes.
        /// </summary>
        public void GetCommandMessages(ref int bufferOffset, ref int cmdId, ref bool guideLineDataChanged, ref int cprStatsType,
                                       ref int sessionCommand, ref int sessionStop, ref bool commandStartReceived,
                                       ref bool commandIdleReceived, ref bool commandProtocolReceived, ref int protocolType,
                                       ref int guidelineMode)
        {
            byte[] payload;
            int id = ReadFrame(out payload);
            // Reset before anything else, so that a timeout or a closed link never leaves the
            // previous call's id for the caller to act on again.
            cmdId = CMD_NOT_DEFINED;
            if (id == LINK_CLOSED)
            {
                bufferOffset = LINK_CLOSED;
                return;
            }
            // A null payload here means the poll timed out. Every other output keeps its value.
            if (payload == null)
            {
                return;
            }
            // An unknown id is still passed on in cmdId but changes no other output, since the
            // switch has no default.
            cmdId = id;
            switch (cmdId)
            {
                case CMD_SESSION_CONTROL:
                    // Needs at least two payload bytes. A shorter payload throws
                    // IndexOutOfRangeException out of this method, because ReadFrame's catch does
                    // not cover it.
                    sessionCommand = payload[0];
                    sessionStop = payload[1];
                    break;
                case CMD_START:
                    commandStartReceived = true;
                    break;
                case CMD_ENTER_IDLE_STATE:
                    commandIdleReceived = true;
                    break;
                case CMD_CPR_PROTOCOL_CTRL:
                    protocolType = payload[0];
                    commandProtocolReceived = true;
                    break;
                case CMD_REQ_CPR_STATS:
                    // The value matches one of the STATS_ constants that the three statistics
                    // senders write back as their first byte.
                    cprStatsType = payload[0];
                    break;
                case CMD_GUIDELINES:
                    guidelineMode = payload[0];
                    // Keeps everything after the mode byte. A 52-byte request leaves the 51 bytes
                    // of the three guideline structures, and a later guidelines request replaces
                    // them even if they were never read.
                    m_ChangedGuidelines = payload.Skip(1).ToArray();
                    guideLineDataChanged = true;
                    break;
            }
        }

        /// <summary>
        /// Returns the id of the next frame with its payload, CMD_NOT_DEFINED with a null payload
        /// when none came in time, or LINK_CLOSED with a null payload when the link is closed.
        /// </summary>
        private int ReadFrame(out byte[] payload)
        {
            payload = null;
            try
            {
                // Poll waits up to 50 ms. It returns true both when data is waiting and when the
                // peer has closed the connection, hence the Available check below.
                if (!m_Client.Client.Poll(COMMAND_WAIT_MICROSECONDS, SelectMode.SelectRead))
                {
                    return CMD_NOT_DEFINED;
                }
                // Readable with nothing to read: the reporting application has closed the link.
                if (m_Client.Available == 0)
                {
                    return LINK_CLOSED;
                }
                // The header is the id byte and then a UInt16 length. If the stream ends partway
                // through, an EndOfStreamException is thrown, and the catch turns it into
                // LINK_CLOSED.
                int id = m_Reader.ReadByte();
                int length = m_Reader.ReadUInt16();
                byte[] data = m_Reader.ReadBytes(length);
                // ReadBytes returns fewer bytes only when the stream ends, so a short payload is
                // treated as a closed link. A zero length gives an empty, non-null payload.
                if (data.Length == length)
                {
                    payload = data;
                    return id;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a call before OpenConnection has set m_Client, is printed
                // and reported as a closed link.
                System.Console.WriteLine(ex.Message);
            }
            return LINK_CLOSED;
        }

        /// <summary>
        /// Copies the values of the last guidelines request into the three objects.
        /// </summary>
        public void ReadChangedGuideLineData(ref QCPRGuideLineDescriptionStructure description,
                                             ref QCPRGuideLineCompression compression,
                                             ref QCPRGuideLineVentilation ventilation)
        {
            // Call only after a guidelines request: while m_ChangedGuidelines is null, the
            // MemoryStream constructor throws ArgumentNullException. The three reads share one
            // reader and take bytes 0 to 11, 12 to 33 and 34 to 50; fewer than 51 bytes makes a
            // read throw EndOfStreamException. The objects are filled in place, so they must not
            // be null.
            using (BinaryReader reader = new BinaryReader(new MemoryStream(m_ChangedGuidelines)))
            {
                ReadFields(reader, description);
                ReadFields(reader, compression);
                ReadFields(reader, ventilation);
            }
        }

        public void SendQCPRGuidelineData(QCPRGuideLineDescriptionStructure description,
                                          QCPRGuideLineCompression compression,
                                          QCPRGuideLineVentilation ventilation)
        {
            // The same 51-byte layout that ReadChangedGuideLineData reads, without the leading
            // mode byte.
            SendFrame(CMD_GUIDELINES, writer =>
            {
                WriteFields(writer, description);
                WriteFields(writer, compression);
                WriteFields(writer, ventilation);
            });
        }

        public void SendFirmwareData(StandardInfoServiceStructure standardInfo, int manikinType)
        {
            // 16 bytes of software revision followed by manikinType as a 4-byte Int32, giving a
            // 20-byte payload.
            SendFrame(CMD_REQ_VERSIONINFO, writer =>
            {
                WriteFields(writer, standardInfo);
                writer.Write(manikinType);
            });
        }

        public void SendGLIndependentStats(QCPRSessionStructure stats)
        {
            SendFrame(CMD_REQ_CPR_STATS, writer =>
            {
                // The STATS_ constants are bytes, so Write picks its one-byte overload. This
                // payload is 46 bytes, with each float written as a 4-byte IEEE single.
                writer.Write(STATS_GL_INDEPENDENT);
                writer.Write(stats.m_QcprSession_Episode_StartTimestamp);
                writer.Write(stats.m_Qcpr_Session_Episode_StopTimestamp);
                writer.Write(stats.m_QcprSession_Episode_DurationField);
                writer.Write(stats.m_QcprSession_Gen_Comp_Stat_Total_Num_Compressions);
                writer.Write(stats.m_QcprSession_Gen_Comp_Stat_Total_Num_Compressions_Cycles);
                writer.Write(stats.m_QcprSession_Gen_Comp_Stat_Num_Compressions_Inactivity_Periods);
                writer.Write(stats.m_QcprSession_Gen_Comp_Stat_Hands_On_Time);
                writer.Write(stats.m_QcprSession_Gen_Vent_Stat_Total_Num_Ventilations);
                writer.Write(stats.m_QcprSession_Gen_Vent_Stat_Total_Num_Ventilations_Cycles);
                writer.Write(stats.m_QcprSession_Comp_Depth_Stat_Avg);
                writer.Write(stats.m_QcprSession_Comp_Depth_Stat_Standard_Deviation);
                writer.Write(stats.m_QcprSession_Comp_Rate_Stat_Avg);
                writer.Write(stats.m_QcprSession_Comp_Rate_Stat_Standard_Deviation);
                writer.Write(stats.m_QcprSession_Vent_Vol_Stat_Avg_Volume);
                writer.Write(stats.m_QcprSession_Vent_Vol_Stat_Standard_Deviation_Volume);
                writer.Write(stats.m_QcprSession_Vent_Vol_Stat_Avg_Rate);
                writer.Write(stats.m_QcprSession_Vent_Vol_Stat_Standard_Deviation_Rate);
            });
        }

        public void SendGLDependentStats(QCPRSessionStructure stats)
        {
            SendFrame(CMD_REQ_CPR_STATS, writer =>
            {
                // Type byte plus nine percentage bytes: a 10-byte payload.
                writer.Write(STATS_GL_DEPENDENT);
                writer.Write(stats.m_QcprSession_Hand_Pos_Percent_Comp_With_Correct_HandPos);
                writer.Write(stats.m_QcprSession_Comp_Depth_Stat_Percent_Adequate);
                writer.Write(stats.m_QcprSession_Comp_Depth_Stat_Percent_Complete_Release);
                writer.Write(stats.m_QcprSession_Comp_Rate_Stat_Percent_Adequate);
                writer.Write(stats.m_QcprSession_Comp_Rate_Stat_Percent_Too_Slow);
                writer.Write(stats.m_QcprSession_Vent_Vol_Stat_Percent_Adequate_Volume);
                writer.Write(stats.m_QcprSession_Vent_Vol_Stat_Percent_Ventilations_Too_Low_Volume);
                writer.Write(stats.m_QcprSession_Vent_Vol_Stat_Percent_Adequate_Rate);
                writer.Write(stats.m_QcprSession_Vent_Vol_Stat_Percent_Ventilations_Rate_Too_Fast);
            });
        }

        public void SendCPRScores(QCPRSessionStructure stats)
        {
            SendFrame(CMD_REQ_CPR_STATS, writer =>
            {
                // Type byte plus nineteen score bytes: a 20-byte payload.
                writer.Write(STATS_SCORES);
                writer.Write(stats.m_QcprSession_Scoring_Total_Score);
                writer.Write(stats.m_QcprSession_Scoring_Compression_Score);
                writer.Write(stats.m_QcprSession_Scoring_FlowFractions_Score_Reduction);
                writer.Write(stats.m_QcprSession_Scoring_CompRelease_Score_Reduction);
                writer.Write(stats.m_QcprSession_Scoring_CompDepth_Score_Reduction);
                writer.Write(stats.m_QcprSession_Scoring_CompDeep_Depth_Score_Reduction);
                writer.Write(stats.m_QcprSession_Scoring_CompDeep_Stroke_Length_Score_Reduction);
                writer.Write(stats.m_QcprSession_Scoring_CompRate_Low_Score_Reduction);
                writer.Write(stats.m_QcprSession_Scoring_CompRate_High_Score_Reduction);
                writer.Write(stats.m_QcprSession_Scoring_CompHand_Pos_Score_Reduction);
                writer.Write(stats.m_QcprSession_Scoring_CompCycles_Score_Reduction);
                writer.Write(stats.m_QcprSession_Scoring_Ventilations_Score);
                writer.Write(stats.m_QcprSession_Scoring_Vent_Shallow_Score_Reduction);
                writer.Write(stats.m_QcprSession_Scoring_Vent_Excessive_Score_Reduction);
                writer.Write(stats.m_QcprSession_Scoring_Vent_Rate_Low_Score_Reduction);
                writer.Write(stats.m_QcprSession_Scoring_Vent_Rate_High_Score_Reduction);
                writer.Write(stats.m_QcprSession_Scoring_VentCycles_Score_Reduction);
                writer.Write(stats.m_QcprSession_Scoring_Pre_Vents_Too_Few_Score_Reduction);
                writer.Write(stats.m_QcprSession_Scoring_Pre_Vents_Too_Many_Score_Reduction);
            });
        }

        /// <summary>
        /// Builds the payload and sends it as one frame. Sends come from the command loop and the
        /// notification handlers, so they go out one at a time.
        /// </summary>
        private void SendFrame(byte id, Action<BinaryWriter> writePayload)
        {
            // The payload is built first because its length has to go in the header ahead of it.
            MemoryStream payload = new MemoryStream();
            writePayload(new BinaryWriter(payload));

            MemoryStream frame = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(frame);
            writer.Write(id);
            // Payloads must stay under 65536 bytes, because the cast keeps only the low 16 bits; a
            // 65536-byte payload would be announced as length 0.
            writer.Write((UInt16)payload.Length);
            writer.Write(payload.ToArray());

            // Only the write is locked, and it sends the whole frame in one Write call.
            lock (m_SendLock)
            {
                m_Stream.Write(frame.ToArray(), 0, (int)frame.Length);
            }
        }

        /// <summary>
        /// GetFields promises no order, so the fields are sorted by metadata token, which follows
        /// their order in the source. Private and static fields are left out.
        /// </summary>
        private static FieldInfo[] FieldsInDeclarationOrder(object structure)
        {
            return structure.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                                      .OrderBy(field => field.MetadataToken)
                                      .ToArray();
        }

        private static void WriteFields(BinaryWriter writer, object structure)
        {
            foreach (FieldInfo field in FieldsInDeclarationOrder(structure))
            {
                object value = field.GetValue(structure);
                // Each value is unboxed by its own type. Anything other than bool, byte or UInt16
                // is unboxed as UInt32, so a float or int field throws InvalidCastException.
                if (value is bool)
                    writer.Write((bool)value);
                else if (value is byte)
                    writer.Write((byte)value);
                else if (value is UInt16)
                    writer.Write((UInt16)value);
                else
                    writer.Write((UInt32)value);
            }
        }

        private static void ReadFields(BinaryReader reader, object structure)
        {
            foreach (FieldInfo field in FieldsInDeclarationOrder(structure))
            {
                // Mirrors WriteFields type by type. ReadBoolean treats any nonzero byte as true,
                // and SetValue on these class instances changes the caller's object.
                if (field.FieldType == typeof(bool))
                    field.SetValue(structure, reader.ReadBoolean());
                else if (field.FieldType == typeof(byte))
                    field.SetValue(structure, reader.ReadByte());
                else if (field.FieldType == typeof(UInt16))
                    field.SetValue(structure, reader.ReadUInt16());
                else
                    field.SetValue(structure, reader.ReadUInt32());
            }
        }
    }
}
