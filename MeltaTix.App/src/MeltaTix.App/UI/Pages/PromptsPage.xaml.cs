/*
 * Lists the prompt styles from the shared prompt library in a selection box and writes the chosen
 * style's id into the vision settings. It also imports a JSON prompts file after checking that it
 * parses, exports the built-in prompts JSON, opens the prompts folder and deletes the user's
 * prompt files. Import and reset end by asking the host to reload prompts, and the page redraws
 * itself when the host raises PromptsReloaded. `_loading` stops Refresh's own repopulation of the
 * box from being saved back as a user choice.
 */
using System.IO;
using System.Windows.Controls;
using Microsoft.Win32;
using MeltaTix.App.Services;
using MeltaTix.Core.Prompts;

namespace MeltaTix.App.UI.Pages;

/// <summary>Which prompt styles exist, plus importing and exporting them.</summary>
public partial class PromptsPage : UserControl, IRefreshable
{
    /// <summary>
    /// Set only while Refresh refills the style box, so the SelectionChanged handler ignores
    /// changes caused by the refill and does not overwrite the saved style.
    /// </summary>
    private bool _loading;

    public PromptsPage()
    {
        InitializeComponent();
        // The reload event may arrive off the UI thread, so Refresh is queued on this page's
        // dispatcher instead of being called directly.
        AppHost.Current.PromptsReloaded += () => Dispatcher.BeginInvoke(Refresh);
    }

    public void Refresh()
    {
        PromptLibrary library = AppHost.Current.Prompts;

        _loading = true;
        StyleBox.ItemsSource = library.Styles.ToList();
        // When Style returns null, SelectedValue becomes null, nothing is selected and the hint
        // below is cleared.
        StyleBox.SelectedValue = library.Style(AppHost.Current.Settings.Vision.PromptStyle)?.Id;
        _loading = false;

        StyleHint.Text = StyleBox.SelectedItem is PromptStyle style ? style.Instructions : string.Empty;
        Sources.ItemsSource = library.Sources;
        // Each skipped entry goes on its own line after the "Skipped: " prefix; an empty error
        // list clears the text.
        Errors.Text = library.Errors.Count == 0 ? string.Empty : "Skipped: " + string.Join("\n", library.Errors);
    }

    private void OnStyleChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || StyleBox.SelectedItem is not PromptStyle style)
        {
            return;
        }
        AppHost.Current.Settings.Vision.PromptStyle = style.Id;
        StyleHint.Text = style.Instructions;
    }

    private void OnImport(object sender, System.Windows.RoutedEventArgs e)
    {
        OpenFileDialog dialog = new()
        {
            Title = "Choose a prompts file",
            Filter = "Prompts (*.json)|*.json",
        };
        if (dialog.ShowDialog(System.Windows.Window.GetWindow(this)) != true)
        {
            return;
        }

        // Validate before copying: a file Rigel cannot read must not end up in its folder and
        // only fail at the next start.
        try
        {
            // The parsed result is discarded: the call is here only so that a file that cannot be
            // read throws before anything is copied.
            PromptLibrary.Parse(File.ReadAllText(dialog.FileName), Path.GetFileName(dialog.FileName));
            // Importing a file with the same name as an earlier import replaces it.
            File.Copy(dialog.FileName, Path.Combine(AppHost.Current.Paths.PromptsDir, Path.GetFileName(dialog.FileName)), overwrite: true);
            // Refresh is not called here; the list changes only through the PromptsReloaded
            // handler.
            AppHost.Current.ReloadPrompts();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Only IO, invalid-data and access errors reach this message; any other exception from
            // parsing or copying is not caught here.
            System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), $"This prompts file cannot be used:\n{ex.Message}",
                "Rigel", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    private void OnExport(object sender, System.Windows.RoutedEventArgs e)
    {
        SaveFileDialog dialog = new()
        {
            Title = "Save the built-in prompts file",
            FileName = "prompts.json",
            Filter = "Prompts (*.json)|*.json",
        };
        if (dialog.ShowDialog(System.Windows.Window.GetWindow(this)) == true)
        {
            // Only the built-in JSON is written, not the user's imported files, and the chosen
            // file is overwritten.
            File.WriteAllText(dialog.FileName, PromptLibrary.BuiltInJson);
        }
    }

    /// <summary>
    /// UseShellExecute lets the shell open the folder path, which cannot be started as a program.
    /// </summary>
    private void OnOpen(object sender, System.Windows.RoutedEventArgs e) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppHost.Current.Paths.PromptsDir) { UseShellExecute = true });

    private void OnReset(object sender, System.Windows.RoutedEventArgs e)
    {
        // Only *.json files directly in the prompts folder are counted and deleted.
        string[] files = Directory.GetFiles(AppHost.Current.Paths.PromptsDir, "*.json");
        // With no files the method returns without asking; otherwise it needs a Yes, e.g. two
        // files give "Remove your 2 prompts file(s)?".
        if (files.Length == 0 || System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), $"Remove your {files.Length} prompts file(s)?",
            "Rigel", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }
        foreach (string file in files)
        {
            File.Delete(file);
        }
        AppHost.Current.ReloadPrompts();
    }
}
