using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace RangeRatSquare;

/// <summary>
/// Bridges the Square launch monitor to RangeRat.exe. Shots go to RangeRat over TCP in the
/// JsonRangeData format (https://gsprogolf.com/GSProConnectV1.html#jsonrangedata). The club
/// that RangeRat reports comes back the same way and is passed on to the Square.
/// </summary>
public static class Program
{
    /// <summary>
    /// Exists so <c>--console</c>, <c>--scan</c> and <c>--selftest</c> can print when started from
    /// a console window (RangeRatSquare.exe is a GUI program, so it doesn't have one of its own).
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool AllocConsole();

    [STAThread]
    public static int Main(string[] args)
    {
        // Only these three flags run without the window; any other arguments start the GUI and
        // reach Run too.
        bool console = args.Contains("--console") || args.Contains("--scan") || args.Contains("--selftest");
        if (console)
        {
            // Must come before Log.ToConsole is set, or early lines have no console to print to.
            AllocConsole();
            Log.ToConsole = true;
            // Console mode blocks here until Run ends; Ctrl+C is turned into cancellation inside
            // Run.
            return Run(args, CancellationToken.None, console: true).GetAwaiter().GetResult();
        }

        // One window showing what it's seeing and doing, until it's closed.
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

        string folder = AppContext.BaseDirectory;
        string settings = Path.Combine(folder, "settings.json");
        string readme = Path.Combine(folder, "README.txt");
        var window = new RangeRat.Ui.StatusWindow("Square bridge", settings, File.Exists(readme) ? readme : null);

        using var stop = new CancellationTokenSource();
        // Run starts only once the window is on screen, so the status board has something to show
        // on.
        window.Shown += (_, _) => _ = Task.Run(() => Run(args, stop.Token, console: false));
        // Closing the window cancels Run through the token linked below.
        window.FormClosing += (_, _) => stop.Cancel();
        System.Windows.Forms.Application.Run(window);
        return 0;
    }

    private static async Task<int> Run(string[] args, CancellationToken token, bool console)
    {
        string folder = AppContext.BaseDirectory;
        Log.To(Path.Combine(folder, "RangeRatSquare.log"));
        Settings settings = Settings.Load(Path.Combine(folder, "settings.json"));

        // Linked so both the window's token and Ctrl+C stop the same work.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Setting e.Cancel keeps the process alive so Run can unwind through cancellation.
        if (console) Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };

        // --scan and --selftest return here, before any link to RangeRat or the Square is made.
        if (args.Contains("--scan"))
        {
            await Scan();
            return 0;
        }
        if (args.Contains("--selftest"))
        {
            return await SelfTest();
        }

        Log.Line($"RangeRat Square · RangeRat at {settings.RangeRatHost}:{settings.RangeRatPort}{(console ? " · Ctrl+C to quit" : "")}");

        var rangeRat = new RangeRatLink(settings);
        var square = new SquareDevice(settings);

        // One window showing what it's seeing and doing, until it's closed (the window's its way
        // to quit; so does Ctrl+C, and --scan and --selftest exit on their own).
        _ = Task.Run(() => ShowStatus(square, rangeRat, settings, stop.Token));

        square.Shot += async shot =>
        {
            Log.Line($"Shot{(shot.Putt ? " (putt)" : "")}: {shot.SpeedMps * 2.23694:F1} mph, launch {shot.LaunchDeg:F1}°, direction {shot.DirectionDeg:F1}°, spin {shot.SpinRpm:F0} rpm, axis {shot.SpinAxisDeg:F1}°");
            RangeRat.Ui.StatusBoard.SetNumbers($"{(shot.Putt ? "Putt" : "Last shot")} · {DateTime.Now:h:mm:ss tt}",
                ("Ball speed", $"{shot.SpeedMps * 2.23694:0.0} mph"),
                ("Launch", $"{shot.LaunchDeg:0.0}°"),
                ("Direction", Degrees(shot.DirectionDeg)),
                ("Spin", $"{shot.SpinRpm:0} rpm"),
                ("Spin axis", Degrees(shot.SpinAxisDeg)));
            // SendAsync drops the shot without a word when there's no stream, so this line is the
            // only trace of it.
            if (!rangeRat.Connected) Log.Line("  (RangeRat isn't connected: shot not sent)");
            await rangeRat.SendShotAsync(shot);
        };
        // Status also goes out on every change, not only with the 5 s heartbeat below.
        square.StatusChanged += async () => await rangeRat.SendStatusAsync(square.Connected && square.Ready, square.BallDetected);
        square.Disconnected += () => _ = Task.Run(() => square.ConnectAsync(stop.Token));
        // The hand is ignored; only the club reaches the Square.
        rangeRat.Player += async (club, _) => await square.SetClubAsync(club);

        // Not awaited: the RangeRat link retries on its own while the Square connects.
        Task link = rangeRat.RunAsync(stop.Token);
        // ConnectAsync ends in cancellation when the window closes or Ctrl+C comes while it's looking.
        try { await square.ConnectAsync(stop.Token); } catch (OperationCanceledException) { }

        // Heartbeat every 5 s, starting only after the first Square connect returns; ready means
        // connected and ready.
        _ = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                await rangeRat.SendStatusAsync(square.Connected && square.Ready, square.BallDetected);
                // Cancellation ends the delay early; the while check then ends the loop.
                try { await Task.Delay(TimeSpan.FromSeconds(5), stop.Token); } catch { /* stopping */ }
            }
        });

        // RunAsync only ends on cancellation, so Run lives until the window closes or Ctrl+C.
        try { await link; } catch (OperationCanceledException) { }
        return 0;
    }

    /// <summary>
    /// Keep the window's StatusBoard up to date with what the Square's doing and how RangeRat.exe
    /// is reached. The shot numbers themselves are set on the board when a shot arrives.
    /// </summary>
    private static async Task ShowStatus(SquareDevice square, RangeRatLink rangeRat, Settings settings, CancellationToken stop)
    {
        // Reset on every tick while connected, so the 30 s hint counts from the latest loss of the
        // Square.
        DateTime since = DateTime.Now;
        while (!stop.IsCancellationRequested)
        {
            string battery = square.Battery is { } b ? $" Battery {b}%." : "";
            if (!square.Connected)
            {
                RangeRat.Ui.StatusBoard.SetMain(RangeRat.Ui.Level.Working, "Looking for your Square...", "Turn the Square on. It connects by itself; there's no pairing step.");
                RangeRat.Ui.StatusBoard.SetHint((DateTime.Now - since > TimeSpan.FromSeconds(30))
                    ? "Still looking. Make sure the Square is on and charged, Bluetooth is on in Windows, and the Square app on your phone is closed: it connects to one thing at a time."
                    : "");
            }
            else
            {
                since = DateTime.Now;
                RangeRat.Ui.StatusBoard.SetHint("");
                if (square.Ready)
                    RangeRat.Ui.StatusBoard.SetMain(RangeRat.Ui.Level.Good,
                        square.BallDetected ? "Ball seen: swing away" : "Ready: swing away",
                        "The Square is ready for a shot." + battery);
                else
                    RangeRat.Ui.StatusBoard.SetMain(RangeRat.Ui.Level.Working, "Square connected",
                        "Waiting for it to be ready for a shot." + battery);
            }

            RangeRat.Ui.StatusBoard.SetLink(rangeRat.Connected ? RangeRat.Ui.Level.Good : RangeRat.Ui.Level.Waiting,
                rangeRat.Connected
                    ? $"RangeRat: connected ({settings.RangeRatHost}, port {settings.RangeRatPort})"
                    : $"RangeRat: not found at {settings.RangeRatHost}, port {settings.RangeRatPort}. Start the game; this connects by itself.");

            // Refreshes twice a second; cancellation ends the loop.
            try { await Task.Delay(500, stop); } catch { break; }
        }
    }

    /// <summary>
    /// --selftest: stand in for both sides (RangeRat as a server, the Square's bytes as a
    /// simulated service), and check that the message sent to RangeRat is the JsonRangeData
    /// document RangeRat expects, and that a club sent back by RangeRat is taken to the Square.
    /// </summary>
    private static async Task<int> SelfTest()
    {
        bool ok = true;
        void Check(bool condition, string what) { Log.Line((condition ? "PASS" : "FAIL") + " " + what); ok &= condition; }

        // Port 0 lets the system pick a free loopback port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var settings = new Settings { RangeRatPort = port, RearmSeconds = 60 };

        var link = new RangeRatLink(settings);
        string? club = null;
        link.Player += (c, _) => club = c;

        using var stop = new CancellationTokenSource();
        _ = link.RunAsync(stop.Token);
        using var server = await listener.AcceptTcpClientAsync();
        // Sends are dropped until the link reports Connected, hence the wait on the next line.
        var stream = server.GetStream();
        while (!link.Connected) await Task.Delay(50);

        // The Square's side: a simulated shot.
        var square = new SquareDevice(settings);
        square.Shot += async shot => await link.SendShotAsync(shot);
        // The expected numbers checked below are what these bytes must give; change both together.
        byte[] shotBytes = new byte[] { 0x11, 2, 55 }
            .Concat(Bytes(6706)).Concat(Bytes(1250)).Concat(Bytes(-175)).Concat(Bytes(2800)).Concat(Bytes(420)).Concat(Bytes(2793)).Concat(Bytes(-205))
            .ToArray();
        square.Simulate(shotBytes);

        var buffer = new byte[4096];
        // Relies on the whole document arriving in this one read.
        int n = await stream.ReadAsync(buffer);
        var document = JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, n))!;
        var ballData = document["BallData"]!;
        // Speed is a tolerance check because it's converted to mph and rounded to two places.
        Check(Math.Abs(ballData["Speed"]!.GetValue<double>() - 150.01) < 0.1, $"speed {ballData["Speed"]} mph");
        // Exact comparisons hold because the sent values are rounded to two decimals.
        Check(ballData["VLA"]!.GetValue<double>() == 12.5 && ballData["HLA"]!.GetValue<double>() == -1.75, $"launch {ballData["VLA"]}, direction {ballData["HLA"]}");
        Check(ballData["TotalSpin"]!.GetValue<double>() == 2800 && ballData["SpinAxis"]!.GetValue<double>() == -4.2, $"spin {ballData["TotalSpin"]}, axis {ballData["SpinAxis"]}");
        Check((bool)document["ShotDataOptions"]!["ContainsBallData"]!, "marked as ball data");

        // The same bytes again must read as one shot.
        square.Simulate(shotBytes);
        // A second send would show up as data on the stream within this wait.
        await Task.Delay(300);
        Check(!stream.DataAvailable, "the same message again isn't sent twice");

        // Two replies back to back with nothing between them, as the link's brace splitter
        // expects; only the 201 carries the player.
        string replies = "{\"Code\":200,\"Message\":\"Ball Data received\"}" +
                         "{\"Code\":201,\"Message\":\"GSPro Player Information\",\"Player\":{\"Handed\":\"RH\",\"Club\":\"I7\",\"DistanceToTarget\":150.0}}";
        await stream.WriteAsync(Encoding.UTF8.GetBytes(replies));
        // Waits at most 40 × 50 ms = 2 s for the club.
        for (int i = 0; i < 40 && club == null; i++) await Task.Delay(50);
        Check(club == "I7", "club from RangeRat: " + club);

        stop.Cancel();
        listener.Stop();
        Log.Line(ok ? "ALL PASSED" : "FAILED");
        // Exit code 0 when every check passed, 1 otherwise.
        return ok ? 0 : 1;

        // Two bytes per value, in the machine's byte order.
        static byte[] Bytes(short v) => BitConverter.GetBytes(v);
    }

    /// <summary>
    /// --scan: list what Windows knows: paired devices with their addresses, then what's
    /// advertising nearby.
    /// </summary>
    private static async Task Scan()
    {
        Log.Line("Paired Bluetooth LE devices:");
        var paired = await Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(
            Windows.Devices.Bluetooth.BluetoothLEDevice.GetDeviceSelectorFromPairingState(true));
        foreach (var d in paired)
        {
            // FromIdAsync can give null; the address is then left blank.
            using var device = await Windows.Devices.Bluetooth.BluetoothLEDevice.FromIdAsync(d.Id);
            Log.Line($"  {d.Name}  {(device is not null ? SquareDevice.FormatAddress(device.BluetoothAddress) : "")}");
        }

        Log.Line("Advertising nearby (15 s):");
        var seen = new System.Collections.Generic.Dictionary<ulong, string>();
        // Active scanning asks for scan responses, which may carry the name.
        var watcher = new Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementWatcher
        {
            ScanningMode = Windows.Devices.Bluetooth.Advertisement.BluetoothLEScanningMode.Active
        };
        // Report each address once, with the name if it ever had one.
        watcher.Received += (_, e) =>
        {
            // Received is raised off the calling thread, so the dictionary is guarded.
            lock (seen)
            {
                string name = e.Advertisement.LocalName ?? "";
                // An address is printed once, and once more only when a name first shows up for
                // it.
                if (seen.TryGetValue(e.BluetoothAddress, out string? known) && (known.Length > 0 || name.Length == 0)) return;
                seen[e.BluetoothAddress] = name;
                Log.Line($"  {SquareDevice.FormatAddress(e.BluetoothAddress)}  {(name.Length > 0 ? name : "(no name)")}  {e.RawSignalStrengthInDBm} dBm");
            }
        };
        watcher.Start();
        await Task.Delay(15000);
        watcher.Stop();
        Log.Line("Put the Square's address in settings.json as DeviceAddress if it isn't found by name.");
    }

    // Short human forms of things the window shows.

    internal static string Degrees(double v)
        => Math.Abs(v) < 0.05 ? "0.0°" : $"{Math.Abs(v):0.0}° {(v < 0 ? "L" : "R")}";
}
