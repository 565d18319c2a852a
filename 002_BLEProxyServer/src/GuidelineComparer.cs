/*
 * Checks whether a newly received set of guideline values matches the set kept from before, for
 * three groups: description, compression and ventilation. Each public method takes the current and
 * the previous structure and compares a fixed list of fields with ==. It returns true only when
 * every listed field matches. A missing previous structure, or any exception raised while reading
 * the fields, gives false, so the caller cannot tell "changed" apart from "could not compare". The
 * methods share only the static logger and can be called in any order.
 */
using System;

namespace BLEProxyServer
{
    using System.Reflection;

    using log4net;

    using ProxyWrapper;

    /// <summary>
    /// Holds no instance state, so every instance gives the same answer for the same inputs.
    /// </summary>
    class GuidelineComparer
    {
        /// <summary>
        /// One logger for the class, named after GuidelineComparer through reflection, so errors
        /// from all three comparisons show up under that name in the log4net output.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// To compare Guideline description values
        /// </summary>
        /// <param name="currentObj">Current Guideline description structure values</param>
        /// <param name="prevObj">Old Guideline description structure values</param>
        /// <returns></returns>
        public bool GuidelineDescriptionCompare(QCPRGuideLineDescriptionStructure currentObj, QCPRGuideLineDescriptionStructure prevObj)
        {
            // Starts as false, so a comparison that cannot finish reports a mismatch.
            bool result = false;
            try
            {
                // With no previous value there is nothing to match against, so the current set
                // counts as different; currentObj itself is not checked for null here.
                if (prevObj == null)
                {
                    result = false;
                }
                else
                {
                    // The && chain stops at the first field that differs. For example, two
                    // descriptions that agree on number, year, organization, region and age but
                    // have ModifiedDay 3 versus 4 return false without reading the modified month
                    // or year. Nine fields are compared, and any other member of the structure has
                    // no effect on the result.
                    result = ((currentObj.m_QcprGuidelineDescription_Number == prevObj.m_QcprGuidelineDescription_Number) &&
                          (currentObj.m_IsQcprGuidelineDescription_UserDefined == prevObj.m_IsQcprGuidelineDescription_UserDefined) &&
                           (currentObj.m_QcprGuidelineDescription_Year == prevObj.m_QcprGuidelineDescription_Year) &&
                            (currentObj.m_QcprGuidelineDescription_Organization == prevObj.m_QcprGuidelineDescription_Organization) &&
                             (currentObj.m_QcprGuidelineDescription_GeographicRegion == prevObj.m_QcprGuidelineDescription_GeographicRegion) &&
                              (currentObj.m_QcprGuidelineDescription_PatientAge == prevObj.m_QcprGuidelineDescription_PatientAge) &&
                               (currentObj.m_QcprGuidelineDescription_ModifiedDay == prevObj.m_QcprGuidelineDescription_ModifiedDay) &&
                                (currentObj.m_QcprGuidelineDescription_ModifiedMonth == prevObj.m_QcprGuidelineDescription_ModifiedMonth) &&
                                 (currentObj.m_QcprGuidelineDescription_ModifiedYear == prevObj.m_QcprGuidelineDescription_ModifiedYear));
                }

            }
            catch (Exception ex)
            {
                // A null currentObj with a non-null prevObj throws on the first field read and
                // ends up here; only the exception message is logged, not its type or stack trace.
                log.Error(string.Format("Exception Occured while comparing Guideline Description Values, Exception details {0} ", ex.Message.ToString()));
                // The failure is reported as a mismatch instead of being rethrown, so the caller
                // keeps running.
                result = false;
            }
            return result;
        }
        /// <summary>
        /// To Compare Guideline Compression Values
        /// </summary>
        /// <param name="currentObj">Current Guideline Compression structure</param>
        /// <param name="prevObj">Previous Guideline Compression structure</param>
        /// <returns>True: if Compression Values are matching, false if Compression values are not matching</returns>
        public bool GuidelineCompressionCompare(QCPRGuideLineCompression currentObj, QCPRGuideLineCompression prevObj)
        {
            bool result = false;
            try
            {
                // Same null rule as the description check: with no previous compression settings
                // the result is false.
                if (prevObj == null)
                {
                    result = false;
                }
                else
                {
                    // Seventeen fields are compared: the depth limits and penalty, the release
                    // depth, the rate limits, the three flow-time percentages, the four feedback
                    // timeouts, the three per-cycle counts and the hand-position score flag.
                    // Changing any one of them, for example the upper rate limit from 120 to 121,
                    // makes the result false.
                    result = ((currentObj.m_QcprGuidelineCompression_Depth_Lower_Limit == prevObj.m_QcprGuidelineCompression_Depth_Lower_Limit)
                    && (currentObj.m_QcprGuidelineCompression_Depth_Upper_Limit == prevObj.m_QcprGuidelineCompression_Depth_Upper_Limit)
                && (currentObj.m_QcprGuidelineCompression_Score_Penalty == prevObj.m_QcprGuidelineCompression_Score_Penalty)
                    && (currentObj.m_QcprGuidelineCompression_Accepted_Release_Depth == prevObj.m_QcprGuidelineCompression_Accepted_Release_Depth)
                    && (currentObj.m_QcprGuidelineCompression_Rate_LowerLimit == prevObj.m_QcprGuidelineCompression_Rate_LowerLimit)
                    && (currentObj.m_QcprGuidelineCompression_Rate_UpperLimit == prevObj.m_QcprGuidelineCompression_Rate_UpperLimit)
                    && (currentObj.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Single_Rescuer == prevObj.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Single_Rescuer)
                    && (currentObj.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Two_Rescuer == prevObj.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Two_Rescuer)
                    && (currentObj.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Compression_Only == prevObj.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Compression_Only)
                    && (currentObj.m_QcprGuidelineCompression_FB_Level_0_Timeout_Warning == prevObj.m_QcprGuidelineCompression_FB_Level_0_Timeout_Warning)
                    && (currentObj.m_QcprGuidelineCompression_FB_Level_1_Timeout_Minor_Alert == prevObj.m_QcprGuidelineCompression_FB_Level_1_Timeout_Minor_Alert)
                    && (currentObj.m_QcprGuidelineCompression_FB_Level_2_Timeout_Moderate_Alert == prevObj.m_QcprGuidelineCompression_FB_Level_2_Timeout_Moderate_Alert)
                    && (currentObj.m_QcprGuidelineCompression_FB_Level_3_Timeout_High_Alert == prevObj.m_QcprGuidelineCompression_FB_Level_3_Timeout_High_Alert)
                    && (currentObj.m_QcprGuidelineCompressionNumber_Per_Cycle_Single_Rescuer == prevObj.m_QcprGuidelineCompressionNumber_Per_Cycle_Single_Rescuer)
                    && (currentObj.m_QcprGuidelineCompressionNumber_Per_Cycle_Two_Rescuer == prevObj.m_QcprGuidelineCompressionNumber_Per_Cycle_Two_Rescuer)
                    && (currentObj.m_QcprGuidelineCompressionNumber_Per_Cycle_Compressions_Only == prevObj.m_QcprGuidelineCompressionNumber_Per_Cycle_Compressions_Only)
                    && (currentObj.m_QcprGuidelineCompression_Score_On_HandPos == prevObj.m_QcprGuidelineCompression_Score_On_HandPos));
                }
                
            }
            catch (Exception ex)
            {
                // As in the description check, an exception is logged by its message and turned
                // into false.
                log.Error(string.Format("Exception Occured while comparing Guideline Compression Values, Exception details {0} ", ex.Message.ToString()));
                result = false;
            }
            return result;
        }
        /// <summary>
        /// To Compare Guideline Ventilation Values
        /// </summary>
        /// <param name="currentObj">Current Guideline ventilation structure</param>
        /// <param name="prevObj">Previous Guideline ventilation structure</param>
        /// <returns>True: if Ventilation values are matching, false: if Ventilation values are not matching</returns>
        public bool GuidelineVentilationCompare(QCPRGuideLineVentilation currentObj, QCPRGuideLineVentilation prevObj)
        {
            bool result = false;
            try
            {
                // Same null rule: a missing previous ventilation structure gives false.
                if (prevObj == null)
                {
                    result = false;
                }
                else
                {
                    // Thirteen fields are compared: the volume limits, the two Only limits, the
                    // inflation-time limits, the three per-cycle counts, the level-3 feedback
                    // timeout and the three Pre fields. Of the feedback timeouts, only the level-3
                    // one is compared.
                    result = ((currentObj.m_QcprGuidelineVentilation_Volume_Lower_Limit == prevObj.m_QcprGuidelineVentilation_Volume_Lower_Limit)
                    && (currentObj.m_QcprGuidelineVentilation_Volume_Upper_Limit == prevObj.m_QcprGuidelineVentilation_Volume_Upper_Limit)
                && (currentObj.m_QcprGuidelineVentilation_Only_Lower_Limit == prevObj.m_QcprGuidelineVentilation_Only_Lower_Limit)
                    && (currentObj.m_QcprGuidelineVentilation_Only_Upper_Limit == prevObj.m_QcprGuidelineVentilation_Only_Upper_Limit)
                    && (currentObj.m_QcprGuidelineVentilation_Inflation_Time_Lower_Limit == prevObj.m_QcprGuidelineVentilation_Inflation_Time_Lower_Limit)
                    && (currentObj.m_QcprGuidelineVentilation_Inflation_Time_Upper_Limit == prevObj.m_QcprGuidelineVentilation_Inflation_Time_Upper_Limit)
                    && (currentObj.m_QcprGuidelineVentilation_Num_Ventilation_Per_Cycle_Single_Rescuer == prevObj.m_QcprGuidelineVentilation_Num_Ventilation_Per_Cycle_Single_Rescuer)
                    && (currentObj.m_QcprGuidelineVentilation_Num_Ventilation_Per_Cycle_Two_Rescuer == prevObj.m_QcprGuidelineVentilation_Num_Ventilation_Per_Cycle_Two_Rescuer)
                    && (currentObj.m_QcprGuidelineVentilation_Num_Min_Ventilation_Ventilations_Only == prevObj.m_QcprGuidelineVentilation_Num_Min_Ventilation_Ventilations_Only)
                    && (currentObj.m_QcprGuidelineVentilation_FB_Level_3_Timeout_High_Alert == prevObj.m_QcprGuidelineVentilation_FB_Level_3_Timeout_High_Alert)
                    && (currentObj.m_QcprGuidelineVentilation_Pre_Usage == prevObj.m_QcprGuidelineVentilation_Pre_Usage)
                    && (currentObj.m_QcprGuidelineVentilation_Pre_Min_Number == prevObj.m_QcprGuidelineVentilation_Pre_Min_Number)
                    && (currentObj.m_QcprGuidelineVentilation_Pre_Max_Number == prevObj.m_QcprGuidelineVentilation_Pre_Max_Number));
                }
            }
            catch (Exception ex)
            {
                // An exception ends as a logged message and a false result, the same outcome as a
                // real mismatch.
                log.Error(string.Format("Exception Occured while comparing Guideline Ventilation Values, Exception details {0} ", ex.Message.ToString()));
                result = false;
            }
            return result;
        }
    }
}
