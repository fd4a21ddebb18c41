/*
 * Keeps a TCP link to RangeRat that reconnects by itself. RunAsync connects, reads replies until
 * the peer closes or the socket fails, then waits three seconds and tries again. ReadAsync splits
 * the incoming text into whole JSON objects and passes each one to OnReply, which raises Player
 * only for code 201 replies. SendShotAsync and SendStatusAsync build the outgoing documents, and
 * SendAsync writes them to the current stream one at a time. When there is no stream, outgoing
 * messages are dropped silently.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace RangeRatSquare;

/// <summary>
/// The TCP link to RangeRat.exe: shots and heartbeats go out as JsonRangeData documents, and the
/// replies are read back to learn the player's club and hand.
/// </summary>
public sealed class RangeRatLink
{
    private readonly Settings _settings;
    private TcpClient? _tcp;
    private NetworkStream? _stream;
    /// <summary>
    /// Incremented before each shot, so the first shot is number 1; heartbeats repeat the latest
    /// number, which is 0 before any shot.
    /// </summary>
    private int _shotNumber;
    /// <summary>
    /// Lets only one write run at a time, because shots, status changes and the periodic heartbeat
    /// can all send concurrently.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Needs both a stream, which is set only after a successful connect, and the socket's own
    /// Connected flag.
    /// </summary>
    public bool Connected => _stream != null && (_tcp?.Connected ?? false);

    /// <summary>The club and the hand ("RH" or "LH") RangeRat reports for the player.</summary>
    public event Action<string, string>? Player;

    public RangeRatLink(Settings settings)
    {
        _settings = settings;
    }

    /// <summary>Connect, read until the connection drops, and try again every few seconds.</summary>
    public async Task RunAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                // A new client is made for each attempt, because the previous one is disposed at
                // the bottom of the loop.
                _tcp = new TcpClient { NoDelay = true };
                await _tcp.ConnectAsync(_settings.RangeRatHost, _settings.RangeRatPort, stop);
                // The stream is published only after the connect succeeds, so during an attempt
                // Connected is false and SendAsync drops messages.
                _stream = _tcp.GetStream();
                Log.Line($"Connected to RangeRat at {_settings.RangeRatHost}:{_settings.RangeRatPort}");
                // Returns normally when RangeRat closes the connection, which falls through to the
                // cleanup and the retry delay.
                await ReadAsync(_stream, stop);
            }
            catch (OperationCanceledException)
            {
                // Closed here too, as the break skips the step below.
                _tcp?.Dispose();
                _tcp = null;
                _stream = null;
                break;
            }
            catch (Exception e)
            {
                // Refused or reset connections land here and fall through to the retry.
                Log.Line($"RangeRat not reachable at {_settings.RangeRatHost}:{_settings.RangeRatPort} ({e.Message}); retrying...");
            }

            _tcp?.Dispose();
            _tcp = null;
            _stream = null;
            // If cancellation arrives during the pause, the loop ends.
            try { await Task.Delay(3000, stop); } catch { break; }
        }
    }

    /// <summary>
    /// Replies arrive as JSON objects one after another with nothing between them, so they're
    /// split by matching braces outside strings.
    /// </summary>
    private async Task ReadAsync(NetworkStream stream, CancellationToken stop)
    {
        var buffer = new byte[8192];
        var text = new StringBuilder();
        // Kept across reads, so a character whose bytes are split between two reads is decoded whole.
        var decoder = Encoding.UTF8.GetDecoder();
        // Sized for the worst case of a full buffer, so GetChars can't overrun it.
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        while (!stop.IsCancellationRequested)
        {
            int read = await stream.ReadAsync(buffer, stop);
            if (read <= 0)
            {
                Log.Line("RangeRat closed the connection");
                return;
            }
            text.Append(chars, 0, decoder.GetChars(buffer, 0, read, chars, 0));

            // The scan starts again from the beginning of the leftover text on each read, so its
            // state is reset here.
            int depth = 0;
            int start = -1;
            bool inString = false;
            bool escaped = false;
            string pending = text.ToString();
            int consumed = 0;
            for (int i = 0; i < pending.Length; i++)
            {
                char ch = pending[i];
                if (inString)
                {
                    if (escaped) escaped = false;
                    else if (ch == '\\') escaped = true;
                    else if (ch == '"') inString = false;
                }
                else if (ch == '"')
                {
                    inString = true;
                }
                else if (ch == '{')
                {
                    // Records where a top-level object starts; nested braces only change the
                    // depth.
                    if (depth++ == 0) start = i;
                }
                else if (ch == '}' && depth > 0)
                {
                    // For {"Code":200}{"Code":201,"Player":{...}}, the first object closes at
                    // depth 0 at index 11, so consumed becomes 12. The nested Player brace raises
                    // the depth to 2, so its closing brace doesn't end the reply.
                    if (--depth == 0 && start >= 0)
                    {
                        OnReply(pending.Substring(start, i - start + 1));
                        consumed = i + 1;
                    }
                }
            }
            // Drops only complete objects. An object cut off by a read stays in the text and is
            // scanned again once more bytes arrive.
            text.Remove(0, consumed);
        }
    }

    private void OnReply(string json)
    {
        try
        {
            var reply = JsonNode.Parse(json);
            // Code 200 acknowledgements are ignored. A non-numeric Code throws and is swallowed
            // below.
            if (reply is null || reply["Code"]?.GetValue<int>() != 201) return;

            var player = reply["Player"];
            // A missing club or hand falls back to DR and RH.
            string club = player?["Club"]?.GetValue<string>() ?? "DR";
            string handed = player?["Handed"]?.GetValue<string>() ?? "RH";
            Player?.Invoke(club, handed);
        }
        catch
        {
            // Not a reply this understands.
        }
    }

    public Task SendShotAsync(SquareShot shot)
    {
        // For example, 67.06 m/s works out to about 150.01 mph.
        double mph = shot.SpeedMps * 2.2369362920544;
        // The spin axis, in radians, splits total spin into back and side spin. For 2800 rpm at
        // −4.2°, that gives about 2792 back and −205 side.
        double axis = shot.SpinAxisDeg * Math.PI / 180;
        var message = new JsonObject
        {
            ["DeviceID"] = "Square",
            ["Units"] = "Yards",
            ["ShotNumber"] = ++_shotNumber,
            ["APIversion"] = "1",
            ["BallData"] = new JsonObject
            {
                ["Speed"] = Math.Round(mph, 2),
                ["SpinAxis"] = Math.Round(shot.SpinAxisDeg, 2),
                ["TotalSpin"] = Math.Round(shot.SpinRpm, 0),
                ["BackSpin"] = Math.Round(shot.SpinRpm * Math.Cos(axis), 0),
                ["SideSpin"] = Math.Round(shot.SpinRpm * Math.Sin(axis), 0),
                ["HLA"] = Math.Round(shot.DirectionDeg, 2),
                ["VLA"] = Math.Round(shot.LaunchDeg, 2)
            },
            ["ShotDataOptions"] = new JsonObject
            {
                ["ContainsBallData"] = true,
                ["ContainsClubData"] = false,
                ["LaunchMonitorIsReady"] = true,
                ["LaunchMonitorBallDetected"] = true,
                ["IsHeartBeat"] = false
            }
        };
        return SendAsync(message);
    }

    public Task SendStatusAsync(bool ready, bool detected)
    {
        // A heartbeat has no BallData and doesn't advance the shot number.
        return SendAsync(new JsonObject
        {
            ["DeviceID"] = "Square",
            ["Units"] = "Yards",
            ["ShotNumber"] = _shotNumber,
            ["APIversion"] = "1",
            ["ShotDataOptions"] = new JsonObject
            {
                ["ContainsBallData"] = false,
                ["ContainsClubData"] = false,
                ["LaunchMonitorIsReady"] = ready,
                ["LaunchMonitorBallDetected"] = detected,
                ["IsHeartBeat"] = true
            }
        });
    }

    private async Task SendAsync(JsonObject message)
    {
        // Copied to a local so that a reconnect clearing _stream can't change it partway through
        // the send.
        var stream = _stream;
        if (stream is null) return;

        await _sendGate.WaitAsync();
        try
        {
            await stream.WriteAsync(Encoding.UTF8.GetBytes(message.ToJsonString()));
        }
        catch (Exception e)
        {
            // Write failures are logged rather than thrown, so the callers' awaits complete.
            Log.Line("Couldn't send to RangeRat: " + e.Message);
        }
        finally
        {
            _sendGate.Release();
        }
    }
}
