/*
 * Shows modal message boxes with only an OK button, pairing an information, error or warning icon
 * with each helper.
 */
using System.Windows.Forms;

namespace AutoBak2.Utils;

public class MessageHandler
{
    /// <summary>
    /// MessageBox.Show takes the text before the caption, so message and title are passed swapped
    /// relative to this signature.
    /// </summary>
    public static void DisplayInfoBox(string title, string message, IWin32Window? owner = null) =>
        MessageBox.Show(owner, message, title, MessageBoxButtons.OK, MessageBoxIcon.Information);

    public static void DisplayErrorBox(string title, string message, IWin32Window? owner = null) =>
        MessageBox.Show(owner, message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);

    public static void DisplayWarningBox(string title, string message, IWin32Window? owner = null) =>
        MessageBox.Show(owner, message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
}
