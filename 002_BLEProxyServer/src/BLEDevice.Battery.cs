/*
 * Finds the device's standard battery GATT service among `m_BleServices` and enables notifications
 * on its characteristics, routing value changes to `Battery_Characteristic_ValueChanged_Event`. It
 * leaves its results in shared fields (`m_GattBatteryCharResult`, `m_BatteryCharacteristic`,
 * `m_IsBatteryEventRegistered`). Because the method is async void, callers cannot await it, and
 * any exception is caught and logged here.
 */
using log4net;
using System;
using System.Linq;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;
using System.Runtime.InteropServices.WindowsRuntime;

namespace BLEProxyServer
{
    partial class BLEDevice : IDisposable
    {
        /// <summary>
        /// Method to register event for Device characteristics
        /// </summary>
        public async void RegisterBatteryEvent()
        {
            try
            {
                if (null != this.m_BleServices && this.m_BleServices.Count() > 0)
                { 
                    for (int i = 0; i < this.m_BleServices.Count(); i++)
                    {
                        GattDeviceService service = this.m_BleServices[i];
                        // The UUID is matched as a string, so the constant must use the same
                        // format as `Guid.ToString()`.
                        if (service.Uuid.ToString().Equals(BLEServiceConstants.BLEDeviceServices.StandardBatteryService))
                        {
                            this.m_GattBatteryCharResult = await service.GetCharacteristicsAsync();
                           
                            // Only a successful read stops the search; a failed read stays stored
                            // while later services are checked.
                            if (this.m_GattBatteryCharResult.Status == GattCommunicationStatus.Success)
                            {
                                break;
                            }
                        }
                    }
                }
                // The null check covers the case where no battery service matched and the field
                // was never set.
                if (null != this.m_GattBatteryCharResult && this.m_GattBatteryCharResult.Characteristics.Count() > 0)
                {
                    foreach (GattCharacteristic characteristic in this.m_GattBatteryCharResult.Characteristics)
                    {
                        GattCommunicationStatus status = await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(
                        GattClientCharacteristicConfigurationDescriptorValue.Notify);

                        if (status == GattCommunicationStatus.Success)
                        {
                            // If several characteristics succeed, each keeps the handler attached,
                            // but the field holds only the last one.
                            this.m_BatteryCharacteristic = characteristic;
                            this.m_BatteryCharacteristic.ValueChanged += Battery_Characteristic_ValueChanged_Event;
                            this.m_IsBatteryEventRegistered = true;
                        }
                    }
                }
                
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not its stack trace.
                log.Error(string.Format("Exception Occured in RegisterBatteryEvent, Exception Details {0} ", ex.Message.ToString()));
            }

        }
    }
}
