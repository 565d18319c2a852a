/*
 * Pushes pending guideline settings to a connected device over GATT, writing only characteristics
 * whose values have changed. WriteChangedGuidelines works through three groups in fixed order:
 * compression, ventilation, then description. A group runs only when its changed object differs
 * from both the last object handled and the values read from the manikin. Inside a group, each
 * characteristic is packed little-endian with a DataWriter and written only when its own
 * comparison against the last saved per-characteristic data reports a difference. After a
 * successful write, the snapshot is saved through SavePreviousGuidelineCompressionData or
 * SavePreviousGuidelineVentilationData, and an activation byte follows once any write has
 * succeeded.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace BLEProxyServer {
    partial class BLEDevice : IDisposable {

        #region Write_Changed_Guidelines

        /// <summary>
        /// Returns the guidelinesWritten flag. Any successful write sets it, and an exception in a
        /// later group clears it. For example, if compression succeeds and ventilation throws, the
        /// result is false unless the activation write then succeeds. A non-success GATT status
        /// only logs and never clears the flag. When no group passes its gate, the method writes
        /// nothing and returns false.
        /// </summary>
        public async Task<bool> WriteChangedGuidelines() {
            // This flag is the return value. It can be cleared again by a later exception.
            bool guidelinesWritten = false;
            // This flag is never cleared, so it records whether this call wrote anything at all.
            // It alone decides whether activation is attempted.
            bool anyWriteSucceeded = false;

            // The compression group runs only if a changed object exists and the comparer reports
            // it different from both the previous changed object and the values read from the
            // manikin. If it equals either one, the whole group is skipped and the previous
            // snapshot is left untouched.
            if (this.m_ChangedGuidelineCompression != null && !this.m_Comparer.GuidelineCompressionCompare(this.m_ChangedGuidelineCompression, this.m_PrevChangedGuidelineCompression)
                    && !this.m_Comparer.GuidelineCompressionCompare(this.m_ChangedGuidelineCompression, this.m_GuidelineCompressionReadFromManikin))
            {
                // A single try covers every compression characteristic. An exception in one write
                // therefore stops the ones after it in this group.
                try
                {
                    // The depth write needs a discovered characteristic and a difference in the
                    // depth fields against the last saved depth data. The other compression fields
                    // do not affect this check.
                    if(this.m_GuideLineCompDepthCharacteristic!=null && !this.m_GuidelineServiceData.GuidelineCompressionDepthCompare(this.m_ChangedGuidelineCompression, this.m_PrevGuidelineCompDepthData))
                    {
                        // The depth payload is 4 bytes: lower limit, upper limit, score-penalty
                        // flag (one byte, 1 or 0), and a trailing boolean that is always false.
                        DataWriter CompDepthData = new DataWriter();
                        // Every value in this payload is a single byte, so byte order has no
                        // effect here. It is set the same way as in the other writers.
                        CompDepthData.ByteOrder = ByteOrder.LittleEndian;
                        CompDepthData.WriteByte(this.m_ChangedGuidelineCompression.m_QcprGuidelineCompression_Depth_Lower_Limit);
                        CompDepthData.WriteByte(this.m_ChangedGuidelineCompression.m_QcprGuidelineCompression_Depth_Upper_Limit);
                        CompDepthData.WriteBoolean(this.m_ChangedGuidelineCompression.m_QcprGuidelineCompression_Score_Penalty);
                        // The fourth byte is always sent as 0, whatever the changed values hold.
                        CompDepthData.WriteBoolean(false);
                        // Write the change in GuideLineCompression Depth value

                        var result = await this.m_GuideLineCompDepthCharacteristic.WriteValueAsync(CompDepthData.DetachBuffer());
                        {
                            // On success, both flags are set and the depth snapshot is saved, so
                            // the next call compares against what the device now holds. On
                            // failure, only a log entry is written and the old snapshot stays.
                            if (result == GattCommunicationStatus.Success)
                            {
                                guidelinesWritten = true;
                                anyWriteSucceeded = true;
                                // COMP_DEPTH tells the save method which part of the compression
                                // data this write covers.
                                this.SavePreviousGuidelineCompressionData(this.m_ChangedGuidelineCompression, Utility.GuidelineCompDataType.COMP_DEPTH);
                            }
                            else
                            {
                                // A failed status does not stop the remaining compression writes.
                                log.Error("Failure in writing Guideline Compression Depth Values");
                            }
                        }
                    }
                    // The release write is gated on the release fields alone, compared with the
                    // last saved release data.
                    if (this.m_GuideLineCompReleaseCharacteristic != null && !this.m_GuidelineServiceData.GuidelineCompressionReleaseCompare(this.m_ChangedGuidelineCompression, this.m_PrevGuidelineCompReleaseData))
                    {
                        // The release payload is 3 bytes: the accepted release depth, then the
                        // constant UInt16 0xFFFF.
                        DataWriter CompReleaseData = new DataWriter();
                        CompReleaseData.ByteOrder = ByteOrder.LittleEndian;
                        CompReleaseData.WriteByte(this.m_ChangedGuidelineCompression.m_QcprGuidelineCompression_Accepted_Release_Depth);
                        // 0xFFFF has both bytes equal, so it goes out as FF FF in either byte
                        // order.
                        CompReleaseData.WriteUInt16(0xFFFF);
                        // Write the change in GuideLineCompression Release value

                        var result = await this.m_GuideLineCompReleaseCharacteristic.WriteValueAsync(CompReleaseData.DetachBuffer());
                        {
                            // On success, the release snapshot is saved under COMP_RELEASE,
                            // separately from the other compression parts.
                            if (result == GattCommunicationStatus.Success)
                            {
                                guidelinesWritten = true;
                                anyWriteSucceeded = true;
                                this.SavePreviousGuidelineCompressionData(this.m_ChangedGuidelineCompression, Utility.GuidelineCompDataType.COMP_RELEASE);
                            }
                            else
                            {
                                // Only logged. The release snapshot keeps its previous value.
                                log.Error("Failure in writing Guideline Compression Release Values");
                            }
                        }
                    }

                    // The rate write is gated on the rate limits compared with the last saved rate
                    // data.
                    if (this.m_GuideLineCompRateCharacteristic != null && !this.m_GuidelineServiceData.GuidelineCompressionRateCompare(this.m_ChangedGuidelineCompression, this.m_PrevGuidelineCompRateData))
                    {
                        // The rate payload is 2 bytes: the lower limit followed by the upper
                        // limit.
                        DataWriter CompRateData = new DataWriter();
                        CompRateData.ByteOrder = ByteOrder.LittleEndian;
                        CompRateData.WriteByte(this.m_ChangedGuidelineCompression.m_QcprGuidelineCompression_Rate_LowerLimit);
                        CompRateData.WriteByte(this.m_ChangedGuidelineCompression.m_QcprGuidelineCompression_Rate_UpperLimit);
                        // Write the change in GuideLineCompression Rate value

                        var result = await this.m_GuideLineCompRateCharacteristic.WriteValueAsync(CompRateData.DetachBuffer());
                        {
                            // On success, the rate snapshot is saved under COMP_RATE.
                            if (result == GattCommunicationStatus.Success)
                            {
                                guidelinesWritten = true;
                                anyWriteSucceeded = true;
                                this.SavePreviousGuidelineCompressionData(this.m_ChangedGuidelineCompression, Utility.GuidelineCompDataType.COMP_RATE);
                            }
                            else
                            {
                                // Only logged. Later compression characteristics are still
                                // attempted.
                                log.Error("Failure in writing Guideline Compression Rate Values");
                            }
                        }
                    }

                    // The inactivity write is gated on its seven fields compared with the last
                    // saved inactivity data.
                    if (this.m_GuideLineCompmInactivityCharacteristic != null && !this.m_GuidelineServiceData.GuidelineCompressionInactivityCompare(this.m_ChangedGuidelineCompression, this.m_PrevGuidelineCompInactivityData))
                    {
                        // The inactivity payload is 7 single bytes. It starts with three minimum
                        // flow-time percentages (single rescuer, two rescuers, compression only),
                        // followed by the four feedback-level timeouts from level 0 up to level 3.
                        DataWriter CompInActivityData = new DataWriter();
                        CompInActivityData.ByteOrder = ByteOrder.LittleEndian;
                        CompInActivityData.WriteByte(this.m_ChangedGuidelineCompression.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Single_Rescuer);
                        CompInActivityData.WriteByte(this.m_ChangedGuidelineCompression.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Two_Rescuer);
                        CompInActivityData.WriteByte(this.m_ChangedGuidelineCompression.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Compression_Only);
                        // The four timeout bytes follow the percentages directly, in ascending
                        // level order. The receiver reads them by position.
                        CompInActivityData.WriteByte(this.m_ChangedGuidelineCompression.m_QcprGuidelineCompression_FB_Level_0_Timeout_Warning);
                        CompInActivityData.WriteByte(this.m_ChangedGuidelineCompression.m_QcprGuidelineCompression_FB_Level_1_Timeout_Minor_Alert);
                        CompInActivityData.WriteByte(this.m_ChangedGuidelineCompression.m_QcprGuidelineCompression_FB_Level_2_Timeout_Moderate_Alert);
                        CompInActivityData.WriteByte(this.m_ChangedGuidelineCompression.m_QcprGuidelineCompression_FB_Level_3_Timeout_High_Alert);
                        // Write the change in GuideLineCompression InActivity Time value

                        var result = await this.m_GuideLineCompmInactivityCharacteristic.WriteValueAsync(CompInActivityData.DetachBuffer());
                        {
                            // On success, the inactivity snapshot is saved under COMP_INACTIVITY.
                            if (result == GattCommunicationStatus.Success)
                            {
                                guidelinesWritten = true;
                                anyWriteSucceeded = true;
                                this.SavePreviousGuidelineCompressionData(this.m_ChangedGuidelineCompression, Utility.GuidelineCompDataType.COMP_INACTIVITY);
                            }
                            else
                            {
                                // Only logged. The inactivity snapshot stays as it was.
                                log.Error("Failure in writing Guideline Compression Inactivity Values");
                            }
                        }
                    }

                    // The count write is gated on the per-cycle counts compared with the last
                    // saved count data.
                    if (this.m_GuideLineCompCountCharacteristic != null && !this.m_GuidelineServiceData.GuidelineCompressionCountCompare(this.m_ChangedGuidelineCompression, this.m_PrevGuidelineCompCountData))
                    {
                        // The count payload is 4 bytes: the single-rescuer count, the two-rescuer
                        // count, then a UInt16 compressions-only count.
                        DataWriter CompCountData = new DataWriter();
                        CompCountData.ByteOrder = ByteOrder.LittleEndian;
                        CompCountData.WriteByte(this.m_ChangedGuidelineCompression.m_QcprGuidelineCompressionNumber_Per_Cycle_Single_Rescuer);
                        CompCountData.WriteByte(this.m_ChangedGuidelineCompression.m_QcprGuidelineCompressionNumber_Per_Cycle_Two_Rescuer);
                        // The compressions-only count goes out low byte first. For example, 300
                        // (0x012C) is sent as 2C 01.
                        CompCountData.WriteUInt16(this.m_ChangedGuidelineCompression.m_QcprGuidelineCompressionNumber_Per_Cycle_Compressions_Only);
                        // Write the change in GuideLineCompression Frequency Count value

                        var result = await this.m_GuideLineCompCountCharacteristic.WriteValueAsync(CompCountData.DetachBuffer());
                        {
                            // On success, the count snapshot is saved under COMP_COUNT.
                            if (result == GattCommunicationStatus.Success)
                            {
                                guidelinesWritten = true;
                                anyWriteSucceeded = true;
                                this.SavePreviousGuidelineCompressionData(this.m_ChangedGuidelineCompression, Utility.GuidelineCompDataType.COMP_COUNT);
                            }
                            else
                            {
                                // Only logged. The hand-position write below is still attempted.
                                log.Error("Failure in writing Guideline Compression Count Values");
                            }
                        }
                    }

                    // The hand-position write is gated on its flag compared with the last saved
                    // hand-position data.
                    if (this.m_GuideLineCompHandPosCharacteristic != null && !this.m_GuidelineServiceData.GuidelineCompressionHandPosCompare(this.m_ChangedGuidelineCompression, this.m_PrevGuidelineCompHandPosData))
                    {
                        DataWriter CompHandData = new DataWriter();
                        CompHandData.ByteOrder = ByteOrder.LittleEndian;
                        // The payload is one byte: 1 when scoring on hand position is enabled, 0
                        // otherwise.
                        CompHandData.WriteBoolean(this.m_ChangedGuidelineCompression.m_QcprGuidelineCompression_Score_On_HandPos);
                        // Write the change in GuideLineCompression Hand Pos value

                        var result = await this.m_GuideLineCompHandPosCharacteristic.WriteValueAsync(CompHandData.DetachBuffer());
                        {
                            // On success, the hand-position snapshot is saved under COMP_HANDPOS.
                            if (result == GattCommunicationStatus.Success)
                            {
                                guidelinesWritten = true;
                                anyWriteSucceeded = true;
                                this.SavePreviousGuidelineCompressionData(this.m_ChangedGuidelineCompression, Utility.GuidelineCompDataType.COMP_HANDPOS);
                            }
                            else
                            {
                                // Only logged. The compression group ends here.
                                log.Error("Failure in writing Guideline Compression Hand Pos Values");
                            }
                        }
                    }
                }
                catch (Exception Ex)
                {
                    // This clears only the return flag. anyWriteSucceeded keeps any earlier
                    // success, so activation can still run and set the return value to true again.
                    // An exception also skips the remaining compression characteristics in this
                    // group.
                    guidelinesWritten = false;
                    // Only the exception message is logged, not the stack trace.
                    log.Error(String.Format("Exception Occured while writing Guideline Compression Values, Exception details {0} ", Ex.Message.ToString()));
                }

                // This runs after the try/catch whether the writes succeeded, failed or threw. A
                // later call holding the same changed values fails the group gate and skips
                // compression entirely.
                this.m_PrevChangedGuidelineCompression = this.m_ChangedGuidelineCompression;
            }
            // The ventilation group uses the same two-way gate: it must differ from both the
            // previous changed ventilation and the values read from the manikin.
            if (this.m_ChangedGuidelineVentilation != null && !this.m_Comparer.GuidelineVentilationCompare(this.m_ChangedGuidelineVentilation, this.m_PrevChangedGuidelineVentilation)
                 && !this.m_Comparer.GuidelineVentilationCompare(this.m_ChangedGuidelineVentilation, this.m_GuidelineVentilationReadFromManikin))
            {
                // As with compression, an exception here skips the ventilation characteristics
                // that come after it.
                try
                {
                    // The volume write is gated on the volume limits compared with the last saved
                    // volume data.
                    if (this.m_GuideLineVentVolumeCharacteristic != null && !this.m_GuidelineServiceData.GuidelineVentVolumeCompare(this.m_ChangedGuidelineVentilation, this.m_PrevGuidelineVentVolData))
                    {
                        // The volume payload is 4 bytes: two UInt16 limits, each sent low byte
                        // first.
                        DataWriter VentVolumeData = new DataWriter();
                        VentVolumeData.ByteOrder = ByteOrder.LittleEndian;
                        // For example, a lower limit of 500 (0x01F4) is sent as F4 01.
                        VentVolumeData.WriteUInt16(this.m_ChangedGuidelineVentilation.m_QcprGuidelineVentilation_Volume_Lower_Limit);
                        VentVolumeData.WriteUInt16(this.m_ChangedGuidelineVentilation.m_QcprGuidelineVentilation_Volume_Upper_Limit);
                        // Write the change in GuideLineVentilation Volume value

                        var result = await this.m_GuideLineVentVolumeCharacteristic.WriteValueAsync(VentVolumeData.DetachBuffer());
                        {
                            // On success, the volume snapshot is saved under VENT_VOLUME.
                            if (result == GattCommunicationStatus.Success)
                            {
                                guidelinesWritten = true;
                                anyWriteSucceeded = true;
                                this.SavePreviousGuidelineVentilationData(this.m_ChangedGuidelineVentilation, Utility.GuidelineVentDataType.VENT_VOLUME);
                            }
                            else
                            {
                                // Only logged. The rate and count writes are still attempted.
                                log.Error("Failure in writing Guideline Ventilation Volume Values");
                            }
                        }
                    }

                    // The rate write is gated on the ventilation-only rate limits compared with
                    // the last saved rate data.
                    if (this.m_GuideLineVentRateCharacteristic != null && !this.m_GuidelineServiceData.GuidelineVentRateCompare(this.m_ChangedGuidelineVentilation, this.m_PrevGuidelineVentRateData))
                    {
                        // The ventilation rate payload is 2 single bytes: the lower limit, then
                        // the upper limit.
                        DataWriter VentRateData = new DataWriter();
                        VentRateData.ByteOrder = ByteOrder.LittleEndian;
                        VentRateData.WriteByte(this.m_ChangedGuidelineVentilation.m_QcprGuidelineVentilation_Only_Lower_Limit);
                        VentRateData.WriteByte(this.m_ChangedGuidelineVentilation.m_QcprGuidelineVentilation_Only_Upper_Limit);
                        // Write the change in GuideLineVentilation Rate value

                        var result = await this.m_GuideLineVentRateCharacteristic.WriteValueAsync(VentRateData.DetachBuffer());
                        {
                            // On success, the rate snapshot is saved under VENT_RATE.
                            if (result == GattCommunicationStatus.Success)
                            {
                                guidelinesWritten = true;
                                anyWriteSucceeded = true;
                                this.SavePreviousGuidelineVentilationData(this.m_ChangedGuidelineVentilation, Utility.GuidelineVentDataType.VENT_RATE);
                            }
                            else
                            {
                                // Only logged. The rate snapshot keeps its previous value.
                                log.Error("Failure in writing Guideline Ventilation Rate Values");
                            }
                        }
                    }

                    // The count write is gated on the per-cycle ventilation counts compared with
                    // the last saved count data.
                    if (this.m_GuideLineVentCountCharacteristic != null && !this.m_GuidelineServiceData.GuidelineVentCountCompare(this.m_ChangedGuidelineVentilation, this.m_PrevGuidelineVentCountData))
                    {
                        // The count payload is 4 bytes: the single-rescuer byte, the two-rescuer
                        // byte, then a UInt16 ventilations-only minimum sent low byte first.
                        DataWriter VentCountData = new DataWriter();
                        VentCountData.ByteOrder = ByteOrder.LittleEndian;
                        VentCountData.WriteByte(this.m_ChangedGuidelineVentilation.m_QcprGuidelineVentilation_Num_Ventilation_Per_Cycle_Single_Rescuer);
                        VentCountData.WriteByte(this.m_ChangedGuidelineVentilation.m_QcprGuidelineVentilation_Num_Ventilation_Per_Cycle_Two_Rescuer);
                        VentCountData.WriteUInt16(this.m_ChangedGuidelineVentilation.m_QcprGuidelineVentilation_Num_Min_Ventilation_Ventilations_Only);
                        // Write the change in GuideLineVentilation Count value

                        var result = await this.m_GuideLineVentCountCharacteristic.WriteValueAsync(VentCountData.DetachBuffer());
                        {
                            // On success, the count snapshot is saved under VENT_COUNT.
                            if (result == GattCommunicationStatus.Success)
                            {
                                guidelinesWritten = true;
                                anyWriteSucceeded = true;
                                this.SavePreviousGuidelineVentilationData(this.m_ChangedGuidelineVentilation, Utility.GuidelineVentDataType.VENT_COUNT);
                            }
                            else
                            {
                                // Only logged. The ventilation group ends here.
                                log.Error("Failure in writing Guideline Ventilation Count Values");
                            }
                        }
                    }
                }
                catch (Exception Ex)
                {
                    // This clears only the return flag. Any earlier success is still held in
                    // anyWriteSucceeded, so activation can still run.
                    guidelinesWritten = false;
                    log.Error(String.Format("Exception Occured while writing Guideline Ventilation Values, Exception details {0} ", Ex.Message.ToString()));
                }
                // As with compression, this is recorded even after failures, so unchanged
                // ventilation values are skipped on the next call.
                this.m_PrevChangedGuidelineVentilation = this.m_ChangedGuidelineVentilation;
            }
            // The description group passes only when the changed description differs from both the
            // previous one and the one read from the manikin.
            if (this.m_ChangedGuidelineDescription != null && !this.m_Comparer.GuidelineDescriptionCompare(this.m_ChangedGuidelineDescription, this.m_PrevChangedGuidelineDesciption)
                && !this.m_Comparer.GuidelineDescriptionCompare(this.m_ChangedGuidelineDescription, this.m_GuidelineDescriptionReadFromManikin))
            {
                // Write the change in GuideLineDescription value
                var result = new GattCommunicationStatus();
                // Unlike the other groups, no per-characteristic snapshot exists here. Only the
                // group-level previous description is tracked.
                try
                {
                    // A description is written only when it is user-defined. A non-user-defined
                    // description sends nothing, but it is still recorded as the previous
                    // description below.
                    if (this.m_GuideLineDescriptionCharacteristic != null)
                    {
                        DataWriter GuidelineDescData = new DataWriter();
                        GuidelineDescData.ByteOrder = ByteOrder.LittleEndian;
                        // This value is overwritten before use whenever the branch below runs.
                        byte guidelineNumber = 0;
                        if (this.m_ChangedGuidelineDescription.m_IsQcprGuidelineDescription_UserDefined)
                        {
                            // For example, m_AvailableGuideline 0 is sent as guideline number 1.
                            // The activation write below computes the same number.
                            guidelineNumber = this.m_AvailableGuideline; // available Guideline number starts from 0, so to make it 1 have to increment it
                            guidelineNumber++;
                            // The description payload is 11 bytes. In order: guideline number (1),
                            // user-defined flag (1), year as UInt16 (2), organization, region and
                            // patient age (3), modified day and month (2), and modified year as
                            // UInt16 (2).
                            GuidelineDescData.WriteByte(guidelineNumber);
                            // Inside this branch the flag is always true, so this byte is always
                            // 1.
                            GuidelineDescData.WriteBoolean(this.m_ChangedGuidelineDescription.m_IsQcprGuidelineDescription_UserDefined);
                            // This is a UInt16 sent low byte first, like the modified year at the
                            // end of the payload.
                            GuidelineDescData.WriteUInt16(this.m_ChangedGuidelineDescription.m_QcprGuidelineDescription_Year);
                            GuidelineDescData.WriteByte(this.m_ChangedGuidelineDescription.m_QcprGuidelineDescription_Organization);
                            GuidelineDescData.WriteByte(this.m_ChangedGuidelineDescription.m_QcprGuidelineDescription_GeographicRegion);
                            GuidelineDescData.WriteByte(this.m_ChangedGuidelineDescription.m_QcprGuidelineDescription_PatientAge);
                            // Day comes before month. The modified year follows as two bytes.
                            GuidelineDescData.WriteByte(this.m_ChangedGuidelineDescription.m_QcprGuidelineDescription_ModifiedDay);
                            GuidelineDescData.WriteByte(this.m_ChangedGuidelineDescription.m_QcprGuidelineDescription_ModifiedMonth);
                            GuidelineDescData.WriteUInt16(this.m_ChangedGuidelineDescription.m_QcprGuidelineDescription_ModifiedYear);

                            // If this throws, the catch below clears the return flag. The previous
                            // description is still updated afterwards.
                            result = await this.m_GuideLineDescriptionCharacteristic.WriteValueAsync(GuidelineDescData.DetachBuffer());
                            {
                                // A successful description write sets both flags but saves no
                                // snapshot, because this group uses only the group-level
                                // comparison.
                                if (result == GattCommunicationStatus.Success)
                                {
                                    guidelinesWritten = true;
                                    anyWriteSucceeded = true;
                                }
                                else
                                {
                                    // Only logged. The previous description is still replaced
                                    // below.
                                    log.Error("Failed to write Guideline Description Values");
                                }
                            }
                        }
                    }
                }
                catch (System.Exception Ex)
                {
                    // The exception message is logged before the return flag is cleared.
                    log.Error(String.Format("Exception Occured while writing Guideline Description Values, Exception details {0} ", Ex.Message.ToString()));
                    // Any earlier success is still held in anyWriteSucceeded, so activation can
                    // still run after this.
                    guidelinesWritten = false;
                }
                // From here on, the next call compares against this description, whether or not it
                // was user-defined or written successfully.
                this.m_PrevChangedGuidelineDesciption = this.m_ChangedGuidelineDescription;
            }
            // Activation runs only when this call wrote at least one characteristic successfully.
            // It reads the user-defined flag from the current changed description even when the
            // description group itself was skipped; with no changed description nothing is
            // activated.
            if ((this.m_GuideLineActivationCharacteristic != null) && (anyWriteSucceeded == true))
            {
                // Write the change in GuideLineActivation value
                DataWriter GuidelineDescData = new DataWriter();
                // The activation payload is a single byte, so byte order has no effect.
                GuidelineDescData.ByteOrder = ByteOrder.LittleEndian;
                // This value is only read after the write below assigns it.
                var result = new GattCommunicationStatus();
                try
                {
                    {
                        // This takes the same base number as the description write. It is
                        // incremented only for a user-defined description.
                        var guidelineNumber = this.m_AvailableGuideline;
                        // With no changed description, or one that is not user-defined, activation
                        // sends nothing and the flags are left as they are.
                        if (this.m_ChangedGuidelineDescription != null && this.m_ChangedGuidelineDescription.m_IsQcprGuidelineDescription_UserDefined)
                        {
                            guidelineNumber++; // available Guideline number starts from 0, so to make it 1 have to increment it
                            // For example, m_AvailableGuideline 2 sends 3, the same number the
                            // description payload would carry.
                            GuidelineDescData.WriteByte(guidelineNumber);
                            result = await this.m_GuideLineActivationCharacteristic.WriteValueAsync(GuidelineDescData.DetachBuffer());
                            {
                                if (result == GattCommunicationStatus.Success)
                                {
                                    // A successful activation sets the return flag to true again,
                                    // even if an earlier group's exception had cleared it.
                                    guidelinesWritten = true;
                                }
                                else
                                {
                                    // Only logged. The return flag keeps whatever the groups above
                                    // left in it.
                                    log.Error("Failure in writing Guideline Activation Values");
                                }

                            }
                        }
                    }
                }
                catch (Exception Ex)
                {
                    // An exception here is logged with its message only.
                    log.Error(String.Format("Exception Occured while writing Guideline Activation Value, Exception details {0} ", Ex.Message.ToString()));
                    // Any exception during activation makes the call return false, even if every
                    // group write succeeded.
                    guidelinesWritten = false;
                }
            }
            // True means that at least one write succeeded and that no exception came after the
            // last success.
            return guidelinesWritten;
        }
        #endregion


    }
}
