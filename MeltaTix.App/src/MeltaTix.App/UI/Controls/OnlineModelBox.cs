using System.Windows.Controls;
using MeltaTix.App.Services;

namespace MeltaTix.App.UI.Controls;

/// <summary>
/// A drop-down of the online models the user has turned on.
/// </summary>
internal sealed class OnlineModelBox : ComboBox
{
    /// <summary>
    /// Set during Fill, so selection changes caused by refilling neither raise Chosen nor overwrite
    /// _reference.
    /// </summary>
    private bool _updating;
    private string? _reference;

    public OnlineModelBox()
    {
        MinWidth = 320;
        // The static event is subscribed on Loaded and dropped on Unloaded, so an unloaded box is
        // not kept alive or refilled.
        Loaded += (_, _) =>
        {
            OnlineAi.Changed += OnChanged;
            Fill();
        };
        Unloaded += (_, _) => OnlineAi.Changed -= OnChanged;
        SelectionChanged += (_, _) =>
        {
            if (!_updating && SelectedItem is ComboBoxItem { Tag: string reference } )
            {
                _reference = reference;
                Chosen?.Invoke(reference);
            }
        };
    }

    /// <summary>Raised when the user picks a model — the caller saves the reference.</summary>
    public event Action<string>? Chosen;

    /// <summary>True when at least one model is available to pick.</summary>
    public bool HasModels => Items.OfType<ComboBoxItem>().Any(i => i.Tag is string);

    /// <summary>The reference to show as selected. Fill the options before setting this.</summary>
    public string? Reference
    {
        get => _reference;
        set
        {
            _reference = value;
            Fill();
        }
    }

    /// <summary>
    /// Fill touches Items, so it is queued on the control's dispatcher whichever thread raises
    /// Changed.
    /// </summary>
    private void OnChanged() => Dispatcher.BeginInvoke(Fill);

    private void Fill()
    {
        _updating = true;
        try
        {
            Items.Clear();
            foreach (var (provider, model, reference) in OnlineAi.Settings.Available())
            {
                Items.Add(new ComboBoxItem
                {
                    Content = $"{provider.Name} · {model.Id}{(model.Vision ? "  🖼" : string.Empty)}",
                    Tag = reference,
                });
            }
            if (Items.Count == 0)
            {
                // The placeholder has no Tag, so HasModels stays false and picking it never raises
                // Chosen.
                Items.Add(new ComboBoxItem
                {
                    Content = OnlineAi.Settings.Enabled
                        ? "No online models yet — add them on the Online models page"
                        : "Online models are off — see the Online models page",
                    IsEnabled = false,
                });
            }
            // With a null _reference this matches the untagged placeholder. With real models and a
            // null _reference nothing is selected.
            SelectedItem = Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag as string == _reference);

            // Keep a model that was chosen earlier visible, marked as unavailable, so the selection
            // doesn't silently pretend to be local.
            if (SelectedItem is null && _reference is not null)
            {
                // A stale entry is added only when a reason is reported. Otherwise the box is left
                // without a selection.
                var missing = OnlineAi.Problem(_reference);
                if (missing is not null)
                {
                    var stale = new ComboBoxItem
                    {
                        Content = $"{OnlineAi.Describe(_reference)} — not available",
                        IsEnabled = false,
                        ToolTip = missing,
                    };
                    Items.Insert(0, stale);
                    SelectedItem = stale;
                }
            }
        }
        finally
        {
            _updating = false;
        }
    }
}
