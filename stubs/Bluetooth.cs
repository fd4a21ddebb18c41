// Stand-in for Windows' Bluetooth LE API on machines without it: only the members that
// RangeRatSquare calls, working against the stand-in Squares of StandInSquare.cs instead of a
// radio.

using System.Text;
using RangeRatSquare.Stubs;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode { Uncached }

    public enum BluetoothConnectionStatus { Disconnected, Connected }

    /// <summary>
    /// One open connection to a Square that was on when it was looked up. Switching the Square
    /// off ends it for good: it's then Disconnected and passes nothing on.
    /// </summary>
    public sealed class BluetoothLEDevice : IDisposable
    {
        private BluetoothLEDevice(StandInSquare square)
        {
            Square = square;
            square.SwitchedOff += OnSwitchedOff;
            square.Sending += OnSending;
        }

        internal StandInSquare Square { get; }
        internal event Action<byte[]>? Notified;

        public string Name => Square.Name;
        public ulong BluetoothAddress => Square.Address;
        public BluetoothConnectionStatus ConnectionStatus { get; private set; } = BluetoothConnectionStatus.Connected;
        public event Action<BluetoothLEDevice, object?>? ConnectionStatusChanged;

        public static Task<BluetoothLEDevice?> FromBluetoothAddressAsync(ulong address) => Open(s => s.Address == address);

        public static Task<BluetoothLEDevice?> FromIdAsync(string id) => Open(s => DeviceInformation.IdOf(s) == id);

        public static string GetDeviceSelectorFromPairingState(bool paired) => DeviceInformation.PairingSelector(paired);

        private static Task<BluetoothLEDevice?> Open(Func<StandInSquare, bool> which)
        {
            var square = StandInSquare.All().FirstOrDefault(s => s.On && which(s));
            return Task.FromResult(square is null ? null : new BluetoothLEDevice(square));
        }

        public Task<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode mode)
        {
            if (ConnectionStatus != BluetoothConnectionStatus.Connected)
            {
                return Task.FromResult(new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, Array.Empty<GattDeviceService>()));
            }

            var square = Square;
            var characteristics = new[]
            {
                new GattCharacteristic(this, StandInSquare.CommandUuid, GattCharacteristicProperties.Write, null),
                new GattCharacteristic(this, StandInSquare.EventUuid, GattCharacteristicProperties.Notify, null),
                new GattCharacteristic(this, GattCharacteristicUuids.BatteryLevel, GattCharacteristicProperties.Read | GattCharacteristicProperties.Notify, () => new[] { square.Battery }),
                new GattCharacteristic(this, StandInSquare.FirmwareUuid, GattCharacteristicProperties.Read, () => Encoding.UTF8.GetBytes(square.Firmware))
            };
            // Every characteristic sits in this one service, and the cache mode is ignored. On a
            // real Square, Windows puts the battery level in its own Battery Service.
            return Task.FromResult(new GattDeviceServicesResult(GattCommunicationStatus.Success, new[] { new GattDeviceService(characteristics) }));
        }

        private void OnSending(byte[] bytes) => Notified?.Invoke(bytes);

        private void OnSwitchedOff()
        {
            Dispose();
            ConnectionStatus = BluetoothConnectionStatus.Disconnected;
            ConnectionStatusChanged?.Invoke(this, null);
        }

        /// <summary>
        /// Here Dispose only unhooks from the Square: ConnectionStatus stays Connected and the
        /// object still works, unlike Windows, where Dispose closes the device.
        /// </summary>
        public void Dispose()
        {
            Square.SwitchedOff -= OnSwitchedOff;
            Square.Sending -= OnSending;
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode { Active }

    public sealed class BluetoothLEAdvertisement
    {
        public string? LocalName { get; internal set; }
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        public ulong BluetoothAddress { get; internal set; }
        public BluetoothLEAdvertisement Advertisement { get; } = new();
        public short RawSignalStrengthInDBm { get; internal set; }
    }

    /// <summary>Once started, hears every Square that is on, once a second, off the caller's thread.</summary>
    public sealed class BluetoothLEAdvertisementWatcher
    {
        private Timer? _timer;

        public BluetoothLEScanningMode ScanningMode { get; set; }
        public event Action<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs>? Received;

        public void Start() => _timer = new Timer(_ => Hear(), null, 0, 1000);

        public void Stop() => _timer?.Dispose();

        private void Hear()
        {
            foreach (var square in StandInSquare.All().Where(s => s.On))
            {
                var heard = new BluetoothLEAdvertisementReceivedEventArgs
                {
                    BluetoothAddress = square.Address,
                    // There's no radio: every Square is as near as one on the desk.
                    RawSignalStrengthInDBm = -50
                };
                heard.Advertisement.LocalName = square.AdvertisesName ? square.Name : null;
                Received?.Invoke(this, heard);
            }
        }
    }
}

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceInformation
    {
        private DeviceInformation(string name, string id)
        {
            Name = name;
            Id = id;
        }

        public string Name { get; }
        public string Id { get; }

        /// <summary>The Squares, on or off, in the pairing state that the selector names.</summary>
        public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(string selector) =>
            Task.FromResult<IReadOnlyList<DeviceInformation>>(StandInSquare.All()
                .Where(s => PairingSelector(s.Paired) == selector)
                .Select(s => new DeviceInformation(s.Name, IdOf(s)))
                .ToArray());

        /// <summary>
        /// Windows' selectors are AQS queries. Here this string is only a key that FindAllAsync
        /// compares exactly, so a selector made any other way finds nothing.
        /// </summary>
        internal static string PairingSelector(bool paired) => $"System.Devices.Aep.IsPaired:={paired}";

        internal static string IdOf(StandInSquare square) => $"BluetoothLE#{square.Address:X12}";
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus { Success, Unreachable }

    [Flags]
    public enum GattCharacteristicProperties { Read = 2, Write = 8, Notify = 16 }

    public enum GattWriteOption { WriteWithResponse, WriteWithoutResponse }

    public enum GattClientCharacteristicConfigurationDescriptorValue { Notify }

    public static class GattCharacteristicUuids
    {
        public static Guid BatteryLevel { get; } = Guid.Parse("00002a19-0000-1000-8000-00805f9b34fb");
    }

    public sealed record GattDeviceServicesResult(GattCommunicationStatus Status, IReadOnlyList<GattDeviceService> Services);

    public sealed record GattCharacteristicsResult(GattCommunicationStatus Status, IReadOnlyList<GattCharacteristic> Characteristics);

    public sealed record GattReadResult(GattCommunicationStatus Status, IBuffer Value);

    public sealed record GattWriteResult(GattCommunicationStatus Status);

    public sealed record GattValueChangedEventArgs(IBuffer CharacteristicValue);

    public sealed class GattDeviceService
    {
        private readonly IReadOnlyList<GattCharacteristic> _characteristics;

        internal GattDeviceService(IReadOnlyList<GattCharacteristic> characteristics) => _characteristics = characteristics;

        public Task<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode mode) =>
            Task.FromResult(new GattCharacteristicsResult(GattCommunicationStatus.Success, _characteristics));
    }

    public sealed class GattCharacteristic
    {
        private readonly BluetoothLEDevice _device;
        private readonly Func<byte[]>? _read;

        internal GattCharacteristic(BluetoothLEDevice device, Guid uuid, GattCharacteristicProperties properties, Func<byte[]>? read)
        {
            _device = device;
            Uuid = uuid;
            CharacteristicProperties = properties;
            _read = read;
        }

        public Guid Uuid { get; }
        public GattCharacteristicProperties CharacteristicProperties { get; }
        public event Action<GattCharacteristic, GattValueChangedEventArgs>? ValueChanged;

        private GattCommunicationStatus Status => _device.ConnectionStatus == BluetoothConnectionStatus.Connected
            ? GattCommunicationStatus.Success
            : GattCommunicationStatus.Unreachable;

        /// <summary>
        /// A characteristic with no reader still gives Success with no bytes, where Windows would
        /// refuse the read. The cache mode is ignored.
        /// </summary>
        public Task<GattReadResult> ReadValueAsync(BluetoothCacheMode mode) =>
            Task.FromResult(new GattReadResult(Status, new StandInBuffer(_read?.Invoke() ?? Array.Empty<byte>())));

        /// <summary>Only the command characteristic is written to; the Square keeps each command.</summary>
        public Task<GattWriteResult> WriteValueWithResultAsync(IBuffer value, GattWriteOption option)
        {
            // The write option is ignored, and a write to any characteristic, not only the command
            // one, is recorded as a command.
            var status = Status;
            if (status == GattCommunicationStatus.Success)
            {
                lock (_device.Square.Commands) _device.Square.Commands.Add(((StandInBuffer)value).Bytes);
            }

            return Task.FromResult(new GattWriteResult(status));
        }

        /// <summary>Subscribing to the event characteristic passes on what the Square sends.</summary>
        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue value)
        {
            // The descriptor value is ignored, and each call adds another handler, so subscribing
            // twice delivers each notification twice. On Windows it only sets the descriptor.
            if (Uuid == StandInSquare.EventUuid)
            {
                _device.Notified += bytes => ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new StandInBuffer(bytes)));
            }

            return Task.FromResult(Status);
        }
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class StandInBuffer : IBuffer
    {
        public StandInBuffer(byte[] bytes) => Bytes = bytes;

        public byte[] Bytes { get; }
        public uint Length => (uint)Bytes.Length;
    }

    public sealed class DataWriter
    {
        private readonly List<byte> _bytes = new();

        public void WriteBytes(byte[] value) => _bytes.AddRange(value);

        public IBuffer DetachBuffer()
        {
            var buffer = new StandInBuffer(_bytes.ToArray());
            _bytes.Clear();
            return buffer;
        }
    }

    public sealed class DataReader
    {
        private readonly byte[] _bytes;
        private int _position;

        private DataReader(byte[] bytes) => _bytes = bytes;

        public static DataReader FromBuffer(IBuffer buffer) => new(((StandInBuffer)buffer).Bytes);

        public void ReadBytes(byte[] value)
        {
            Array.Copy(_bytes, _position, value, 0, value.Length);
            _position += value.Length;
        }
    }
}
