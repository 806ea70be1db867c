/*
 * Hosts the main window, where picking a nav item shows a page that is built on first use, cached
 * by its tag and refreshed each time it is shown. Closing only hides the window to the tray and
 * saves, unless AllowClose is set.
 */
using System.Windows;
using System.Windows.Controls;
using MeltaTix.App.Services;

namespace MeltaTix.App.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Page cache keyed by nav tag, so each page keeps its state between visits.
    /// </summary>
    private readonly Dictionary<string, UserControl> _pages = new();

    public MainWindow()
    {
        InitializeComponent();
        VersionText.Text = "v" + AppInfo.Version;
        Nav.SelectedIndex = 0;
    }

    /// <summary>True only when the user chooses Quit from the tray menu.</summary>
    public bool AllowClose { get; set; }

    /// <summary>Switch to a page by nav tag (used by the tray menu).</summary>
    public void Navigate(string tag)
    {
        // The cast assumes every nav item is a ListBoxItem, and tags must match exactly.
        foreach (ListBoxItem item in Nav.Items)
            if ((string)item.Tag == tag) { Nav.SelectedItem = item; break; }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!AllowClose)
        {
            e.Cancel = true;
            Hide();                    // keep running in the tray
            AppHost.Current.SaveNow();
        }
        base.OnClosing(e);
    }

    private void OnNavChanged(object sender, SelectionChangedEventArgs e)
    {
        // Does nothing when the selection is cleared or the item has no string tag.
        if (Nav.SelectedItem is not ListBoxItem { Tag: string tag }) return;

        if (!_pages.TryGetValue(tag, out var page))
        {
            // Any unknown tag gets its own new HomePage, cached under that tag.
            page = tag switch
            {
                "history"  => new Pages.HistoryPage(),
                "models"   => new Pages.ModelsPage(),
                "prompts"  => new Pages.PromptsPage(),
                "voices"   => new Pages.VoicesPage(),
                "record"   => new Pages.RecordPage(),
                "library"  => new Pages.ModelLibraryPage(),
                "online"   => new Pages.OnlinePage(),
                "settings" => new Pages.SettingsPage(),
                "about"    => new Pages.AboutPage(),
                _          => new Pages.HomePage(),
            };
            _pages[tag] = page;
        }

        // Runs on every visit, including for pages taken from the cache.
        if (page is IRefreshable r) r.Refresh();
        PageHost.Content = page;
        PageScroll.ScrollToTop();
    }

    private void OnCreditClick(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri)
        { UseShellExecute = true });
        e.Handled = true;
    }
}
