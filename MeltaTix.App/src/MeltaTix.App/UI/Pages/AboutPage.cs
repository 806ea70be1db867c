/*
 * Fills the about page with the app version and a fixed table of bundled components, and hands
 * outside content to the Windows shell. Hyperlinks open their target address, and two buttons open
 * text files kept next to the executable.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using MeltaTix.App.Services;

namespace MeltaTix.App.UI.Pages;

public partial class AboutPage : UserControl
{
    /// <summary>Third-party software bundled with or used by the app, with its licence.</summary>
    private static readonly (string Name, string Role, string License)[] ComponentList =
    [
        ("llama.cpp", "AI engine, incl. image understanding (mtmd)", "MIT"),
        ("LLamaSharp", ".NET bindings for llama.cpp", "MIT"),
        ("NAudio", "audio playback, recording sound (WASAPI)", "MIT"),
        ("Vortice.Windows, SharpGen.Runtime", "snaps of full-screen games (DXGI Desktop Duplication)", "MIT"),
        ("Piper", "natural voices (downloaded on request)", "MIT"),
        ("FFmpeg", "screen recording (optional, downloaded on request)", "GPL"),
        (".NET, WPF, Windows Forms", "application runtime and interface", "MIT"),
        ("Microsoft.Extensions, System.Linq.Async, CommunityToolkit", "supporting libraries", "MIT"),
        ("Cairo", "font", "SIL OFL 1.1"),
        ("NSIS", "installer", "zlib/libpng, bzip2, CPL 1.0"),
    ];

    public AboutPage()
    {
        InitializeComponent();
        VersionText.Text = $"Version {AppInfo.Version} · free and open source (MIT)";
        // Each tuple becomes an anonymous object with Name, Role and License properties, because
        // WPF data binding reads properties and cannot bind to a tuple's fields.
        Components.ItemsSource = ComponentList.Select(c => new { Name = c.Name, Role = c.Role, License = c.License }).ToList();
    }

    private void OnLink(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute lets the system's default handler open the address, and marking the
        // event handled stops it from routing any further.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    private void OnLicense(object sender, RoutedEventArgs e) => OpenFile("LICENSE.txt");
    private void OnNotices(object sender, RoutedEventArgs e) => OpenFile("THIRD-PARTY-NOTICES.txt");

    private static void OpenFile(string name)
    {
        // Files are looked up in the application's base directory, and a missing file makes the
        // click do nothing.
        var path = Path.Combine(AppContext.BaseDirectory, name);
        if (File.Exists(path))
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
    }
}
