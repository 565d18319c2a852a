// Stand-in for Windows.Devices.Bluetooth.Advertisement of the Windows Runtime, which is not
// available here. It is also the simulated radio: Advertise reaches every started watcher.
using System.Collections.Generic;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.Advertisement
{
    public sealed class BluetoothLEManufacturerData
    {
        internal BluetoothLEManufacturerData(byte[] data)
        {
            // Data holds every byte given, and there is no CompanyId. In Windows, the company
            // identifier is a separate CompanyId property and is not part of Data.
            Data = new ByteBuffer(data);
        }

        public IBuffer Data { get; private set; }
    }

    public sealed class BluetoothLEAdvertisement
    {
        internal BluetoothLEAdvertisement(string localName, byte[] manufacturerData)
        {
            LocalName = localName;
            ManufacturerData = new List<BluetoothLEManufacturerData>();
            if (manufacturerData != null)
            {
                ManufacturerData.Add(new BluetoothLEManufacturerData(manufacturerData));
            }
        }

        public string LocalName { get; private set; }

        public IList<BluetoothLEManufacturerData> ManufacturerData { get; private set; }
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        internal BluetoothLEAdvertisementReceivedEventArgs(ulong bluetoothAddress, BluetoothLEAdvertisement advertisement)
        {
            BluetoothAddress = bluetoothAddress;
            Advertisement = advertisement;
        }

        public ulong BluetoothAddress { get; private set; }

        public BluetoothLEAdvertisement Advertisement { get; private set; }
    }

    public sealed class BluetoothLEAdvertisementWatcher
    {
        private static readonly List<BluetoothLEAdvertisementWatcher> s_StartedWatchers = new List<BluetoothLEAdvertisementWatcher>();

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public void Start()
        {
            lock (s_StartedWatchers)
            {
                if (!s_StartedWatchers.Contains(this))
                {
                    s_StartedWatchers.Add(this);
                }
            }
        }

        public void Stop()
        {
            lock (s_StartedWatchers)
            {
                s_StartedWatchers.Remove(this);
            }
        }

        /// <summary>
        /// Simulation: a manikin advertises its name with one manufacturer data section.
        /// </summary>
        public static void Advertise(ulong bluetoothAddress, string localName, byte[] manufacturerData)
        {
            List<BluetoothLEAdvertisementWatcher> watchers;
            lock (s_StartedWatchers)
            {
                watchers = new List<BluetoothLEAdvertisementWatcher>(s_StartedWatchers);
            }
            foreach (BluetoothLEAdvertisementWatcher watcher in watchers)
            {
                BluetoothLEAdvertisement advertisement = new BluetoothLEAdvertisement(localName, manufacturerData);
                // Handlers run synchronously on the thread that calls Advertise, one watcher after
                // another.
                watcher.Received?.Invoke(watcher, new BluetoothLEAdvertisementReceivedEventArgs(bluetoothAddress, advertisement));
            }
        }
    }
}
