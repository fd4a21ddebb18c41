namespace RangeRat.Ui;

/// <summary>
/// What a bridge is seeing and doing, set from any thread and shown by a StatusWindow. Only the
/// latest of each part is kept.
/// </summary>
public static class StatusBoard
{
    private static readonly object Gate = new object();
    private static (Level Level, string Headline, string Detail) _main = (Level.Waiting, "", "");
    private static string _hint = "";
    private static (Level Level, string Text) _link = (Level.Waiting, "");
    private static (string Caption, (string Label, string Value)[] Rows) _numbers = ("", new (string, string)[0]);

    /// <summary>The main state, with a line of detail under it.</summary>
    public static void SetMain(Level level, string headline, string detail)
    {
        lock (Gate) _main = (level, headline, detail);
    }

    /// <summary>A hint under the main state; "" means none.</summary>
    public static void SetHint(string text)
    {
        lock (Gate) _hint = text;
    }

    /// <summary>How the game is reached.</summary>
    public static void SetLink(Level level, string text)
    {
        lock (Gate) _link = (level, text);
    }

    /// <summary>The last shot: a caption and one row per label and value.</summary>
    public static void SetNumbers(string caption, params (string Label, string Value)[] numbers)
    {
        lock (Gate) _numbers = (caption, numbers);
    }

    internal static (Level Level, string Headline, string Detail) Main { get { lock (Gate) return _main; } }
    internal static string Hint { get { lock (Gate) return _hint; } }
    internal static (Level Level, string Text) Link { get { lock (Gate) return _link; } }
    internal static (string Caption, (string Label, string Value)[] Rows) Numbers { get { lock (Gate) return _numbers; } }
}
