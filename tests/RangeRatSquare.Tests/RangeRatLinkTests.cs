/*
 * Runs RangeRatLink against a loopback listener from Net, which plays RangeRat's side. The tests
 * read the documents the link sends, feed it replies, and check the Player events that come back.
 * Square address parsing and formatting are checked here too.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace RangeRatSquare.Tests;

public class RangeRatLinkTests
{
    /// <summary>
    /// One read is taken as one whole document. Each send must be awaited and read before the next,
    /// since two documents in one read would make JsonNode.Parse throw.
    /// </summary>
    private static async Task<JsonNode> Document(NetworkStream stream)
    {
        var buffer = new byte[8192];
        int n = await Net.Within(stream.ReadAsync(buffer, 0, buffer.Length));
        return JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, n))!;
    }

    [Fact]
    public async Task Link_SendsHeartbeatsAndShots_AndConnectsAgainAfterAClose()
    {
        var (listener, settings) = Net.Listen();
        var link = new RangeRatLink(settings);
        using var stop = new CancellationTokenSource();
        // RunAsync is left running until the token is cancelled; it connects, and reconnects, by
        // itself.
        _ = link.RunAsync(stop.Token);

        using (var server = await Net.Accept(listener))
        {
            var stream = server.GetStream();
            // Accept returning doesn't mean the link has marked itself connected, so the test
            // waits for Connected before sending.
            await Net.Until(() => link.Connected);

            await link.SendStatusAsync(true, false);
            var beat = await Document(stream);
            Assert.Null(beat["BallData"]);
            // Before any shot, a heartbeat has no BallData and shot number 0.
            Assert.Equal(0, beat["ShotNumber"]!.GetValue<int>());
            var options = beat["ShotDataOptions"]!;
            Assert.Equal((true, true, false), ((bool)options["IsHeartBeat"]!, (bool)options["LaunchMonitorIsReady"]!, (bool)options["LaunchMonitorBallDetected"]!));

            await link.SendShotAsync(new SquareShot(false, 50, 10, 0, 3000, 0, ""));
            Assert.Equal(1, (await Document(stream))["ShotNumber"]!.GetValue<int>());
            await link.SendStatusAsync(false, false);
            // A status after the shot keeps its number, 1, rather than counting on.
            Assert.Equal(1, (await Document(stream))["ShotNumber"]!.GetValue<int>());
        }

        // RangeRat's side is closed: the link comes back by itself.
        using var again = await Net.Accept(listener);
        stop.Cancel();
        listener.Stop();
    }

    [Fact]
    public async Task Replies_GiveThePlayer_WhenSplitOrHoldingBraces_AndOnlyFrom201()
    {
        var (listener, settings) = Net.Listen();
        var link = new RangeRatLink(settings);
        var players = new List<string>();
        link.Player += (club, hand) => { lock (players) players.Add(club + " " + hand); };
        using var stop = new CancellationTokenSource();
        _ = link.RunAsync(stop.Token);
        using var server = await Net.Accept(listener);
        var stream = server.GetStream();

        // The first write holds a 200, which must give no player, then a 201 whose Message has
        // braces and an escaped quote inside a string, cut off inside Player. The second write
        // finishes it as PW, LH, then sends a 201 with an empty Player, which the test expects to
        // give DR, RH.
        await Net.Write(stream, "{\"Code\":200,\"Message\":\"Ball Data received\"}{\"Code\":201,\"Message\":\"a } and a \\\" {\",\"Player\":{\"Handed\":\"LH\",");
        // Makes it likely that the two writes arrive as separate reads, so a document split across
        // reads is exercised.
        await Task.Delay(300);
        await Net.Write(stream, "\"Club\":\"PW\"}}{\"Code\":201,\"Player\":{}}");
        await Net.Until(() => { lock (players) return players.Count >= 2; });

        lock (players) Assert.Equal(new[] { "PW LH", "DR RH" }, players);
        stop.Cancel();
        listener.Stop();
    }

    [Fact]
    public void Addresses_TakeColonsOrDashes_RefuseOtherShapes_AndFormatBack()
    {
        Assert.True(SquareDevice.TryParseAddress("12-34-56-78-90-ab", out ulong dashed));
        Assert.Equal(0x1234567890ABUL, dashed);
        Assert.True(SquareDevice.TryParseAddress("12:34:56:78:90:AB", out ulong coloned));
        Assert.Equal(0x1234567890ABUL, coloned);

        // Five groups, seven groups, space separators and empty are each refused, and each leaves
        // the address at 0.
        foreach (string wrong in new[] { "12:34:56:78:90", "12:34:56:78:90:AB:CD", "12 34 56 78 90 AB", "" })
        {
            Assert.False(SquareDevice.TryParseAddress(wrong, out ulong refused));
            Assert.Equal(0UL, refused);
        }

        Assert.Equal("12:34:56:78:90:AB", SquareDevice.FormatAddress(0x1234567890AB));
    }
}
