/*
 * Shows saved snap results from the history store as a searchable list, with thumbnails and copy,
 * listen and delete buttons on each row. Refresh rebuilds the whole list from a store snapshot
 * each time. It runs when the search box changes and, while the page is visible, whenever the
 * store raises Changed. Deletes and clears made here therefore only touch the store and reach the
 * list through that event. Each row button carries its HistoryItem in Tag, which EntryOf reads
 * back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MeltaTix.App.Services;
using MeltaTix.Core.History;

namespace MeltaTix.App.UI.Pages;

/// <summary>
/// Wraps one history entry for display, together with its optional thumbnail and the computed text
/// and brush that the row binds to.
/// </summary>
public sealed class HistoryItem
{
    public required HistoryEntry Entry { get; init; }
    public BitmapSource? Thumbnail { get; init; }
    /// <summary>
    /// Duration is shown in seconds with one decimal, so 1530 ms becomes 1.5 s.
    /// </summary>
    public string Meta => $"{Entry.Timestamp:ddd dd MMM · HH:mm} · {Entry.ActionLabel} · {Entry.Engine} · {Entry.DurationMs / 1000d:0.0} s";
    /// <summary>
    /// Failed entries use the RfDanger application resource and all others use RfText.
    /// </summary>
    public Brush TextBrush => (Brush)Application.Current.FindResource(Entry.Failed ? "RfDanger" : "RfText");
}

public partial class HistoryPage : UserControl, IRefreshable
{
    public HistoryPage()
    {
        InitializeComponent();
        // The refresh is queued on this page's dispatcher so that controls are touched on the UI
        // thread, whichever thread raises Changed; it is skipped while the page is hidden.
        AppHost.Current.History.Changed += () => Dispatcher.BeginInvoke(() => { if (IsVisible) Refresh(); });
    }

    public void Refresh()
    {
        var store = AppHost.Current.History;
        // An empty query after trimming matches every entry; otherwise only entries whose text
        // contains it, ignoring case, are kept, up to 200.
        string query = Search.Text.Trim();
        var items = store.Snapshot()
            .Where(e => query.Length == 0 || e.Text.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Take(200)
            .Select(e =>
            {
                // Entries for which the store gives no image path get a null thumbnail.
                string? image = store.ImagePath(e);
                return new HistoryItem { Entry = e, Thumbnail = image is null ? null : ImageTools.LoadThumbnail(image, 264) };
            })
            .ToList();
        List.ItemsSource = items;
        EmptyText.Text = $"Nothing here yet. Press {AppHost.Current.Settings.General.Hotkey} to snap.";
        // The empty message appears whenever nothing matched, so a search with no hits shows it
        // too, not just an empty history.
        EmptyText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSearch(object sender, TextChangedEventArgs e) => Refresh();

    /// <summary>
    /// Returns null when the sender is not a Button or its Tag holds no HistoryItem, and the
    /// handlers below then ignore the click.
    /// </summary>
    private static HistoryEntry? EntryOf(object sender) => (sender as Button)?.Tag is HistoryItem item ? item.Entry : null;

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        var entry = EntryOf(sender);
        if (entry is not null && !entry.Failed)
        {
            ClipboardHelper.TrySetText(entry.Text);
        }
    }

    private async void OnListen(object sender, RoutedEventArgs e)
    {
        var entry = EntryOf(sender);
        if (entry is null || entry.Failed)
        {
            return;
        }
        var speech = AppHost.Current.Speech;
        // A click while speech is playing acts only as a stop, whichever entry was being read.
        if (speech.IsSpeaking)
        {
            speech.Stop();
            return;
        }
        var warning = await speech.SpeakAsync(entry.Text);
        // A non-null result from SpeakAsync is shown to the user in a message box.
        if (warning is not null)
        {
            MessageBox.Show(Window.GetWindow(this), warning, "MeltaTix");
        }
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        var entry = EntryOf(sender);
        if (entry is not null)
        {
            // Only the store is changed here; the list updates through the Changed handler.
            AppHost.Current.History.Remove(entry.Id);
        }
    }

    private void OnClear(object sender, RoutedEventArgs e)
    {
        // Anything but Yes leaves the history untouched.
        if (MessageBox.Show(Window.GetWindow(this), "Delete all history, including saved snap images?", "MeltaTix", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            AppHost.Current.History.Clear();
        }
    }
}
