/*
 * Lets the user manage online model providers. Refresh rereads OnlineAi.Settings and rebuilds one
 * card per provider through Card. Inside each card, ModelChip draws the models already chosen and
 * ModelList draws the list fetched from the provider. Edits write straight into the provider and
 * model objects, then call OnlineAi.Touch or Refresh. Refresh throws every card away, so anything
 * that must outlive a rebuild is kept in the settings or in the two dictionaries keyed by provider
 * Id. Network calls run on Task.Run, and their results land in labels of the card that started
 * them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using MeltaTix.App.Services;
using MeltaTix.Core.Online;
using Brushes = System.Windows.Media.Brushes;

namespace MeltaTix.App.UI.Pages;

/// <summary>
/// Online AI.
///
/// The structure is deliberately simple:
///   ONE provider = one address + one key + one API flavour + a list of
///   models. If OpenAI serves two models, that is one provider with two
///   chips — not two providers.
/// </summary>
public partial class OnlinePage : UserControl, IRefreshable
{
	/// <summary>
	/// Model lists already fetched, keyed by provider Id, so a rebuilt card shows its list again
	/// without another network call. Entries are only added or replaced here, never removed.
	/// </summary>
	private readonly Dictionary<string, IReadOnlyList<string>> _loaded = [];
	/// <summary>
	/// Filter text per provider Id, so ModelList can restore the search after a Refresh rebuilds
	/// the list.
	/// </summary>
	private readonly Dictionary<string, string> _filters = [];

	public OnlinePage()
	{
		InitializeComponent();
		// PresetItem keeps the preset object next to its "Name — Hint" text, so OnAdd reads the
		// preset directly instead of parsing the label.
		PresetBox.ItemsSource = OnlinePreset.All.Select(p => new PresetItem(p.Name + " — " + p.Hint, p)).ToList();
		PresetBox.SelectedIndex = 0;
	}

	/// <summary>
	/// Rebuilds the whole page from settings, including every card and the controls inside it.
	/// </summary>
	public void Refresh()
	{
		var settings = OnlineAi.Settings;
		EnabledBox.IsChecked = settings.Enabled;
		// Counts models of enabled providers only. For example, providers with 2 and 3 models,
		// where the second is switched off, give 2. The count is computed even when the global
		// switch is off, but then the Off text is shown instead.
		var live = settings.Providers.Where(p => p.Enabled).Sum(p => p.Models.Count);
		EnabledText.Text = !settings.Enabled
			? "Off — nothing is sent to the internet; every module uses its local model."
			: $"On — {live} model{(live == 1 ? "" : "s")} can be chosen in the modules.";
		TimeoutBox.Text = settings.TimeoutSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
		ProviderList.Children.Clear();
		foreach (var provider in settings.Providers)
			ProviderList.Children.Add(Card(provider));
	}

	private void OnEnabled(object sender, RoutedEventArgs e)
	{
		// IsChecked is a nullable bool, and the comparison maps null to off.
		OnlineAi.Settings.Enabled = EnabledBox.IsChecked == true;
		Refresh();
	}

	private void OnTimeout(object sender, RoutedEventArgs e)
	{
		// Text that is not a number leaves the setting unchanged. Either way, the next line writes
		// the stored value back, so the box always ends up showing what settings hold.
		if (int.TryParse(TimeoutBox.Text, out var seconds))
			OnlineAi.Settings.TimeoutSeconds = seconds;
		TimeoutBox.Text = OnlineAi.Settings.TimeoutSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
	}

	private void OnAdd(object sender, RoutedEventArgs e)
	{
		if (PresetBox.SelectedItem is not PresetItem { Preset: var preset })
			return;
		// Counts the preset's name and any name that starts with it plus a space. For example,
		// with "OpenAI" and "OpenAI 2" present, copies is 2 and the new provider becomes "OpenAI
		// 3". A renamed "OpenAI Work" also counts.
		var copies = OnlineAi.Settings.Providers.Count(p => p.Name == preset.Name || p.Name.StartsWith(preset.Name + " ", StringComparison.Ordinal));
		OnlineAi.AddProvider(new OnlineProvider
		{
			Name = copies == 0 ? preset.Name : $"{preset.Name} {copies + 1}",
			Kind = preset.Kind,
			BaseUrl = preset.BaseUrl,
		});
		// Adding a provider also switches online use on, so the new provider counts at once.
		OnlineAi.Settings.Enabled = true;
		Refresh();
	}

	// ---------------------------------------------------------------
	// One provider card

	private Border Card(OnlineProvider provider)
	{
		// The preset is matched by address, ignoring case, not by name. If the user edits the
		// address, the key hint and key link disappear at the next rebuild. The result is null
		// when nothing matches.
		var preset = OnlinePreset.All.FirstOrDefault(p => string.Equals(p.BaseUrl, provider.BaseUrl, StringComparison.OrdinalIgnoreCase));

		var panel = new StackPanel();

		// Header row: name, on/off, remove.
		var head = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
		var remove = new Button { Content = "Remove", Style = Res<Style>("PlainButton") };
		remove.Click += (_, _) =>
		{
			if (MessageBox.Show(Window.GetWindow(this), "Remove " + provider.Name + " and its key?", "Online models",
					MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
			{
				OnlineAi.RemoveProvider(provider);
				Refresh();
			}
		};
		// Docked right and added first. The name box, added last, fills the remaining width.
		DockPanel.SetDock(remove, Dock.Right);
		head.Children.Add(remove);

		var enabled = new CheckBox { IsChecked = provider.Enabled, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Turn this provider on or off" };
		enabled.Click += (_, _) =>
		{
			// Calls Refresh rather than Touch, so the model count and the faded look of this card
			// update too.
			provider.Enabled = enabled.IsChecked == true;
			Refresh();
		};
		head.Children.Add(enabled);

		var name = new TextBox { Text = provider.Name, FontSize = 16, FontWeight = FontWeights.SemiBold, MinWidth = 220, Margin = new Thickness(4, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
		name.LostFocus += (_, _) =>
		{
			// Blank names are ignored, and the stored name is trimmed.
			if (!string.IsNullOrWhiteSpace(name.Text) && name.Text != provider.Name)
				provider.Name = name.Text.Trim();
		};
		head.Children.Add(name);

		panel.Children.Add(head);

		// Address + API flavour.
		var connection = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
		connection.Children.Add(Label("Address"));
		var url = new TextBox { Text = provider.BaseUrl, Width = 380, VerticalAlignment = VerticalAlignment.Center };
		url.LostFocus += (_, _) =>
		{
			// Compares the trimmed text, so adding only whitespace around the address counts as no
			// change.
			if (url.Text.Trim() != provider.BaseUrl)
			{
				provider.BaseUrl = url.Text.Trim();
				OnlineAi.Touch();
			}
		};
		connection.Children.Add(url);
		var kind = new ComboBox { Width = 170, Margin = new Thickness(8, 0, 0, 0), ToolTip = "Which API the provider speaks" };
		kind.Items.Add(new ComboBoxItem { Content = "OpenAI-compatible", Tag = OnlineApiKind.OpenAi });
		kind.Items.Add(new ComboBoxItem { Content = "Anthropic", Tag = OnlineApiKind.Anthropic });
		// Any kind other than Anthropic shows as the OpenAI-compatible item.
		kind.SelectedIndex = provider.Kind == OnlineApiKind.Anthropic ? 1 : 0;
		kind.SelectionChanged += (_, _) =>
		{
			// Each item's Tag carries its enum value, which is read back here.
			provider.Kind = (OnlineApiKind)((ComboBoxItem)kind.SelectedItem).Tag!;
			OnlineAi.Touch();
		};
		connection.Children.Add(kind);
		panel.Children.Add(connection);

		// Key.
		var key = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
		key.Children.Add(Label("API key"));
		var box = new PasswordBox { Width = 300, VerticalAlignment = VerticalAlignment.Center };
		key.Children.Add(box);
		var save = new Button { Content = "Save key", Style = Res<Style>("PlainButton"), Margin = new Thickness(8, 0, 0, 0) };
		var keyState = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
		void RefreshKey()
		{
			// The state depends only on whether a protected key is stored. When the matched preset
			// needs no key, a missing key shows as success.
			var hasKey = provider.ProtectedKey.Length > 0;
			keyState.Text = hasKey
				? "✓ key saved (encrypted)"
				: preset is { NeedsKey: false } ? "no key needed" : "no key yet";
			keyState.Foreground = Res<Brush>(hasKey || preset is { NeedsKey: false } ? "RfSuccess" : "RfWarning");
		}
		save.Click += (_, _) =>
		{
			// The box is cleared right after saving, so the typed key does not stay in the
			// control. Only the state label is redrawn, not the page.
			OnlineAi.SetKey(provider, box.Password);
			box.Clear();
			RefreshKey();
		};
		key.Children.Add(save);
		key.Children.Add(keyState);
		// The link appears only for a matched preset with a non-empty key page, which is opened
		// through the shell.
		if (preset is { KeyPage: { Length: > 0 } page })
		{
			var link = new Button { Content = "Get a key ↗", Style = Res<Style>("PlainButton"), Margin = new Thickness(10, 0, 0, 0) };
			link.Click += (_, _) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(page) { UseShellExecute = true });
			key.Children.Add(link);
		}
		RefreshKey();
		panel.Children.Add(key);

		// Models: the chips you use, load the provider's list, or add by name.
		panel.Children.Add(new TextBlock { Text = "Models you use", Style = Res<Style>("SectionTitle"), FontSize = 14, Margin = new Thickness(0, 0, 0, 6) });
		var chips = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
		if (provider.Models.Count == 0)
			chips.Children.Add(new TextBlock { Text = "None yet — load the list below and tick the models you want, or add one by its name.", Style = Res<Style>("Hint"), TextWrapping = TextWrapping.Wrap });
		// Iterates a copy of the model list.
		foreach (var model in provider.Models.ToList())
			chips.Children.Add(ModelChip(provider, model));
		panel.Children.Add(chips);

		var add = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
		var load = new Button { Content = "Load the provider's models", Style = Res<Style>("PlainButton"), Margin = new Thickness(0, 0, 8, 6) };
		var manual = new TextBox { Width = 230, Margin = new Thickness(0, 0, 6, 6), VerticalAlignment = VerticalAlignment.Center, ToolTip = "A model name, e.g. gpt-4.1-mini or gemini-2.5-flash" };
		var addByName = new Button { Content = "Add by name", Style = Res<Style>("PlainButton"), Margin = new Thickness(0, 0, 8, 6) };
		// AddModel skips blank names and names already present; Refresh then redraws the chips.
		addByName.Click += (_, _) =>
		{
			AddModel(provider, manual.Text);
			Refresh();
		};
		add.Children.Add(load);
		add.Children.Add(manual);
		add.Children.Add(addByName);
		panel.Children.Add(add);

		var status = new TextBlock { Style = Res<Style>("Hint"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
		panel.Children.Add(status);
		var listHost = new StackPanel();
		panel.Children.Add(listHost);
		// A list that is already in memory (loaded earlier) stays visible.
		if (_loaded.TryGetValue(provider.Id, out var loaded))
			listHost.Children.Add(ModelList(provider, loaded));

		load.Click += async (_, _) =>
		{
			// Disabled while loading, so a second click cannot start an overlapping request.
			load.IsEnabled = false;
			status.Text = "Loading…";
			try
			{
				// The request runs off the UI thread. The await resumes on the UI thread, so the
				// labels below can be set directly. No cancellation token is passed.
				var found = await Task.Run(() => OnlineClient.ListModelsAsync(provider, OnlineAi.Key(provider), default));
				// Stored before anything is shown, so a later Refresh redisplays this list in the
				// rebuilt card.
				_loaded[provider.Id] = found;
				status.Text = found.Count == 0
					? "The provider listed no models; add one by its name."
					: $"{found.Count} models. Tick the ones you want to use.";
				listHost.Children.Clear();
				listHost.Children.Add(ModelList(provider, found));
			}
			catch (Exception exception)
			{
				// On failure the error is logged and its message shown. Any list already displayed
				// stays in place.
				Rigel.Shared.Log.Warn("Loading the models of " + provider.Name + " failed", exception);
				status.Text = "Could not load the list: " + exception.Message;
			}
			finally
			{
				load.IsEnabled = true;
			}
		};

		// Test: one tiny question to the first model, to confirm the address,
		// the key, and that the provider really speaks what it claims to.
		var testRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
		// Test starts disabled when the provider has no models, since TestAsync needs a first
		// model.
		var test = new Button { Content = "Test", Style = Res<Style>("PlainButton"), IsEnabled = provider.Models.Count > 0, ToolTip = "Asks the first model for a one-word answer" };
		var testText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), TextWrapping = TextWrapping.Wrap, MaxWidth = 560 };
		test.Click += async (_, _) => await TestAsync(provider, test, testText);
		testRow.Children.Add(test);
		testRow.Children.Add(testText);
		panel.Children.Add(testRow);

		return new Border
		{
			Style = Res<Style>("Card"),
			Child = panel,
			// A provider that is switched off is shown faded, so the list is
			// easy to scan.
			Opacity = provider.Enabled && OnlineAi.Settings.Enabled ? 1 : 0.6,
		};
	}

	/// <summary>One model: its name plus a small ✕.</summary>
	private Border ModelChip(OnlineProvider provider, OnlineModel model)
	{
		var content = new StackPanel { Orientation = Orientation.Horizontal };
		content.Children.Add(new TextBlock { Text = model.Id, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
		var vision = new CheckBox
		{
			Content = "pictures",
			IsChecked = model.Vision,
			Margin = new Thickness(10, 0, 0, 0),
			VerticalAlignment = VerticalAlignment.Center,
			ToolTip = "This model understands pictures: Snap can use it to read and describe snaps",
		};
		// Only calls Touch, without Refresh, because the checkbox already shows the new state.
		vision.Click += (_, _) =>
		{
			model.Vision = vision.IsChecked == true;
			OnlineAi.Touch();
		};
		content.Children.Add(vision);
		var remove = new Button { Content = "✕", Style = Res<Style>("PlainButton"), Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(6, 0, 0, 0), ToolTip = "Do not use this model" };
		remove.Click += (_, _) =>
		{
			// Removes this exact model object, then rebuilds the page so the chip and the count
			// disappear.
			provider.Models.Remove(model);
			OnlineAi.Touch();
			Refresh();
		};
		content.Children.Add(remove);
		return new Border { Style = Res<Style>("Chip"), Child = content, Margin = new Thickness(0, 0, 8, 8) };
	}

	/// <summary>
	/// The provider's full list with a filter; each line is a plain checkbox.
	/// Ticked models are used, unticked ones are not — one click, fully visible.
	/// </summary>
	private UIElement ModelList(OnlineProvider provider, IReadOnlyList<string> models)
	{
		var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
		var filter = new TextBox { Width = 300, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 6), ToolTip = "Search the list" };
		// Restores the filter the user typed before the last rebuild.
		filter.Text = _filters.GetValueOrDefault(provider.Id, string.Empty);
		var list = new StackPanel();
		var box = new ScrollViewer { Content = list, MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
		void Fill()
		{
			_filters[provider.Id] = filter.Text; // remembered while the page stays open
			list.Children.Clear();
			var query = filter.Text.Trim();
			// Case-insensitive substring match, capped at the first 400 hits. For example, 1200
			// models with an empty filter show only 400 boxes, so the filter is how the rest are
			// reached.
			foreach (var id in models.Where(m => query.Length == 0 || m.Contains(query, StringComparison.OrdinalIgnoreCase)).Take(400))
			{
				var checkbox = new CheckBox
				{
					Content = id,
					IsChecked = provider.Models.Any(m => m.Id == id),
					Margin = new Thickness(0, 2, 0, 2),
				};
				checkbox.Click += (_, _) =>
				{
					// Ticking goes through AddModel, so the picture flag gets its guess. Unticking
					// removes every model with that id.
					if (checkbox.IsChecked == true)
						AddModel(provider, id);
					else
					{
						provider.Models.RemoveAll(m => m.Id == id);
						OnlineAi.Touch();
					}
					// The rebuild recreates this list from _loaded and _filters, so it comes back
					// with the same filter applied.
					Refresh();
				};
				list.Children.Add(checkbox);
			}
		}
		// Runs on every keystroke, which also saves the filter text.
		filter.TextChanged += (_, _) => Fill();
		Fill();
		panel.Children.Add(filter);
		panel.Children.Add(new Border { Child = box, BorderBrush = Res<Brush>("RfBorder"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(8) });
		return panel;
	}

	private static void AddModel(OnlineProvider provider, string id)
	{
		id = id.Trim();
		// Trims the name, then ignores an empty name or an exact, case-sensitive duplicate.
		if (id.Length == 0 || provider.Models.Any(m => m.Id == id))
			return;
		// New models get the picture flag from the guess below; the user can switch it afterwards.
		provider.Models.Add(new OnlineModel { Id = id, Vision = !LooksTextOnly(id) });
		OnlineAi.Touch();
	}

	/// <summary>
	/// Guesses "no pictures" for the obvious text-only models. The flag is
	/// one click to change.
	/// </summary>
	private static bool LooksTextOnly(string id)
	{
		var name = id.ToLowerInvariant();
		string[] textOnly = ["deepseek", "embed", "whisper", "tts", "audio", "moderation", "instruct", "coder", "qwen3-", "llama-3.1", "llama-3.3", "mixtral", "o1-mini", "o3-mini", "gpt-3.5"];
		// Lowercases the id and looks for any text-only fragment; "vl" or "vision" overrides the
		// match. For example, "deepseek-chat" is text-only and gets no picture flag, while
		// "qwen3-vl-plus" contains "qwen3-" but also "vl", so it keeps the flag.
		return textOnly.Any(name.Contains) && !name.Contains("vl") && !name.Contains("vision");
	}

	/// <summary>Asks one model for a one-word answer, to check the whole path.</summary>
	private static async Task TestAsync(OnlineProvider provider, Button button, TextBlock result)
	{
		// Always tests the first model in the provider's list.
		var model = provider.Models.FirstOrDefault();
		if (model is null)
			return;
		button.IsEnabled = false;
		result.Foreground = Res<Brush>("RfTextMuted");
		result.Text = "Asking " + model.Id + "…";
		var sw = System.Diagnostics.Stopwatch.StartNew();
		try
		{
			// Uses a fixed 60 second timeout rather than the page's timeout setting. The client is
			// disposed once the test ends.
			using var client = new OnlineClient(provider, model.Id, OnlineAi.Key(provider), TimeSpan.FromSeconds(60));
			var answer = await Task.Run(() => client.CompleteAsync(
				new LlmPrompt([new LlmMessage("user", "Reply with the single word: OK")], MaxTokens: 400, Temperature: 0)));
			result.Foreground = Res<Brush>("RfSuccess");
			// The time shown includes creating the client as well as the request itself.
			result.Text = $"✓ {model.Id} answered \"{Short(answer)}\" in {sw.Elapsed.TotalSeconds:0.0} s.";
		}
		catch (Exception exception)
		{
			result.Foreground = Res<Brush>("RfDanger");
			result.Text = "✗ " + exception.Message;
		}
		finally
		{
			button.IsEnabled = true;
		}
	}

	private static string Short(string text)
	{
		// Joins lines with spaces and cuts to 60 characters. For example, a 75-character answer
		// shows its first 60 characters followed by "…".
		text = text.Trim().ReplaceLineEndings(" ");
		return text.Length <= 60 ? text : text[..60] + "…";
	}

	private static TextBlock Label(string text) => new() { Text = text, Width = 70, VerticalAlignment = VerticalAlignment.Center };
	/// <summary>
	/// FindResource throws when the key is missing, so each style and brush name used here must
	/// exist in the application resources.
	/// </summary>
	private static T Res<T>(string key) => (T)Application.Current.FindResource(key);

	private sealed record PresetItem(string Label, OnlinePreset Preset);
}
