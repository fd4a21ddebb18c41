// Stand-in for the Square launch monitor on machines that have none (with Bluetooth.cs, which
// stands in for Windows' Bluetooth LE API). The environment variable
// SQUARE_STANDIN="name,address,battery" puts one in range, unpaired and advertising its name; each
// line typed on standard input is then what it does: hex bytes are sent on its event
// characteristic, "off" and "on" switch it. Without the variable no Square is in range.

using System.Globalization;

namespace RangeRatSquare.Stubs;

public sealed class StandInSquare
{
    // The Square's GATT characteristics, as SquareDevice looks for them.
    internal static readonly Guid CommandUuid = Guid.Parse("86602101-6b7e-439a-bdd1-489a3213e9bb");
    internal static readonly Guid EventUuid = Guid.Parse("86602102-6b7e-439a-bdd1-489a3213e9bb");
    internal static readonly Guid FirmwareUuid = Guid.Parse("86602003-6b7e-439a-bdd1-489a3213e9bb");

    /// <summary>The Squares in range, on or off; a test fills it with its own.</summary>
    public static List<StandInSquare> InRange { get; } = new();

    public StandInSquare(string name, ulong address)
    {
        Name = name;
        Address = address;
    }

    public string Name { get; }
    public ulong Address { get; }
    public bool Paired { get; set; }
    public bool AdvertisesName { get; set; } = true;
    public byte Battery { get; set; } = 100;
    public string Firmware { get; set; } = "stand-in";
    public bool On { get; private set; } = true;
    /// <summary>Every command written to it, in order; lock it to read.</summary>
    public List<byte[]> Commands { get; } = new();

    /// <summary>What it sends, to every device open on it.</summary>
    internal event Action<byte[]>? Sending;
    internal event Action? SwitchedOff;

    public void Send(byte[] bytes) => Sending?.Invoke(bytes);

    public void SwitchOff()
    {
        On = false;
        SwitchedOff?.Invoke();
    }

    public void SwitchOn() => On = true;

    internal static StandInSquare[] All()
    {
        lock (InRange) return InRange.ToArray();
    }

    static StandInSquare()
    {
        string? spec = Environment.GetEnvironmentVariable("SQUARE_STANDIN");
        if (string.IsNullOrEmpty(spec)) return;
        // The address is read as settings.json's DeviceAddress is.
        string[] parts = spec.Split(',');
        if (parts.Length < 3 || !SquareDevice.TryParseAddress(parts[1], out ulong address)
            || !byte.TryParse(parts[2].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out byte battery))
        {
            Console.Error.WriteLine("SQUARE_STANDIN must be name,address,battery, e.g. Square,D4:2E:11:22:33:44,80");
            return;
        }

        var square = new StandInSquare(parts[0].Trim(), address) { Battery = battery };
        InRange.Add(square);
        new Thread(() => Drive(square)) { IsBackground = true, Name = "Stand-in Square" }.Start();
    }

    /// <summary>Each line from standard input: "off", "on", or hex bytes to send.</summary>
    private static void Drive(StandInSquare square)
    {
        string? line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line == "off") square.SwitchOff();
            else if (line == "on") square.SwitchOn();
            else if (line.Length > 0)
            {
                byte[] bytes;
                try
                {
                    bytes = Convert.FromHexString(line);
                }
                catch (FormatException)
                {
                    Console.Error.WriteLine($"Stand-in Square: \"{line}\" is neither hex bytes, on nor off");
                    continue;
                }

                // Sent outside the parse's catch, so a fault in what receives it isn't taken for bad input.
                square.Send(bytes);
            }
        }
    }
}
