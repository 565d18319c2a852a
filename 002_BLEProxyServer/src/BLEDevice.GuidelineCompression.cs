/*
 * Reads the QCPR guideline compression settings from a connected BLE device into one
 * QCPRGuideLineCompression object. The method walks the characteristics already held in
 * m_GattQCPRGuidelineCharResult and matches each one by UUID string. For each match it keeps the
 * characteristic in a per-setting field, reads its current value uncached and unpacks the bytes
 * into the object. The characteristic result must be filled in before this runs, and if it is null
 * or empty the method returns null. Errors are logged and swallowed, so the caller may get null, a
 * partly filled object or a full one.
 */
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using System.Threading.Tasks;
using System.Linq;

using System;

using System.Runtime.InteropServices.WindowsRuntime;
using ProxyWrapper;

namespace BLEProxyServer
{
    partial class BLEDevice:IDisposable
    {
        /// <summary>
        /// Fields of the returned object keep their defaults when a characteristic is absent, its
        /// read result is null, or it returns fewer bytes than its layout needs.
        /// </summary>
        private async Task<QCPRGuideLineCompression> ReadQCPRGuidelineCompressionCharacteristics()
        {
            // This stays null unless at least one characteristic exists, so null tells the caller
            // there was nothing to read.
            QCPRGuideLineCompression qcprGuidelineCompression = null;
            try
            {
                GattReadResult result = null;

                byte[] readBuffer = null;

                // Both checks matter. The first avoids a null dereference, and the second makes
                // the method return null instead of an empty object when the service reports no
                // characteristics.
                if (m_GattQCPRGuidelineCharResult != null && m_GattQCPRGuidelineCharResult.Characteristics.Count() > 0)
                {
                    qcprGuidelineCompression = new QCPRGuideLineCompression();
                    // Characteristics are handled in the order the service reports them, and a
                    // UUID that matches none of the constants is skipped. If two characteristics
                    // share a UUID, the later one overwrites both the stored field and the parsed
                    // values.
                    foreach (GattCharacteristic characteristic in m_GattQCPRGuidelineCharResult.Characteristics)
                    {
                        // Guid.ToString() gives the lowercase hyphenated form, and string.Equals
                        // is an ordinal, case-sensitive comparison, so the constants must be
                        // written in exactly that form to match.
                        if(characteristic.Uuid.ToString().Equals(BLEServiceConstants.BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesCompDetect))
                        {
                            // The field is assigned before the read, so it keeps the
                            // characteristic even when the read below throws or returns too few
                            // bytes.
                            m_GuideLineCompDetectionCharacteristic = characteristic;                            
                            // Uncached asks the device for a fresh value instead of a value the
                            // system last cached. Because each read is awaited inside the loop,
                            // the reads run one after another.
                            result = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                            if (result != null)
                            {
                                readBuffer = Utility.GetBytesfromBuffer(result.Value);
                                // The length check keeps ElementAtOrDefault inside the buffer, so
                                // its zero default never applies here. A one-byte value leaves
                                // both fields unset.
                                if(readBuffer != null && readBuffer.Length >= 2)
                                {
                                    qcprGuidelineCompression.m_QcprGuidelineCompression_Min_Depth_For_Detection = readBuffer.ElementAtOrDefault(0);
                                    qcprGuidelineCompression.m_QcprGuidelineCompression_Min_Force_For_Detection = readBuffer.ElementAtOrDefault(1);
                                }
                            }
                        }
                        else if (characteristic.Uuid.ToString().Equals(BLEServiceConstants.BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesCompDepth))
                        {
                            m_GuideLineCompDepthCharacteristic = characteristic;                            
                            result = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                            if (result != null)
                            {
                                readBuffer = Utility.GetBytesfromBuffer(result.Value);
                                if(readBuffer != null && readBuffer.Length >= 3)
                                {
                                    qcprGuidelineCompression.m_QcprGuidelineCompression_Depth_Lower_Limit = readBuffer.ElementAtOrDefault(0);
                                    qcprGuidelineCompression.m_QcprGuidelineCompression_Depth_Upper_Limit = readBuffer.ElementAtOrDefault(1);
                                    // Only offsets 0 to 2 are read, so 3 bytes are enough. Any
                                    // non-zero byte at offset 2 turns on the score penalty, not
                                    // only 1.
                                    qcprGuidelineCompression.m_QcprGuidelineCompression_Score_Penalty = Convert.ToBoolean(readBuffer.ElementAtOrDefault(2));
                                }                                
                            }
                        }
                        else if (characteristic.Uuid.ToString().Equals(BLEServiceConstants.BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesCompRelease))
                        {
                            m_GuideLineCompReleaseCharacteristic = characteristic;                            
                            result = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                            if (result != null)
                            {
                                readBuffer = Utility.GetBytesfromBuffer(result.Value);
                                if (readBuffer != null && readBuffer.Length >= 3)
                                {
                                    qcprGuidelineCompression.m_QcprGuidelineCompression_Accepted_Release_Depth = readBuffer.ElementAtOrDefault(0);
                                    // BitConverter reads offsets 1 and 2 in the host's byte order,
                                    // which is why three bytes are required. On a little-endian
                                    // host, a value of [d, 0x2C, 0x01] gives a release force of
                                    // 0x012C = 300.
                                    qcprGuidelineCompression.m_QcprGuidelineCompression_Accepted_Release_Force = BitConverter.ToUInt16(readBuffer, 1);
                                }
                            }
                        }
                        else if (characteristic.Uuid.ToString().Equals(BLEServiceConstants.BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesCompRate))
                        {
                            m_GuideLineCompRateCharacteristic = characteristic;                            
                            result = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                            if (result != null)
                            {
                                readBuffer = Utility.GetBytesfromBuffer(result.Value);
                                if (readBuffer != null && readBuffer.Length >= 2)
                                {
                                    qcprGuidelineCompression.m_QcprGuidelineCompression_Rate_LowerLimit = readBuffer.ElementAtOrDefault(0);
                                    qcprGuidelineCompression.m_QcprGuidelineCompression_Rate_UpperLimit = readBuffer.ElementAtOrDefault(1);
                                }
                            }
                        }
                        else if (characteristic.Uuid.ToString().Equals(BLEServiceConstants.BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesCompInactive))
                        {
                            m_GuideLineCompmInactivityCharacteristic = characteristic;                            
                            result = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                            if (result != null)
                            {
                                readBuffer = Utility.GetBytesfromBuffer(result.Value);
                                // There are seven single-byte fields. Offsets 0 to 2 hold the
                                // minimum flow-time percentages for single rescuer, two rescuers
                                // and compressions only, and offsets 3 to 6 hold the feedback
                                // timeouts for levels 0 to 3.
                                if (readBuffer != null && readBuffer.Length >= 7)
                                {
                                    qcprGuidelineCompression.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Single_Rescuer = readBuffer.ElementAtOrDefault(0);
                                    qcprGuidelineCompression.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Two_Rescuer = readBuffer.ElementAtOrDefault(1);
                                    qcprGuidelineCompression.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Compression_Only = readBuffer.ElementAtOrDefault(2);
                                    qcprGuidelineCompression.m_QcprGuidelineCompression_FB_Level_0_Timeout_Warning = readBuffer.ElementAtOrDefault(3);
                                    qcprGuidelineCompression.m_QcprGuidelineCompression_FB_Level_1_Timeout_Minor_Alert = readBuffer.ElementAtOrDefault(4);
                                    qcprGuidelineCompression.m_QcprGuidelineCompression_FB_Level_2_Timeout_Moderate_Alert = readBuffer.ElementAtOrDefault(5);
                                    qcprGuidelineCompression.m_QcprGuidelineCompression_FB_Level_3_Timeout_High_Alert = readBuffer.ElementAtOrDefault(6);
                                }
                            }
                        }     
                        else if (characteristic.Uuid.ToString().Equals(BLEServiceConstants.BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesCompCount))
                        {
                            m_GuideLineCompCountCharacteristic = characteristic;                            
                            result = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                            if (result != null)
                            {
                                readBuffer = Utility.GetBytesfromBuffer(result.Value);
                                if (readBuffer != null && readBuffer.Length >= 4)
                                {
                                    qcprGuidelineCompression.m_QcprGuidelineCompressionNumber_Per_Cycle_Single_Rescuer = readBuffer.ElementAtOrDefault(0);
                                    qcprGuidelineCompression.m_QcprGuidelineCompressionNumber_Per_Cycle_Two_Rescuer = readBuffer.ElementAtOrDefault(1);
                                    // The compressions-only count takes two bytes at offsets 2 and
                                    // 3, which is why four bytes are required. On a little-endian
                                    // host, [30, 15, 0x64, 0x00] yields 30, 15 and 100.
                                    qcprGuidelineCompression.m_QcprGuidelineCompressionNumber_Per_Cycle_Compressions_Only = BitConverter.ToUInt16(readBuffer, 2);
                                }
                            }
                            
                        }
                        else if (characteristic.Uuid.ToString().Equals(BLEServiceConstants.BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesHandPos))
                        {
                            m_GuideLineCompHandPosCharacteristic = characteristic;                            
                            result = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                            if (result != null)
                            {
                                readBuffer = Utility.GetBytesfromBuffer(result.Value);
                                if (readBuffer != null && readBuffer.Length >= 1)
                                {
                                    // Convert.ToBoolean treats any non-zero byte as true, so only
                                    // 0 turns off scoring on hand position.
                                    qcprGuidelineCompression.m_QcprGuidelineCompression_Score_On_HandPos = Convert.ToBoolean(readBuffer.ElementAtOrDefault(0));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack trace. An exception from any
                // read ends the loop, so later characteristics are neither stored nor parsed.
                log.Error(string.Format("Exception Occured in ReadQCPRGuidelineCompressionCharacteristics, Exception Details {0} ", ex.Message.ToString()));
            }
            // After an exception this returns whatever was built so far. That is null if the
            // failure came before the object was created, otherwise the partly filled object.
            return qcprGuidelineCompression;
        }

    }
}
