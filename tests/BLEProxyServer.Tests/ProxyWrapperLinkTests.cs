/*
 * Checks ProxyWrapper's TCP link to the reporting application on its own, with no manikin.
 * CreateTCPConnection blocks until a client connects, so it runs on a task while a
 * ReportingApplication connects. GetCommandMessages is then polled once per frame sent, and each
 * poll's ref outputs show how that frame was decoded. Each test ends with CloseSocket, and the
 * assembly attribute runs all tests in this assembly one after another.
 */
using System.Linq;
using System.Threading.Tasks;
using ProxyWrapper;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BLEProxyServer.Tests
{
    public class ProxyWrapperLinkTests
    {
        /// <summary>
        /// The command loop's variables, passed to GetCommandMessages as BLEDevice passes them.
        /// </summary>
        private class LoopOutputs
        {
            /// <summary>
            /// Any of the fields starting at -1 that holds another value after a poll was set by
            /// that call.
            /// </summary>
            public int bufferOffset, cmdId, cprStatsType = -1, sessionCommand = -1, sessionStop = -1, protocolType = -1, guidelineMode = -1;
            public bool guideLineDataChanged, commandStartReceived, commandIdleReceived, commandProtocolReceived;

            /// <summary>
            /// A fresh object per poll, so a flag seen true was set by this call and not by an
            /// earlier one.
            /// </summary>
            public static LoopOutputs Poll(ProxyWrapper.ProxyWrapper proxy)
            {
                LoopOutputs o = new LoopOutputs();
                proxy.GetCommandMessages(ref o.bufferOffset, ref o.cmdId, ref o.guideLineDataChanged, ref o.cprStatsType,
                                         ref o.sessionCommand, ref o.sessionStop, ref o.commandStartReceived,
                                         ref o.commandIdleReceived, ref o.commandProtocolReceived, ref o.protocolType,
                                         ref o.guidelineMode);
                return o;
            }
        }

        private static ReportingApplication OpenLink(ProxyWrapper.ProxyWrapper proxy)
        {
            ushort port = ReportingApplication.NextPort();
            // Runs on a task because the call returns only once the client below connects, and 1
            // means the link is up.
            Task<short> connecting = Task.Run(() => proxy.CreateTCPConnection(port, (int)ManikinTypesSK.PCS));
            ReportingApplication client = ReportingApplication.Connect(port);
            Assert.Equal(1, connecting.Result);
            return client;
        }

        [Fact]
        public void CreateTCPConnectionReturnsOneOnlyAfterTheReportingApplicationConnected()
        {
            ProxyWrapper.ProxyWrapper proxy = new ProxyWrapper.ProxyWrapper();
            ushort port = ReportingApplication.NextPort();
            Task<short> connecting = Task.Run(() => proxy.CreateTCPConnection(port, (int)ManikinTypesSK.PCS));

            // No client has connected yet, so the call must still be blocked after 300 ms.
            Assert.False(connecting.Wait(300));
            using (ReportingApplication client = ReportingApplication.Connect(port))
            {
                Assert.True(connecting.Wait(5000));
                Assert.Equal(1, connecting.Result);

                // A connected controller keeps its link: a second call opens nothing and returns 0.
                Task<short> again = Task.Run(() => proxy.CreateTCPConnection(ReportingApplication.NextPort(), (int)ManikinTypesSK.PCS));
                Assert.True(again.Wait(5000));
                Assert.Equal(0, again.Result);
                // The first link still carries commands after the second call was turned away.
                client.Send(9);
                Assert.Equal(9, LoopOutputs.Poll(proxy).cmdId);
            }
            proxy.CloseSocket();
        }

        [Fact]
        public void GetCommandMessagesMapsEachRequestOntoTheCommandLoopOutputs()
        {
            ProxyWrapper.ProxyWrapper proxy = new ProxyWrapper.ProxyWrapper();
            using (ReportingApplication client = OpenLink(proxy))
            {
                // With no frame sent, the poll returns CMD_NOT_DEFINED and no disconnect, so it
                // does not wait for a frame.
                LoopOutputs o = LoopOutputs.Poll(proxy);
                Assert.Equal((int)Utility.CommandID.CMD_NOT_DEFINED, o.cmdId);
                Assert.NotEqual(Utility.SOCKET_DISCONNECT_VALUE, o.bufferOffset);

                client.Send(9);
                Assert.Equal(9, LoopOutputs.Poll(proxy).cmdId);
                client.Send(42);
                Assert.Equal(42, LoopOutputs.Poll(proxy).cmdId);

                // Id 117 with two payload bytes fills sessionCommand and sessionStop from them, in
                // order.
                client.Send(117, 0xFF, 1);
                o = LoopOutputs.Poll(proxy);
                Assert.Equal(new[] { 117, 0xFF, 1 }, new[] { o.cmdId, o.sessionCommand, o.sessionStop });

                // Ids 21 and 4 only raise their flags; 120 also puts its byte in protocolType, and
                // 39 puts its byte in cprStatsType.
                client.Send(21);
                Assert.True(LoopOutputs.Poll(proxy).commandStartReceived);
                client.Send(4);
                Assert.True(LoopOutputs.Poll(proxy).commandIdleReceived);

                client.Send(120, 3);
                o = LoopOutputs.Poll(proxy);
                Assert.True(o.commandProtocolReceived);
                Assert.Equal(3, o.protocolType);

                client.Send(39, 5);
                Assert.Equal(5, LoopOutputs.Poll(proxy).cprStatsType);

                byte[] description = { 1, 1, 0xE5, 0x07, 4, 5, 6, 12, 1, 0xE6, 0x07 };
                // Id 22 carries a mode byte, 2 here, then the guideline fields. The poll reports
                // the mode and flags the change, and ReadChangedGuideLineData returns the decoded
                // fields.
                client.Send(22, new byte[] { 2 }.Concat(SimulatedManikin.GuidelineFields(description, 0, new byte[] { 45, 55, 1 }, new byte[] { 0x90, 0x01, 0x58, 0x02 })).ToArray());
                o = LoopOutputs.Poll(proxy);
                Assert.True(o.guideLineDataChanged);
                Assert.Equal(2, o.guidelineMode);

                QCPRGuideLineDescriptionStructure desc = new QCPRGuideLineDescriptionStructure();
                QCPRGuideLineCompression comp = new QCPRGuideLineCompression();
                QCPRGuideLineVentilation vent = new QCPRGuideLineVentilation();
                proxy.ReadChangedGuideLineData(ref desc, ref comp, ref vent);
                Assert.True(desc.m_IsQcprGuidelineDescription_UserDefined);
                // The years are the little-endian pairs E5 07 and E6 07: 0x07E5 = 2021 and 0x07E6
                // = 2022.
                Assert.Equal(2021, desc.m_QcprGuidelineDescription_Year);
                Assert.Equal(2022, desc.m_QcprGuidelineDescription_ModifiedYear);
                Assert.Equal(45, comp.m_QcprGuidelineCompression_Depth_Lower_Limit);
                Assert.True(comp.m_QcprGuidelineCompression_Score_Penalty);
                Assert.Equal(300, comp.m_QcprGuidelineCompression_Accepted_Release_Force);
                Assert.Equal(100, comp.m_QcprGuidelineCompressionNumber_Per_Cycle_Compressions_Only);
                Assert.True(comp.m_QcprGuidelineCompression_Score_On_HandPos);
                // The bytes 0x90, 0x01 read little-endian give 0x0190 = 400, the volume lower
                // limit.
                Assert.Equal(400, vent.m_QcprGuidelineVentilation_Volume_Lower_Limit);
                Assert.Equal(10, vent.m_QcprGuidelineVentilation_Num_Min_Ventilation_Ventilations_Only);
                Assert.Equal(9, vent.m_QcprGuidelineVentilation_FB_Level_3_Timeout_High_Alert);
            }
            proxy.CloseSocket();
        }

        [Fact]
        public void GetCommandMessagesReportsAClosedLinkAsDisconnect()
        {
            ProxyWrapper.ProxyWrapper proxy = new ProxyWrapper.ProxyWrapper();
            // The client closes at once, so the first poll finds the link closed and puts
            // SOCKET_DISCONNECT_VALUE in bufferOffset.
            OpenLink(proxy).Dispose();

            Assert.Equal(Utility.SOCKET_DISCONNECT_VALUE, LoopOutputs.Poll(proxy).bufferOffset);
            proxy.CloseSocket();
        }
    }
}
