/*
 * A dialog that collects an album title, client and photographer details, and a proofing API key
 * when none is stored, then renders the project's spreads, uploads them to create a proofing
 * session and shows the returned link. The full constructor fills and lays out the form, progress
 * and result panels, and the Send button runs SendAsync. SendAsync validates the input, switches
 * the window's state through SetSending and, on success, fills CreatedSession and replaces the
 * form with the result panel. The _sending flag is shared with the Close button, so Close cancels
 * a running send instead of closing the window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using TalbeLor.Core.Models;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Rendering;
using TalbeLor.Services.Proofing;

namespace TalbeLor.Desktop.Views;

/// <summary>
/// Sends the album for client approval, reporting progress while the spreads
/// are rendered and uploaded.
/// </summary>
public sealed class ProofingSendWindow : Window
{
    private readonly AlbumProject _project;
    /// <summary>
    /// Stays null when only the parameterless constructor runs, and SendAsync then returns without
    /// doing anything.
    /// </summary>
    private readonly ProofingStore? _store;

    private readonly TextBox _title, _clientName, _clientEmail, _photographerName, _photographerEmail, _apiKey;
    private readonly StackPanel _form, _apiKeyPanel, _progress, _result;
    private readonly ProgressBar _bar;
    private readonly TextBlock _progressText;
    private readonly TextBox _link;
    private readonly TextBlock _error;
    private readonly Button _send, _close;
    /// <summary>
    /// A new source is made for each send, and the Close button cancels it while a send is running.
    /// </summary>
    private CancellationTokenSource? _cancel;
    /// <summary>
    /// True from SetSending(true) until the send fails, is cancelled or succeeds; the Close button
    /// reads it to choose between cancelling and closing.
    /// </summary>
    private bool _sending;

    /// <summary>
    /// Creates every control and the window chrome, so the readonly fields are assigned before the
    /// full constructor chains here and fills them in.
    /// </summary>
    public ProofingSendWindow()
    {
        _project = new AlbumProject();
        _title = Ui.Box();
        _clientName = Ui.Box();
        _clientEmail = Ui.Box(placeholder: "client@example.com");
        _photographerName = Ui.Box(placeholder: Strings.YourStudioName);
        _photographerEmail = Ui.Box(placeholder: "you@example.com");
        _apiKey = Ui.Box();

        _form = new StackPanel { Spacing = 2 };
        _apiKeyPanel = new StackPanel { IsVisible = false };
        _progress = new StackPanel { IsVisible = false, Margin = new Avalonia.Thickness(0, 10, 0, 0), Spacing = 4 };
        _bar = new ProgressBar { Height = 4, IsIndeterminate = true };
        _progressText = Ui.Muted(Strings.Preparing, 12.5);
        _result = new StackPanel { IsVisible = false, Spacing = 8 };
        _link = Ui.Box();
        _error = Ui.Error();
        _send = Ui.Button(Strings.SendForApproval, accent: true);
        _close = Ui.Button(Strings.Close);

        Ui.Dress(this, Strings.SendForClientApproval2, 500);
    }

    public ProofingSendWindow(AlbumProject project, ProofingStore store)
        : this()
    {
        // Replaces the empty project that the chained constructor assigned.
        _project = project;
        _store = store;

        // Prefill from the saved session and the remembered photographer.
        _title.Text = project.ProjectName;
        // Missing stored values become empty boxes rather than null text.
        var (photographerEmail, photographerName) = store.Photographer();
        _photographerEmail.Text = photographerEmail ?? "";
        _photographerName.Text = photographerName ?? "";
        if (project.Proofing is { } existing)
        {
            _clientEmail.Text = existing.ClientEmail;
            _clientName.Text = existing.ClientName;
        }

        // Counts spreads with the same selection used for export, without bleed; zero disables
        // Send and shows an error below.
        var spreads = ExportService.SelectSpreads(project, new ExportOptions { IncludeBleed = false }).Count;

        _form.Children.Add(Ui.Heading(Strings.SendForClientApproval2));
        _form.Children.Add(Ui.Muted(Strings.ProofingSendIntro +
            (project.Proofing is not null ? Strings.SendingAgainReplacesTheLastReview : ""), 12.5));
        _form.Children.Add(Ui.Field(Strings.AlbumTitle, _title));
        _form.Children.Add(Ui.Field(Strings.ClientName, _clientName));
        _form.Children.Add(Ui.Field(Strings.ClientEmail, _clientEmail));
        _form.Children.Add(Ui.Field(Strings.YourNamePhotographer, _photographerName));
        _form.Children.Add(Ui.Field(Strings.YourEmailPhotographerTheClientSFeedbackGoes, _photographerEmail));
        _form.Children.Add(new TextBlock
        {
            Text = Language.Count(spreads, Strings.T1SpreadWillBeSent, Strings.SpreadsWillBeSent),
            FontSize = 12.5,
            Margin = new Avalonia.Thickness(0, 10, 0, 0),
        });

        // The API key is asked for only while none is saved.
        _apiKeyPanel.Children.Add(Ui.Field(Strings.ProofingAPIKeyOneTimeThePROOFAPIKEYOfYour, _apiKey));
        _apiKeyPanel.IsVisible = string.IsNullOrWhiteSpace(store.ApiKey);

        _progress.Children.Add(_bar);
        _progress.Children.Add(_progressText);

        var open = Ui.Button(Strings.Open3, false, 32);
        var copy = Ui.Button(Strings.Copy, false, 32);
        // The link box is only filled after a successful send, so before that this opens an empty
        // string.
        open.Click += (_, _) => Ui.OpenUrl(_link.Text ?? "");
        copy.Click += async (_, _) =>
        {
            await Ui.CopyAsync(this, _link.Text ?? "");
            copy.Content = Strings.Copied;
        };
        _link.IsReadOnly = true;

        _result.Children.Add(Ui.Heading(Strings.Sent));
        _result.Children.Add(Ui.Muted(Strings.TheClientHasBeenEmailedTheLinkYouCanAlsoOpen, 12.5));
        _result.Children.Add(new DockPanel
        {
            Children =
            {
                Dock(new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Margin = new Avalonia.Thickness(6, 0, 0, 0),
                    Children = { open, copy },
                }),
                _link,
            },
        });

        _send.Click += async (_, _) =>
        {
            await SendAsync();
        };
        // SetSending re-enables Send after a failed attempt, but with zero spreads no send can
        // start, so this stays disabled.
        _send.IsEnabled = spreads > 0;
        _close.Click += (_, _) =>
        {
            // During a send the window stays open and cancelling makes SendAsync's cancellation
            // handler restore the form.
            if (_sending) { _cancel?.Cancel(); return; }
            Close();
        };

        if (spreads == 0) ShowError(Strings.TheAlbumHasNoSpreadsToSend);

        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(22, 16, 22, 18),
            Spacing = 4,
            Children =
            {
                _form,
                _apiKeyPanel,
                _progress,
                _result,
                _error,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    Spacing = 8,
                    Margin = new Avalonia.Thickness(0, 14, 0, 0),
                    Children = { _close, _send },
                },
            },
        };

        Opened += (_, _) => _clientEmail.Focus();
    }

    /// <summary>The session the photographer now owns, once the send succeeds.</summary>
    public ProofingSession? CreatedSession { get; private set; }

    /// <summary>
    /// Docks the button row to the right so the link box, added last, takes the remaining width of
    /// the DockPanel.
    /// </summary>
    private static Control Dock(Control control)
    {
        DockPanel.SetDock(control, Avalonia.Controls.Dock.Right);
        return control;
    }

    /// <summary>
    /// Checks run in order and the first failure shows its message and stops, so nothing is
    /// rendered or uploaded until every field passes.
    /// </summary>
    private async Task SendAsync()
    {
        if (_store is null) return;

        string title = _title.Text?.Trim() ?? "";
        string clientEmail = _clientEmail.Text?.Trim() ?? "";
        string clientName = _clientName.Text?.Trim() ?? "";
        string photographerEmail = _photographerEmail.Text?.Trim() ?? "";
        string photographerName = _photographerName.Text?.Trim() ?? "";

        if (title.Length == 0) { ShowError(Strings.EnterTheAlbumTitle); return; }
        if (!LooksLikeEmail(clientEmail)) { ShowError(Strings.EnterAValidClientEmail); return; }
        if (!LooksLikeEmail(photographerEmail))
        { ShowError(Strings.EnterYourPhotographerEmailThatSWhereFeedback); return; }

        // A typed key is saved before the upload, so it persists even if the send then fails.
        if (_apiKeyPanel.IsVisible)
        {
            string key = _apiKey.Text?.Trim() ?? "";
            if (key.Length == 0) { ShowError(Strings.EnterTheProofingAPIKey); return; }
            _store.SaveApiKey(key);
        }
        var credential = _store.ApiKey;
        // Reads the key back from the store, so a key saved earlier and one typed just now are
        // handled the same way.
        if (credential is null) { ShowError(Strings.TheProofingAPIKeyIsNotConfigured); return; }

        _error.IsVisible = false;
        SetSending(true);
        _cancel = new CancellationTokenSource();
        // Created on the UI thread, so the callback runs there and may touch controls; Maximum is
        // at least 1 so a total of 0 still gives a valid range, and Done 3 of Total 12 fills a
        // quarter of the bar.
        var progress = new Progress<(int Done, int Total)>(p =>
        {
            _bar.IsIndeterminate = false;
            _bar.Maximum = Math.Max(1, p.Total);
            _bar.Value = p.Done;
            _progressText.Text = string.Format(Strings.PreparingSpreads, p.Done, p.Total);
        });

        try
        {
            // Rendering is the slow part, so it runs off the UI thread and
            // reports as it goes rather than one blocked spinner.
            var rendered = await Task.Run(
                () => new ProofExporter()
                        .RenderSpreads(_project, null, 1500, 220_000, progress, SettingsStore.Current.ProofFileNameOpacity),
                _cancel.Token);

            // The upload reports no progress, so the bar goes back to indeterminate.
            _bar.IsIndeterminate = true;
            _progressText.Text = Strings.UploadingToTheServer;

            var spreads = rendered
                .Select(i => new ProofingApiClient.SpreadImage(i.Order, i.Jpeg, i.Photos))
                .ToList();

            var result = await new ProofingApiClient()
                .CreateSessionAsync(credential,
                    title, photographerEmail, photographerName,
                    clientEmail, clientName, spreads, _cancel.Token);

            // Re-enables the form so the user can correct the input and send again.
            if (!result.Success || result.Data is null)
            {
                // A rejected key brings the key field back so it can be corrected.
                SetSending(false);
                if (result.Unauthorized)
                {
                    _apiKeyPanel.IsVisible = true;
                    // Refills the box with the stored key, the one that was just rejected, so it
                    // can be edited rather than retyped.
                    _apiKey.Text = _store.ApiKey ?? "";
                    _apiKey.Focus();
                }
                ShowError(result.Error ?? Strings.SendFailed);
                return;
            }

            // The photographer is remembered only after a successful send.
            _store.RememberPhotographer(photographerEmail, photographerName);

            var response = result.Data;
            // Stays null unless this point is reached, so a caller can tell whether a session was
            // created.
            CreatedSession = new ProofingSession
            {
                SessionId = response.SessionId,
                Token = response.Token,
                ProofUrl = response.ProofUrl ?? "",
                AlbumTitle = title,
                ClientName = clientName,
                ClientEmail = clientEmail,
                PhotographerName = photographerName,
                PhotographerEmail = photographerEmail,
                Spreads = response.Spreads,
                Revision = 1,
                Status = "sent",
                CreatedUtc = DateTime.UtcNow,
                LastSyncedUtc = DateTime.UtcNow,
                // What each spread looked like when the client received it, and
                // the file each one was rendered from.
                SpreadFingerprints = ProofFingerprint.ForProject(_project),
                SpreadRefs = ProofReferences.From(rendered),
            };

            // Clears the flag directly instead of calling SetSending(false), so the form stays
            // hidden and disabled and Close now closes the window.
            _sending = false;
            _form.IsVisible = _apiKeyPanel.IsVisible = _progress.IsVisible = false;
            _result.IsVisible = true;
            _send.IsVisible = false;
            _close.Content = Strings.Done;
            _link.Text = CreatedSession.ProofUrl;
        }
        catch (OperationCanceledException)
        {
            // Brings the form back so the user can try again.
            SetSending(false);
            _progressText.Text = Strings.Cancelled;
        }
        catch (Exception ex)
        {
            // Any other failure is logged and its message shown, and the form is unlocked for
            // another attempt.
            Log.Error("proof send failed", ex);
            SetSending(false);
            ShowError(ex.Message);
        }
    }

    /// <summary>
    /// Locks the form and key panel and shows the progress panel while sending, and resets the bar
    /// to indeterminate with the preparing text for each new attempt.
    /// </summary>
    private void SetSending(bool sending)
    {
        _sending = sending;
        _form.IsEnabled = _apiKeyPanel.IsEnabled = !sending;
        _send.IsEnabled = !sending;
        _send.Content = sending ? Strings.Sending : Strings.SendForApproval;
        _progress.IsVisible = sending;
        if (sending) { _bar.IsIndeterminate = true; _progressText.Text = Strings.Preparing; }
    }

    private void ShowError(string message)
    {
        _error.Text = message;
        _error.IsVisible = true;
    }

    private static bool LooksLikeEmail(string value)
        => value.Length >= 5 && value.Contains('@') && value.Contains('.') && !value.Contains(' ');
}
