/*
 * Lists the models in the shared library, marks the ones the current settings point at, and adds
 * models from a local file or from download links. Both ways of adding end in Add, which asks the
 * library to detect the file's kind and projector before registering it. A download fetches the
 * model and an optional projector into one folder named after the model file, then adds them. The
 * _download field is the single in-progress marker: while it is set, the download button cancels
 * instead of starting. The page re-reads the library on each Changed event while it is loaded.
 */
using Microsoft.Win32;

using Rigel.Shared;
using Rigel.Shared.Models;

using MeltaTix.App.Services;
using MeltaTix.App.UI.Controls;

namespace MeltaTix.App.UI.Pages;

/// <summary>
///     The shared library of AI models on this computer: lists them, shows which are in use,
///     and adds models from a file or a download link.
/// </summary>
public partial class ModelLibraryPage : IRefreshable
{
    /// <summary>
    /// Doubles as the busy flag for OnDownload and the token source Fetch passes to each download;
    /// it is disposed and cleared in OnDownload's finally block.
    /// </summary>
    private CancellationTokenSource? _download;

    public ModelLibraryPage()
    {
        this.InitializeComponent();
        // Unsubscribing on unload stops a page that is off screen from refreshing.
        Unloaded += (_, _) => ModelLibrary.Changed -= this.OnChanged;
        Loaded += (_, _) =>
        {
            // Removing first keeps a page that is loaded several times from holding two
            // subscriptions and refreshing twice per change.
            ModelLibrary.Changed -= this.OnChanged;
            ModelLibrary.Changed += this.OnChanged;
        };
    }

    /// <inheritdoc />
    public void Refresh()
    {
        var models = RigelModels.Library().All();
        // 1 gives "1 model", 0 gives "0 models".
        this.CountText.Text = models.Count == 1 ? "1 model" : $"{models.Count} models";
        this.ModelList.ItemsSource = models.Select(m => new Item(m, UsedBy(m))).ToList();
    }

    /// <summary>
    /// BeginInvoke queues Refresh on the page's dispatcher thread, whichever thread raised the
    /// event.
    /// </summary>
    private void OnChanged() => this.Dispatcher.BeginInvoke(this.Refresh);

    private static string UsedBy(LibraryModel model)
    {
        var used = new List<string>();

        var settings = AppHost.Current.Settings;
        // Only the vision model path is checked, so the text is either "In use: " with that one
        // use, or empty.
        if (Same(settings.Vision.ModelPath, model)) used.Add("Snap");
        return used.Count == 0 ? string.Empty : "In use: " + string.Join(", ", used);
    }

    // --- Adding ---

    private void OnAddFile(object sender, System.Windows.RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose a model file",
            Filter = "AI models (*.gguf;*.bin)|*.gguf;*.bin|All files (*.*)|*.*",
            InitialDirectory = AppHost.Current.Paths.SharedModelsRoot
        };

        // ShowDialog returns a nullable bool, so only an explicit true counts as a chosen file.
        if (dialog.ShowDialog(System.Windows.Window.GetWindow(this)) == true)
            this.Add(dialog.FileName, null, null);
    }

    private bool Add(string path, string? name, string? sourceUrl, string? projector = null)
    {
        // A non-null problem stops the add before anything reaches the library; the user only sees
        // the warning box.
        var (kind, mmproj, problem) = ModelLibrary.Detect(path);
        if (problem is not null)
        {
            System.Windows.MessageBox.Show(
                System.Windows.Window.GetWindow(this),
                problem,
                "Model library",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return false;
        }

        // A projector passed in, as from a download, wins over the one Detect found; any projector
        // at all makes the entry a vision model.
        projector ??= mmproj;
        if (projector is not null)
            kind = LibraryModelKind.Vision;

        try
        {
            var added = RigelModels.Library().Add(
                path,
                kind,
                name,
                projector,
                sourceUrl);
            // The hint differs by whether the final kind is Vision, so users learn when a file is
            // not usable for picture input.
            this.DownloadText.Text = $"Added \"{added.Name}\" ({added.KindText}). Use it under {(kind == LibraryModelKind.Vision
                ? "Vision models"
                : "Vision models (Snap needs a model that sees pictures: a vision model with its mmproj file)")}.";
            this.Refresh();
            return true;
        }
        catch (System.Exception error)
        {
            System.Windows.MessageBox.Show(
                System.Windows.Window.GetWindow(this),
                "The model could not be added: " + error.Message,
                "Model library",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return false;
        }
    }

    private async void OnDownload(object sender, System.Windows.RoutedEventArgs e)
    {
        // A second click while a download runs only cancels it; the awaiting call below then
        // cleans up.
        if (this._download is not null)
        {
            this._download.Cancel();
            return;
        }

        // Inputs are checked before the token source exists, so a bad link leaves the page idle
        // with a hint.
        var url = ModelDownload.DirectUrl(this.UrlBox.Text);
        if (url is null)
        {
            this.DownloadText.Text =
                "Paste the link of a .gguf or ggml-*.bin file (on Hugging Face: open the file, then copy the address).";
            return;
        }

        string? projectorUrl = null;
        // The projector is optional: an empty box skips it, but a filled box must hold a valid
        // link or nothing starts.
        if (!string.IsNullOrWhiteSpace(this.ProjectorUrlBox.Text))
        {
            projectorUrl = ModelDownload.DirectUrl(this.ProjectorUrlBox.Text);
            if (projectorUrl is null)
            {
                this.DownloadText.Text = "The projector link is not a .gguf file link.";
                return;
            }
        }

        var library = RigelModels.Library();
        // Both files land in a folder named after the model file, so a link ending in
        // "model-q4.gguf" downloads into CustomDir\model-q4.
        var folder = Path.Combine(library.CustomDir,
            Path.GetFileNameWithoutExtension(ModelDownload.FileName(url)));

        this._download = new CancellationTokenSource();
        this.DownloadButton.Content = "Cancel";
        this.DownloadProgress.Visibility = System.Windows.Visibility.Visible;

        try
        {
            // The model is fetched before the projector, so a failure or cancel during the
            // projector leaves the model file downloaded but not added.
            var path = await this.Fetch(url, folder, "model");
            var mmproj = projectorUrl is null ? null : await this.Fetch(projectorUrl, folder, "projector");
            // The boxes are cleared only when Add succeeds, so the user can retry after a warning.
            if (this.Add(path, this.NameBox.Text, url, mmproj))
            {
                this.UrlBox.Clear();
                this.ProjectorUrlBox.Clear();
                this.NameBox.Clear();
            }
        }
        catch (OperationCanceledException)
        {
            this.DownloadText.Text = "Download stopped. Click Download again to continue where it stopped.";
        }
        catch (System.Exception error)
        {
            Log.Error("Model download failed", error);
            this.DownloadText.Text = "The download failed: " + error.Message;
        }
        finally
        {
            // Clearing the field re-enables starting a new download; it runs after success, cancel
            // and failure alike.
            this._download.Dispose();
            this._download = null;
            this.DownloadButton.Content = "Download and add";
            this.DownloadProgress.Visibility = System.Windows.Visibility.Collapsed;
        }
    }

    private async Task<string> Fetch(string url, string folder, string what)
    {
        var name = ModelDownload.FileName(url);
        var progress = new Progress<(long Received, long Total)>(p =>
        {
            // Value is the fraction 0–1: 250,000,000 of 1,000,000,000 bytes gives 0.25 and "250 of
            // 1,000 MB"; with an unknown total the bar stays at 0 and only the received size
            // shows.
            this.DownloadProgress.Value = p.Total > 0 ? (double)p.Received / p.Total : 0;
            this.DownloadText.Text = p.Total > 0
                ? $"Downloading the {what} {name}: {p.Received / 1e6:N0} of {p.Total / 1e6:N0} MB"
                : $"Downloading the {what} {name}: {p.Received / 1e6:N0} MB";
        });

        // The download runs on the thread pool, while the Progress object, created here on the UI
        // thread, posts its reports back to that thread.
        return await Task.Run(() => ModelDownload.DownloadAsync(
            url, folder, progress, this._download!.Token));
    }

    // --- Removing ---

    private void OnRemove(object sender, System.Windows.RoutedEventArgs e)
    {
        // Each row's button carries its LibraryModel in Tag; any other sender is ignored.
        if ((sender as System.Windows.Controls.Button)?.Tag is not LibraryModel model)
            return;

        if (System.Windows.MessageBox.Show(
                System.Windows.Window.GetWindow(this),
                $"Remove \"{model.Name}\" from the list?\nThe file stays on your computer.",
                "Model library",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        RigelModels.Library().Remove(model);
    }

    private void OnShow(object sender, System.Windows.RoutedEventArgs e)
    {
        // Explorer's /select switch opens the folder with the file highlighted; nothing happens if
        // the file is gone.
        if ((sender as System.Windows.Controls.Button)?.Tag is LibraryModel model
            && File.Exists(model.Path))
        {
            System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{model.Path}\"");
        }
    }

    private void OnOpenFolder(object sender, System.Windows.RoutedEventArgs e)
    {
        // Creating the folder first means opening it never fails because it does not exist yet.
        Directory.CreateDirectory(AppHost.Current.Paths.SharedModelsRoot);
        // UseShellExecute lets the shell open the folder path in its default handler instead of
        // running it as a program.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            AppHost.Current.Paths.SharedModelsRoot)
        {
            UseShellExecute = true
        });
    }

    private static bool Same(string path, LibraryModel model)
        => !string.IsNullOrEmpty(path) &&
           string.Equals(Path.GetFullPath(path), model.Path, StringComparison.OrdinalIgnoreCase);

    /// <summary>One row of the library list.</summary>
    private sealed class Item
    {
        public Item(LibraryModel model, string usedBy)
        {
            Model = model;
            UsedBy = usedBy;
        }

        public LibraryModel Model { get; }

        /// <summary>
        /// Null parts add nothing, so a user-added vision model gives, for example, "4.1 GB · added
        /// by you · projector: mmproj.gguf".
        /// </summary>
        public string Details => $"{Model.SizeText} · {(Model.UserAdded ? "added by you" : "downloaded here")}" +
                                 (Model.Kind == LibraryModelKind.Vision && Model.ProjectorPath is not null
                                     ? $" · projector: {Path.GetFileName(Model.ProjectorPath)}"
                                     : null) +
                                 (Model.Exists ? null : " · the file is missing");

        public string UsedBy { get; }

        /// <summary>
        /// Only models the user added get a remove button.
        /// </summary>
        public System.Windows.Visibility RemoveVisibility => Model.UserAdded
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
    }
}
