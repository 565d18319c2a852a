// Stand-in for Windows.Devices.Bluetooth.GenericAttributeProfile of the Windows Runtime, which is
// not available here. It is also the simulated manikin's GATT server: a characteristic holds the
// bytes its caller gave it, reads return them, writes replace them and raise ValueWritten so that
// the manikin can react, and Notify pushes a value to the handlers once notifications are on.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success = 0,
        Unreachable = 1,
    }

    public enum GattWriteOption
    {
        WriteWithResponse = 0,
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None = 0,
        Notify = 1,
    }

    public sealed class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
        {
            Status = status;
            Services = services;
        }

        public GattCommunicationStatus Status { get; private set; }

        public IReadOnlyList<GattDeviceService> Services { get; private set; }
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
        {
            Status = status;
            Characteristics = characteristics;
        }

        public GattCommunicationStatus Status { get; private set; }

        public IReadOnlyList<GattCharacteristic> Characteristics { get; private set; }
    }

    public sealed class GattReadResult
    {
        internal GattReadResult(IBuffer value)
        {
            Value = value;
        }

        public IBuffer Value { get; private set; }
    }

    public sealed class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer characteristicValue)
        {
            CharacteristicValue = characteristicValue;
        }

        public IBuffer CharacteristicValue { get; private set; }
    }

    public sealed class GattDeviceService : IDisposable
    {
        private readonly List<GattCharacteristic> m_Characteristics;

        /// <summary>
        /// Simulation: a service of the manikin with its characteristics.
        /// </summary>
        public GattDeviceService(Guid uuid, params GattCharacteristic[] characteristics)
        {
            Uuid = uuid;
            m_Characteristics = new List<GattCharacteristic>(characteristics);
        }

        public Guid Uuid { get; private set; }

        public Task<GattCharacteristicsResult> GetCharacteristicsAsync()
        {
            return Task.FromResult(new GattCharacteristicsResult(GattCommunicationStatus.Success, m_Characteristics));
        }

        public void Dispose()
        {
        }
    }

    public sealed class GattCharacteristic
    {
        private GattClientCharacteristicConfigurationDescriptorValue m_Configuration;

        /// <summary>
        /// Simulation: a characteristic of the manikin with its current value.
        /// </summary>
        public GattCharacteristic(Guid uuid, params byte[] value)
        {
            Uuid = uuid;
            Value = value;
        }

        public Guid Uuid { get; private set; }

        /// <summary>
        /// Simulation: the manikin's current value of the characteristic.
        /// </summary>
        public byte[] Value { get; set; }

        /// <summary>
        /// Simulation: raised after each write, with the bytes written, for the manikin to react.
        /// </summary>
        public event Action<GattCharacteristic, byte[]> ValueWritten;

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        public Task<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode)
        {
            return Task.FromResult(new GattReadResult(new ByteBuffer(Value)));
        }

        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value)
        {
            return WriteValueAsync(value, GattWriteOption.WriteWithResponse);
        }

        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption)
        {
            Value = ((ByteBuffer)value).Bytes;
            ValueWritten?.Invoke(this, Value);
            return Task.FromResult(GattCommunicationStatus.Success);
        }

        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            m_Configuration = clientCharacteristicConfigurationDescriptorValue;
            return Task.FromResult(GattCommunicationStatus.Success);
        }

        /// <summary>
        /// Simulation: the manikin changes the value and notifies it. Returns whether a handler
        /// received it, which needs notifications on and a ValueChanged handler attached.
        /// </summary>
        public bool Notify(params byte[] value)
        {
            Value = value;
            TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> handlers = ValueChanged;
            if (m_Configuration == GattClientCharacteristicConfigurationDescriptorValue.None || handlers == null)
            {
                return false;
            }
            handlers(this, new GattValueChangedEventArgs(new ByteBuffer(value)));
            return true;
        }
    }
}
