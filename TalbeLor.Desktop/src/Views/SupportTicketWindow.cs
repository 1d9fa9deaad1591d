/*
 * Builds the "Report a problem" window, whose Send handler gathers the typed fields, the app
 * version, the OS info and any current licence key into a SupportTicket. It checks the ticket
 * locally, then submits it through SupportApiClient. The window closes with true on success and
 * false on cancel; on failure it re-enables Send and shows the returned error. The parameterless
 * constructor only sets up the window, and the two-argument one chains to it before building the
 * form.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TalbeLor.Services;
using TalbeLor.Services.Licensing;
using TalbeLor.Services.Support;
using TalbeLor.Desktop.Texts;

namespace TalbeLor.Desktop.Views;

/// <summary>The in-app "Report a problem" form. It fills in a <see cref="SupportTicket"/>
/// (your details + the app/OS/licence context) and hands it to <see cref="SupportApiClient"/>.</summary>
public sealed class SupportTicketWindow : Window
{
    public SupportTicketWindow()
    {
        Ui.Dress(this, Strings.LAYONReportAProblem, width: 520);
    }

    /// <summary>
    /// Chaining to this() first means the window is set up before the form content is built and
    /// assigned.
    /// </summary>
    public SupportTicketWindow(string name, string email) : this()
    {
        // --- the form ------------------------------------------------------

        var nameBox = Ui.Box(name);
        var emailBox = Ui.Box(email);
        var subjectBox = Ui.Box();
        var messageBox = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 150, Padding = new Thickness(8, 6) };

        var status = Ui.Error();
        var send = Ui.Button(Strings.Send, accent: true);
        // In Avalonia, IsDefault lets Enter trigger Send, and IsCancel lets Escape trigger Cancel.
        send.IsDefault = true;
        var cancel = Ui.Button(Strings.Cancel);
        cancel.IsCancel = true;

        // --- behaviour -----------------------------------------------------

        cancel.Click += (_, _) => Close(false);

        send.Click += async (_, _) =>
        {
            // LicenseKey stays null when there is no current licence or its key is blank, so a
            // whitespace-only key is never sent.
            var ticket = new SupportTicket
            {
                Name = nameBox.Text?.Trim() ?? "",
                Email = emailBox.Text?.Trim() ?? "",
                Subject = subjectBox.Text?.Trim() ?? "",
                Message = messageBox.Text?.Trim() ?? "",
                AppVersion = ServiceHost.AppVersion,
                OsInfo = ServiceHost.OsInfo,
                LicenseKey = string.IsNullOrWhiteSpace(LicenseState.Current?.Key) ? null : LicenseState.Current!.Key
            };

            // Empty fields are checked before the email format, so a name of "  " trims to "" and
            // gets the fill-in message without the email ever being examined.
            var problem =
                ticket.Name.Length == 0 || ticket.Email.Length == 0 || ticket.Subject.Length == 0 || ticket.Message.Length == 0
                    ? Strings.PleaseFillInYourNameEmailSubjectAndMessage
                    : !LicenseGate.LooksLikeEmail(ticket.Email)
                        ? Strings.PleaseEnterAValidEmailAddressSoWeCanReply
                        : null;
            if (problem is not null) { status.Text = problem; status.IsVisible = true; return; }

            // Disabling Send while the request is pending stops a second click from submitting the
            // same ticket twice.
            send.IsEnabled = false; send.Content = Strings.Sending; status.IsVisible = false;

            // The outcome comes back as a (sent, error) pair, and the error text is shown only
            // when sent is false.
            var (sent, error) = await new SupportApiClient().SubmitAsync(ticket);
            if (sent) { Close(true); return; }

            // Restoring the button's state and label lets the user edit the form and retry.
            send.IsEnabled = true; send.Content = Strings.Send;
            status.Text = error;
            status.IsVisible = true;
        };

        // --- layout --------------------------------------------------------

        var panel = new StackPanel { Margin = new Thickness(22, 18, 22, 18), Spacing = 4 };
        panel.Children.Add(Ui.Heading(Strings.ReportAProblem2));
        panel.Children.Add(Ui.Muted(Strings.TellUsWhatWentWrongAndWeLlReplyByEmail, 12.5));
        panel.Children.Add(Ui.Field(Strings.YourName, nameBox));
        panel.Children.Add(Ui.Field(Strings.Email, emailBox));
        panel.Children.Add(Ui.Field(Strings.Subject, subjectBox));
        panel.Children.Add(Ui.Field(Strings.Message, messageBox));
        panel.Children.Add(Ui.Muted(Strings.YourAppVersionOperatingSystemAndLicenseKey, 11.5));
        panel.Children.Add(status);

        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0),
            Children = { cancel, send }
        });

        Content = panel;
        // Focus starts on the name box when no name was passed in, otherwise on the subject.
        Opened += (_, _) => (string.IsNullOrWhiteSpace(name) ? nameBox : subjectBox).Focus();
    }
}
