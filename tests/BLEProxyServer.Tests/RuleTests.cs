/*
 * Exercises the guideline comparers, the score read, the version and name parsers and the start
 * command against SimulatedManikin. The comparer tests build structures in place and change one
 * field at a time, so each false result pins a field that the compare includes. The session tests
 * go through ManikinSession: guidelines are received first, then a characteristic value is set or
 * a command is sent. The result is then read back from the device or from the manikin's recorded
 * writes.
 */
using System;
using System.Threading.Tasks;
using ProxyWrapper;
using Xunit;
using static BLEProxyServer.BLEServiceConstants;

namespace BLEProxyServer.Tests
{
    /// <summary>
    /// Guideline comparison, version and name parsing, and the session values a start writes.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void GuidelineComparerMatchesOnlyWholeEqualStructures()
        {
            GuidelineComparer comparer = new GuidelineComparer();
            QCPRGuideLineDescriptionStructure description = new QCPRGuideLineDescriptionStructure { m_QcprGuidelineDescription_Year = 2015 };
            QCPRGuideLineDescriptionStructure edited = new QCPRGuideLineDescriptionStructure { m_QcprGuidelineDescription_Year = 2015 };
            // Both structures carry only a year, so every other field sits at its default and the
            // compare is true.
            Assert.True(comparer.GuidelineDescriptionCompare(edited, description));
            // Changing one field other than the year is enough for a mismatch, so the compare
            // covers the modified day as well as the year.
            edited.m_QcprGuidelineDescription_ModifiedDay = 3;
            Assert.False(comparer.GuidelineDescriptionCompare(edited, description));
            // A null second structure gives false rather than an exception.
            Assert.False(comparer.GuidelineDescriptionCompare(description, null));

            QCPRGuideLineCompression compression = new QCPRGuideLineCompression { m_QcprGuidelineCompression_Depth_Lower_Limit = 50 };
            Assert.True(comparer.GuidelineCompressionCompare(new QCPRGuideLineCompression { m_QcprGuidelineCompression_Depth_Lower_Limit = 50 }, compression));
            // Only the hand-position score flag differs here, so the compression compare includes
            // that flag as well as the depth limit.
            Assert.False(comparer.GuidelineCompressionCompare(new QCPRGuideLineCompression { m_QcprGuidelineCompression_Depth_Lower_Limit = 50, m_QcprGuidelineCompression_Score_On_HandPos = true }, compression));

            // Ventilation also compares the pre-ventilation fields, which no group of GuidelineServiceData holds.
            QCPRGuideLineVentilation ventilation = new QCPRGuideLineVentilation();
            Assert.True(comparer.GuidelineVentilationCompare(new QCPRGuideLineVentilation(), ventilation));
            Assert.False(comparer.GuidelineVentilationCompare(new QCPRGuideLineVentilation { m_QcprGuidelineVentilation_Pre_Max_Number = 1 }, ventilation));
        }

        [Fact]
        public void GuidelineServiceDataComparesOneGroupAgainstItsSnapshot()
        {
            GuidelineServiceData data = new GuidelineServiceData();
            QCPRGuideLineCompression compression = new QCPRGuideLineCompression
            {
                m_QcprGuidelineCompression_Depth_Lower_Limit = 50,
                m_QcprGuidelineCompression_Depth_Upper_Limit = 60,
                m_QcprGuidelineCompression_Rate_LowerLimit = 100,
                m_QcprGuidelineCompressionNumber_Per_Cycle_Compressions_Only = 300,
            };
            // Each snapshot group holds only some of the fields: depth holds the two limits, and
            // rate holds the lower rate limit. Fields that are not set stay at their defaults on
            // both sides.
            GuidelineServiceData.GuidelineCompressionDepth depth = new GuidelineServiceData.GuidelineCompressionDepth { m_DepthLowerLimit = 50, m_DepthUpperLimit = 60 };
            GuidelineServiceData.GuidelineCompressionRate rate = new GuidelineServiceData.GuidelineCompressionRate { m_CompRateLowerLimit = 100 };

            Assert.True(data.GuidelineCompressionDepthCompare(compression, depth));
            // The count group matches through the compressions-only per-cycle number, which is 300
            // on both sides.
            Assert.True(data.GuidelineCompressionCountCompare(compression, new GuidelineServiceData.GuidelineCompressionCount { m_PerCycleComp = 300 }));
            // Setting the penalty flag splits the groups: the depth compare turns false, so it
            // reads that flag, while the rate compare stays true, so it does not.
            compression.m_QcprGuidelineCompression_Score_Penalty = true;
            Assert.False(data.GuidelineCompressionDepthCompare(compression, depth));
            Assert.True(data.GuidelineCompressionRateCompare(compression, rate));
            // A null on either side gives false.
            Assert.False(data.GuidelineCompressionRateCompare(compression, null));
            Assert.False(data.GuidelineCompressionRateCompare(null, rate));

            // The rate group holds the ventilation-only limits.
            QCPRGuideLineVentilation ventilation = new QCPRGuideLineVentilation { m_QcprGuidelineVentilation_Only_Lower_Limit = 10, m_QcprGuidelineVentilation_Volume_Lower_Limit = 500 };
            Assert.True(data.GuidelineVentRateCompare(ventilation, new GuidelineServiceData.GuidelineVentRate { m_VentVolRateLowerLimit = 10 }));
            // The volume lower limit is 500 in the structure and 400 in the group; the volume
            // group compares that limit, so the result is false.
            Assert.False(data.GuidelineVentVolumeCompare(ventilation, new GuidelineServiceData.GuidelineVentVolume { m_VentVolLowerLimit = 400 }));
        }

        [Fact]
        public async Task ReadQCPRScoresReadsTheScoreGroupsTheOptionSelects()
        {
            using (ManikinSession session = new ManikinSession())
            {
                // ReadQCPRScores is only called after guidelines are received.
                session.ReceiveGuidelines();
                var scoring = session.Manikin[BLEQCPRSessionServiceCharacteristics.ZalrevelQCPRScoring];

                // The first byte selects the score group. With 1, byte 1 (70) becomes the total
                // score, byte 2 (71) the compression score and byte 11 (80) the compression-cycles
                // reduction. The ventilation score stays 0.
                scoring.Value = new byte[] { 1, 70, 71, 72, 73, 74, 75, 76, 77, 78, 79, 80 };
                QCPRSessionStructure scores = await session.Device.ReadQCPRScores();
                Assert.Equal(new byte[] { 70, 71, 80, 0 }, new[] { scores.m_QcprSession_Scoring_Total_Score, scores.m_QcprSession_Scoring_Compression_Score,
                                                                   scores.m_QcprSession_Scoring_CompCycles_Score_Reduction, scores.m_QcprSession_Scoring_Ventilations_Score });

                // With 2, byte 1 (60) becomes the total, byte 2 (61) the ventilations score and
                // byte 9 (68) the too-many-pre-vents reduction. The compression score stays 0.
                scoring.Value = new byte[] { 2, 60, 61, 62, 63, 64, 65, 66, 67, 68 };
                scores = await session.Device.ReadQCPRScores();
                Assert.Equal(new byte[] { 60, 0, 61, 68 }, new[] { scores.m_QcprSession_Scoring_Total_Score, scores.m_QcprSession_Scoring_Compression_Score,
                                                                   scores.m_QcprSession_Scoring_Ventilations_Score, scores.m_QcprSession_Scoring_Pre_Vents_Too_Many_Score_Reduction });

                // Both groups need 20 bytes: a shorter value leaves every score at its default.
                scoring.Value = new byte[] { 0, 70, 71, 72, 73, 74, 75, 76, 77, 78, 79, 80 };
                scores = await session.Device.ReadQCPRScores();
                Assert.Equal(0, scores.m_QcprSession_Scoring_Total_Score);
                // The episode duration still reads 60000, which is SimulatedManikin.Duration from
                // the episode duration characteristic, so that read does not depend on the length
                // of the scoring value.
                Assert.Equal(60000u, scores.m_QcprSession_Episode_DurationField);
            }
        }

        [Fact]
        public void UtilitySplitsVersionsAndManikinNames()
        {
            // Each dotted part is parsed as an unsigned number. The empty part between two dots
            // fails to parse and raises FormatException.
            Assert.Equal(new uint[] { 1, 2, 10 }, Utility.SplitVersionNumberStringOnDot("1.2.10"));
            Assert.Throws<FormatException>(() => Utility.SplitVersionNumberStringOnDot("1..2"));

            // The name is the text before the colon. With no colon the whole string comes back,
            // and null gives an empty string rather than an exception.
            Assert.Equal("Anne", Utility.GetManikinName("Anne:2864434397"));
            Assert.Equal("Anne", Utility.GetManikinName("Anne"));
            Assert.Equal(string.Empty, Utility.GetManikinName(null));
        }

        [Theory]
        [InlineData(3, new byte[] { 0, 4 })]      // running: stop, then auto start once the manikin reports config
        [InlineData(4, new byte[] { 255, 4 })]    // auto start, abort or stop: config first
        [InlineData(255, new byte[] { 4 })]       // config: auto start straight away
        [InlineData(7, new byte[0])]              // any other state: nothing
        public void StartWritesTheSessionValuesItsStateCallsFor(byte state, byte[] sessionValuesWritten)
        {
            // The action puts the state byte into the manikin's session control characteristic
            // through SessionState before the start command arrives.
            using (ManikinSession session = new ManikinSession(m => m.SessionState = state))
            {
                session.ReceiveGuidelines();
                session.Client.Send((byte)Utility.CommandID.CMD_START);
                session.Client.Ping();

                // Only the first byte of each recorded write is compared. For state 3 the second
                // write can happen because the manikin's session control handler replaces a stop
                // with config.
                Assert.Equal(sessionValuesWritten, session.Manikin.WritesTo(BLEQCPRSessionServiceCharacteristics.ZalrevelQCPRSessionControlAttr).ConvertAll(w => w[0]));
            }
        }
    }
}
