/*
 * Shows a StatusWindow, sets StatusBoard's main, link and numbers text from a worker thread, then
 * pumps messages until every expected string appears in some control. Texts collects each
 * control's Text down the whole tree.
 */
using System.Windows.Forms;
using RangeRat.Ui;
using Xunit;

namespace RangeRatSquare.Tests;

public class StatusWindowTests
{
    /// <summary>
    /// Includes the control's own Text, so the window title counts.
    /// </summary>
    private static IEnumerable<string> Texts(Control control) =>
        new[] { control.Text }.Concat(control.Controls.Cast<Control>().SelectMany(Texts));

    /// <summary>Needs a display: run under xvfb-run where there is none.</summary>
    [Fact]
    public void Window_ShowsWhatTheBoardIsSetToFromAnotherThread()
    {
        using var window = new StatusWindow("Square bridge", "settings.json", null);
        window.Show();
        // Wait makes sure the board calls have returned before polling starts.
        Task.Run(() =>
        {
            StatusBoard.SetMain(Level.Good, "Ready: swing away", "The Square is ready for a shot.");
            StatusBoard.SetLink(Level.Good, "RangeRat: connected");
            StatusBoard.SetNumbers("Last shot", ("Ball speed", "150.0 mph"), ("Launch", "12.5°"));
        }).Wait();

        string[] wanted = { "Square bridge", "Ready: swing away", "The Square is ready for a shot.", "RangeRat: connected", "Last shot", "Ball speed", "150.0 mph", "Launch", "12.5°" };
        // Up to 60 rounds of 50 ms, about three seconds, with DoEvents letting the queued updates
        // run on this thread.
        for (int i = 0; i < 60 && !wanted.All(Texts(window).Contains); i++)
        {
            Application.DoEvents();
            Thread.Sleep(50);
        }

        Assert.Subset(new HashSet<string>(Texts(window)), new HashSet<string>(wanted));
    }
}
