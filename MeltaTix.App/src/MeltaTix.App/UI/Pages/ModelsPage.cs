/*
 * Picks the vision model the app uses and writes the choice into the shared settings. The page
 * offers an online model, an entry from the library control, a catalog model downloaded through a
 * ModelCard, or a model and projector picked by hand. Each choice sets the model, projector or
 * online reference in settings and then calls Refresh, which rebuilds the status text and paths
 * and marks the one catalog card whose file matches the chosen model path. Deleting the active
 * catalog model unloads it and clears both paths first.
 */
using Microsoft.Win32;

using Rigel.Shared;
using Rigel.Shared.Models;

using MeltaTix.App.Services;
using MeltaTix.App.UI.Controls;
using MeltaTix.Core.Models;
using MeltaTix.Core.Settings;
using MeltaTix.Engines;

namespace MeltaTix.App.UI.Pages;

/// <summary>
///     The vision model Snap uses: an online model, a model from the library, a model
///     downloaded from the catalog, or model files chosen by hand.
/// </summary>
public partial class ModelsPage : IRefreshable
{
    private readonly List<ModelCard> _cards;

    public ModelsPage()
    {
        this.InitializeComponent();
        // Bindings in the page read and write the shared settings object directly.
        this.Root.DataContext = AppHost.Current.Settings;
        this.OnlineBox.Chosen += reference =>
        {
            AppHost.Current.Settings.Vision.OnlineModel = reference;
            this.Refresh();
        };

        // Cards are made once from the catalog; Refresh only updates their state afterwards.
        this._cards = ModelCatalog.Vision.Select(m => new ModelCard(m)).ToList();
        this.Catalog.ItemsSource = this._cards;
        this.Library.Use += model =>
        {
            AppHost.Current.Settings.Vision.ModelPath = model.Path;
            // A library model with no projector stores an empty string rather than null.
            AppHost.Current.Settings.Vision.ProjectorPath = model.ProjectorPath ?? string.Empty;
            this.Refresh();
        };
    }

    private void OnLocal(object sender, System.Windows.RoutedEventArgs e)
    {
        // An empty online reference means the local model paths are used.
        AppHost.Current.Settings.Vision.OnlineModel = string.Empty;
        this.Refresh();
    }

    /// <inheritdoc />
    public void Refresh()
    {
        var vision = AppHost.Current.Settings.Vision;
        this.StatusText.Text = AppHost.Current.Vision.Status;
        // The online box shows no selection rather than an empty reference.
        this.OnlineBox.Reference = vision.OnlineModel.Length == 0 ? null : vision.OnlineModel;
        this.Library.ActivePath = vision.ModelPath;
        this.Library.Refresh();
        this.PathsText.Text = vision.IsReady
            ? vision.ModelPath + "\n" + vision.ProjectorPath
            : "Models folder: " + AppHost.Current.Paths.VisionModelsDir;
        foreach (var card in this._cards)
        {
            // A card is active only when the settings are ready and their model path equals the
            // card's main file path, ignoring case.
            card.IsActive = vision.IsReady &&
                            string.Equals(vision.ModelPath, ModelDownloader.MainPath(card.Model, AppHost.Current.Paths), StringComparison.OrdinalIgnoreCase);
            // Called even when IsActive did not change, so disk state changes such as a deletion
            // show on every refresh.
            card.UpdateState();
        }
    }

    // Download / Cancel / Use / In use
    private async void OnModelAction(object sender, System.Windows.RoutedEventArgs e)
    {
        if ((sender as System.Windows.Controls.Button)?.Tag is not ModelCard card)
            return;

        // True also when the model was already on disk, so the same button acts as "Use"; false
        // after a cancel or failure leaves the settings unchanged.
        if (await card.DownloadAsync())
        {
            var paths = AppHost.Current.Paths;
            AppHost.Current.Settings.Vision.ModelPath = ModelDownloader.MainPath(card.Model, paths);
            AppHost.Current.Settings.Vision.ProjectorPath = ModelDownloader.ProjectorPath(card.Model, paths);
            this.Refresh();
        }
    }

    private void OnDelete(object sender, System.Windows.RoutedEventArgs e)
    {
        if ((sender as System.Windows.Controls.Button)?.Tag is not ModelCard card)
            return;

        if (System.Windows.MessageBox.Show(
                System.Windows.Window.GetWindow(this),
                $"Delete {card.Model.Name} ({card.Model.SizeText}) from this computer?\nOther Ralrorex apps using it would need to download it again.",
                "Ralrorex",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        // The active model is unloaded and its paths cleared before its files are deleted, so the
        // settings never point at deleted files.
        if (card.IsActive)
        {
            AppHost.Current.Vision.Unload();
            AppHost.Current.Settings.Vision.ModelPath = string.Empty;
            AppHost.Current.Settings.Vision.ProjectorPath = string.Empty;
        }

        try
        {
            ModelDownloader.Delete(card.Model, AppHost.Current.Paths);
        }
        catch (IOException error)
        {
            System.Windows.MessageBox.Show(
                System.Windows.Window.GetWindow(this),
                $"Could not delete the files: {error.Message}",
                "Ralrorex");
        }

        this.Refresh();
    }

    private void OnBrowse(object sender, System.Windows.RoutedEventArgs e)
    {
        var model = new OpenFileDialog
        {
            Title = "1/2 — Choose the vision model (.gguf)",
            Filter = "GGUF model (*.gguf)|*.gguf"
        };
        if (model.ShowDialog(System.Windows.Window.GetWindow(this)) != true)
            return;

        var projector = new OpenFileDialog
        {
            Title = "2/2 — Choose its projector (mmproj-*.gguf)",
            Filter = "Projector (mmproj*.gguf)|mmproj*.gguf|GGUF (*.gguf)|*.gguf",
            InitialDirectory = Path.GetDirectoryName(model.FileName)
        };
        // Cancelling either dialog leaves the settings untouched; the model and projector are only
        // stored as a pair.
        if (projector.ShowDialog(System.Windows.Window.GetWindow(this)) != true)
            return;

        AppHost.Current.Settings.Vision.ModelPath = model.FileName;
        AppHost.Current.Settings.Vision.ProjectorPath = projector.FileName;
        // Records the hand-picked pair in the shared library as a vision model.
        RigelModels.Remember(model.FileName, LibraryModelKind.Vision, projector.FileName);
        this.Refresh();
    }
}
