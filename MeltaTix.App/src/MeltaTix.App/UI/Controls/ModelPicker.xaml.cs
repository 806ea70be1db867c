using System.IO;
using System.Windows;
using System.Windows.Controls;
using Rigel.Shared;
using Rigel.Shared.Models;
using MeltaTix.App.Services;

namespace MeltaTix.App.UI.Controls;

/// <summary>
/// Lists downloaded models of one kind and lets you switch between them — the same picker under Chat
/// and Settings → AI model, bound to the same shared library.
/// </summary>
public partial class ModelPicker : UserControl
{
    public LibraryModelKind Kind { get; set; } = LibraryModelKind.Chat;

    /// <summary>The model file that is loaded right now, so its row can say "in use".</summary>
    public string? ActivePath { get; set; }

    /// <summary>Raised when the user switches to a model. The caller wires it to the path it already binds.</summary>
    public event Action<LibraryModel>? Use;

    public ModelPicker()
    {
        InitializeComponent();
        ModelLibrary.Changed += OnLibraryChanged;
        Unloaded += (_, _) => ModelLibrary.Changed -= OnLibraryChanged;
        Loaded += (_, _) =>
        {
            ModelLibrary.Changed -= OnLibraryChanged; // loading twice would subscribe twice
            ModelLibrary.Changed += OnLibraryChanged;
            Refresh();
        };
    }

    public void Refresh()
    {
        var models = RigelModels.Library().For(Kind);
        List.ItemsSource = models.Select(m => new Row(m, ActivePath)).ToList();
        EmptyText.Visibility = models.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnLibraryChanged() => Dispatcher.BeginInvoke(Refresh);

    private void OnUse(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: LibraryModel model })
        {
            return;
        }
        Use?.Invoke(model);
        ActivePath = model.Path;      // switching here must move the highlight, not wait for a reload
        Refresh();
    }

    private void OnManage(object sender, RoutedEventArgs e) => Navigation.Go("library");

    /// <summary>One rendered row — plain text so WPF binding never meets the path's separators.</summary>
    private sealed class Row(LibraryModel model, string? active)
    {
        public LibraryModel Model { get; } = model;
        public bool IsActive => !string.IsNullOrEmpty(active)
                                && string.Equals(Path.GetFullPath(active), model.Path, StringComparison.OrdinalIgnoreCase);
        public bool CanUse => !IsActive;
        public string Action => IsActive ? "In use" : "Use";
        public string Details => $"{model.KindText} · {model.SizeText} · {(model.UserAdded ? "added by you" : "in the models folder")}";
    }
}
