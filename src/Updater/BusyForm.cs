/*
 * Shows a fixed-size, top-most wait dialog with a message label and a marquee progress bar, and no
 * close button, so the user cannot dismiss it. SetText can be called from any thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AutoBak2.Updater;

public sealed class BusyForm : Form
{
    private readonly Label _lbl;
    public BusyForm(string text)
    {
        Text = "Please wait";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ControlBox = false;
        ShowInTaskbar = false;
        TopMost = true;
        ClientSize = new Size(420, 110);

        _lbl = new Label { Left = 12, Top = 12, Width = ClientSize.Width - 24, Height = 40, Text = text ?? "Loading…" };
        var pb = new ProgressBar { Left = 12, Top = 62, Width = ClientSize.Width - 24, Height = 18, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30 };
        Controls.Add(_lbl);
        Controls.Add(pb);
    }
    /// <summary>
    /// When called off the UI thread, it reposts itself with BeginInvoke and returns at once; a
    /// null text becomes empty here.
    /// </summary>
    public void SetText(string text) { if (InvokeRequired) { BeginInvoke(new Action(() => SetText(text))); return; } _lbl.Text = text ?? ""; }
}
