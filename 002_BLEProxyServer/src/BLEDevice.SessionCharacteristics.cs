/*
 * Reads and writes values on a connected BLE device's GATT services for the BLEDevice class.
 * ReadServiceCharacteristics looks up the characteristic lists of four known services from
 * m_BleServices and stores them in shared fields. The other methods search those stored lists for
 * a characteristic by UUID string, then write or read bytes on it. ReadServiceCharacteristics must
 * therefore run first; until it has, the null checks make the other methods return false or -1, or
 * do nothing. Each method catches exceptions and logs them through log, so nothing is thrown to
 * the caller.
 */
using log4net;
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace BLEProxyServer
{
    internal partial class BLEDevice : IDisposable
    {
        /// <summary>
        /// Returns true only when at least four characteristic lookups reported Success. The result
        /// fields are assigned whatever each lookup returns, including failed results.
        /// </summary>
        private async Task<bool> ReadServiceCharacteristics()
        {
            bool status = false;
            // Counts successful characteristic lookups across matching services; four known
            // services that each succeed give 4.
            int index = 0;
            try
            {
                if (m_BleServices != null && m_BleServices.Count() > 0)
                {
                    for (int i = 0; i < m_BleServices.Count(); i++)
                    {
                        var service = m_BleServices[i];
                        // Guid.ToString produces the lowercase hyphenated form, so the service
                        // constants must be written in exactly that form to match.
                        if (service.Uuid.ToString().Equals(BLEServiceConstants.BLEDeviceServices.ZalrevelAuthenticationService))
                        {
                            m_GattAuthCharResult = await service.GetCharacteristicsAsync();

                            if (m_GattAuthCharResult.Status == GattCommunicationStatus.Success)
                                index++;
                        }
                        else if (service.Uuid.ToString().Equals(BLEServiceConstants.BLEDeviceServices.ZalrevelCompressionService))
                        {
                            m_GattCompressionCharResult = await service.GetCharacteristicsAsync();

                            if (m_GattCompressionCharResult.Status == GattCommunicationStatus.Success)
                                index++;
                        }
                        else if (service.Uuid.ToString().Equals(BLEServiceConstants.BLEDeviceServices.ZalrevelQCPRSessionService))
                        {
                            m_GattQCPRSessionCharResult = await service.GetCharacteristicsAsync();

                            if (m_GattQCPRSessionCharResult.Status == GattCommunicationStatus.Success)
                                index++;
                        }
                        else if (service.Uuid.ToString().Equals(BLEServiceConstants.BLEDeviceServices.ZalrevelVentilationService))
                        {
                            m_GattVentilationCharResult = await service.GetCharacteristicsAsync();

                            if (m_GattVentilationCharResult.Status == GattCommunicationStatus.Success)
                                index++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop with index at its partial count, so the method
                // returns false unless four successes were already counted.
                log.Error(string.Format("Exception Occured in ReadServiceCharacteristics, Exception Details {0} ", ex.Message.ToString()));

            }
            // For example, three successful lookups leave index at 3, so the method returns false.
            if (index >= 4)
                status = true;
            return status;
        }

        /// <summary>
        /// Looks for the status and attribute characteristics in the stored authentication result.
        /// Writes the AUTH_BYTE_VALUES bytes to the attribute characteristic only. The status
        /// characteristic just has to be present and is not read. Returns true only when the write
        /// reports Success.
        /// </summary>
        private async Task<bool> WriteAuthenticationValues()
        {
            bool status = false;
            GattCharacteristic authAttCh = null;
            GattCharacteristic authStatCh = null;
            bool authAttStatus = false;
            bool authStatusPresent = false;
            DataWriter writer = new DataWriter();
            // Starting at Unreachable makes the Success check fail whenever no write is attempted.
            GattCommunicationStatus wStatus = GattCommunicationStatus.Unreachable;

            try
            {
                if (m_GattAuthCharResult != null && m_GattAuthCharResult.Characteristics.Count() > 0)
                {
                    foreach (GattCharacteristic gattChar in m_GattAuthCharResult.Characteristics)
                    {
                        // Both UUID checks run on every characteristic without a break, so the
                        // last match of each UUID is the one kept.
                        if (gattChar.Uuid.ToString().Equals(BLEServiceConstants.BLEAuthServiceCharacteristics.ZalrevelAuthenticationStatus))
                        {
                            authStatCh = gattChar;
                            authStatusPresent = true;
                        }
                        if (gattChar.Uuid.ToString().Equals(BLEServiceConstants.BLEAuthServiceCharacteristics.ZalrevelAuthenticationAttr))
                        {
                            authAttCh = gattChar;
                            authAttStatus = true;
                        }
                    }
                    if (authAttCh != null && authStatCh != null)
                    {
                        for (int i = 0; i < Utility.AUTH_BYTE_VALUES.Count(); i++)
                        {
                            writer.WriteByte(Utility.AUTH_BYTE_VALUES[i]);
                        }
                        // The flags are set together with the two references above, so this
                        // condition always holds once the null check has passed.
                        if (authStatusPresent && authAttStatus)
                        {
                            wStatus = await authAttCh.WriteValueAsync(writer.DetachBuffer());
                        }
                        if (wStatus == GattCommunicationStatus.Success)
                        {
                            status = true;
                            return status;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Exception Occured in WriteAuthenticationValues, Exception Details {0} ", ex.Message.ToString()));

            }
            // Every path that does not succeed ends here, including the exception path.
            status = false;
            return status;
        }

        /// <summary>
        /// Sends a one-byte protocol value, but only when it differs from m_prevProtocolType. As
        /// async void, callers cannot await it or see whether it succeeded. m_prevProtocolType
        /// changes only after a successful write, so a failed write is tried again on the next call
        /// with the same value.
        /// </summary>
        async public void WriteQCPRProtocolValues(byte value)
        {

            if (value != m_prevProtocolType)
            {
                GattCharacteristic qcprprotocolCh = null;
                DataWriter writer = new DataWriter();
                try
                {
                    if (m_GattQCPRSessionCharResult != null && m_GattQCPRSessionCharResult.Characteristics.Count() > 0)
                    {
                        foreach (GattCharacteristic gattChar in m_GattQCPRSessionCharResult.Characteristics)
                        {
                            if (gattChar.Uuid.ToString().Equals(BLEServiceConstants.BLEQCPRSessionServiceCharacteristics.ZalrevelQCPRCPRProtocol))
                            {
                                qcprprotocolCh = gattChar;
                                // Only the first characteristic with the protocol UUID is used.
                                break;
                            }
                        }

                        if (qcprprotocolCh != null)
                        {
                            writer.WriteByte(value);
                            // WriteWithResponse makes the returned status reflect the device's
                            // acknowledgement.
                            var writeStatus = await qcprprotocolCh.WriteValueAsync(writer.DetachBuffer(), GattWriteOption.WriteWithResponse);

                            if (writeStatus == GattCommunicationStatus.Success)
                            {
                                m_prevProtocolType = value;
                                return;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error(string.Format("Exception Occured in WriteQCPRProtocolValues, Exception Details {0} ", ex.Message.ToString()));
                }
            }
            return;
        }

        /// <summary>
        /// Returns the first byte of the session control characteristic as 0 to 255. Returns -1
        /// when the stored session result is missing or empty, when no bytes are read, or when an
        /// exception occurs.
        /// </summary>
        private async Task<int> ReadSessionValue()
        {
            int returnValue = -1;
            GattReadResult retValue = null;
            byte[] arrValues = null;
            try
            {
                if (m_GattQCPRSessionCharResult != null && m_GattQCPRSessionCharResult.Characteristics.Count() > 0)
                {
                    // There is no break in this loop, so if several characteristics match, the
                    // value from the last one read is returned.
                    foreach (GattCharacteristic gattChar in m_GattQCPRSessionCharResult.Characteristics)
                    {
                        if (gattChar.Uuid.ToString().Equals(BLEServiceConstants.BLEQCPRSessionServiceCharacteristics.ZalrevelQCPRSessionControlAttr))
                        {
                            retValue = await gattChar.ReadValueAsync(BluetoothCacheMode.Uncached);
                            if (retValue != null)
                            {
                                arrValues = Utility.GetBytesfromBuffer(retValue.Value);
                                if (arrValues != null && arrValues.Length > 0)
                                {
                                    // The byte is widened to int, so a first byte of 0x05 yields
                                    // 5; an empty buffer is skipped by the length check and leaves
                                    // -1.
                                    returnValue = arrValues.ElementAtOrDefault(0);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Exception Occured in ReadSessionValue, Exception Details {0} ", ex.Message.ToString()));
                // Using -1 keeps failure distinct from every valid byte value.
                returnValue = -1;
            }
            return returnValue;
        }

        /// <summary>
        /// Writes a three-byte payload to the session control characteristic: the session value,
        /// then NUM_COMPRESSIONS_IN_SERIES, then NUM_VENTILATIONS_IN_SERIES. Returns true once one
        /// write succeeds. If a write fails, the loop moves on to any further characteristic with
        /// the same UUID.
        /// </summary>
        public async Task<bool> WriteSessionValue(byte sessionValue)
        {
            bool returnValue = false;
            try
            {
                if (m_GattQCPRSessionCharResult != null && m_GattQCPRSessionCharResult.Characteristics.Count() > 0)
                {
                    foreach (GattCharacteristic gattChar in m_GattQCPRSessionCharResult.Characteristics)
                    {
                        if (gattChar.Uuid.ToString().Equals(BLEServiceConstants.BLEQCPRSessionServiceCharacteristics.ZalrevelQCPRSessionControlAttr))
                        {
                            DataWriter writer = new DataWriter();
                            writer.WriteByte(sessionValue);
                            // The byte order here fixes the payload layout, so reordering these
                            // writes changes the meaning of each byte.
                            writer.WriteByte(Utility.NUM_COMPRESSIONS_IN_SERIES);
                            writer.WriteByte(Utility.NUM_VENTILATIONS_IN_SERIES);

                            var writeStatus = await gattChar.WriteValueAsync(writer.DetachBuffer(), GattWriteOption.WriteWithResponse);
                            if (writeStatus == GattCommunicationStatus.Success)
                            {
                                returnValue = true;
                                // m_SessionStartWritten is set only after a successful auto-start
                                // write and is never cleared in this method.
                                if (sessionValue == Utility.SESSION_VALUE_AUTO_START)   // check if its an auto start session.
                                    m_SessionStartWritten = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Exception Occured in WriteSessionValue, Exception Details {0} ", ex.Message.ToString()));
            }
            return returnValue;
        }
    }

}
