// Stand-in for Windows.Devices.Bluetooth of the Windows Runtime, which is not available here. It
// is also the simulated radio: a manikin is a BluetoothLEDevice that its caller creates with its
// address and services, and that FromBluetoothAddressAsync then finds.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode
    {
        Uncached = 1,
    }

    public enum BluetoothConnectionStatus
    {
        Disconnected = 0,
        Connected = 1,
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        private static readonly Dictionary<ulong, BluetoothLEDevice> s_Devices = new Dictionary<ulong, BluetoothLEDevice>();

        private readonly List<GattDeviceService> m_Services;

        /// <summary>
        /// Simulation: a manikin in range, found by its address from now on.
        /// </summary>
        public BluetoothLEDevice(ulong bluetoothAddress, params GattDeviceService[] services)
        {
            m_Services = new List<GattDeviceService>(services);
            lock (s_Devices)
            {
                s_Devices[bluetoothAddress] = this;
            }
        }

        public BluetoothConnectionStatus ConnectionStatus { get; private set; }

        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        /// <summary>
        /// The device at the address, or null when no manikin has it.
        /// </summary>
        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            BluetoothLEDevice device;
            lock (s_Devices)
            {
                s_Devices.TryGetValue(bluetoothAddress, out device);
            }
            return Task.FromResult(device);
        }

        /// <summary>
        /// Fetching the services connects the link.
        /// </summary>
        public Task<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode)
        {
            SetConnectionStatus(BluetoothConnectionStatus.Connected);
            return Task.FromResult(new GattDeviceServicesResult(GattCommunicationStatus.Success, m_Services));
        }

        /// <summary>
        /// Simulation: the manikin drops the link.
        /// </summary>
        public void Disconnect()
        {
            SetConnectionStatus(BluetoothConnectionStatus.Disconnected);
        }

        /// <summary>
        /// The program lets go of the device, which ends its link.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
        }

        private void SetConnectionStatus(BluetoothConnectionStatus status)
        {
            if (ConnectionStatus != status)
            {
                ConnectionStatus = status;
                ConnectionStatusChanged?.Invoke(this, null);
            }
        }
    }
}
