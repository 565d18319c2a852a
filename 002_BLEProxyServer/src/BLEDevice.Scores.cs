/*
 * Reads the session results from a connected Bluetooth LE device and gathers them into one
 * QCPRSessionStructure. ReadQCPRScores walks the characteristics already cached in
 * m_GattQCPRSessionCharResult and matches each one's UUID string against the constants in
 * BLEServiceConstants. It reads each matching characteristic one at a time, with an uncached read.
 * It then decodes the bytes at fixed offsets into the structure's fields. That field must be
 * filled by other code before the call, otherwise the method returns null.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;
using System.Collections.Concurrent;
using ProxyWrapper;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;

namespace BLEProxyServer
{
    partial class BLEDevice : IDisposable
    {

        /// <summary>
        /// Returns null when no characteristic list is held or it is empty, otherwise a structure
        /// whose fields are set only for characteristics whose payloads were long enough. A field
        /// whose characteristic is absent, too short or unmatched keeps its default value. Awaits
        /// each GATT read in sequence, so the total time grows with the number of matching
        /// characteristics.
        /// </summary>
        public async Task<QCPRSessionStructure> ReadQCPRScores()
        {

            // Stays null unless the characteristic check below passes, which is how callers can
            // tell "nothing to read" from "read but empty".
            QCPRSessionStructure qcprSessionStructure = null;

            // The null-conditional makes the left side a nullable int, and a null compared with 0
            // is false, so a missing result skips the whole block instead of throwing.
            if (m_GattQCPRSessionCharResult?.Characteristics.Count() > 0)
            {
                try
                {
                    // Created before any read, so values decoded before an exception are still
                    // returned by the catch path.
                    qcprSessionStructure = new QCPRSessionStructure();


                    // Each characteristic is handled by at most one branch below. One whose UUID
                    // matches no constant is ignored. If two characteristics share a UUID, the
                    // later one overwrites the earlier fields.
                    foreach (var characteristic in m_GattQCPRSessionCharResult.Characteristics)
                    {
                        // Guid.ToString() gives the lowercase hyphenated form and Equals is
                        // case-sensitive, so the constants must be written in exactly that form to
                        // match.
                        if (characteristic.Uuid.ToString().Equals(BLEServiceConstants.BLEQCPRSessionServiceCharacteristics.ZalrevelQCPREpisodeDuration))
                        {
                            // BT_Code: Read the actual value from the device by using Uncached.

                            GattReadResult result = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                            if (result != null)
                            {
                                byte[] buff = Utility.GetBytesfromBuffer(result.Value);
                                // Three 4-byte unsigned values sit at offsets 0, 4 and 8, so 12
                                // bytes are required. A shorter payload leaves all three fields
                                // unchanged.
                                if (buff != null && buff.Length >= 12)
                                {
                                    qcprSessionStructure.m_QcprSession_Episode_StartTimestamp = BitConverter.ToUInt32(buff, 0);
                                    qcprSessionStructure.m_Qcpr_Session_Episode_StopTimestamp = BitConverter.ToUInt32(buff, 4);
                                    qcprSessionStructure.m_QcprSession_Episode_DurationField = BitConverter.ToUInt32(buff, 8);
                                }

                            }
                        }
                        else if (characteristic.Uuid.ToString().Equals(BLEServiceConstants.BLEQCPRSessionServiceCharacteristics.ZalrevelQCPRScoring))
                        {
                            // BT_Code: Read the actual value from the device by using Uncached.

                            GattReadResult result = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                            if (result != null)
                            {
                                byte[] buff = Utility.GetBytesfromBuffer(result.Value);

                                if (buff != null && buff.Length > 0)
                                {
                                    // Only the low two bits of byte 0 select the payload layout.
                                    // Value 1 carries compression scores only, 2 carries
                                    // ventilation scores only, and 0 or 3 fall to the last branch
                                    // and carry both.
                                    int optionBitMask = 3;
                                    int option = (buff.ElementAtOrDefault(0) & optionBitMask);
                                    int length = 0;
                                    int index = 1;
                                    if (option == 1)
                                    {
                                        // 1 flag byte + 1 total score + 10 compression bytes = 12,
                                        // covering indexes 0 to 11.
                                        length = 12;
                                    }
                                    else if (option == 2)
                                    {
                                        // 1 flag byte + 1 total score + 8 ventilation bytes = 10,
                                        // covering indexes 0 to 9.
                                        length = 10;
                                    }
                                    else
                                    {
                                        // 1 flag byte + 1 total score + 10 compression bytes + 8
                                        // ventilation bytes = 20, covering indexes 0 to 19.
                                        length = 20;
                                    }

                                    // Checking the length for the chosen layout keeps every
                                    // ElementAtOrDefault below in range. A payload shorter than
                                    // its layout needs sets no scoring field at all.
                                    if (buff != null && buff.Length >= length)
                                    {
                                        // index starts at 1 because byte 0 holds the layout bits.
                                        // Each read advances it, so the ventilation block starts
                                        // at 12 when compression bytes precede it and at 2 when
                                        // they do not.
                                        qcprSessionStructure.m_QcprSession_Scoring_Total_Score = buff.ElementAtOrDefault(index++);
                                        // With option 3, for example, both blocks run: compression
                                        // fields take indexes 2 to 11 and ventilation fields take
                                        // 12 to 19, leaving index at 20.
                                        if (option != 2)
                                        {
                                            qcprSessionStructure.m_QcprSession_Scoring_Compression_Score = buff.ElementAtOrDefault(index++);
                                            qcprSessionStructure.m_QcprSession_Scoring_FlowFractions_Score_Reduction = buff.ElementAtOrDefault(index++);
                                            qcprSessionStructure.m_QcprSession_Scoring_CompRelease_Score_Reduction = buff.ElementAtOrDefault(index++);
                                            qcprSessionStructure.m_QcprSession_Scoring_CompDepth_Score_Reduction = buff.ElementAtOrDefault(index++);
                                            qcprSessionStructure.m_QcprSession_Scoring_CompDeep_Depth_Score_Reduction = buff.ElementAtOrDefault(index++);
                                            qcprSessionStructure.m_QcprSession_Scoring_CompDeep_Stroke_Length_Score_Reduction = buff.ElementAtOrDefault(index++);
                                            qcprSessionStructure.m_QcprSession_Scoring_CompRate_Low_Score_Reduction = buff.ElementAtOrDefault(index++);
                                            qcprSessionStructure.m_QcprSession_Scoring_CompRate_High_Score_Reduction = buff.ElementAtOrDefault(index++);
                                            qcprSessionStructure.m_QcprSession_Scoring_CompHand_Pos_Score_Reduction = buff.ElementAtOrDefault(index++);
                                            qcprSessionStructure.m_QcprSession_Scoring_CompCycles_Score_Reduction = buff.ElementAtOrDefault(index++);

                                        }
                                        // With option 2 the compression block is skipped, so the
                                        // eight ventilation fields take indexes 2 to 9.
                                        if (option != 1)
                                        {
                                            qcprSessionStructure.m_QcprSession_Scoring_Ventilations_Score = buff.ElementAtOrDefault(index++);
                                            qcprSessionStructure.m_QcprSession_Scoring_Vent_Shallow_Score_Reduction = buff.ElementAtOrDefault(index++);
                                            qcprSessionStructure.m_QcprSession_Scoring_Vent_Excessive_Score_Reduction = buff.ElementAtOrDefault(index++);
                                            qcprSessionStructure.m_QcprSession_Scoring_Vent_Rate_Low_Score_Reduction = buff.ElementAtOrDefault(index++);
                                            qcprSessionStructure.m_QcprSession_Scoring_Vent_Rate_High_Score_Reduction = buff.ElementAtOrDefault(index++);
                                            qcprSessionStructure.m_QcprSession_Scoring_VentCycles_Score_Reduction = buff.ElementAtOrDefault(index++);
                                            qcprSessionStructure.m_QcprSession_Scoring_Pre_Vents_Too_Few_Score_Reduction = buff.ElementAtOrDefault(index++);
                                            qcprSessionStructure.m_QcprSession_Scoring_Pre_Vents_Too_Many_Score_Reduction = buff.ElementAtOrDefault(index++);
                                        }
                                    }
                                }

                            }

                        }
                        else if (characteristic.Uuid.ToString().Equals(BLEServiceConstants.BLEQCPRSessionServiceCharacteristics.ZalrevelQCPRGeneralCompressionStatistics))
                        {
                            // BT_Code: Read the actual value from the device by using Uncached.

                            GattReadResult result = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                            // A null result moves on to the next characteristic rather than ending
                            // the loop.
                            if (result == null)
                            {
                                continue;
                            }
                            byte[] buff = Utility.GetBytesfromBuffer(result.Value);
                            var length = buff.Length;

                            // Only offsets 0, 2, 10 and 14 are decoded, as 16-bit values in host
                            // byte order. The 17-byte minimum still has to hold so the read at 14,
                            // which needs bytes 14 and 15, stays in range.
                            if (buff == null || buff.Length < 17)
                            {
                                continue;
                            }

                            // Bytes 4 to 9, 12 to 13 and 16 are present in the payload but not
                            // decoded into the structure.
                            qcprSessionStructure.m_QcprSession_Gen_Comp_Stat_Total_Num_Compressions = BitConverter.ToUInt16(buff, 0);
                            qcprSessionStructure.m_QcprSession_Gen_Comp_Stat_Total_Num_Compressions_Cycles = BitConverter.ToUInt16(buff, 2);
                            qcprSessionStructure.m_QcprSession_Gen_Comp_Stat_Num_Compressions_Inactivity_Periods = BitConverter.ToUInt16(buff, 10);
                            qcprSessionStructure.m_QcprSession_Gen_Comp_Stat_Hands_On_Time = BitConverter.ToUInt16(buff, 14);
                        }
                        else if (characteristic.Uuid.ToString().Equals(BLEServiceConstants.BLEQCPRSessionServiceCharacteristics.ZalrevelQCPRGeneralHandPosStatistics))
                        {
                            // BT_Code: Read the actual value from the device by using Uncached.

                            GattReadResult result = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                            if (result == null)
                            {
                                continue;
                            }

                            byte[] buff = Utility.GetBytesfromBuffer(result.Value);
                            if (buff != null && buff.Length > 0)
                            {
                                // A single byte at offset 0 is all that is decoded, so any
                                // non-empty payload is enough.
                                qcprSessionStructure.m_QcprSession_Hand_Pos_Percent_Comp_With_Correct_HandPos = buff.ElementAtOrDefault(0);
                            }
                        }
                        else if (characteristic.Uuid.ToString().Equals(BLEServiceConstants.BLEQCPRSessionServiceCharacteristics.ZalrevelQCPRCompressionDepthStatistics))
                        {
                            // BT_Code: Read the actual value from the device by using Uncached.

                            GattReadResult result = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                            if (result == null)
                            {
                                continue;
                            }

                            byte[] buff = Utility.GetBytesfromBuffer(result.Value);

                            // The layout needs 9 bytes because the last field read is at offset 8.
                            if (buff == null || buff.Length < 9)
                            {
                                continue;
                            }

                            qcprSessionStructure.m_QcprSession_Comp_Depth_Stat_Avg = buff.ElementAtOrDefault(0);
                            // BitConverter.ToSingle reads 4 bytes at offsets 1 to 4 as a float in
                            // host byte order, which is why the byte field after it is at 5.
                            qcprSessionStructure.m_QcprSession_Comp_Depth_Stat_Standard_Deviation = BitConverter.ToSingle(buff, 1);
                            qcprSessionStructure.m_QcprSession_Comp_Depth_Stat_Percent_Adequate = buff.ElementAtOrDefault(5);
                            // Bytes 6 and 7 are skipped, and offset 8 is the reason for the 9-byte
                            // minimum.
                            qcprSessionStructure.m_QcprSession_Comp_Depth_Stat_Percent_Complete_Release = buff.ElementAtOrDefault(8);
                        }
                        else if (characteristic.Uuid.ToString().Equals(BLEServiceConstants.BLEQCPRSessionServiceCharacteristics.ZalrevelQCPRCompressionRateStatistics))
                        {
                            // BT_Code: Read the actual value from the device by using Uncached.

                            GattReadResult result = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                            if (result == null)
                            {
                                continue;
                            }

                            byte[] buff = Utility.GetBytesfromBuffer(result.Value);

                            // Bytes 0 to 6 are decoded; the 8-byte minimum also includes byte 7,
                            // which is not read.
                            if (buff == null || buff.Length < 8)
                            {
                                continue;
                            }

                            qcprSessionStructure.m_QcprSession_Comp_Rate_Stat_Avg = buff.ElementAtOrDefault(0);
                            // Same layout as the depth statistics up to offset 5: one byte
                            // average, then a 4-byte float at 1 to 4, then a byte percentage.
                            qcprSessionStructure.m_QcprSession_Comp_Rate_Stat_Standard_Deviation = BitConverter.ToSingle(buff, 1);
                            qcprSessionStructure.m_QcprSession_Comp_Rate_Stat_Percent_Adequate = buff.ElementAtOrDefault(5);
                            qcprSessionStructure.m_QcprSession_Comp_Rate_Stat_Percent_Too_Slow = buff.ElementAtOrDefault(6);
                        }
                        else if (characteristic.Uuid.ToString().Equals(BLEServiceConstants.BLEQCPRSessionServiceCharacteristics.ZalrevelQCPRGeneralVentilationStatistics))
                        {
                            // BT_Code: Read the actual value from the device by using Uncached.

                            GattReadResult result = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                            if (result == null)
                            {
                                continue;
                            }
                            byte[] buff = Utility.GetBytesfromBuffer(result.Value);
                            var length = buff.Length;

                            // Only the first 4 bytes are decoded, as two 16-bit counts, but a
                            // payload under 12 bytes is still skipped whole.
                            if (buff == null || buff.Length < 12)
                            {
                                continue;
                            }
                            qcprSessionStructure.m_QcprSession_Gen_Vent_Stat_Total_Num_Ventilations = BitConverter.ToUInt16(buff, 0);
                            qcprSessionStructure.m_QcprSession_Gen_Vent_Stat_Total_Num_Ventilations_Cycles = BitConverter.ToUInt16(buff, 2);
                        }
                        else if (characteristic.Uuid.ToString().Equals(BLEServiceConstants.BLEQCPRSessionServiceCharacteristics.ZalrevelQCPRVentilationVolumeStatistics))
                        {
                            // BT_Code: Read the actual value from the device by using Uncached.

                            GattReadResult result = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                            if (result == null)
                            {
                                continue;
                            }

                            byte[] buff = Utility.GetBytesfromBuffer(result.Value);
                            var length = buff.Length;

                            // The last byte read is at offset 7, but a payload must have at least
                            // 9 bytes to be decoded.
                            if (buff == null || buff.Length < 9)
                            {
                                continue;
                            }
                            // The average is 16 bits here, at offsets 0 to 1, so the float follows
                            // at 2 to 5 and the two percentages fall at 6 and 7, one byte later
                            // than in the other statistics layouts.
                            qcprSessionStructure.m_QcprSession_Vent_Vol_Stat_Avg_Volume = BitConverter.ToUInt16(buff, 0);
                            qcprSessionStructure.m_QcprSession_Vent_Vol_Stat_Standard_Deviation_Volume = BitConverter.ToSingle(buff, 2);
                            qcprSessionStructure.m_QcprSession_Vent_Vol_Stat_Percent_Adequate_Volume = buff.ElementAtOrDefault(6);
                            qcprSessionStructure.m_QcprSession_Vent_Vol_Stat_Percent_Ventilations_Too_Low_Volume = buff.ElementAtOrDefault(7);
                        }
                        else if (characteristic.Uuid.ToString().Equals(BLEServiceConstants.BLEQCPRSessionServiceCharacteristics.ZalrevelQCPRVentilationRateStatistics))
                        {
                            // BT_Code: Read the actual value from the device by using Uncached.

                            GattReadResult result = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                            if (result != null)
                            {
                                byte[] buff = Utility.GetBytesfromBuffer(result.Value);

                                // Unlike the branches above, a null result or a short payload
                                // falls through the nested ifs instead of using continue, with the
                                // same effect of leaving the fields unset.
                                if (buff != null && buff.Length >= 8)
                                {
                                    qcprSessionStructure.m_QcprSession_Vent_Vol_Stat_Avg_Rate = buff.ElementAtOrDefault(0);
                                    qcprSessionStructure.m_QcprSession_Vent_Vol_Stat_Standard_Deviation_Rate = BitConverter.ToSingle(buff, 1);
                                    qcprSessionStructure.m_QcprSession_Vent_Vol_Stat_Percent_Adequate_Rate = buff.ElementAtOrDefault(5);
                                    // Offset 6 is skipped, and the "too fast" percentage is taken
                                    // from offset 7.
                                    qcprSessionStructure.m_QcprSession_Vent_Vol_Stat_Percent_Ventilations_Rate_Too_Fast = buff.ElementAtOrDefault(7);
                                }

                            }
                        }
                    }

                }
                catch (Exception e)
                {
                    // Only the exception message is logged. Any characteristics after the one that
                    // threw are not read, and the partly filled structure is still returned.
                    log.Error(string.Format("Exception Occured in ReadQCPRScores, Exception Details {0} ", e.Message.ToString()));
                }
            }

            // Null only when the characteristic check failed, or when creating the structure
            // itself threw. Otherwise it is a structure holding whatever the reads supplied.
            return qcprSessionStructure;
        }
    }
}
