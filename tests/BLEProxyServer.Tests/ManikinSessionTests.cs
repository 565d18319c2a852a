/*
 * Runs whole manikin sessions against a simulated manikin and a reporting-application client. Each
 * ManikinSession registers a manikin at a fresh address, runs StartDeviceCommunication on its own
 * task and connects the client on a fresh port. The tests then send link frames and check both the
 * frames that come back and the writes and notifications the manikin recorded. Most tests first
 * wait for the guidelines frame, which the session sends once setup is done. They use an alive
 * ping as a barrier, because its answer comes only after every earlier request. Tests that touch
 * BLEDevice's static event or flag undo that in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;
using static BLEProxyServer.BLEServiceConstants;

namespace BLEProxyServer.Tests
{
    /// <summary>
    /// A manikin session from StartDeviceCommunication down, with the stand-in manikin and a
    /// reporting-application client.
    /// </summary>
    public class ManikinSessionTests
    {
        private static readonly string SessionControl = BLEQCPRSessionServiceCharacteristics.ZalrevelQCPRSessionControlAttr;
        private static readonly string CompressionWave = BLECompressionServiceCharacteristics.ZalrevelCompressionWave;
        private static readonly string CompressionComplete = BLECompressionServiceCharacteristics.ZalrevelCompressionCompleteEvent;
        private static readonly string VentilationWave = BLEVentilationServiceCharacteristics.ZalrevelVentilationWave_5ml;
        private static readonly string Battery = BLEBatteryServiceCharacteristics.StandardBatteryLevel;

        /// <summary>
        /// A waveform notification as the manikin sends it: the timestamp written as a UInt32, then
        /// one sample byte.
        /// </summary>
        private static byte[] Wave(uint timestamp, byte sample)
        {
            return SimulatedManikin.Bytes(w => { w.Write(timestamp); w.Write(sample); });
        }

        /// <summary>
        /// The payload expected in a frame with id 50: compression depth, then ventilation volume,
        /// each written as an Int32.
        /// </summary>
        private static byte[] Samples(int compDepth, int ventVol)
        {
            return SimulatedManikin.Bytes(w => { w.Write(compDepth); w.Write(ventVol); });
        }

        /// <summary>
        /// The ping after CMD_START returns only once the start has been handled, so the caller can
        /// check the manikin's writes straight away.
        /// </summary>
        private static void Start(ManikinSession session)
        {
            session.Client.Send((byte)Utility.CommandID.CMD_START);
            session.Client.Ping();
        }

        [Fact]
        public void SessionSetupAuthenticatesSendsTheManikinsGuidelinesAndEnablesNotifications()
        {
            using (ManikinSession session = new ManikinSession())
            {
                // Setup must send the manikin's own description, a ready status and its
                // compression and ventilation fields.
                byte[] guidelines = session.ReceiveGuidelines();

                Assert.Equal(SimulatedManikin.GuidelineFields(SimulatedManikin.Description, (byte)GuidelineFlags.GUIDELINE_STATUS_READY,
                                                              SimulatedManikin.CompDepth, SimulatedManikin.VentVolume), guidelines);
                // Single() also checks that the authentication bytes and the enumeration request
                // {1} were each written exactly once.
                Assert.Equal(Utility.AUTH_BYTE_VALUES, session.Manikin.WritesTo(BLEAuthServiceCharacteristics.ZalrevelAuthenticationAttr).Single());
                Assert.Equal(new byte[] { 1 }, session.Manikin.WritesTo(BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesEnum).Single());
                foreach (string uuid in new[] { CompressionWave, CompressionComplete, VentilationWave, Battery })
                {
                    // Notify returns whether a handler is attached, so polling it waits until the
                    // session has subscribed to each of the four characteristics.
                    ReportingApplication.Eventually(() => session.Manikin[uuid].Notify(0));
                }
            }
        }

        [Fact]
        public void LinkStatusUpdatesTheConnectedManikinList()
        {
            // The window keeps the published dictionary and reads it later, on its dispatcher.
            Dictionary<string, bool> kept = null;
            // The handler keeps whatever dictionary BLEDevice publishes at each event, and the
            // test reads it only under m_ConnectedDictLock.
            EventHandler handler = (sender, e) => kept = BLEDevice.ConnectedManikinStaticDict;
            BLEDevice.EConnectedManikinName += handler;
            try
            {
                // Two sessions run side by side, so the test can check that dropping one leaves
                // the other's entry true.
                using (ManikinSession dropped = new ManikinSession())
                using (ManikinSession other = new ManikinSession())
                {
                    dropped.ReceiveGuidelines();
                    other.ReceiveGuidelines();
                    lock (BLEDevice.m_ConnectedDictLock)
                    {
                        Assert.True(kept[dropped.Device.ConnectedManikinName]);
                        Assert.True(kept[other.Device.ConnectedManikinName]);
                    }

                    dropped.Manikin.Device.Disconnect();

                    lock (BLEDevice.m_ConnectedDictLock)
                    {
                        Assert.False(kept[dropped.Device.ConnectedManikinName]);
                        Assert.True(kept[other.Device.ConnectedManikinName]);
                    }
                }
            }
            finally
            {
                // The event and m_TCPDisconnectDetected are static, so both are put back before
                // other tests in the same process run.
                BLEDevice.EConnectedManikinName -= handler;
                BLEDevice.m_TCPDisconnectDetected = false;
            }
        }

        [Fact]
        public void VersionInfoAnswersTheSoftwareRevisionAndManikinType()
        {
            using (ManikinSession session = new ManikinSession())
            {
                session.ReceiveGuidelines();
                session.Client.Send((byte)Utility.CommandID.CMD_REQ_VERSIONINFO);

                // The answer is four unsigned 32-bit values, 2, 1, 7 and 15, followed as an int by
                // the manikin type the session passed to StartDeviceCommunication, PCS.
                byte[] expected = SimulatedManikin.Bytes(w => { w.Write(2u); w.Write(1u); w.Write(7u); w.Write(15u); w.Write((int)ManikinTypesSK.PCS); });
                Assert.Equal(expected, session.Client.Receive((byte)Utility.CommandID.CMD_REQ_VERSIONINFO));
            }
        }

        [Fact]
        public void AlivePingAnswersTheLastBatteryLevel()
        {
            using (ManikinSession session = new ManikinSession())
            {
                session.ReceiveGuidelines();
                // Notify is retried until it reports a handler, so the level 57 is delivered
                // before the ping asks for it.
                ReportingApplication.Eventually(() => session.Manikin[Battery].Notify(57));

                Assert.Equal(57u, session.Client.Ping());
            }
        }

        [Fact]
        public void StartWritesProtocolAndAutoStartThenStreamsSamplesAndHandPosition()
        {
            using (ManikinSession session = new ManikinSession(m => m.SessionState = Utility.SESSION_VALUE_STOP))
            {
                session.ReceiveGuidelines();
                Start(session);

                // The manikin starts in STOP, so the start writes CONFIG and then AUTO_START, each
                // followed by 30 and 2. No protocol request was sent, so PROTOCOL_TWO_CPR is
                // written.
                Assert.Equal(new[] { new byte[] { Utility.SESSION_VALUE_CONFIG, 30, 2 }, new byte[] { Utility.SESSION_VALUE_AUTO_START, 30, 2 } },
                             session.Manikin.WritesTo(SessionControl));
                Assert.Equal(new[] { Utility.PROTOCOL_TWO_CPR }, session.Manikin[BLEQCPRSessionServiceCharacteristics.ZalrevelQCPRCPRProtocol].Value);

                // One compression sample at timestamp 1000 with depth 40 gives one frame whose
                // volume is still 0.
                session.Manikin[CompressionWave].Notify(Wave(1000, 40));
                Assert.Equal(Samples(40, 0), session.Client.Receive(50));

                // Three sampling intervals later: two missing samples are filled first.
                session.Manikin[VentilationWave].Notify(Wave(1060, 100));
                // The gap is 1060 - 1000 = 60 over three intervals, so the interval is 20. The two
                // filled frames repeat depth 40 and volume 0, and the third carries ventilation
                // sample 100 as 500, five per unit.
                Assert.Equal(Samples(40, 0), session.Client.Receive(50));
                Assert.Equal(Samples(40, 0), session.Client.Receive(50));
                Assert.Equal(Samples(40, 500), session.Client.Receive(50));

                // A twelve-byte compression-complete event yields one frame with id 51 that holds
                // the single byte 3.
                session.Manikin[CompressionComplete].Notify(1, 0, 0, 0, 2, 0, 45, 3, 0, 110, 0, 3);
                Assert.Equal(new byte[] { 3 }, session.Client.Receive(51));
            }
        }

        [Fact]
        public void SessionStopSendsTheStatisticsAndScoresReadOnceTheManikinIsInConfig()
        {
            using (ManikinSession session = new ManikinSession(m => m.SessionState = (byte)Utility.SESSION_START))
            {
                session.ReceiveGuidelines();
                // A stop request with 0xFF and 1 while in a session must bring three frames with
                // id 39, of types 0, 3 and 5, and one STOP write.
                session.Client.Send((byte)Utility.CommandID.CMD_SESSION_CONTROL, 0xFF, 1);

                // Type 0: a leading 0, then the start and stop timestamps and the duration, six
                // UInt16 values, and four values each followed by a float.
                byte[] independent = SimulatedManikin.Bytes(w =>
                {
                    w.Write((byte)0);
                    w.Write(SimulatedManikin.StartTimestamp); w.Write(SimulatedManikin.StopTimestamp); w.Write(SimulatedManikin.Duration);
                    w.Write((ushort)120); w.Write((ushort)4); w.Write((ushort)2); w.Write((ushort)55); w.Write((ushort)8); w.Write((ushort)4);
                    w.Write((byte)52); w.Write(1.5f); w.Write((byte)110); w.Write(2.5f); w.Write((ushort)520); w.Write(3.5f); w.Write((byte)10); w.Write(0.5f);
                });
                Assert.Equal(independent, session.Client.Receive(39));
                Assert.Equal(new byte[] { 3, 93, 85, 90, 80, 15, 70, 20, 75, 12 }, session.Client.Receive(39));
                // Type 5 is the manikin's scoring bytes with the first byte replaced by the type.
                Assert.Equal(new byte[] { 5 }.Concat(SimulatedManikin.Scoring.Skip(1)), session.Client.Receive(39));
                Assert.Equal(new[] { Utility.SESSION_VALUE_STOP, (byte)30, (byte)2 }, session.Manikin.WritesTo(SessionControl).Single());
            }
        }

        [Fact]
        public void SessionStopStillSendsTheStatisticsWhenTheManikinNeverReportsConfig()
        {
            // The handler puts SESSION_START back after every write, yet the statistics frames
            // must still arrive, in the order 0, 3, 5.
            using (ManikinSession session = new ManikinSession(m =>
            {
                m.SessionState = (byte)Utility.SESSION_START;
                // This manikin stays in its session whatever is written.
                m[SessionControl].ValueWritten += (c, value) => c.Value = new[] { (byte)Utility.SESSION_START };
            }))
            {
                session.ReceiveGuidelines();
                session.Client.Send((byte)Utility.CommandID.CMD_SESSION_CONTROL, 0xFF, 1);

                foreach (byte type in new byte[] { 0, 3, 5 })
                {
                    Assert.Equal(type, session.Client.Receive(39)[0]);
                }
            }
        }

        [Fact]
        public void ProtocolControlEchoesTheIndexAndTheNextStartWritesItsProtocol()
        {
            using (ManikinSession session = new ManikinSession())
            {
                session.ReceiveGuidelines();
                session.Client.Send((byte)Utility.CommandID.CMD_CPR_PROTOCOL_CTRL, 1);
                // Index 1 is echoed back under the same command id.
                Assert.Equal(new byte[] { 1 }, session.Client.Receive((byte)Utility.CommandID.CMD_CPR_PROTOCOL_CTRL));

                // An index outside 0 to 5 changes nothing and gets no answer.
                session.Client.Send((byte)Utility.CommandID.CMD_CPR_PROTOCOL_CTRL, 9);
                // Start ends with a ping whose answer is read with its id checked, so any answer
                // to index 9 would fail the test there.
                Start(session);

                // Index 1, kept from the first request, makes the next start write
                // PROTOCOL_COMP_ONLY.
                Assert.Equal(new[] { Utility.PROTOCOL_COMP_ONLY }, session.Manikin[BLEQCPRSessionServiceCharacteristics.ZalrevelQCPRCPRProtocol].Value);
            }
        }

        [Fact]
        public void ChangedGuidelinesAreWrittenAtTheNextStartThenActivated()
        {
            using (ManikinSession session = new ManikinSession())
            {
                session.ReceiveGuidelines();
                // The description sent starts with 2. In the frame, the payload byte 1 comes
                // before the fields.
                byte[] description = { 2, 1, 0xE5, 0x07, 4, 5, 6, 12, 1, 0xE6, 0x07 };
                byte[] guidelines = SimulatedManikin.GuidelineFields(description, 0, new byte[] { 45, 55, 1 }, new byte[] { 0x90, 0x01, 0x58, 0x02 });
                session.Client.Send((byte)Utility.CommandID.CMD_GUIDELINES, new byte[] { 1 }.Concat(guidelines).ToArray());
                // The ping makes sure the guidelines are taken before the start.
                session.Client.Ping();
                Start(session);

                // The manikin offers 3 guidelines, so the user-defined one is number 4.
                var expected = new[]
                {
                    Tuple.Create(BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesCompDepth, new byte[] { 45, 55, 1, 0 }),
                    Tuple.Create(BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesVentVolume, new byte[] { 0x90, 0x01, 0x58, 0x02 }),
                    Tuple.Create(BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesDescription, new byte[] { 4, 1, 0xE5, 0x07, 4, 5, 6, 12, 1, 0xE6, 0x07 }),
                    Tuple.Create(BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesActivation, new byte[] { 4 }),
                };
                // Writes to the guideline service's characteristics (0x02xx) after the setup's enumeration request.
                var guidelineWrites = session.Manikin.Writes().Where(w => w.Item1.StartsWith("000002") &&
                                                                          w.Item1 != BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesEnum).ToList();
                // The sequence is asserted: depth, volume and description are all written before
                // activation. The three depth bytes are written with a 0 appended, and the
                // description's first byte 2 becomes 4.
                Assert.Equal(expected.Select(e => e.Item1), guidelineWrites.Select(w => w.Item1));
                Assert.Equal(expected.Select(e => e.Item2), guidelineWrites.Select(w => w.Item2));
            }
        }

        [Fact]
        public void TeardownWhenTheReportingApplicationDisconnectsReleasesHandlersAndPort()
        {
            // There is no using block, because the steps of Dispose run here one by one with
            // checks between them.
            ManikinSession session = new ManikinSession();
            session.ReceiveGuidelines();
            // A repeated enumeration request leaves one status handler for the release to detach.
            session.Device.WriteGuidelineEnumeration().Wait();
            // Closing the client ends the session: its task must finish within five seconds and
            // report false.
            session.Client.Dispose();

            Assert.True(session.Result.Wait(5000));
            Assert.False(session.Result.Result);

            int raised = 0;
            EventHandler handler = (sender, e) => raised++;
            BLEDevice.EConnectedManikinName += handler;
            try
            {
                // After release and dispose, Notify returning false on each of these
                // characteristics shows its handler was detached, and raised staying 0 shows
                // neither call published the manikin list.
                session.Device.ReleaseResouces();
                session.Device.Dispose();

                foreach (string uuid in new[] { CompressionWave, CompressionComplete, VentilationWave, Battery,
                                                BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesStatus })
                {
                    Assert.False(session.Manikin[uuid].Notify(0, 0));
                }
                Assert.Equal(0, raised);
            }
            finally
            {
                BLEDevice.EConnectedManikinName -= handler;
            }
            // TcpListener.Start throws while the port is still bound, so starting and stopping a
            // listener on it shows the session let the port go.
            TcpListener listener = new TcpListener(IPAddress.Any, session.Port);
            listener.Start();
            listener.Stop();
        }

        [Fact]
        public void ManikinWithoutAllRequiredServicesGetsNoSession()
        {
            using (ManikinSession session = new ManikinSession(withVentilationService: false))
            {
                // Without the ventilation service the session ends with false and sends no frame
                // within 200 ms, not even the guidelines.
                Assert.True(session.Result.Wait(5000));
                Assert.False(session.Result.Result);
                Assert.False(session.Client.HasFrame(200));
            }
        }
    }
}
