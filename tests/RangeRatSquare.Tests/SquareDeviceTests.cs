/*
 * Connects a SquareDevice to a StandInSquare that is the only entry in the static InRange list,
 * then checks the device's properties and events and the hex of each command the square recorded.
 * Connect clears the list under its lock before each connect, so squares from earlier tests can't
 * be found. The tests cover finding the square by advertised name or by DeviceAddress, a club set
 * before connecting, clubs relayed from a RangeRatLink over a local socket, and how notifications
 * set status and raise shots.
 */
using RangeRatSquare.Stubs;
using Xunit;

namespace RangeRatSquare.Tests;

/// <summary>SquareDevice against the stand-in Square, alone in range for each test.</summary>
public class SquareDeviceTests
{
    private const string Heartbeat = "118300000000000000";
    private const string Shot = "110237321AE20451FFF00AA401";

    /// <summary>
    /// BitConverter gives dash-separated pairs; removing the dashes leaves the contiguous uppercase
    /// hex that the expected strings use.
    /// </summary>
    private static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");

    /// <summary>
    /// Two hex characters make each byte; with an odd length, the integer division drops the last
    /// character.
    /// </summary>
    private static byte[] Bytes(string hex) =>
        Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();

    private static string[] Commands(StandInSquare square)
    {
        // Copies to an array inside the lock, so assertions never enumerate the list while the
        // device may still be adding to it.
        lock (square.Commands) return square.Commands.Select(Hex).ToArray();
    }

    private static async Task Connect(SquareDevice device, StandInSquare square)
    {
        lock (StandInSquare.InRange)
        {
            StandInSquare.InRange.Clear();
            StandInSquare.InRange.Add(square);
        }
        // 40 seconds bounds the scan and connect together, so a square that isn't found fails the
        // test by cancellation instead of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        await device.ConnectAsync(timeout.Token);
    }

    [Theory]
    [InlineData("advertised name")]
    [InlineData("DeviceAddress")]
    public async Task Connect_FindsTheSquare_ThenSendsHeartbeatClubArm(string by)
    {
        // With an empty DeviceAddress the device must find the square by name; otherwise it gets
        // the dashed form of the square's address 0xD42E11223344.
        bool byName = by == "advertised name";
        var square = new StandInSquare(byName ? "Square 0042" : "Practice", 0xD42E11223344) { Battery = 77 };
        var device = new SquareDevice(new Settings { DeviceAddress = byName ? "" : "d4-2e-11-22-33-44" });

        await Connect(device, square);

        Assert.True(device.Connected);
        Assert.Equal(77, device.Battery);
        // Only the first three commands are fixed, heartbeat first; later ones aren't checked.
        Assert.Equal(new[] { Heartbeat, "118201020400000000", "118102011200000000" }, Commands(square).Take(3));
    }

    [Fact]
    public async Task Club_ChosenWhileDisconnected_ThenFromRangeRat_ReachesTheSquareOnce()
    {
        var (listener, settings) = Net.Listen();
        var square = new StandInSquare("Square", 1);
        var device = new SquareDevice(settings);
        // A club set before connecting must be kept, because the second command sent on connect
        // carries PW.
        await device.SetClubAsync("PW");
        await Connect(device, square);
        Assert.Equal("1182010A0600000000", Commands(square)[1]);

        // Joined as Program joins them: RangeRat's club goes to the Square.
        var link = new RangeRatLink(settings);
        link.Player += async (club, _) => await device.SetClubAsync(club);
        using var stop = new CancellationTokenSource();
        _ = link.RunAsync(stop.Token);
        using var server = await Net.Accept(listener);
        // Hex characters 6 to 9 of a 1182 command are its bytes 3 and 4, the field compared below.
        string[] Clubs() => Commands(square).Where(c => c.StartsWith("1182")).Select(c => c.Substring(6, 4)).ToArray();

        await Net.Write(server.GetStream(), "{\"Code\":201,\"Player\":{\"Handed\":\"RH\",\"Club\":\"I7\"}}");
        // Waits for the I7 command before sending lowercase i7, which must not add a third; the
        // 500 ms delay gives one time to appear.
        await Net.Until(() => Clubs().Length == 2);
        await Net.Write(server.GetStream(), "{\"Code\":201,\"Player\":{\"Handed\":\"RH\",\"Club\":\"i7\"}}");
        await Task.Delay(500);

        Assert.Equal(new[] { "0A06", "0706" }, Clubs());
        stop.Cancel();
        listener.Stop();
    }

    [Fact]
    public async Task Events_SetTheStatus_RaiseEachShotOnce_AndTheSquareGoingOffDisconnects()
    {
        var square = new StandInSquare("Square", 2);
        var device = new SquareDevice(new Settings());
        await Connect(device, square);
        var shots = new List<SquareShot>();
        device.Shot += shots.Add;
        bool disconnected = false;
        device.Disconnected += () => disconnected = true;

        // Each assertion follows a Send with no wait, so the device must finish handling within
        // Send.
        square.Send(Bytes("1101000101"));
        Assert.True(device.Ready && device.BallDetected);

        square.Send(Bytes(Shot));
        Assert.False(device.Ready || device.BallDetected);
        square.Send(Bytes(Shot));
        square.Send(Bytes("1102370000E20451FFF00AA401")); // no ball speed
        square.Send(Bytes("110213C800000000000000E8FF")); // a putt
        // Four notifications raise only two shots: the repeat and the one with no ball speed raise
        // nothing.
        Assert.Equal(2, shots.Count);
        Assert.Equal((false, 67.06, 12.5, -1.75, 2800.0, -4.2), (shots[0].Putt, shots[0].SpeedMps, shots[0].LaunchDeg, shots[0].DirectionDeg, shots[0].SpinRpm, shots[0].SpinAxisDeg));
        Assert.Equal((true, 2.0, 0.24), (shots[1].Putt, shots[1].SpeedMps, shots[1].SpinAxisDeg));

        square.SwitchOff();
        Assert.True(disconnected);
        Assert.False(device.Connected);
    }
}
