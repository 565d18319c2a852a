/*
 * Finds the device's QCPR guideline GATT service, caches its characteristics in fields, and reads
 * a guideline description into a structure. WriteGuidelineEnumeration fills
 * m_GattQCPRGuidelineCharResult and the cached characteristic fields, and
 * ReadQCPRGuidelineDescriptionCharacteristics reads from those fields, so it returns null until
 * the first method has found the service. The two methods also share m_AvailableGuideline: the
 * first sets it from the device, and the second lowers it when a user-defined description is read.
 * Both methods log exceptions and swallow them rather than passing them to the caller.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage.Streams;
using static BLEProxyServer.BLEServiceConstants;
using ProxyWrapper;

namespace BLEProxyServer
{
    partial class BLEDevice:IDisposable
    {
        /// <summary>
        /// Writes to guideline enumeration characteristics
        /// </summary>
        /// <returns></returns>
        public async Task WriteGuidelineEnumeration()
        {
            try
            {
                GattDeviceService DeviceService = null;
                byte[] bytes = null;
                GattCharacteristic EnumGattChar = null;


                // The service is searched for only until one GetCharacteristicsAsync call
                // succeeds. A failed status leaves m_GuidelineServiceRead false, so the next call
                // searches again. The UUID is matched as a string with a case-sensitive Equals
                // against Guid.ToString output, which is lowercase and hyphenated, so the constant
                // must be written in that form.
                if (!m_GuidelineServiceRead && m_BleServices?.Count() > 0)
                {
                    for (int index = 0; index < m_BleServices.Count(); index++)
                    {
                        DeviceService = m_BleServices[index];
                        if (DeviceService.Uuid.ToString().Equals(BLEServiceConstants.BLEDeviceServices.ZalrevelQCPRGuidelinesService))
                        {
                            m_GattQCPRGuidelineCharResult = await DeviceService.GetCharacteristicsAsync();
                            if (m_GattQCPRGuidelineCharResult.Status == GattCommunicationStatus.Success)
                            {
                                m_GuidelineServiceRead = true;
                                break;
                            }
                        }
                    }
                }

                // Runs on every call, including when the service was found earlier. The cached
                // characteristic fields are refreshed from the stored result, and the status and
                // available-count steps are repeated.
                if (m_GattQCPRGuidelineCharResult?.Characteristics.Count() > 0)
                {
                    foreach (GattCharacteristic qcprGuidelineChar in m_GattQCPRGuidelineCharResult.Characteristics)
                    {
                        if (qcprGuidelineChar.Uuid.ToString().Equals(BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesEnum))
                        {
                            // If several characteristics share this UUID, the last one in the list
                            // is the one kept.
                            EnumGattChar = qcprGuidelineChar;
                        }
                        if (qcprGuidelineChar.Uuid.ToString().Equals(BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesDescription))
                        {
                            m_GuideLineDescriptionCharacteristic = qcprGuidelineChar;

                        }
                        if (qcprGuidelineChar.Uuid.ToString().Equals(BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesActivation))
                        {
                            m_GuideLineActivationCharacteristic = qcprGuidelineChar;

                        }
                        if (qcprGuidelineChar.Uuid.ToString().Equals(BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesStatus))
                        {
                            m_GuidelineStatusCharacteristic = qcprGuidelineChar;
                            // Notifications are enabled before the handler is attached, and the
                            // handler is attached only if that write succeeds. On failure, status
                            // changes are never reported and m_IsGuidelineStatusEventRegistered
                            // stays false. The handler is detached first, so a repeated call
                            // leaves it attached once and ReleaseResouces's one detach removes it.
                            if (await m_GuidelineStatusCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify) == GattCommunicationStatus.Success)
                            {
                                m_IsGuidelineStatusEventRegistered = true;
                                m_GuidelineStatusCharacteristic.ValueChanged -= Guideline_Status_Characteristics_ValueChanged;
                                m_GuidelineStatusCharacteristic.ValueChanged += Guideline_Status_Characteristics_ValueChanged;
                            }
                            // Skips the checks below, since a status characteristic cannot also
                            // match the available UUID.
                            continue;

                        }
                        if (qcprGuidelineChar.Uuid.ToString().Equals(BLEQCPRGuidelineServiceCharacteristics.ZalrevelQCPRGuidelinesAvailable))
                        {
                            GattReadResult availableGuidelineReadResult = await qcprGuidelineChar.ReadValueAsync(BluetoothCacheMode.Uncached);
                            if (availableGuidelineReadResult != null)
                            {
                                bytes = Utility.GetBytesfromBuffer(availableGuidelineReadResult.Value);
                                // Only the first byte is used, and only while m_AvailableGuideline
                                // is still zero. After a nonzero count is stored, later calls read
                                // the characteristic but do not overwrite the count.
                                if (bytes != null && bytes.Length > 0 && m_AvailableGuideline == 0)
                                {
                                    m_AvailableGuideline = bytes.ElementAtOrDefault(0);
                                }
                            }
                            continue;
                        }
                    }

                    // The write runs after the loop, so the status handler and description
                    // characteristic are already set up when it happens. The byte value 1 is sent
                    // as is, and the write result is not checked.
                    if (EnumGattChar != null)
                    {
                        DataWriter writer = new DataWriter();
                        writer.WriteByte(1);
                        await EnumGattChar.WriteValueAsync(writer.DetachBuffer());
                    }

                }
            }

            catch (Exception ex)
            {
                // Only the message is logged. The caller receives a completed task either way, so
                // it cannot tell whether the enumeration write happened.
                log.Error("Exception Occured in WriteGuidelineEnumeration, Exception Details  " + ex.Message.ToString());
            }

        }



        /// <summary>
        /// Returns null when no guideline characteristics are cached. If the description
        /// characteristic is missing, or the read returns fewer than 11 bytes, it returns a
        /// structure with default values.
        /// </summary>
        public async Task<QCPRGuideLineDescriptionStructure> ReadQCPRGuidelineDescriptionCharacteristics()
        {
            QCPRGuideLineDescriptionStructure guideLineDesc = null;
            try
            {

                byte[] bytes = null;

                if (m_GattQCPRGuidelineCharResult?.Characteristics.Count() > 0)
                {
                    guideLineDesc = new QCPRGuideLineDescriptionStructure();
                    if (m_GuideLineDescriptionCharacteristic != null)
                    {
                        // An uncached read always fetches the current description from the device
                        // instead of a value Windows stored earlier.
                        m_QcprGuidelineDescResult = await m_GuideLineDescriptionCharacteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                        bytes = Utility.GetBytesfromBuffer(m_QcprGuidelineDescResult.Value);
                        // The layout is: byte 0 number, byte 1 user-defined flag, bytes 2-3 year,
                        // byte 4 organization, byte 5 region, byte 6 patient age, bytes 7-8 day
                        // and month, bytes 9-10 modified year. Bytes past index 10 are ignored.
                        if (bytes != null && bytes.Length >= 11)
                        {
                            guideLineDesc.m_QcprGuidelineDescription_Number = bytes.ElementAtOrDefault(0);
                            // Convert.ToBoolean treats any nonzero byte as true, so 0x02 also
                            // marks the guideline as user-defined.
                            guideLineDesc.m_IsQcprGuidelineDescription_UserDefined = Convert.ToBoolean(bytes.ElementAtOrDefault(1));
                            // BitConverter follows machine byte order, which is little-endian on
                            // typical Windows hardware, so the bytes 0x34,0x12 give 0x1234 (4660).
                            guideLineDesc.m_QcprGuidelineDescription_Year = (BitConverter.ToUInt16(bytes, 2));
                            guideLineDesc.m_QcprGuidelineDescription_Organization = bytes.ElementAtOrDefault(4);
                            guideLineDesc.m_QcprGuidelineDescription_GeographicRegion = bytes.ElementAtOrDefault(5);
                            guideLineDesc.m_QcprGuidelineDescription_PatientAge = bytes.ElementAtOrDefault(6);
                            guideLineDesc.m_QcprGuidelineDescription_ModifiedDay = bytes.ElementAtOrDefault(7);
                            guideLineDesc.m_QcprGuidelineDescription_ModifiedMonth = bytes.ElementAtOrDefault(8);
                            guideLineDesc.m_QcprGuidelineDescription_ModifiedYear = (BitConverter.ToUInt16(bytes, 9));
                            // The flags come from m_guidelineFlags as it currently stands, not
                            // from this read.
                            guideLineDesc.m_QcprGuidelineStatus_Flags = m_guidelineFlags;
                            // Each read of a user-defined description lowers the count by one,
                            // down to a floor of 2. For example, 4 becomes 3, then 2, and stays 2
                            // after that. Reading the same user-defined description again lowers
                            // the count again.
                            if (guideLineDesc.m_IsQcprGuidelineDescription_UserDefined && m_AvailableGuideline > 2)
                            {
                                m_AvailableGuideline = Convert.ToByte(m_AvailableGuideline - 1);
                            }
                        }
                    }
                }
            }

            catch (Exception ex)
            {

                // After logging, the method returns whatever it built: null, or a partly filled
                // structure if the failure came after it was created.
                log.Error(string.Format("Exception Occured in ReadQCPRGuidelineDescriptionCharacteristics, Exception Details {0} ", ex.Message.ToString()));
            }
            return guideLineDesc;
        }


    }
}
