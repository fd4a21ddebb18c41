// Stand-in for Application.SetHighDpiMode and HighDpiMode, which newer WinForms has and net48
// and Mono don't. Mono scales nothing, so the call changes nothing and says so.

namespace System.Windows.Forms
{
    public enum HighDpiMode { SystemAware }
}

namespace RangeRatSquare
{
    internal static class HighDpiModeStandIn
    {
        extension(System.Windows.Forms.Application)
        {
            /// <summary>Returns false: the mode wasn't set.</summary>
            public static bool SetHighDpiMode(System.Windows.Forms.HighDpiMode mode) => false;
        }
    }
}
