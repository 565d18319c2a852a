/*
 * Plain classes with public fields that carry the manikin's session results, guideline settings,
 * software revision and compression events. The three guideline classes and
 * StandardInfoServiceStructure go through reflection in declaration order, with each bool and byte
 * as one byte, a UInt16 as two and a UInt32 as four, so their field order and types are the wire
 * format. QCPRSessionStructure is written field by field by name in three statistics messages, so
 * its declaration order does not change those frames.
 */
using System;

namespace ProxyWrapper
{
    /// <summary>
    /// Results of one CPR session as read from the manikin. The fields are declared in the three
    /// groups that go to the reporting application as separate messages: guideline-independent
    /// statistics, guideline-dependent statistics, then scores.
    /// </summary>
    public class QCPRSessionStructure
    {
        // Guideline-independent statistics
        public UInt32 m_QcprSession_Episode_StartTimestamp;
        public UInt32 m_Qcpr_Session_Episode_StopTimestamp;
        public UInt32 m_QcprSession_Episode_DurationField;
        /// <summary>
        /// Counts are 2-byte UInt16 values, so a count above 65535 cannot be carried.
        /// </summary>
        public UInt16 m_QcprSession_Gen_Comp_Stat_Total_Num_Compressions;
        public UInt16 m_QcprSession_Gen_Comp_Stat_Total_Num_Compressions_Cycles;
        public UInt16 m_QcprSession_Gen_Comp_Stat_Num_Compressions_Inactivity_Periods;
        public UInt16 m_QcprSession_Gen_Comp_Stat_Hands_On_Time;
        public UInt16 m_QcprSession_Gen_Vent_Stat_Total_Num_Ventilations;
        public UInt16 m_QcprSession_Gen_Vent_Stat_Total_Num_Ventilations_Cycles;
        public byte m_QcprSession_Comp_Depth_Stat_Avg;
        /// <summary>
        /// Floats go out as 4-byte IEEE singles. With the three UInt32 values above, this group
        /// totals 45 bytes, or 46 with the statistics type byte in front.
        /// </summary>
        public float m_QcprSession_Comp_Depth_Stat_Standard_Deviation;
        public byte m_QcprSession_Comp_Rate_Stat_Avg;
        public float m_QcprSession_Comp_Rate_Stat_Standard_Deviation;
        public UInt16 m_QcprSession_Vent_Vol_Stat_Avg_Volume;
        public float m_QcprSession_Vent_Vol_Stat_Standard_Deviation_Volume;
        public byte m_QcprSession_Vent_Vol_Stat_Avg_Rate;
        public float m_QcprSession_Vent_Vol_Stat_Standard_Deviation_Rate;

        // Guideline-dependent statistics
        public byte m_QcprSession_Hand_Pos_Percent_Comp_With_Correct_HandPos;
        /// <summary>
        /// Each percentage is one byte, so values run from 0 to 255. The group is 9 bytes.
        /// </summary>
        public byte m_QcprSession_Comp_Depth_Stat_Percent_Adequate;
        public byte m_QcprSession_Comp_Depth_Stat_Percent_Complete_Release;
        public byte m_QcprSession_Comp_Rate_Stat_Percent_Adequate;
        public byte m_QcprSession_Comp_Rate_Stat_Percent_Too_Slow;
        public byte m_QcprSession_Vent_Vol_Stat_Percent_Adequate_Volume;
        public byte m_QcprSession_Vent_Vol_Stat_Percent_Ventilations_Too_Low_Volume;
        public byte m_QcprSession_Vent_Vol_Stat_Percent_Adequate_Rate;
        public byte m_QcprSession_Vent_Vol_Stat_Percent_Ventilations_Rate_Too_Fast;

        // Scores
        public byte m_QcprSession_Scoring_Total_Score;
        /// <summary>
        /// Nineteen one-byte fields, written in this order after the type byte.
        /// </summary>
        public byte m_QcprSession_Scoring_Compression_Score;
        public byte m_QcprSession_Scoring_FlowFractions_Score_Reduction;
        public byte m_QcprSession_Scoring_CompRelease_Score_Reduction;
        public byte m_QcprSession_Scoring_CompDepth_Score_Reduction;
        public byte m_QcprSession_Scoring_CompDeep_Depth_Score_Reduction;
        public byte m_QcprSession_Scoring_CompDeep_Stroke_Length_Score_Reduction;
        public byte m_QcprSession_Scoring_CompRate_Low_Score_Reduction;
        public byte m_QcprSession_Scoring_CompRate_High_Score_Reduction;
        public byte m_QcprSession_Scoring_CompHand_Pos_Score_Reduction;
        public byte m_QcprSession_Scoring_CompCycles_Score_Reduction;
        public byte m_QcprSession_Scoring_Ventilations_Score;
        public byte m_QcprSession_Scoring_Vent_Shallow_Score_Reduction;
        public byte m_QcprSession_Scoring_Vent_Excessive_Score_Reduction;
        public byte m_QcprSession_Scoring_Vent_Rate_Low_Score_Reduction;
        public byte m_QcprSession_Scoring_Vent_Rate_High_Score_Reduction;
        public byte m_QcprSession_Scoring_VentCycles_Score_Reduction;
        public byte m_QcprSession_Scoring_Pre_Vents_Too_Few_Score_Reduction;
        public byte m_QcprSession_Scoring_Pre_Vents_Too_Many_Score_Reduction;
    }

    /// <summary>
    /// Guideline description: which guideline is active and where it comes from.
    /// </summary>
    public class QCPRGuideLineDescriptionStructure
    {
        /// <summary>
        /// Wire order and size come from these declarations: 12 bytes, at offsets 0 to 11 of the
        /// guidelines payload. Reordering, adding or retyping a field changes the frame.
        /// </summary>
        public byte m_QcprGuidelineDescription_Number;
        /// <summary>
        /// A bool is written as one byte, 0 or 1; reading treats any nonzero byte as true.
        /// </summary>
        public bool m_IsQcprGuidelineDescription_UserDefined;
        /// <summary>
        /// Little-endian with no padding: 300 is sent as 2C 01, and the next byte field follows
        /// straight after it.
        /// </summary>
        public UInt16 m_QcprGuidelineDescription_Year;
        public byte m_QcprGuidelineDescription_Organization;
        public byte m_QcprGuidelineDescription_GeographicRegion;
        public byte m_QcprGuidelineDescription_PatientAge;
        public byte m_QcprGuidelineDescription_ModifiedDay;
        public byte m_QcprGuidelineDescription_ModifiedMonth;
        public UInt16 m_QcprGuidelineDescription_ModifiedYear;
        public byte m_QcprGuidelineStatus_Flags;
    }

    /// <summary>
    /// Compression guideline limits.
    /// </summary>
    public class QCPRGuideLineCompression
    {
        /// <summary>
        /// 22 bytes at offsets 12 to 33 of the guidelines payload, directly after the description.
        /// </summary>
        public byte m_QcprGuidelineCompression_Min_Depth_For_Detection;
        public byte m_QcprGuidelineCompression_Min_Force_For_Detection;
        public byte m_QcprGuidelineCompression_Depth_Lower_Limit;
        public byte m_QcprGuidelineCompression_Depth_Upper_Limit;
        public bool m_QcprGuidelineCompression_Score_Penalty;
        public byte m_QcprGuidelineCompression_Accepted_Release_Depth;
        /// <summary>
        /// The one UInt16 among the bytes shifts every later offset by 2 instead of 1.
        /// </summary>
        public UInt16 m_QcprGuidelineCompression_Accepted_Release_Force;
        public byte m_QcprGuidelineCompression_Rate_LowerLimit;
        public byte m_QcprGuidelineCompression_Rate_UpperLimit;
        public byte m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Single_Rescuer;
        public byte m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Two_Rescuer;
        public byte m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Compression_Only;
        public byte m_QcprGuidelineCompression_FB_Level_0_Timeout_Warning;
        public byte m_QcprGuidelineCompression_FB_Level_1_Timeout_Minor_Alert;
        public byte m_QcprGuidelineCompression_FB_Level_2_Timeout_Moderate_Alert;
        public byte m_QcprGuidelineCompression_FB_Level_3_Timeout_High_Alert;
        public byte m_QcprGuidelineCompressionNumber_Per_Cycle_Single_Rescuer;
        public byte m_QcprGuidelineCompressionNumber_Per_Cycle_Two_Rescuer;
        /// <summary>
        /// Two bytes, unlike the two per-cycle counts before it.
        /// </summary>
        public UInt16 m_QcprGuidelineCompressionNumber_Per_Cycle_Compressions_Only;
        public bool m_QcprGuidelineCompression_Score_On_HandPos;
    }

    /// <summary>
    /// Ventilation guideline limits.
    /// </summary>
    public class QCPRGuideLineVentilation
    {
        /// <summary>
        /// 17 bytes at offsets 34 to 50, which brings the guidelines payload to 51 bytes, or 52 in
        /// a request with its mode byte.
        /// </summary>
        public byte m_QcprGuidelineVentilation_Min_Detection_Volume;
        public UInt16 m_QcprGuidelineVentilation_Volume_Lower_Limit;
        public UInt16 m_QcprGuidelineVentilation_Volume_Upper_Limit;
        public byte m_QcprGuidelineVentilation_Only_Lower_Limit;
        public byte m_QcprGuidelineVentilation_Only_Upper_Limit;
        public byte m_QcprGuidelineVentilation_Inflation_Time_Lower_Limit;
        public byte m_QcprGuidelineVentilation_Inflation_Time_Upper_Limit;
        public byte m_QcprGuidelineVentilation_Num_Ventilation_Per_Cycle_Single_Rescuer;
        public byte m_QcprGuidelineVentilation_Num_Ventilation_Per_Cycle_Two_Rescuer;
        /// <summary>
        /// A two-byte count among single-byte limits.
        /// </summary>
        public UInt16 m_QcprGuidelineVentilation_Num_Min_Ventilation_Ventilations_Only;
        public byte m_QcprGuidelineVentilation_FB_Level_3_Timeout_High_Alert;
        public byte m_QcprGuidelineVentilation_Pre_Usage;
        public byte m_QcprGuidelineVentilation_Pre_Min_Number;
        public byte m_QcprGuidelineVentilation_Pre_Max_Number;
    }

    /// <summary>
    /// Software revision of the manikin, from the device information service.
    /// </summary>
    public class StandardInfoServiceStructure
    {
        /// <summary>
        /// Four UInt32 values, 16 bytes. The firmware reply appends the manikin type as a 4-byte
        /// Int32, making 20 bytes.
        /// </summary>
        public UInt32 m_SoftwareMajor;
        public UInt32 m_SoftwareMinor;
        public UInt32 m_SoftwareMaintainance;
        public UInt32 m_SoftwareBuild;
    }

    /// <summary>
    /// One compression-complete notification.
    /// </summary>
    public class CompressionCompleteStructure
    {
        public UInt32 m_StartTime;
        public UInt16 m_TimeToPeak;
        public byte m_MaxCompDepth;
        public UInt16 m_TimeToStop;
        public byte m_CompRate;
        public bool m_IncompleteRelease;
        public byte m_HandPos;
    }
}
