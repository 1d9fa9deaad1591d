using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalbeLor.Desktop.Texts;
using TalbeLor.Services.Licensing;

namespace TalbeLor.Desktop.Views;

/// <summary>
/// Blocks the app until the device holds a valid license. Two paths:
/// the holder's license-server account (email + one-time code,
/// the default), or a license key.
/// Either way it talks only to the backends the gate already wraps:
/// <see cref="LicenseGate.RequestCodeAsync"/> / <see cref="LicenseGate.SignInAsync"/>
/// / <see cref="LicenseGate.ActivateAsync"/>.
///
/// The window closes with the resulting <see cref="StoredLicense"/>;
/// closing it undecided (Exit) closes with null.
/// </summary>
public partial class ActivationWindow : Window
{
    private readonly LicenseGate _gate;

    /// <summary>Which card is showing — flipped by the "I have a license key" link.</summary>
    private bool _keyMode;

    /// <summary>
    /// Set once activation succeeds but a notice needs acknowledging first —
    /// the button turns into "Continue" and closing resolves then.
    /// </summary>
    private StoredLicense? _done;
    // The e-mail and key the user typed, kept for "Send a new code".
    private string _email = "";
    private string _key = "";

    // XAML loader / preview only — the real window is the gated one.
    public ActivationWindow () => InitializeComponent();

    public ActivationWindow ( LicenseGate gate, string message ) : this()
    {
        _gate = gate;
        // Shown up front so the holder knows which device is being activated.
        DeviceText.Text = string.Format(Strings.Device, DeviceIdentity.DeviceName);
        if (!string.IsNullOrWhiteSpace(message)) ShowInfo(message);
        // Dropping back from the code card to the e-mail step leaves a
        // stale status line ("We emailed a code to…") hanging around —
        // clear it the moment the holder edits the code again.
        CodeBox.TextChanged += (_, _) => StatusText.IsVisible = false;
        // The first typeable thing should already be focused.
        Opened += (_, _) => EmailBox.Focus();
        ShowStep();
    }

    /// <summary>Card 1 — type the e-mail, get a code. No password.</summary>
    private async void SendCode_Click ( object? sender, RoutedEventArgs e )
    {
        var email = EmailBox.Text?.Trim() ?? "";
        if (!LicenseGate.LooksLikeEmail(email))
        {
            SetStatus(Strings.EnterAValidEmail, isError: true);
            return;
        }

        SetBusy(true);
        SetStatus(Strings.SendingTheCode, isError: false);

        var (sent, error) = await _gate.RequestCodeAsync(email);

        SetBusy(false);
        if (!sent)
        {
            SetStatus(error ?? Strings.CouldnTSendTheCode, isError: true);
            return;
        }

        // Stored only after a successful send, so Resend targets an address that actually got a
        // code.
        _email = email;
        ShowCodeStep(string.Format(Strings.WeEmailedACodeTo, email));
    }

    /// <summary>
    /// Card 2 — activate with a license key; the server may ask for an
    /// e-mailed code next.
    /// </summary>
    private async void Activate_Click ( object? sender, RoutedEventArgs e )
    {
        // Key is trimmed and upper-cased, so " abc-def " is sent as "ABC-DEF".
        var key = KeyBox.Text?.Trim().ToUpperInvariant() ?? "";
        if (key.Length == 0)
        {
            SetStatus(Strings.EnterYourLicenseKey, isError: true);
            return;
        }
        // Kept before the call so Confirm and Resend reuse this exact normalized key.
        _key = key;
        SetBusy(true);
        SetStatus(Strings.Activating, isError: false);
        // Finish ends the busy state on every outcome.
        Finish(await _gate.ActivateAsync(key));
    }

    /// <summary>
    /// Card 3 — verifies the six-digit code. The same card serves both the
    /// e-mail sign-in and the license-key activation.
    /// </summary>
    private async void Confirm_Click ( object? sender, RoutedEventArgs e )
    {
        // Resolved: let this click close the window.
        if (_done is not null) { Close(_done); return; }

        // Digits only, so a pasted "123 456" (seven characters, which CodeBox's MaxLength allows)
        // still reads as "123456".
        var code = new string(CodeBox.Text?.Where(char.IsDigit).ToArray() ?? []);
        if (code.Length != 6)
        {
            SetStatus(Strings.EnterTheSixDigitCode, isError: true);
            return;
        }

        SetBusy(true);
        // _keyMode decides which backend receives the code.
        SetStatus(_keyMode ? Strings.Activating : Strings.SigningIn, isError: false);
        Finish(_keyMode
            ? await _gate.ActivateAsync(_key, code)
            : await _gate.SignInAsync(_email, code));
    }

    private void Finish ( ActivationResult result )
    {
        SetBusy(false);

        // Success with a null License falls through to the error message below.
        if (result.Success && result.License is not null)
        {
            // A notice to acknowledge first — Continue then closes.
            if (result.Notice is null) { Close(result.License); return; }
            // From here Confirm closes with this license, and so does Exit.
            _done = result.License;
            ShowInfo(result.Notice);
            StatusText.IsVisible = false;
            ConfirmButton.Content = Strings.Continue;
            // This runs after SetBusy(false) on purpose: SetBusy would otherwise re-enable
            // CodeBox. Once resolved, the only actions left are Continue and Exit.
            ResendButton.IsVisible =
                BackButton.IsVisible = CodeBox.IsEnabled = false;
            return;
        }

        // A code is required first — switch to the code card.
        if (result.CodeRequired && !CodePanel.IsVisible)
        {
            ShowCodeStep(string.Format(Strings.KeyCodeSentTo,
                result.EmailHint ?? ""));
            return;
        }

        // This also covers a wrong code on the code card, since CodeRequired only switches cards
        // when CodePanel is hidden.
        SetStatus(result.Error ?? (_keyMode
            ? Strings.ActivationFailed : Strings.SignInFailed), isError: true);
    }

    /// <summary>A code that never arrived — send another.</summary>
    private async void Resend_Click ( object? sender, RoutedEventArgs e )
    {
        // Clear the box before SetStatus: the TextChanged handler hides StatusText and would
        // swallow the new status line.
        CodeBox.Text = "";
        SetBusy(true);
        SetStatus(Strings.SendingTheCode, isError: false);

        if (_keyMode)
        {
            // Activating again without a code asks for a fresh one.
            var r = await _gate.ActivateAsync(_key);
            SetBusy(false);
            // Here CodeRequired means a fresh code went out, so it counts as success. It is an
            // error only when no code was asked for.
            SetStatus(r.CodeRequired
                ? string.Format(Strings.KeyCodeSentTo, r.EmailHint ?? "")
                : r.Error ?? Strings.CouldnTSendTheCode,
                isError: !r.CodeRequired);
            return;
        }

        var (sent, error) = await _gate.RequestCodeAsync(_email);
        SetBusy(false);
        SetStatus(sent
            ? string.Format(Strings.WeEmailedACodeTo, _email)
            : error ?? Strings.CouldnTSendTheCode, isError: !sent);
    }

    /// <summary>"Use another e-mail."</summary>
    private void Back_Click ( object? sender, RoutedEventArgs e )
    {
        // ShowStep never touches CodePanel, so callers must hide it first.
        CodePanel.IsVisible = false;
        ShowStep();
    }

    private void ModeToggle_Click ( object? sender, RoutedEventArgs e )
    {
        _keyMode = !_keyMode;
        // _email and _key survive the toggle, so switching back doesn't lose them.
        CodePanel.IsVisible = false;
        ShowStep();
    }

    /// <summary>Show the current card's first step, clear for a fresh start.</summary>
    private void ShowStep ()
    {
        StatusText.IsVisible = false;
        EmailPanel.IsVisible = !_keyMode;
        KeyPanel.IsVisible = _keyMode;
        Subheading.IsVisible = !_keyMode;
        ModeToggle.Content = _keyMode ? Strings.SignInWithEmailInstead : Strings.IHaveALicenseKey;
        ModeToggle.IsVisible = OrDivider.IsVisible = true;
        // Only the showing card's button is default, so Enter presses that one.
        SendCodeButton.IsDefault = !_keyMode;
        ActivateButton.IsDefault = _keyMode;
        ConfirmButton.IsDefault = false;
        (_keyMode ? (Control)KeyBox : EmailBox).Focus();
    }

    internal void ShowCodeStep(string sentTo)
    {
        StatusText.IsVisible = false;
        // Hiding the toggle keeps the mode fixed while a code is pending.
        EmailPanel.IsVisible = KeyPanel.IsVisible = ModeToggle.IsVisible = OrDivider.IsVisible = false;
        CodePanel.IsVisible = true;
        CodeSentText.Text = sentTo;
        CodeBox.Text = "";
        // In key mode the way back is another key.
        ConfirmButton.Content = _keyMode ? Strings.Activate : Strings.SignIn;
        BackButton.Content = _keyMode ? Strings.UseAnotherKey : Strings.UseAnotherEmail;
        SendCodeButton.IsDefault = ActivateButton.IsDefault = false;
        ConfirmButton.IsDefault = true;
        CodeBox.Focus();
    }

    /// <summary>
    /// Exit is the cancel button, so Esc does the same. This is null unless a license is waiting on
    /// its notice.
    /// </summary>
    private void Exit_Click ( object? sender, RoutedEventArgs e ) => Close(_done);

    private void ShowInfo ( string message )
    {
        InfoText.Text = message;
        InfoBorder.IsVisible = true;
    }

    /// <summary>Greys every control out while an exchange is in flight.</summary>
    private void SetBusy ( bool busy )
    {
        // ExitButton is included, so the window can't be left mid-exchange.
        foreach (var c in new Control[]
            { SendCodeButton, EmailBox, ActivateButton, KeyBox,
              ConfirmButton, CodeBox, ResendButton, BackButton, ModeToggle, ExitButton })
            c.IsEnabled = !busy;
    }

    private void SetStatus ( string text, bool isError )
    {
        StatusText.Text = text;
        StatusText.Foreground = new Avalonia.Media.SolidColorBrush(
            isError ? Avalonia.Media.Color.FromRgb(229, 140, 120)
                    : Avalonia.Media.Color.FromRgb(156, 168, 182));
        StatusText.IsVisible = true;
    }
}
