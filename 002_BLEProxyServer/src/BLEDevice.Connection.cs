/*
 * Connects to a BLE device by address and takes it through a fixed chain of stages: open the
 * device, subscribe to connection status changes, collect its GATT services uncached, read service
 * characteristics, write authentication values, then send guideline values. Only when every stage
 * succeeds does it turn on notifications for compression, ventilation and battery characteristics.
 * A failed stage is logged by name and makes the connect call return false. The m_Is...Registered
 * flags record which event subscriptions are in place.
 */
using System;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;
using System.Runtime.InteropServices;
namespace BLEProxyServer
{
    /// <summary>
    ///     Class
    /// </summary>
    partial class BLEDevice : IDisposable
    {
        #region Private Methods

        /// <summary>
        ///     Connects to the BLE manikin, authenticates it and registers its events
        /// </summary>
        /// <param name="bleManikinAddress"></param>
        /// <returns></returns>
        public async Task<bool> ConnectToBleDevice(ulong bleManikinAddress)
        {
            // Only ReadServiceCharacteristics can set this to true, and each later failed stage
            // sets it back to false, so true means all three stages succeeded.
            bool isConnected = false;
            try
            {
                // FromBluetoothAddressAsync yields null when no device is found for the address;
                // then no branch runs and false is returned without a log entry.
                this.m_bleDevice = await Windows.Devices.Bluetooth.BluetoothLEDevice.FromBluetoothAddressAsync(bleManikinAddress);

                if (m_bleDevice != null)
                {
                    // The status handler is attached before any GATT call, and the flag records
                    // that subscription even if later stages fail.
                    this.m_bleDevice.ConnectionStatusChanged += Ble_ConnectionStatusChanged_Event;
                    this.m_IsConnectionStatusChangedRegistered = true;

                    // Uncached mode queries the device rather than the system cache; a non-success
                    // status skips every later stage and returns false without logging.
                    GattDeviceServicesResult serviceListResult = await m_bleDevice.GetGattServicesAsync(BluetoothCacheMode.Uncached);
                    if (serviceListResult.Status == GattCommunicationStatus.Success)
                    {
                        foreach (var eachService in serviceListResult.Services)
                        {
                            // Every service returned is appended to m_BleServices before
                            // characteristics are read.
                            this.m_BleServices.Add(eachService);
                        }
                        isConnected = await this.ReadServiceCharacteristics();

                        if (isConnected)
                        {
                            bool bIsAuthenticated = await this.WriteAuthenticationValues();
                            if (bIsAuthenticated)
                            {
                                bool b_dataSent = await this.SendGuidelineValuesToSkillReporter();
                                if (b_dataSent)
                                {
                                    // The two registration methods shown are async void and are
                                    // not awaited, so this method can return true while
                                    // notification writes are still in progress; their exceptions
                                    // are logged inside them and never change the result.
                                    this.RegisterCompressionEvents();
                                    this.RegisterVentilaltionEvents();
                                    this.RegisterBatteryEvent();
                                }
                                else
                                {
                                    log.Info(string.Format("SendGuidelineValuesToSkillReporter failed on {0}", this.m_ConnectedManikinName));
                                    isConnected = false;
                                }
                            }
                            else
                            {
                                log.Info(string.Format("WriteAuthenticationValues failed on {0}", this.m_ConnectedManikinName));
                                isConnected = false;
                            }

                        }
                        else
                        {
                            log.Info(string.Format("ReadServiceCharacteristics failed on {0}", this.m_ConnectedManikinName));
                            isConnected = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the awaited stages lands here; only its message is logged and
                // false is returned.
                isConnected = false;
                log.Error(string.Format("Exception Occured in ConnectToBleDevice, Exception Details {0} ", ex.Message.ToString()));
            }
            return isConnected;
        }

        /// <summary>
        ///        Registers EVent
        /// </summary>
        private async void RegisterCompressionEvents()
        {
            try
            {
                // Characteristics are matched by UUID string; Guid.ToString() gives the lowercase
                // hyphenated form, so the constants must be written in that form to match.
                foreach (GattCharacteristic eachCharacteristics in this.m_GattCompressionCharResult.Characteristics)
                {
                    Guid gatt_guid = eachCharacteristics.Uuid;
                    if (gatt_guid.ToString().Equals(BLEServiceConstants.BLECompressionServiceCharacteristics.ZalrevelCompressionCompleteEvent))
                    {
                        // Writing Notify to the client configuration descriptor asks the device to
                        // push value changes; the handler is attached and the flag set only after
                        // the device reports success.
                        GattCommunicationStatus gatt_compCmpEvtStatus = await eachCharacteristics.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                        if (gatt_compCmpEvtStatus == GattCommunicationStatus.Success)
                        {
                            this.m_CompCompleteEventCharacteristic = eachCharacteristics;
                            this.m_CompCompleteEventCharacteristic.ValueChanged += CompressionCompleteEvent;
                            this.m_IsCompCompleteEventRegistered = true;
                        }
                    }
                    else if (gatt_guid.ToString().Equals(BLEServiceConstants.BLECompressionServiceCharacteristics.ZalrevelCompressionWave))
                    {
                        GattCommunicationStatus gatt_compWvStatus = await eachCharacteristics.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                        if (gatt_compWvStatus == GattCommunicationStatus.Success)
                        {
                            this.m_CompCompleteWaveCharacteristic = eachCharacteristics;
                            this.m_CompCompleteWaveCharacteristic.ValueChanged += CompressionWaveEvent;
                            this.m_IsCompWaveRegistered = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is only logged, so flags for characteristics not yet subscribed stay
                // as they were.
                log.Error(string.Format("Exception Occured in RegisterCompressionEvent, Exception Details {0} ", ex.Message.ToString()));
            }
        }

      
        
        private async void RegisterVentilaltionEvents()
        {
            try
            {
                // The 5 ml wave is the default; the first loop switches to the 1 ml wave when the
                // device exposes it and sets m_ventVolMultiplier to 1, while the 5 ml case leaves
                // the multiplier untouched here.
                string volumeselector = BLEServiceConstants.BLEVentilationServiceCharacteristics.ZalrevelVentilationWave_5ml;
                foreach (GattCharacteristic eachCharacteristics in this.m_GattVentilationCharResult.Characteristics)
                {
                    if (eachCharacteristics.Uuid.ToString().Equals(BLEServiceConstants.BLEVentilationServiceCharacteristics.ZalrevelVentilationWave_1ml))
                    {
                        volumeselector = BLEServiceConstants.BLEVentilationServiceCharacteristics.ZalrevelVentilationWave_1ml;
                        m_ventVolMultiplier = 1;
                    }
                }

                // The second pass subscribes only to the chosen characteristic; for example, a
                // device exposing both 1 ml and 5 ml waves gets just the 1 ml one subscribed.
                foreach(GattCharacteristic eachCharacteristics in this.m_GattVentilationCharResult.Characteristics)
                {
                    if (eachCharacteristics.Uuid.ToString().Equals(volumeselector))
                    {
                        GattCommunicationStatus gatt_VentCompWvStatus = await eachCharacteristics.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                        if (gatt_VentCompWvStatus == GattCommunicationStatus.Success)
                        {
                            this.m_VentCompleteWaveCharacteristic = eachCharacteristics;
                            this.m_VentCompleteWaveCharacteristic.ValueChanged += VentilationWaveEvent;
                            this.m_IsVentWaveRegistered = true;
                            // The loop stops at the first successful subscription; if a descriptor
                            // write fails, it goes on checking the remaining characteristics for
                            // the same UUID.
                            break;
                        }
                    }
                }
            }
            catch(Exception ex)
            {

                // Errors are only logged, and m_IsVentWaveRegistered stays false unless the
                // subscription had already succeeded.
                log.Error(string.Format("Exception Occured in RegisterVentilationEvent, Exception Details {0} ", ex.Message.ToString()));
            }

        }
        #endregion
    }
}
