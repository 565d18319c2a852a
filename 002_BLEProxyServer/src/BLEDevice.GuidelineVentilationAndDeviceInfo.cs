/*
 * Reads two groups of GATT data from a connected BLE device and turns the raw bytes into plain
 * structures. The ventilation reader walks the characteristics already held in
 * m_GattQCPRGuidelineCharResult, matches each one by its UUID string, keeps the matched
 * characteristic in its own field and fills one group of QCPRGuideLineVentilation fields from an
 * uncached read. The device-information reader first finds the device-information service among
 * m_BleServices and stores its characteristic result in a field. It then parses the software
 * revision string into four version numbers. Both methods log and swallow exceptions, returning
 * whatever they had built up to that point.
 */
using log4net;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Storage.Streams;
using ProxyWrapper;


namespace BLEProxyServer
{
    partial class BLEDevice : IDisposable
    {
        /// <summary>
        /// Read the QCRP guide line ventilation constraints via gatt Attribute protocol
        /// </summary>
        private async Task<QCPRGuideLineVentilation> ReadQCPRGuidelineVentilationCharacteristics()
        {
            GattReadResult charValue = null;
            // Stays null unless the guideline characteristic result holds at least one
            // characteristic, so in that case callers receive null rather than an empty object.
            QCPRGuideLineVentilation qcprGuideLineVentilation = null;
            try
            {
                
                if (m_GattQCPRGuidelineCharResult != null &&
                m_GattQCPRGuidelineCharResult.Characteristics.Count() > 0)
                {
                    // A field keeps its default value when its characteristic is absent, or its
                    // read yields no bytes or too few.
                    qcprGuideLineVentilation = new QCPRGuideLineVentilation();

                    // The order of characteristics does not matter, because each one is matched on
                    // its own; a duplicate UUID would overwrite both the stored characteristic and
                    // the parsed values with the later read.
                    foreach (GattCharacteristic guideLineVentilationChars in m_GattQCPRGuidelineCharResult.Characteristics)
                    {
                        //Ventilation detection threshould.
                        if (guideLineVentilationChars.Uuid.ToString().Equals(BLEServiceConstants.BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesVentDetect))
                        {
                            // The matched characteristic is stored before the read, so it is kept
                            // even if the read returns no usable bytes.
                            m_GuideLineVentDetectionCharacteristic = guideLineVentilationChars;

                            // Uncached mode reads from the device rather than from the Windows
                            // attribute cache, so values changed on the device since connecting
                            // are picked up.
                            charValue = await guideLineVentilationChars.ReadValueAsync(BluetoothCacheMode.Uncached);

                            if (charValue != null)
                            {
                                byte[] bleDataBytes = Utility.GetBytesfromBuffer(charValue.Value);
                                if (bleDataBytes != null && bleDataBytes.Length > 0)
                                {
                                    // Only the first byte is used; any further bytes are ignored.
                                    qcprGuideLineVentilation.m_QcprGuidelineVentilation_Min_Detection_Volume =
                                        bleDataBytes.ElementAtOrDefault(0);
                                }
                            }
                        }
                        else if (guideLineVentilationChars.Uuid.ToString().Equals(BLEServiceConstants.BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesVentVolume))
                        {
                            m_GuideLineVentVolumeCharacteristic = guideLineVentilationChars;
                            charValue = await guideLineVentilationChars.ReadValueAsync(BluetoothCacheMode.Uncached);

                            if (charValue != null)
                            {
                                byte[] bleDataBytes = Utility.GetBytesfromBuffer(charValue.Value);
                                // Needs four bytes, which hold two unsigned 16-bit values back to
                                // back.
                                if (bleDataBytes != null && bleDataBytes.Length >= sizeof(ushort) * 2)
                                {
                                    // BitConverter uses the host byte order; on a little-endian PC
                                    // the bytes 2C 01 58 02 give a lower limit of 300 and an upper
                                    // limit of 600.
                                    qcprGuideLineVentilation.m_QcprGuidelineVentilation_Volume_Lower_Limit = BitConverter.ToUInt16(bleDataBytes, 0);
                                    qcprGuideLineVentilation.m_QcprGuidelineVentilation_Volume_Upper_Limit = BitConverter.ToUInt16(bleDataBytes, 2);
                                }
                            }
                        }
                        else if (guideLineVentilationChars.Uuid.ToString().Equals(BLEServiceConstants.BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesVentRate))
                        {
                            m_GuideLineVentRateCharacteristic = guideLineVentilationChars;
                            charValue = await guideLineVentilationChars.ReadValueAsync(BluetoothCacheMode.Uncached);

                            if (charValue != null)
                            {
                                byte[] bleDataBytes = Utility.GetBytesfromBuffer(charValue.Value);
                                if (bleDataBytes != null && bleDataBytes.Length >= 2)
                                {
                                    // Two single bytes, lower limit then upper limit; the length
                                    // check guarantees both exist, so ElementAtOrDefault never
                                    // falls back to 0 here.
                                    qcprGuideLineVentilation.m_QcprGuidelineVentilation_Only_Lower_Limit = bleDataBytes.ElementAtOrDefault(0);
                                    qcprGuideLineVentilation.m_QcprGuidelineVentilation_Only_Upper_Limit = bleDataBytes.ElementAtOrDefault(1);
                                }
                            }
                        }
                        else if (guideLineVentilationChars.Uuid.ToString().Equals(BLEServiceConstants.BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesVentCount))
                        {
                            m_GuideLineVentCountCharacteristic = guideLineVentilationChars;
                            charValue = await guideLineVentilationChars.ReadValueAsync(BluetoothCacheMode.Uncached);

                            if (charValue != null)
                            {
                                byte[] bleDataBytes = Utility.GetBytesfromBuffer(charValue.Value);
                                // sizeof(ushort) + 2 is 4 bytes: two one-byte counts followed by
                                // one 16-bit value at offset 2.
                                if (bleDataBytes != null && bleDataBytes.Length >= sizeof(ushort) + 2)
                                {
                                    qcprGuideLineVentilation.m_QcprGuidelineVentilation_Num_Ventilation_Per_Cycle_Single_Rescuer = bleDataBytes.ElementAtOrDefault(0);
                                    qcprGuideLineVentilation.m_QcprGuidelineVentilation_Num_Ventilation_Per_Cycle_Two_Rescuer = bleDataBytes.ElementAtOrDefault(1);
                                    // On a little-endian host the bytes 1E 02 0A 00 give 30 for a
                                    // single rescuer, 2 for two rescuers and 10 for the 16-bit
                                    // value.
                                    qcprGuideLineVentilation.m_QcprGuidelineVentilation_Num_Min_Ventilation_Ventilations_Only = BitConverter.ToUInt16(bleDataBytes, 2);
                                }
                            }
                        }
                        else if (guideLineVentilationChars.Uuid.ToString().Equals(BLEServiceConstants.BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesVentInactiveTime))
                        {
                            m_GuideLineVentInactivityCharacteristic = guideLineVentilationChars;
                            charValue = await guideLineVentilationChars.ReadValueAsync(BluetoothCacheMode.Uncached);

                            if (charValue != null)
                            {
                                byte[] bleDataBytes = Utility.GetBytesfromBuffer(charValue.Value);
                                if (bleDataBytes != null && bleDataBytes.Length > 0)
                                {
                                    // Only the first byte is taken as the timeout value.
                                    qcprGuideLineVentilation.m_QcprGuidelineVentilation_FB_Level_3_Timeout_High_Alert =
                                        bleDataBytes.ElementAtOrDefault(0);
                                }
                            }
                        }
                    }
                }
                return qcprGuideLineVentilation;
            }
            catch (Exception exec)//FB#15025
            {
                // Only the exception message is logged, with no stack trace; control then falls
                // through to return the partly filled object, which may still be null.
                log.Error(string.Format("Exception Occured in ReadQCPRGuidelineVentilationCharacteristics, Exception Details {0} ", exec.Message.ToString()));
            }
            return qcprGuideLineVentilation;
        }
        /// <summary>
        /// Read the standard information service via gatt Attribute Protocol
        /// </summary>
        private async Task<StandardInfoServiceStructure> ReadStandardInformationData()
        {
            GattReadResult charValue = null;
            // Created up front, so this method never returns null; on any failure the caller gets
            // zeros in every field not yet set.
            StandardInfoServiceStructure standardInfoDetails = new StandardInfoServiceStructure();
            try
            {
                if (m_BleServices != null && m_BleServices.Count() > 0)
                {
                    // Walks the discovered services, looking for the device-information service by
                    // its UUID string.
                    for (int i = 0; i < m_BleServices.Count(); i++)
                    {
                        GattDeviceService bleDeviceService = m_BleServices[i];

                        if (bleDeviceService.Uuid.ToString().Equals(BLEServiceConstants.BLEDeviceServices.StandardDeviceInfoService))
                        {
                            // The result goes into the field before its status is checked, so the
                            // field stays set even when that check rejects the result.
                            m_GattStandardDeviceCharResult = await bleDeviceService.GetCharacteristicsAsync();
                            // A failed characteristic query moves on to any later service with the
                            // same UUID; the first successful query ends the search.
                            if (m_GattStandardDeviceCharResult.Status != GattCommunicationStatus.Success)
                                continue;

                            else
                                break;
                        }
                    }
                }

                // If no matching service was found, this tests whatever value the field already
                // held.
                if (m_GattStandardDeviceCharResult != null && m_GattStandardDeviceCharResult.Characteristics.Count() > 0)
                {
                    foreach (GattCharacteristic standardDeviceCharacteristic in m_GattStandardDeviceCharResult.Characteristics)
                    {
                        if (standardDeviceCharacteristic.Uuid.ToString().Equals(BLEServiceConstants.BLEStandardServiceCharacteristics.StandardDeviceSoftwareRevision))
                        {
                            charValue = await standardDeviceCharacteristic.ReadValueAsync(BluetoothCacheMode.Uncached);

                            if (charValue != null)
                            {
                                byte[] bleDataBytes = Utility.GetBytesfromBuffer(charValue.Value);
                                if (bleDataBytes != null && bleDataBytes.Length > 0)
                                {
                                    // The revision is decoded as UTF-8 text and is expected in
                                    // dotted form.
                                    string softwareRevision = Encoding.UTF8.GetString(bleDataBytes);
                                    if (!string.IsNullOrEmpty(softwareRevision))
                                    {
                                        uint[] softwareVersionComponenets = Utility.SplitVersionNumberStringOnDot(softwareRevision);
                                        if (softwareVersionComponenets != null && softwareVersionComponenets.Length > 0)
                                        {
                                            // Missing components become 0 through
                                            // ElementAtOrDefault, so "2.1" gives major 2, minor 1,
                                            // maintenance 0 and build 0; components past the
                                            // fourth are ignored.
                                            standardInfoDetails.m_SoftwareMajor = softwareVersionComponenets.ElementAtOrDefault(0);
                                            standardInfoDetails.m_SoftwareMinor = softwareVersionComponenets.ElementAtOrDefault(1);
                                            standardInfoDetails.m_SoftwareMaintainance = softwareVersionComponenets.ElementAtOrDefault(2);
                                            standardInfoDetails.m_SoftwareBuild = softwareVersionComponenets.ElementAtOrDefault(3);
                                            // Stops at the first revision that parses; if parsing
                                            // yields nothing, the loop keeps checking later
                                            // characteristics.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                return standardInfoDetails;
            }
            catch (Exception exec)//FB#15025
            {
                log.Error(string.Format("Exception Occured in ReadStandardInformationData, Exception Details {0} ", exec.Message.ToString()));
            }
            // Reached only after an exception, returning the fields filled before it.
            return standardInfoDetails;
        }
    }
}
