/*
 * Shows the StatusBoard in a form. A timer copies the board's latest snapshot into the labels
 * every 250 ms, and the label-and-value rows are rebuilt only when a new rows array has been set.
 * The Settings and Help links open their files with the system's opener.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace RangeRat.Ui;

/// <summary>
/// The bridge's one window: the StatusBoard, read four times a second, and links to the settings
/// file and the help.
/// </summary>
public sealed class StatusWindow : Form
{
    private readonly Label _headline = new Label { AutoSize = true, Font = new Font(SystemFonts.DefaultFont.FontFamily, 14, FontStyle.Bold) };
    private readonly Label _detail = new Label { AutoSize = true };
    private readonly Label _hint = new Label { AutoSize = true, ForeColor = Color.DimGray };
    private readonly Label _link = new Label { AutoSize = true, Margin = new Padding(3, 12, 3, 12) };
    private readonly Label _caption = new Label { AutoSize = true, Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold) };
    private readonly TableLayoutPanel _rows = new TableLayoutPanel { AutoSize = true, ColumnCount = 2 };
    /// <summary>
    /// A WinForms timer, so Tick runs on the UI thread and ShowBoard can set the labels directly,
    /// even though the board is written from other threads.
    /// </summary>
    private readonly Timer _timer = new Timer { Interval = 250 };
    /// <summary>
    /// The rows array last drawn. It starts null, and the board starts with an empty array, so the
    /// first ShowBoard always builds the table.
    /// </summary>
    private (string Label, string Value)[]? _shownRows;

    public StatusWindow(string title, string settingsPath, string? readmePath)
    {
        Text = title;
        ClientSize = new Size(520, 360);
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(12), AutoScroll = true };
        var links = new FlowLayoutPanel { AutoSize = true };
        links.Controls.Add(OpenLink("Settings", settingsPath));
        if (readmePath != null) links.Controls.Add(OpenLink("Help", readmePath));
        panel.Controls.AddRange(new Control[] { _headline, _detail, _hint, _link, _caption, _rows, links });
        Controls.Add(panel);

        _timer.Tick += (_, _) => ShowBoard();
        // Filled once before the timer starts, so the window isn't blank for its first 250 ms.
        ShowBoard();
        _timer.Start();
    }

    private void ShowBoard()
    {
        var main = StatusBoard.Main;
        _headline.Text = main.Headline;
        _headline.ForeColor = Colour(main.Level);
        _detail.Text = main.Detail;
        string hint = StatusBoard.Hint;
        _hint.Text = hint;
        _hint.Visible = hint.Length > 0;
        var link = StatusBoard.Link;
        _link.Text = link.Text;
        _link.ForeColor = Colour(link.Level);

        var numbers = StatusBoard.Numbers;
        _caption.Text = numbers.Caption;
        // Rows are rebuilt only when a new set of numbers arrives.
        if (numbers.Rows == _shownRows) return;
        // The check above compares array references, not contents. Each SetNumbers call given
        // separate values gets a fresh params array and rebuilds, even if the values repeat; a
        // caller passing the same array again changes nothing shown.
        _shownRows = numbers.Rows;
        // Layout is held while the labels are swapped, so the table is laid out once rather than
        // after each of the adds.
        _rows.SuspendLayout();
        _rows.Controls.Clear();
        // Each pair fills one row of the two columns, plain label then bold value: ("Speed", "50")
        // gives "Speed | 50".
        foreach (var (label, value) in numbers.Rows)
        {
            _rows.Controls.Add(new Label { AutoSize = true, Text = label });
            _rows.Controls.Add(new Label { AutoSize = true, Text = value, Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold) });
        }
        _rows.ResumeLayout();
    }

    /// <summary>
    /// Waiting, and any level not listed, is grey.
    /// </summary>
    private static Color Colour(Level level) => level switch
    {
        Level.Working => Color.DarkOrange,
        Level.Good => Color.ForestGreen,
        Level.Problem => Color.Firebrick,
        _ => Color.Gray
    };

    /// <summary>A link that opens the file with the system's opener; a failure is shown, not thrown.</summary>
    private static LinkLabel OpenLink(string text, string path)
    {
        var link = new LinkLabel { AutoSize = true, Text = text };
        link.LinkClicked += (_, _) =>
        {
            try
            {
                // UseShellExecute lets a path that isn't a program, such as the settings JSON or
                // the help, open in whatever the system associates with it.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                MessageBox.Show($"Couldn't open {path}: {e.Message}", text);
            }
        };
        return link;
    }

    protected override void Dispose(bool disposing)
    {
        // The timer goes with the form, so no Tick runs against disposed labels.
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }
}
