/*
 * A fixed-size dialog with a key box, a message line and Activate and Cancel buttons. Activate
 * sends the entered key to LiSeGate and shows the message it returns. Only a successful answer
 * stores the trimmed key and closes the dialog with OK, and Prompt turns that into its return
 * value.
 */
using AutoBak2.LiSeClient;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AutoBak2.Forms
{
    /// <summary>
    /// Asks for a licence key and checks it with the licence server. Hands back the accepted key,
    /// or "" when the user cancels or closes the form.
    /// </summary>
    public sealed class ActivationForm : Form
    {
        private readonly LiSeGateOptions _options;
        private readonly TextBox _keyBox;
        private readonly Label _message;
        private readonly Button _activate;
        /// <summary>
        /// Stays empty unless activation succeeds, so cancelling or closing the window yields an
        /// empty string.
        /// </summary>
        private string _acceptedKey = "";

        public ActivationForm(LiSeGateOptions options, string? appName)
        {
            _options = options;
            Text = $"Activate {appName}";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(420, 130);

            var prompt = new Label { Left = 12, Top = 12, Width = 396, Text = "License key:" };
            _keyBox = new TextBox { Left = 12, Top = 34, Width = 396 };
            _message = new Label { Left = 12, Top = 62, Width = 396, Height = 20 };
            _activate = new Button { Left = 222, Top = 92, Width = 90, Text = "Activate" };
            var cancel = new Button { Left = 318, Top = 92, Width = 90, Text = "Cancel", DialogResult = DialogResult.Cancel };
            _activate.Click += OnActivate;
            AcceptButton = _activate;
            CancelButton = cancel;
            Controls.AddRange(new Control[] { prompt, _keyBox, _message, _activate, cancel });
        }

        /// <summary>
        /// async void because it is an event handler; exceptions are caught here because none could
        /// reach a caller.
        /// </summary>
        private async void OnActivate(object? sender, EventArgs e)
        {
            // Disabled while the request runs, so Enter or a second click can't start another one.
            _activate.Enabled = false;
            try
            {
                var result = await LiSeGate.TryActivateOrValidateAsync(_options, _keyBox.Text);
                _message.Text = result.Message;
                if (result.Success)
                {
                    _acceptedKey = _keyBox.Text.Trim();
                    // Setting DialogResult closes the modal dialog and makes ShowDialog return OK.
                    DialogResult = DialogResult.OK;
                }
            }
            catch (Exception ex)
            {
                // A failed request leaves the dialog open for another try; the tests show that an
                // unreachable server throws rather than returning a failed result.
                _message.Text = "The license server could not be reached: " + ex.Message;
            }
            finally
            {
                _activate.Enabled = true;
            }
        }

        /// <summary>
        /// Shows the form modally and returns the accepted key, or "" when it was cancelled.
        /// </summary>
        public static string Prompt(LiSeGateOptions options, string? appName)
        {
            using var form = new ActivationForm(options, appName);
            // The key is read before the using declaration disposes the form.
            return form.ShowDialog() == DialogResult.OK ? form._acceptedKey : "";
        }
    }
}
