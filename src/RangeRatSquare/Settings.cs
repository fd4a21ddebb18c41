using System.Text.Json;

namespace RangeRatSquare;

/// <summary>
/// What the user can change, from settings.json beside the exe.
/// </summary>
public sealed class Settings
{
    public string RangeRatHost { get; set; } = "127.0.0.1";
    /// <summary>The JsonRangeData port.</summary>
    public int RangeRatPort { get; set; } = 921;
    /// <summary>A regex matched against the names of Bluetooth LE devices.</summary>
    public string DeviceName { get; set; } = "Square";
    /// <summary>Twelve hex digits, with colons or dashes; empty means find it by name.</summary>
    public string DeviceAddress { get; set; } = "";
    public int RearmSeconds { get; set; } = 3;
    public int SpinMode { get; set; } = 2;
    /// <summary>Log every packet sent to and received from the Square.</summary>
    public bool LogRaw { get; set; }
    public int DirectionSign { get; set; } = 1;
    public int SpinAxisSign { get; set; } = -1;

    /// <summary>
    /// A missing file is written with the defaults, so there's one to edit; one that can't be read
    /// is logged and the defaults are used.
    /// </summary>
    public static Settings Load(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(path)) ?? new Settings();
            }

            var defaults = new Settings();
            File.WriteAllText(path, JsonSerializer.Serialize(defaults, new JsonSerializerOptions { WriteIndented = true }));
            return defaults;
        }
        catch (Exception e)
        {
            Log.Line($"Couldn't read {path} ({e.Message}); using the defaults");
            return new Settings();
        }
    }
}
