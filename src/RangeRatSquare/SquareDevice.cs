using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;

namespace RangeRatSquare;

/// <summary>
/// The Square over Bluetooth LE: find it, subscribe to its event characteristic,
/// arm ball detection, and turn the shot packets it sends into shots.
/// </summary>
public sealed class SquareDevice
{
    // The Square's GATT characteristics.
    private static readonly Guid CommandUuid = Guid.Parse("86602101-6b7e-439a-bdd1-489a3213e9bb");
    private static readonly Guid EventUuid = Guid.Parse("86602102-6b7e-439a-bdd1-489a3213e9bb");
    private static readonly Guid FirmwareUuid = Guid.Parse("86602003-6b7e-439a-bdd1-489a3213e9bb");

    // Club codes for command 0x82, written high byte first. LW is sent as SW.
    private static readonly Dictionary<string, ushort> ClubCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["PT"] = 0x107, ["DR"] = 0x204, ["W3"] = 0x305, ["W5"] = 0x505, ["W7"] = 0x705,
        ["H4"] = 0x406, ["I3"] = 0x406, ["I4"] = 0x406, ["I5"] = 0x506, ["I6"] = 0x606, ["I7"] = 0x706,
        ["I8"] = 0x806, ["I9"] = 0x906, ["PW"] = 0xA06, ["GW"] = 0xB06, ["SW"] = 0x0C06, ["LW"] = 0x0C06
    };

    private readonly Settings _settings;
    /// <summary>
    /// Heartbeats from the timer, the re-arm task and SetClubAsync can all fire at the same time,
    /// so this lets only one write reach the command characteristic at a time.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);

    private BluetoothLEDevice? _device;
    private GattCharacteristic? _command;
    private GattCharacteristic? _events;
    private GattCharacteristic? _battery;
    /// <summary>
    /// One sequence counter is shared by every command. It is bumped when a packet is built, even
    /// one that SendAsync then drops, and it wraps from 255 back to 0. It is bumped with Interlocked,
    /// as packets are built on several threads outside the write gate; its low byte is sent.
    /// </summary>
    private int _sequence;
    private string? _lastShotRaw;
    private Timer? _heartbeat;
    private string _club = "DR";

    public SquareDevice(Settings settings) => _settings = settings;

    public bool Connected { get; private set; }
    public bool Ready { get; private set; }
    public bool BallDetected { get; private set; }
    public int? Battery { get; private set; }

    public event Action<SquareShot>? Shot;
    public event Action? StatusChanged;
    public event Action? Disconnected;

    /// <summary>Keeps trying until a Square is found and set up (logging, not throwing, when there isn't one).</summary>
    public async Task ConnectAsync(CancellationToken stop)
    {
        // DeviceName is used as a regex pattern, so any metacharacters in it take effect.
        var name = new Regex(_settings.DeviceName, RegexOptions.IgnoreCase);
        while (!stop.IsCancellationRequested)
        {
            Log.Line("Looking for the Square (switch it on; it should be near this PC)...");
            var device = await FindAsync(name, TimeSpan.FromSeconds(20), stop);
            if (device != null && await SetUpAsync(device))
            {
                return;
            }

            // A device that couldn't be set up is let go, with the handler SetUpAsync attached to it.
            device?.Dispose();

            // If stop is cancelled during this pause, a TaskCanceledException leaves ConnectAsync.
            await Task.Delay(TimeSpan.FromSeconds(3), stop);
        }
    }

    private async Task<BluetoothLEDevice?> FindAsync(Regex name, TimeSpan timeout, CancellationToken stop)
    {
        // A configured address wins outright.
        if (TryParseAddress(_settings.DeviceAddress, out var configured))
        {
            var byAddress = await BluetoothLEDevice.FromBluetoothAddressAsync(configured);
            if (byAddress != null)
            {
                return byAddress;
            }
        }

        // Already paired? Use that pairing.
        var selector = BluetoothLEDevice.GetDeviceSelectorFromPairingState(true);
        var paired = await DeviceInformation.FindAllAsync(selector);
        foreach (var info in paired)
        {
            if (name.IsMatch(info.Name ?? ""))
            {
                var device = await BluetoothLEDevice.FromIdAsync(info.Id);
                if (device != null)
                {
                    Log.Line($"Found paired device \"{info.Name}\"");
                    return device;
                }
            }
        }

        // Otherwise scan advertisements for it.
        var found = new TaskCompletionSource<BluetoothLEDevice?>();
        var seen = new HashSet<ulong>();
        var watcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Active };
        watcher.Received += async (w, eventArgs) =>
        {
            if (found.Task.IsCompleted)
            {
                return;
            }

            // TryParseAddress leaves configured at 0 when there is no usable address, so 0 means
            // "match by name only".
            var matchesAddress = configured != 0 && eventArgs.BluetoothAddress == configured;
            var matchesName = name.IsMatch(eventArgs.Advertisement.LocalName ?? "");
            if (!matchesAddress && !matchesName)
            {
                // Devices don't always advertise their name, and resolving each advertising address costs a connect attempt,
                // so only the first 60 new addresses are looked up by name.
                lock (seen)
                {
                    // Add returns false for an address already tried. After 60 distinct addresses,
                    // any advertisement that doesn't match is dropped without a lookup. The lock
                    // is needed because handlers can overlap across their awaits.
                    if (!seen.Add(eventArgs.BluetoothAddress) || seen.Count > 60) return;
                }
                try
                {
                    // This lookup only checks the name and is disposed. The match is opened again
                    // below.
                    using var candidate = await BluetoothLEDevice.FromBluetoothAddressAsync(eventArgs.BluetoothAddress);
                    if (candidate is null || !name.IsMatch(candidate.Name ?? "")) return;
                }
                catch { return; } // couldn't read it (not a Square at this address) - keep scanning
            }

            var device = await BluetoothLEDevice.FromBluetoothAddressAsync(eventArgs.BluetoothAddress);
            if (device != null)
            {
                Log.Line($"Found \"{device.Name}\" at {FormatAddress(eventArgs.BluetoothAddress)} (save it as DeviceAddress to skip the search)");
                found.TrySetResult(device);
            }
        };
        watcher.Start();
        // On timeout or cancellation the delay finishes first, and the method returns null instead
        // of throwing.
        var first = await Task.WhenAny(found.Task, Task.Delay(timeout, stop));
        watcher.Stop();
        return first == found.Task ? found.Task.Result : null;
    }

    private async Task<bool> SetUpAsync(BluetoothLEDevice device)
    {
        try
        {
            _device = device;
            var services = await device.GetGattServicesAsync(BluetoothCacheMode.Uncached);
            if (services.Status != GattCommunicationStatus.Success)
            {
                Log.Line($"Couldn't read its services ({services.Status})");
                return false;
            }

            string? firmware = null;
            foreach (var service in services.Services)
            {
                var characteristics = await service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
                if (characteristics.Status != GattCommunicationStatus.Success)
                {
                    continue;
                }

                foreach (var characteristic in characteristics.Characteristics)
                {
                    if (characteristic.Uuid == CommandUuid) _command = characteristic;
                    else if (characteristic.Uuid == EventUuid) _events = characteristic;
                    else if (characteristic.Uuid == GattCharacteristicUuids.BatteryLevel) _battery = characteristic;
                    else if (characteristic.Uuid == FirmwareUuid)
                    {
                        var fw = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                        if (fw.Status == GattCommunicationStatus.Success)
                        {
                            firmware = Encoding.UTF8.GetString(Bytes(fw.Value));
                        }
                    }
                }
            }

            if (_command is null || _events is null)
            {
                Log.Line($"\"{device.Name}\" isn't a Square (no command / event characteristics)");
                return false;
            }

            // The handler is attached before notifications are switched on, so the first event
            // can't arrive without a listener.
            _events.ValueChanged += OnValueChanged;
            var subscribe = await _events.WriteClientCharacteristicConfigurationDescriptorAsync(
                GattClientCharacteristicConfigurationDescriptorValue.Notify);
            if (subscribe != GattCommunicationStatus.Success)
            {
                Log.Line($"Couldn't subscribe to its events ({subscribe})");
                return false;
            }

            if (_battery != null)
            {
                var level = await _battery.ReadValueAsync(BluetoothCacheMode.Uncached);
                if (level.Status == GattCommunicationStatus.Success)
                {
                    // An empty payload reads as 0%.
                    Battery = Bytes(level.Value).FirstOrDefault();
                }

                _battery.ValueChanged += (characteristic, value) =>
                {
                    Battery = Bytes(value.CharacteristicValue).FirstOrDefault();
                    StatusChanged?.Invoke();
                };
                try
                {
                    await _battery.WriteClientCharacteristicConfigurationDescriptorAsync(
                        GattClientCharacteristicConfigurationDescriptorValue.Notify);
                }
                catch
                {
                    // not critical
                }
            }

            device.ConnectionStatusChanged += (d, a) =>
            {
                if (d.ConnectionStatus == BluetoothConnectionStatus.Connected)
                {
                    return;
                }

                Log.Line("The Square disconnected");
                // Any status other than Connected counts as a disconnect: the state is cleared and
                // heartbeats stop.
                Connected = Ready = BallDetected = false;
                _heartbeat?.Dispose();
                StatusChanged?.Invoke();
                Disconnected?.Invoke();
            };

            Connected = true;
            Log.Line($"Connected to \"{device.Name}\"" + (Battery is int b ? $", battery {b}%" : "") +
                     (firmware != null ? $", firmware {firmware}" : ""));
            StatusChanged?.Invoke();

            // The order is heartbeat, club, then arm, with 2 s and 3 s pauses between them. The
            // club sent is the one held in _club, so a club chosen while disconnected is applied
            // here.
            await SendAsync(Heartbeat());
            await Task.Delay(2000);
            await SendAsync(SelectClub(_club));
            await Task.Delay(3000);
            await ArmAsync();
            // The first periodic heartbeat comes 5 s after arming, then every 5 s. A timer left by a
            // set-up that the link dropped during its pauses is stopped, so only one runs.
            _heartbeat?.Dispose();
            _heartbeat = new Timer(async _ =>
            {
                try
                {
                    await SendAsync(Heartbeat());
                }
                catch
                {
                    // the disconnect handler deals with a dead link
                }
            }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
            return true;
        }
        catch (Exception ex)
        {
            Log.Line($"Setting up the Square failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Every command is 9 bytes: 0x11, the command byte, the sequence, then six payload bytes. Here
    /// all six are 0.
    /// </summary>
    private byte[] Heartbeat() => new byte[] { 0x11, 0x83, (byte)(Interlocked.Increment(ref _sequence) - 1), 0, 0, 0, 0, 0, 0 };

    /// <summary>
    /// Byte 3 is the low nibble of the mode. Byte 4 is 0x10 plus the low nibble of SpinMode, so
    /// SpinMode 2 gives 0x12. ArmAsync always passes mode 1.
    /// </summary>
    private byte[] DetectBall(int mode) =>
        new byte[] { 0x11, 0x81, (byte)(Interlocked.Increment(ref _sequence) - 1), (byte)(mode & 0x0F), (byte)(0x10 | (_settings.SpinMode & 0x0F)), 0, 0, 0, 0 };

    private byte[] SelectClub(string club)
    {
        // An unknown club sends the DR code. PW's 0xA06 goes out as 0x0A, 0x06. H4, I3 and I4 all
        // send the same code.
        var code = ClubCodes.TryGetValue(club, out var c) ? c : ClubCodes["DR"];
        return new byte[] { 0x11, 0x82, (byte)(Interlocked.Increment(ref _sequence) - 1), (byte)(code >> 8), (byte)(code & 0xFF), 0, 0, 0, 0 };
    }

    public Task ArmAsync() => SendAsync(DetectBall(1));

    public async Task SetClubAsync(string club)
    {
        // Choosing the same club again (in any case) sends nothing.
        if (string.Equals(club, _club, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _club = club;
        if (!Connected)
        {
            return;
        }

        Log.Line($"Club: {club}");
        await SendAsync(SelectClub(club));
    }

    private async Task SendAsync(byte[] bytes)
    {
        if (_command is null)
        {
            return;
        }

        await _writeGate.WaitAsync();
        try
        {
            var writer = new DataWriter();
            writer.WriteBytes(bytes);
            // Uses write-with-response when the characteristic allows it, and
            // write-without-response otherwise.
            var option = _command.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write)
                ? GattWriteOption.WriteWithResponse
                : GattWriteOption.WriteWithoutResponse;
            var result = await _command.WriteValueWithResultAsync(writer.DetachBuffer(), option);
            if (result.Status != GattCommunicationStatus.Success)
            {
                Log.Line($"Command {Convert.ToHexString(bytes)} not accepted ({result.Status})");
            }
            else if (_settings.LogRaw)
            {
                Log.Line($"-> {Convert.ToHexString(bytes)}");
            }
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>A characteristic read / notification payload.</summary>
    private static byte[] Bytes(IBuffer buffer)
    {
        var reader = DataReader.FromBuffer(buffer);
        var bytes = new byte[buffer.Length];
        reader.ReadBytes(bytes);
        return bytes;
    }

    /// <summary>Lets tests inject payloads without hardware.</summary>
    internal void Simulate(byte[] bytes) => OnEvent(bytes);

    private void OnValueChanged(GattCharacteristic characteristic, GattValueChangedEventArgs eventArgs) =>
        OnEvent(Bytes(eventArgs.CharacteristicValue));

    private void OnEvent(byte[] b)
    {
        if (_settings.LogRaw)
        {
            Log.Line($"<- {Convert.ToHexString(b)}");
        }

        // Events use the same 0x11 lead byte as commands. Anything shorter than two bytes or with
        // a different lead byte is ignored.
        if (b.Length < 2 || b[0] != 0x11)
        {
            return;
        }

        switch (b[1])
        {
            case 0x01 when b.Length >= 5: // ball status
                // A value of 1 or 2 in byte 3 counts as ready. StatusChanged fires only when ready
                // or detected actually changes.
                var ready = b[3] is 1 or 2;
                var detected = b[4] == 1;
                if (ready != Ready || detected != BallDetected)
                {
                    Ready = ready;
                    BallDetected = detected;
                    StatusChanged?.Invoke();
                }

                break;

            // Thirteen bytes are the minimum, because the last field read is the int16 at offsets
            // 11–12.
            case 0x02 when b.Length >= 13: // shot
                OnShot(b);
                break;
        }
    }

    private void OnShot(byte[] b)
    {
        var raw = Convert.ToHexString(b);
        // Only the last accepted shot is compared. A rejected packet never updates it, so a
        // repeated unreadable packet is logged each time.
        if (raw == _lastShotRaw)
        {
            return; // a resend of the same packet
        }

        // Fields are little-endian int16 in hundredths. Bytes 0x10 0x27 give 10000, which is
        // 100.00. Spin is not scaled.
        double initialVelocity = BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(3)) / 100.0;
        double launch = BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(5)) / 100.0;
        // DirectionSign and SpinAxisSign can flip the sign of direction and spin axis.
        double direction = (BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(7)) / 100.0) * _settings.DirectionSign;
        double spin = BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(9));
        double spinAxis = (BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(11)) / 100.0) * _settings.SpinAxisSign;

        // Out-of-range values are logged and skipped: ball speed must be above 0 and below 250,
        // spin between 0 and 29999, and launch not negative.
        if (initialVelocity <= 0 || initialVelocity >= 250 || spin < 0 || spin >= 30000 || launch < 0)
        {
            Log.Line($"Ignored an unreadable shot ({raw})");
            return;
        }

        _lastShotRaw = raw;
        // The status is cleared before Shot fires, so listeners already see the device as unarmed.
        Ready = BallDetected = false;
        StatusChanged?.Invoke();

        // 0x13 in byte 2 marks a putt.
        var putting = b[2] == 0x13;
        Shot?.Invoke(new SquareShot(putting, initialVelocity, launch, direction, spin, spinAxis, raw));

        // Re-arm once the shot has been hit.
        _ = Task.Run(async () =>
        {
            // This runs in the background after RearmSeconds. OnShot doesn't wait for it, and any
            // failure is swallowed.
            await Task.Delay(TimeSpan.FromSeconds(_settings.RearmSeconds));
            try
            {
                await ArmAsync();
            }
            catch
            {
                // a failed re-arm is not reported
            }
        });
    }

    // ---- address helpers -----------------------------------------------------------

    public static string FormatAddress(ulong a) => string.Join(":",
        Enumerable.Range(0, 6).Select(i => ((a >> (8 * (5 - i))) & 0xFF).ToString("X2")));

    public static bool TryParseAddress(string text, out ulong address)
    {
        address = 0;
        // Colons and dashes are stripped, and exactly 12 hex digits must remain, so
        // "12-34-56-78-90-ab" becomes 0x1234567890AB. Spaces inside the text make it fail, and on
        // failure address is 0.
        var hex = text.Replace(":", "").Replace("-", "").Trim();
        return hex.Length == 12 && ulong.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out address);
    }
}
