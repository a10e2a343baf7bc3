/*
 * Builds a modal prompt that shows either a masked box or a plain text box, depending on whether
 * the answer is secret, plus a "remember" checkbox when a label is given. ForRdp and Ask only pick
 * the wording. Ask also shows the dialog and turns its outcome into a PromptReply, or null when
 * the window closes without OK. Ok_Click, which Enter in a box also triggers, copies the visible
 * box and the checkbox into Value and Remember before it sets DialogResult, so those properties
 * mean something only after OK.
 */
using System.Windows;
using System.Windows.Input;
using Torvono.Models;
using Torvono.Services;
using Torvono.Services.Askpass;

namespace Torvono;

/// <summary>
///     Modal dialog used by the OpenSSH askpass helper to ask for a password, a key passphrase or a
///     keyboard-interactive response.
/// </summary>
public partial class PasswordPromptWindow
{
    /// <summary>
    /// Picks which box Ok_Click reads; it is set once, to match the box the constructor makes
    /// visible.
    /// </summary>
    private readonly bool _secret;

    public PasswordPromptWindow(string heading, string detail, string hint, bool secret,
        string? rememberLabel = null, string okText = "Connect", string placeholder = "Password")
    {
        InitializeComponent();
        _secret = secret;
        Heading.Text = heading;
        Detail.Text = detail;
        Hint.Text = hint;
        OkButton.Content = okText;
        SecretBox.PlaceholderText = placeholder;
        PlainBox.PlaceholderText = placeholder;
        SecretBox.Visibility = secret ? Visibility.Visible : Visibility.Collapsed;
        PlainBox.Visibility = secret ? Visibility.Collapsed : Visibility.Visible;

        // Without a label the constructor leaves the checkbox's visibility as it is.
        if (rememberLabel != null)
        {
            RememberBox.Content = rememberLabel;
            RememberBox.Visibility = Visibility.Visible;
        }

        // Focus is moved once the window has loaded, so typing goes straight into whichever box is
        // visible.
        Loaded += (_, _) =>
        {
            if (secret) SecretBox.Focus();
            else PlainBox.Focus();
        };
    }

    public string? Value { get; private set; }
    public bool Remember { get; private set; }

    public static PasswordPromptWindow ForRdp(Host host) =>
        new("Password for " + host.DisplayName, "Enter the Windows password for " + host.Username + ".",
            "Leave it empty to sign in on the remote screen instead.", true,
            "Save in Windows Credential Manager");

    /// <summary>
    ///     Asks for the secret behind an ssh prompt. <c>null</c> means the prompt was cancelled.
    /// </summary>
    public static PromptReply? Ask(Window? owner, PromptRequest request)
    {
        // Only password and passphrase prompts get a remember label. Any other kind, such as a
        // keyboard-interactive question, gets a generic heading and a null label, so the checkbox
        // is not shown.
        var (heading, remember) = request.Kind switch
        {
            CredentialKind.Password => ("Password required", "Remember in Windows Credential Manager (password)"),
            CredentialKind.Passphrase => ("Key passphrase required", "Remember in Windows Credential Manager (key passphrase)"),
            _ => ("Authentication required", (string?)null),
        };
        
        // The detail line puts the host name above the trimmed ssh prompt text.
        var dialog = new PasswordPromptWindow(heading, request.HostName + "\n" + request.Prompt.Trim(), "",
            request.Secret, remember, "OK", request.Secret ? "Secret" : "Answer");
        
        if (owner is not null) dialog.Owner = owner;
        
        // ShowDialog returns false or null when the window is closed without OK, for example
        // through Cancel, and that becomes the null "cancelled" reply.
        if (dialog.ShowDialog() != true) return null;
        
        // An OK with an empty box gives an empty string, which differs from the null of a cancel.
        return new PromptReply(dialog.Value ?? "", dialog.Remember);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Value = _secret ? SecretBox.Password : PlainBox.Text;
        // A checked but hidden checkbox does not count.
        Remember = RememberBox.Visibility == Visibility.Visible && RememberBox.IsChecked == true;
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void Box_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) Ok_Click(sender, e);
    }
}
