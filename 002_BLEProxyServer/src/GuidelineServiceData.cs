using System;

namespace BLEProxyServer
{
    using System.Reflection;

    using log4net;

    using ProxyWrapper;

    /// <summary>
    /// Holds the last known guideline values split into groups, one nested class per group, and
    /// compares each group against the current compression or ventilation structure. Every compare
    /// method returns false when the stored group is null, so a group never stored counts as
    /// changed.
    /// </summary>
    public class GuidelineServiceData
    {
        /// <summary>
        /// Data structure to hold compression depthvalues
        /// </summary>
        public class GuidelineCompressionDepth
        {
            /// <summary>
            /// Fields are plain bytes compared with == against the current structure, so a change
            /// of field type on either side must keep the comparison numeric.
            /// </summary>
            public byte m_DepthLowerLimit;
            /** Depth upper limit **/
            public byte m_DepthUpperLimit;
            /** Depth score penatly **/
            public bool m_ScorePenalty;
        }

        /// <summary>
        /// Data structure to hold compression release depth values
        /// </summary>
        public class GuidelineCompressionRelease
        {
            /// <summary>
            /// The only value checked by GuidelineCompressionReleaseCompare.
            /// </summary>
            public byte m_AcceptedReleaseDepth;
        }

        /// <summary>
        /// Data structure to hold Compression rate values
        /// </summary>
        public class GuidelineCompressionRate
        {
            /// <summary>
            /// Lower and upper rate limits are compared independently. A swapped pair counts as a
            /// mismatch, not a match.
            /// </summary>
            public byte m_CompRateLowerLimit;
            public byte m_CompRateUpperLimit;
        }

        /// <summary>
        /// Data structure to hold compression inactivity values
        /// </summary>
        public class GuidelineCompressionInactivity
        {
            /// <summary>
            /// Compared against the current minimum accepted flow time percentage for single
            /// rescuer. The two fields below pair with the two-rescuer and compression-only values.
            /// </summary>
            public byte m_FlowTimeSingleRescuer;
            public byte m_FlowTimeTwoRescuer;
            public byte m_FlowTimeCompOnly;
            /// <summary>
            /// The four timeout levels 0 to 3 are compared one to one. All seven fields of this
            /// group must match for the group to match.
            /// </summary>
            public byte m_FBLevel0Timeout;
            public byte m_FBLevel1Timeout;
            public byte m_FBLevel2Timeout;
            public byte m_FBLevel3Timeout;
        }

        /// <summary>
        /// data structure to hold compression count values
        /// </summary>
        public class GuidelineCompressionCount
        {
            /// <summary>
            /// Single and two rescuer counts are bytes, but the compressions-only count is a
            /// ushort, so values above 255 fit only in m_PerCycleComp.
            /// </summary>
            public byte m_CompNumSingleRescuer;
            public byte m_CompNumTwoRescuer;
            public ushort m_PerCycleComp;
        }

        /// <summary>
        /// Data structure to hold compression handposition values
        /// </summary>
        public class GuidelineCompressionHandPos
        {
            /// <summary>
            /// A single flag, so this group matches only when both sides agree on scoring hand
            /// position.
            /// </summary>
            public bool m_ScoreOnHandPos;
        }

        /// <summary>
        /// Data structure to hold ventilation volume values
        /// </summary>
        public class GuidelineVentVolume
        {
            /// <summary>
            /// Volume limits are ushort, unlike the byte limits elsewhere, so they can hold values
            /// above 255.
            /// </summary>
            public ushort m_VentVolLowerLimit;
            public ushort m_VentVolUpperLimit;
        }

        /// <summary>
        /// Data structure to hold ventilation rate values
        /// </summary>
        public class GuidelineVentRate
        {
            /// <summary>
            /// Compared against the current ventilation-only lower and upper limits, not against
            /// the volume limits, despite the names.
            /// </summary>
            public byte m_VentVolRateLowerLimit;
            public byte m_VentVolRateUpperLimit;
        }

        /// <summary>
        /// Data structure to hold ventilation count vlaues
        /// </summary>
        public class GuidelineVentCount
        {
            /// <summary>
            /// The ventilations-only value is a ushort, while the per-cycle counts are bytes.
            /// </summary>
            public byte m_VentNumSingleRescuer;
            public byte m_VentNumTwoRescuer;
            public ushort m_VentNumOnly;
        }

        /// <summary>
        /// Data structure to hold ventilation inactivity values
        /// </summary>
        public class GuidelineVentInactivity
        {
            /// <summary>
            /// Only the level 3 timeout is kept for ventilation. The group matches when this single
            /// value is equal.
            /// </summary>
            public byte m_VentFBLevel3Timeout;
        }
        /// <summary>
        /// One logger is shared by all instances. Every compare method logs through it and then
        /// returns false on any exception.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// To Compare Guideline Compression Depth values are matching or Not
        /// </summary>
        /// <param name="currentObj">Current Guideline Compression values</param>
        /// <param name="prevObj">Previous Guideline compression depth values</param>
        /// <returns>true :if Matches, false: if not matches</returns>
        public bool GuidelineCompressionDepthCompare(QCPRGuideLineCompression currentObj, GuidelineCompressionDepth prevObj)
        {
            // Starts as false so any path that skips the assignment reports a mismatch.
            bool result = false;
            try
            {
                // A missing stored group is treated as "changed" and returns false without
                // logging.
                if (prevObj == null)
                {
                    return false;
                }
                // All three fields must be equal. If currentObj is null, the member access throws,
                // the catch logs it and the method returns false.
                result = ((currentObj.m_QcprGuidelineCompression_Depth_Lower_Limit == prevObj.m_DepthLowerLimit)
                    && (currentObj.m_QcprGuidelineCompression_Depth_Upper_Limit == prevObj.m_DepthUpperLimit)
                && (currentObj.m_QcprGuidelineCompression_Score_Penalty == prevObj.m_ScorePenalty));
            }
            catch (Exception excp)
            {
                // Only the message is logged, not the stack trace.
                log.Error(string.Format("Exception Occured while comparing Guideline Compression Depth Values, Exception details {0} ", excp.Message.ToString()));
                result = false;
            }
            return result;
        }
        /// <summary>
        /// To Compare Guideline Compression release values are matching or Not
        /// </summary>
        /// <param name="currentObj">Current Guideline Compression values</param>
        /// <param name="prevObj">Previous guideline compression release values</param>
        /// <returns>true :if Matches, false: if not matches</returns>
        public bool GuidelineCompressionReleaseCompare(QCPRGuideLineCompression currentObj, GuidelineCompressionRelease prevObj)
        {
            bool result = false;
            try
            {
                if (prevObj == null)
                {
                    return false;
                }
                // Returns true only when the single release depth value is equal.
                result = ((currentObj.m_QcprGuidelineCompression_Accepted_Release_Depth == prevObj.m_AcceptedReleaseDepth));
            }
            catch (Exception excp)
            {
                log.Error(string.Format("Exception Occured while comparing Guideline Compression Release Values, Exception details {0} ", excp.Message.ToString()));
                result = false;
            }
            return result;
        }
        /// <summary>
        /// To Compare Guideline Compression Rate values are matching or Not
        /// </summary>
        /// <param name="currentObj">Current Guideline Compression values</param>
        /// <param name="prevObj">Previous Guideline Compression Rate values</param>
        /// <returns>true :if Matches, false: if not matches</returns>
        public bool GuidelineCompressionRateCompare(QCPRGuideLineCompression currentObj, GuidelineCompressionRate prevObj)
        {
            bool result = false;
            try
            {
                if (prevObj == null)
                {
                    return false;
                }
                // Both bounds must be equal. Changing only one limit still returns false.
                result = ((currentObj.m_QcprGuidelineCompression_Rate_LowerLimit == prevObj.m_CompRateLowerLimit)
                    && (currentObj.m_QcprGuidelineCompression_Rate_UpperLimit == prevObj.m_CompRateUpperLimit));
            }
            catch (Exception excp)
            {
                log.Error(string.Format("Exception Occured while comparing Guideline Compression Rate Values, Exception details {0} ", excp.Message.ToString()));
                result = false;
            }
            return result;
        }
        /// <summary>
        /// To Compare Guideline Compression Inactivity values  are matching or Not
        /// </summary>
        /// <param name="currentObj">Current Guideline Compression structure values</param>
        /// <param name="prevObj">Previous Guideline Compression inactivity values</param>
        /// <returns>true :if Matches, false: if not matches</returns>
        public bool GuidelineCompressionInactivityCompare(QCPRGuideLineCompression currentObj, GuidelineCompressionInactivity prevObj)
        {
            bool result = false;
            try
            {
                if (prevObj == null)
                {
                    return false;
                }
                // Short-circuit &&, so the check stops at the first unequal field. All seven must
                // match for true.
                result = ((currentObj.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Single_Rescuer == prevObj.m_FlowTimeSingleRescuer)
                    && (currentObj.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Two_Rescuer == prevObj.m_FlowTimeTwoRescuer)
                    && (currentObj.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Compression_Only == prevObj.m_FlowTimeCompOnly)
                    && (currentObj.m_QcprGuidelineCompression_FB_Level_0_Timeout_Warning == prevObj.m_FBLevel0Timeout)
                    && (currentObj.m_QcprGuidelineCompression_FB_Level_1_Timeout_Minor_Alert == prevObj.m_FBLevel1Timeout)
                    && (currentObj.m_QcprGuidelineCompression_FB_Level_2_Timeout_Moderate_Alert == prevObj.m_FBLevel2Timeout)
                    && (currentObj.m_QcprGuidelineCompression_FB_Level_3_Timeout_High_Alert == prevObj.m_FBLevel3Timeout));
            }
            catch (Exception excp)
            {
                log.Error(string.Format("Exception Occured while comparing Guideline Compression Inactivity Values, Exception details {0} ", excp.Message.ToString()));
                result = false;
            }
            return result;
        }
        /// <summary>
        /// To Compare Guideline Compression count values are matching or Not
        /// </summary>
        /// <param name="currentObj">Current Guideline Compression structure values</param>
        /// <param name="prevObj">Previous Guideline Compression count values</param>
        /// <returns>true :if Matches, false: if not matches</returns>
        public bool GuidelineCompressionCountCompare(QCPRGuideLineCompression currentObj, GuidelineCompressionCount prevObj)
        {
            bool result = false;
            try
            {
                if (prevObj == null)
                {
                    return false;
                }
                // m_PerCycleComp is a ushort, so it is compared against a value that may exceed
                // one byte.
                result = ((currentObj.m_QcprGuidelineCompressionNumber_Per_Cycle_Single_Rescuer == prevObj.m_CompNumSingleRescuer)
                    && (currentObj.m_QcprGuidelineCompressionNumber_Per_Cycle_Two_Rescuer == prevObj.m_CompNumTwoRescuer)
                    && (currentObj.m_QcprGuidelineCompressionNumber_Per_Cycle_Compressions_Only == prevObj.m_PerCycleComp));

            }
            catch (Exception excp)
            {
                log.Error(string.Format("Exception Occured while comparing Guideline Compression Count Values, Exception details {0} ", excp.Message.ToString()));
                result = false;
            }
            return result;
        }
        /// <summary>
        /// To Compare GUideline Compression hand position Values are matching or not
        /// </summary>
        /// <param name="currentObj">Current Guideline Compression structure values</param>
        /// <param name="prevObj">Previous Guideline Ccompression hand position values</param>
        /// <returns>true :if Matches, false: if not matches</returns>
        public bool GuidelineCompressionHandPosCompare(QCPRGuideLineCompression currentObj, GuidelineCompressionHandPos prevObj)
        {
            bool result = false;
            try
            {
                if (prevObj == null)
                {
                    return false;
                }
                // True when both hand position flags are equal, whether both true or both false.
                result = (currentObj.m_QcprGuidelineCompression_Score_On_HandPos == prevObj.m_ScoreOnHandPos);
            }
            catch (Exception excp)
            {
                log.Error(string.Format("Exception Occured while comparing Guideline Compression Hand Position Values, Exception details {0} ", excp.Message.ToString()));
                result = false;
            }
            return result;
        }
        /// <summary>
        /// To Compare GuidelineVentilation Volume values are matching or Not
        /// </summary>
        /// <param name="currentObj">Current Guideline ventilation strcuture</param>
        /// <param name="prevObj">Previous Guideline ventilation volume structure</param>
        /// <returns>true :if Matches, false: if not matches</returns>
        public bool GuidelineVentVolumeCompare(QCPRGuideLineVentilation currentObj, GuidelineVentVolume prevObj)
        {
            bool result = false;
            try
            {
                if (prevObj == null)
                {
                    return false;
                }
                // Both volume bounds must be equal.
                result = ((currentObj.m_QcprGuidelineVentilation_Volume_Lower_Limit == prevObj.m_VentVolLowerLimit)
                    && (currentObj.m_QcprGuidelineVentilation_Volume_Upper_Limit == prevObj.m_VentVolUpperLimit));

            }
            catch (Exception excp)
            {
                log.Error(string.Format("Exception Occured while comparing Guideline Ventilation Volume Values, Exception details {0} ", excp.Message.ToString()));
                result = false;
            }
            return result;
        }
        /// <summary>
        /// To compare Guideline Ventilation rate values are matching or not
        /// </summary>
        /// <param name="currentObj">Current Guideline ventilation structure values</param>
        /// <param name="prevObj">Previous Guideline Ventilation rate values</param>
        /// <returns>true :if Matches, false: if not matches</returns>
        public bool GuidelineVentRateCompare(QCPRGuideLineVentilation currentObj, GuidelineVentRate prevObj)
        {
            bool result = false;
            try
            {
                if (prevObj == null)
                {
                    return false;
                }
                // The stored rate fields are matched against the current "Only" limits.
                result = ((currentObj.m_QcprGuidelineVentilation_Only_Lower_Limit == prevObj.m_VentVolRateLowerLimit)
                    && (currentObj.m_QcprGuidelineVentilation_Only_Upper_Limit == prevObj.m_VentVolRateUpperLimit));
            }
            catch (Exception excp)
            {
                log.Error(string.Format("Exception Occured while comparing Guideline Ventilation Rate Values, Exception details {0} ", excp.Message.ToString()));
                result = false;
            }
            return result;
        }
        /// <summary>
        /// To Compare Guideline Ventilation count values are matching or not
        /// </summary>
        /// <param name="currentObj">Current Guideline ventilation structure values</param>
        /// <param name="prevObj">Previous Guideline Ventilation count values</param>
        /// <returns>true :if Matches, false: if not matches</returns>
        public bool GuidelineVentCountCompare(QCPRGuideLineVentilation currentObj, GuidelineVentCount prevObj)
        {
            bool result = false;
            try
            {
                if (prevObj == null)
                {
                    return false;
                }
                // All three counts must be equal. A null currentObj ends in the catch and false.
                result = ((currentObj.m_QcprGuidelineVentilation_Num_Ventilation_Per_Cycle_Single_Rescuer == prevObj.m_VentNumSingleRescuer)
                    && (currentObj.m_QcprGuidelineVentilation_Num_Ventilation_Per_Cycle_Two_Rescuer == prevObj.m_VentNumTwoRescuer)
                    && (currentObj.m_QcprGuidelineVentilation_Num_Min_Ventilation_Ventilations_Only == prevObj.m_VentNumOnly));

            }
            catch (Exception excp)
            {
                log.Error(string.Format("Exception Occured while comparing Guideline Ventilation Count Values, Exception details {0} ", excp.Message.ToString()));
                result = false;
            }
            return result;
        }
        /// <summary>
        /// To Compare Guidleine Ventilation inactivity values are matching or not
        /// </summary>
        /// <param name="currentObj">Current Guideline ventilation structure values</param>
        /// <param name="prevObj">Previous Guideline Ventilation inactivity values</param>
        /// <returns>true :if Matches, false: if not matches</returns>
        public bool GuidelineVentInactivityCompare(QCPRGuideLineVentilation currentObj, GuidelineVentInactivity prevObj)
        {
            bool result = false;
            try
            {
                if (prevObj == null)
                {
                    return false;
                }
                // Only the level 3 timeout is compared for ventilation inactivity.
                result = (currentObj.m_QcprGuidelineVentilation_FB_Level_3_Timeout_High_Alert == prevObj.m_VentFBLevel3Timeout);

            }
            catch (Exception excp)
            {
                log.Error(string.Format("Exception Occured while comparing Guideline Ventilation Inactiity Values, Exception details {0} ", excp.Message.ToString()));
                result = false;
            }
            return result;
        }
    }
}
