namespace RangeRatSquare;

/// <summary>
/// One log for the whole program, written from many threads: time-stamped lines in a file, and
/// the bare text on the console in console mode.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();
    private static string? _path;

    public static bool ToConsole { get; set; }

    public static void To(string path)
    {
        lock (Gate) _path = path;
    }

    public static void Line(string text)
    {
        lock (Gate)
        {
            if (ToConsole) Console.WriteLine(text);
            if (_path is null) return;
            try
            {
                File.AppendAllText(_path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {text}{Environment.NewLine}");
            }
            catch
            {
                // A log that can't be written doesn't stop the bridge.
            }
        }
    }
}
