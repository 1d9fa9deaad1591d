using TalbeLor.Core.Models;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Editor;
using TalbeLor.Services.Licensing;
using TalbeLor.Services.Offers;
using TalbeLor.Storage;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SkiaSharp;

namespace TalbeLor.Desktop.Views;

public partial class MainWindow
{
    /// <summary>
    /// Asks the offer service for the current offer, drops one already past its end, and
    /// reschedules itself, so the banner follows the service without a restart.
    /// </summary>
    private async Task CheckOfferAsync()
    {
        var answer = await _offers.CheckAsync();
        var offer = answer?.Current;
        // An offer the service still reports after its end time is treated as no offer, so the
        // banner never shows a countdown at or below zero.
        if (offer is not null && offer.IsOver(DateTimeOffset.UtcNow))
        {
            offer = null;
        }
        // A NEW offer (or a changed one) gets dismissed-state reset, so a
        // running promotion can be RE-PRESENTED after the seller dismissed it
        // once - otherwise a dismissed offer could never come back.
        if (offer?.Name != _offer?.Name || offer?.EndsAt != _offer?.EndsAt)
        {
            _offerDismissed = false;
        }
        // Assigned after the comparison above, which needs the previous offer to tell whether this
        // one is new.
        _offer = offer;
        Log.Note("offer check: " + (offer is null ? "none" : $"{offer.Name} until {offer.EndsAt:u}")
            + (answer?.StartsAt is { } at ? $", next at {at:u}" : ""));
        PaintOffer();
        ScheduleOfferRecheck(answer);
    }

    /// <summary>
    /// The offer is checked again on a fixed beat; when no offer runs but the
    /// next one is announced, the check wakes just after it starts.
    /// </summary>
    private void ScheduleOfferRecheck(OfferAnswer? answer)
    {
        // A running offer, or no announced start, keeps the fixed beat; only a start that comes
        // sooner than the beat shortens the wait.
        var wait = OfferRecheckEvery;
        if (answer?.Current is null && answer?.StartsAt is { } startsAt && startsAt > DateTimeOffset.UtcNow)
        {
            // Five seconds past the start gives the service time to report the offer as current; a
            // start 90 s away makes a 95 s wait.
            var untilStart = startsAt - DateTimeOffset.UtcNow + TimeSpan.FromSeconds(5);
            if (untilStart < wait)
            {
                wait = untilStart;
            }
        }
        if (_offerRecheck is null)
        {
            _offerRecheck = new DispatcherTimer();
            // The timer is created once and reused, so repeated checks never stack up several tick
            // handlers.
            _offerRecheck.Tick += async (_, _) =>
            {
                // Stopped before the await so a slow check cannot be re-entered by the next tick;
                // the check itself restarts the timer.
                _offerRecheck.Stop();
                await CheckOfferAsync();
            };
        }
        _offerRecheck.Stop();
        _offerRecheck.Interval = wait;
        _offerRecheck.Start();
    }

    /// <summary>
    /// The banner is shown only while an offer runs, and never for a paying
    /// seller (full / nfr licences: the offer is for trial users) or a seller
    /// who dismissed it.
    /// </summary>
    private bool OfferApplies
    {
        get
        {
            if (_offer is null || _offerDismissed)
            {
                return false;
            }
            var kind = LicenseState.Current?.LicenseType;
            // Any other kind, a missing licence type included, sees the banner.
            return kind != "full" && kind != "nfr";
        }
    }

    private void PaintOffer()
    {
        var shown = OfferApplies;
        OfferBanner.IsVisible = shown;
        if (!shown)
        {
            // The second timer is stopped whenever the banner hides, so it does not tick against a
            // stale offer.
            _offerTick?.Stop();
            return;
        }
        OfferHeadline.Text = Language.Current == "ro" ? _offer!.HeadlineRo : _offer!.Headline;
        OfferPrice.Text = _offer.OfferPrice;
        OfferFullPrice.Text = _offer.FullPrice;
        OfferFullPrice.IsVisible = !string.IsNullOrEmpty(_offer.FullPrice);
        if (_offerTick is null)
        {
            _offerTick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _offerTick.Tick += (_, _) => OfferTick();
        }
        // Painted once right away so the countdown is filled in before the first one-second tick.
        OfferTick();
        _offerTick.Start();
    }

    private void OfferTick()
    {
        // A dismissal or licence change between ticks hides the banner on the next tick.
        if (!OfferApplies)
        {
            PaintOffer();
            return;
        }
        var left = _offer!.EndsAt - DateTimeOffset.UtcNow;
        if (left <= TimeSpan.Zero)
        {
            // The offer is cleared once its end passes, so the banner goes away without waiting
            // for the next service check.
            _offer = null;
            PaintOffer();
            return;
        }
        // The format covers hours below one day; whole days are added in front, e.g. 1 day 2 h 3
        // min 4 s reads "1d 02:03:04".
        var clock = left.ToString(@"hh\:mm\:ss");
        OfferCountdown.Text = string.Format(Strings.OfferEndsIn,
            left.Days > 0 ? $"{left.Days}d {clock}" : clock);
    }

    /// <summary>
    /// Presents an offer that was already fetched elsewhere, without waiting
    /// for the next check.
    /// </summary>
    internal void PresentOffer(Offer offer)
    {
        _offer = offer;
        // Any offer presented this way is shown again, even if the banner was dismissed.
        _offerDismissed = false;
        PaintOffer();
    }

    /// <summary>What the banner currently shows: its visibility and the three
    /// strings.</summary>
    internal (bool Shown, string Headline, string Price, string Countdown) OfferStrip =>
        (OfferBanner.IsVisible, OfferHeadline.Text ?? "", OfferPrice.Text ?? "", OfferCountdown.Text ?? "");

    private async void OfferGet_Click(object? sender, RoutedEventArgs e)
    {
        if (_offer is null)
        {
            return;
        }
        // Set before the launch, so the flag holds even if opening the link fails.
        _buyingOpened = true;
        await Launcher.LaunchUriAsync(new Uri(_offer.Url));
    }

    /// <summary>Dismissed until a different offer comes in.</summary>
    private void OfferDismiss_Click(object? sender, RoutedEventArgs e)
    {
        _offerDismissed = true;
        PaintOffer();
    }
}
