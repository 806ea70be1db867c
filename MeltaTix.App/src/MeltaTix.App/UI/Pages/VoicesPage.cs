/*
 * Shows and edits the speech settings held in AppHost.Current.Settings.Speech: an installed
 * Windows voice for each language, the reading rate, an optional cloud service with its key, model
 * and voice, and the natural voices with their downloads. Refresh fills every section while
 * _loading is set, so the selection handlers that fire as boxes are filled do not write values
 * back. After that, each handler writes its one setting straight into the settings object.
 * FillCloud and FillNatural rebuild their sections from scratch and are called again after changes
 * that alter what they show, such as a new service, a saved key, a fetched voice list or a
 * finished download.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using MeltaTix.App.Services;
using MeltaTix.Core.Text;
using MeltaTix.Engines;

namespace MeltaTix.App.UI.Pages;

/// <summary>
/// The voice behind Read aloud: which Windows voice speaks which language, how
/// fast, and the optional natural and cloud voices.
/// </summary>
[SuppressMessage("Maintainability", "CA1515:Consider making public types internal")]
[SuppressMessage(
    "Performance",
    "CA1863:Use 'CompositeFormat'")]
public partial class VoicesPage : UserControl, IRefreshable
{
    /// <summary>
    /// Sample sentences keyed by the language codes used on button tags and in the rows; the test
    /// handlers look the sample up by that code.
    /// </summary>
    private static readonly Dictionary<string, string> Samples = new()
    {
        ["ar"] = "مرحباً، هذا اختبار للصوت العربي في ريجل.",
        ["en"] = "Hello, this is a test of the English voice in Ralrorex.",
        ["de"] = "Hallo, das ist ein Test der deutschen Stimme in Ralrorex.",
    };

    /// <summary>
    /// Set while boxes are filled in code, so the selection and rate handlers ignore the change
    /// events this causes.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// True while a download runs; each rebuild of the natural rows disables their buttons and the
    /// engine button while it is set.
    /// </summary>
    private bool _downloading;
    /// <summary>
    /// The voices last fetched for the account's key; null until a fetch succeeds, and cleared when
    /// the service changes.
    /// </summary>
    private IReadOnlyList<CloudVoice>? _elevenVoices;

    public VoicesPage() => InitializeComponent();

    public void Refresh()
    {
        // Held true for the whole refill, including the nested FillCloud and FillNatural calls,
        // and cleared only at the end.
        _loading = true;
        var speech = AppHost.Current.Settings.Speech;
        // Collects the display name of each language that has no installed Windows voice, to build
        // the warning below.
        var missing = new List<string>();
        Fill(ArabicBox, "ar", speech.ArabicVoice, "Arabic", missing);
        Fill(EnglishBox, "en", speech.EnglishVoice, "English", missing);
        Fill(GermanBox, "de", speech.GermanVoice, "German", missing);
        FillCloud();
        NaturalBox.IsChecked = speech.Natural;
        FillNatural();
        RateSlider.Value = speech.Rate;
        RateText.Text = $"{speech.Rate:0.0}×";
        // The card shows only when at least one language is missing; for example, with Arabic and
        // German missing the text reads "No Arabic / German voice is installed on this PC."
        MissingCard.Visibility = missing.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        MissingText.Text = "No " + string.Join(" / ", missing)
            + " voice is installed on this PC.";
        _loading = false;
    }

    /// <summary>
    /// The cloud voice (Pro): which service, its own key, which of the account's
    /// voices, which model. Off by default — with it off, everything stays local.
    /// </summary>
    private void FillCloud()
    {
        var speech = AppHost.Current.Settings.Speech;
        // Saves the caller's flag and restores it at the end, so a call from Refresh leaves
        // _loading true while a call from a handler returns it to false.
        var loading = _loading;
        _loading = true;

        // The empty value stands for no cloud service, which is why the checks below use the
        // length of Cloud.
        CloudBox.ItemsSource = new List<Choice>
        {
            new(string.Empty, "Off — use the local voices"),
            new("elevenlabs", "ElevenLabs"),
            new("openai", "OpenAI (or a compatible server)"),
        };
        CloudBox.SelectedValue = speech.Cloud;

        var eleven = speech.Cloud == "elevenlabs";
        // With no service chosen, the key, model and voice boxes stay disabled; they are still
        // filled with the second service's lists, since eleven is false.
        var shown = speech.Cloud.Length > 0;
        CloudKeyBox.IsEnabled = shown;
        CloudModelBox.IsEnabled = shown;
        CloudVoiceBox.IsEnabled = shown;

        CloudModelBox.ItemsSource = (eleven
            ? CloudVoices.ElevenLabsModels
            : CloudVoices.OpenAiModels)
            .Select(m => new Choice(m.Id, m.Name)).ToList();
        // With no saved model, the first model of the current service's list is selected; for
        // example, an empty CloudModel with "openai" selects OpenAiModels[0].
        CloudModelBox.SelectedValue = speech.CloudModel.Length > 0
            ? speech.CloudModel
            : (eleven ? CloudVoices.ElevenLabsModels : CloudVoices.OpenAiModels)[0].Id;

        // The first service's voices come only from a fetch, so before one they are an empty list;
        // the second service's voices are a fixed list.
        var voices = eleven
            ? _elevenVoices ?? []
            : CloudVoices.OpenAiVoices;
        var items = voices.Select(v => new Choice(
            v.Id, v.Name + (v.Description.Length > 0 ? " — " + v.Description : string.Empty)))
            .ToList();
        // A chosen voice that is not in the list (the account has others) still shows.
        if (eleven && speech.CloudVoice.Length > 0 && items.All(c => !Equals(c.Value, speech.CloudVoice)))
        {
            // The saved voice goes first with its id in the label, so selecting it below still
            // finds an item.
            items.Insert(0, new Choice(speech.CloudVoice, "Your chosen voice (" + speech.CloudVoice + ")"));
        }

        // With no voices loaded yet, the premade voice stands in.
        if (eleven && items.Count == 0)
        {
            // Its empty value is the one saved when this placeholder is picked.
            items.Add(new Choice(string.Empty, "George — a premade voice that speaks every language"));
        }

        CloudVoiceBox.ItemsSource = items;
        // A saved voice wins; otherwise the first item's value is selected, which is null when the
        // list is empty.
        CloudVoiceBox.SelectedValue = speech.CloudVoice.Length > 0
            ? speech.CloudVoice
            : items.FirstOrDefault()?.Value;
        LoadVoicesButton.Visibility = eleven ? Visibility.Visible : Visibility.Collapsed;

        var openai = speech.Cloud == "openai" ? Visibility.Visible : Visibility.Collapsed;
        // The style and address fields are only shown for the second service.
        StyleLabel.Visibility = CloudStyleBox.Visibility = AddressLabel.Visibility = CloudAddressBox.Visibility = openai;
        CloudStyleBox.Text = speech.CloudStyle;
        CloudAddressBox.Text = speech.CloudBaseUrl;
        // The status only says whether a key is stored; it does not check the key.
        CloudStatus.Text = !shown ? string.Empty
            : speech.CloudKey.Length > 0
                ? "✓ Key saved (encrypted for your Windows user). Read aloud now uses this voice."
                : "Paste your key and press Save key.";

        _loading = loading;
    }

    private void OnCloudChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores events raised while filling, and selections whose value is not a string.
        if (_loading || CloudBox.SelectedValue is not string cloud)
        {
            return;
        }

        var speech = AppHost.Current.Settings.Speech;
        // Picking the service that is already set keeps its key, voice and model and only redraws.
        if (cloud != speech.Cloud)
        {
            // The voices and the style of one service mean nothing to the other.
            speech.Cloud = cloud;
            speech.CloudKey = string.Empty;
            speech.CloudVoice = string.Empty;
            speech.CloudModel = string.Empty;
            _elevenVoices = null;
        }

        // Redraws even when nothing changed, so the enabled fields and the model and voice lists
        // match the service.
        FillCloud();
    }

    private async void OnCloudKey(object sender, RoutedEventArgs e)
    {
        var speech = AppHost.Current.Settings.Speech;
        var key = CloudKeyBox.Password.Trim();
        // An empty or blank entry clears the stored key; otherwise only the protected form is kept
        // in the settings.
        speech.CloudKey = key.Length == 0 ? string.Empty : WindowsIntegration.Protect(key);
        // Clears the password box so the plain key does not stay on screen.
        CloudKeyBox.Clear();
        FillCloud();

        // ElevenLabs' voices are fetched, not typed — so the key has to be here
        // before the list can be. OpenAI's are fixed, and the style is the knob.
        if (speech.Cloud == "elevenlabs" && key.Length > 0)
        {
            // The plain key from the box is used here, not the stored protected one.
            await LoadVoicesAsync(key);
        }
    }

    private async void OnLoadVoices(object sender, RoutedEventArgs e)
    {
        var speech = AppHost.Current.Settings.Speech;
        // Does nothing when no key is stored; otherwise the stored key is unprotected before the
        // fetch.
        if (speech.CloudKey.Length > 0)
        {
            await LoadVoicesAsync(WindowsIntegration.Unprotect(speech.CloudKey));
        }
    }

    /// <summary>Pulls the account's voices from ElevenLabs, and shows what came back.</summary>
    private async Task LoadVoicesAsync(string key)
    {
        CloudStatus.Text = "Loading your ElevenLabs voices…";
        try
        {
            // On success the fetched list replaces the cached one and the voice box is rebuilt
            // from it.
            _elevenVoices = await CloudSpeaker.ElevenLabsVoicesAsync(key, CancellationToken.None);
            FillCloud();
            CloudStatus.Text = $"✓ {_elevenVoices.Count} voices. Add more (also Arabic voices) in"
                + " ElevenLabs' Voice Library, then load again.";
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
        {
            // Only HTTP failures and cancellations are shown here; other exceptions are not caught
            // in this method.
            CloudStatus.Text = "Could not load the voices: " + error.Message;
        }
    }

    private void OnCloudModel(object sender, SelectionChangedEventArgs e)
    {
        // Ignored while filling, so setting the default model in FillCloud does not save it as a
        // choice.
        if (!_loading && CloudModelBox.SelectedValue is string model)
        {
            AppHost.Current.Settings.Speech.CloudModel = model;
        }
    }

    private void OnCloudVoice(object sender, SelectionChangedEventArgs e)
    {
        if (!_loading && CloudVoiceBox.SelectedValue is string voice)
        {
            AppHost.Current.Settings.Speech.CloudVoice = voice;
        }
    }

    /// <summary>
    /// Saves the text exactly as typed, without trimming.
    /// </summary>
    private void OnCloudStyle(object sender, RoutedEventArgs e) =>
        AppHost.Current.Settings.Speech.CloudStyle = CloudStyleBox.Text;

    private void OnCloudAddress(object sender, RoutedEventArgs e) =>
        AppHost.Current.Settings.Speech.CloudBaseUrl = CloudAddressBox.Text;

    /// <summary>
    /// Speaks a sample in the button's language, so the cloud voice can be heard.
    /// </summary>
    private async void OnCloudTest(object sender, RoutedEventArgs e)
    {
        // The button's Tag must be one of the keys in Samples.
        var language = (string)((Button)sender).Tag;
        CloudStatus.Text = "Speaking…";
        var error = await AppHost.Current.Speech.SpeakAsync(Samples[language], language);
        // A null result from SpeakAsync means the sample was spoken; any other value is shown as
        // the error text.
        CloudStatus.Text = error ?? "✓ That was the cloud voice.";
    }

    /// <summary>
    /// The natural voices: Piper and its voices, or the Windows ones. Checking
    /// Natural with nothing installed falls back to Windows until an install.
    /// </summary>
    private void FillNatural()
    {
        var speech = AppHost.Current.Settings.Speech;
        // Read once per rebuild, so the engine line and every row's button agree.
        var engine = NaturalSpeaker.EngineInstalled;

        EngineText.Text = engine ? "✓ Piper is installed." : "Piper is not installed yet.";
        EngineButton.Visibility = engine ? Visibility.Collapsed : Visibility.Visible;
        EngineButton.IsEnabled = !_downloading;

        // The rows are rebuilt from nothing each time, with new boxes, buttons and handlers.
        NaturalRows.Children.Clear();
        foreach ((string language, string name) in new[]
        {
            ("ar", "Arabic"),
            ("de", "German"),
            ("en", "English"),
        })
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var label = new TextBlock
            {
                Text = name,
                Width = 80,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var box = new ComboBox
            {
                Width = 330,
                DisplayMemberPath = "Label",
                SelectedValuePath = "Value",
                Margin = new Thickness(0, 0, 8, 0),
            };
            var voices = NaturalVoice.All.Where(v => v.Language == language).ToList();
            box.ItemsSource = voices.Select(v => new Choice(v.Id,
                v.Name + " — " + v.Description
                    + (NaturalSpeaker.IsInstalled(v) ? "  ✓" : string.Empty))).ToList();
            // The box shows the voice the settings give for this language.
            box.SelectedValue = speech.NaturalVoiceFor(language);

            // Download then Test: one button, whichever applies, for the voice
            // shown — so changing the dropdown never loses the Download button.
            var chosen = NaturalVoice.Find(speech.NaturalVoiceFor(language)) ?? voices[0];
            var installed = NaturalSpeaker.IsInstalled(chosen);
            var action = new Button
            {
                Style = (Style)FindResource("PlainButton"),
                Content = installed
                    ? "Test"
                    : "Download (60 MB)",
                IsEnabled = !_downloading && (engine || !installed),
                Margin = new Thickness(0, 0, 8, 0),
            };
            // Each box writes only its own language's setting; any code other than "ar" or "de"
            // goes to English.
            box.SelectionChanged += (_, _) =>
            {
                if (box.SelectedValue is string id)
                {
                    switch (language)
                    {
                        case "ar":
                            speech.NaturalArabic = id;
                            break;
                        case "de":
                            speech.NaturalGerman = id;
                            break;
                        default:
                            speech.NaturalEnglish = id;
                            break;
                    }

                    // Refill once the selection change has finished — clearing the
                    // rows now would remove the box under the event that fired it.
                    Dispatcher.BeginInvoke(FillNatural);
                }
            };
            action.Click += async (_, _) =>
            {
                // Reads the setting again at click time, falling back to the voice captured when
                // the row was built.
                var voice = NaturalVoice.Find(speech.NaturalVoiceFor(language)) ?? chosen;
                if (NaturalSpeaker.IsInstalled(voice))
                {
                    await TestAsync(language);
                }
                else
                {
                    await DownloadAsync(
                        "Downloading " + voice.Name + "…",
                        (progress, cancellation)
                            => NaturalSpeaker.DownloadVoiceAsync(voice, progress, cancellation));
                }
            };

            DockPanel.SetDock(label, Dock.Left);
            row.Children.Add(label);
            row.Children.Add(box);
            row.Children.Add(action);
            NaturalRows.Children.Add(row);
        }
    }

    private void OnNatural(object sender, RoutedEventArgs e)
    {
        AppHost.Current.Settings.Speech.Natural = NaturalBox.IsChecked == true;
        // Only the setting is written here; the rows are not rebuilt.
        if (NaturalBox.IsChecked == true && !NaturalSpeaker.EngineInstalled)
        {
            NaturalStatus.Text = "Download Piper and at least one voice; until then the Windows voices read.";
        }
    }

    private async void OnInstallEngine(object sender, RoutedEventArgs e) =>
        await DownloadAsync("Downloading Piper…", NaturalSpeaker.InstallEngineAsync);

    /// <summary>Downloads with progress — the voice files are large.</summary>
    [SuppressMessage(
        "Design",
        "CA1031:Do not catch general exception types",
        Justification = "A download has many ways to fail; the message says so.")]
    private async Task DownloadAsync(
        string what,
        Func<IProgress<(long Done, long Total)>, CancellationToken, Task> work)
    {
        // Rebuilding now disables every download and test button before the work starts.
        _downloading = true;
        FillNatural();
        NaturalProgress.Visibility = Visibility.Visible;
        NaturalProgress.Value = 0;
        NaturalStatus.Text = what;
        try
        {
            // Progress created here reports back on the page's thread, so the bar can be set from
            // work running on the thread pool; the value is a fraction, for example 30 of 60 bytes
            // gives 0.5, and 0 while the total is unknown.
            var progress = new Progress<(long Done, long Total)>(p =>
                NaturalProgress.Value = p.Total > 0 ? (double)p.Done / p.Total : 0);
            // The work runs off the page's thread with no way to cancel it.
            await Task.Run(() => work(progress, CancellationToken.None));
            NaturalStatus.Text = "Done.";
        }
        catch (Exception error)
        {
            // Every failure is logged and its message shown, and the page keeps running.
            Rigel.Shared.Log.Error("Natural voice download failed", error);
            NaturalStatus.Text = "The download failed: " + error.Message;
        }
        finally
        {
            // Runs after success or failure, so the buttons come back and the ✓ marks and button
            // labels reflect what is now installed.
            _downloading = false;
            NaturalProgress.Visibility = Visibility.Collapsed;
            FillNatural();
        }
    }

    /// <summary>Speaks a sample in the shown language, the natural or the Windows way.</summary>
    private async Task TestAsync(string language)
    {
        // Which voice speaks is decided by the speech service from the current settings, which is
        // what lets OnTest switch the natural voices off first.
        var error = await AppHost.Current.Speech.SpeakAsync(Samples[language], language);
        if (error is not null)
        {
            // The message box belongs to the window holding this page.
            MessageBox.Show(Window.GetWindow(this), error, "Ralrorex");
        }
    }

    /// <summary>Fills a language's box with that language's installed voices.</summary>
    private static void Fill(ComboBox box, string language, string selected, string name, List<string> missing)
    {
        List<Choice> items;
        try
        {
            // Each item shows the voice's name with its language, for example "Name (en-US)", and
            // keeps the id as the value.
            items = SpeechService.VoicesFor(language)
                .Select(v => new Choice(v.Id, v.DisplayName + " (" + v.Language + ")"))
                .ToList();
        }
        catch (Exception)
        {
            // When the installed voices cannot be read, the language counts as having none.
            items = [];
        }

        if (items.Count == 0)
        {
            missing.Add(name);
        }

        // Added after the count check, so this entry never hides a missing language; its empty
        // value means the first installed voice.
        items.Insert(0, new Choice(string.Empty, "Automatic (first installed)"));
        box.ItemsSource = items;
        // A saved voice that is no longer installed falls back to the Automatic entry.
        box.SelectedValue = items.Any(i => (string)i.Value == selected) ? selected : string.Empty;
    }

    private void OnVoiceChanged(object sender, SelectionChangedEventArgs e)
    {
        // The box's Tag carries the language code; events before the page has loaded or while
        // filling are ignored.
        if (_loading || !IsLoaded || sender is not ComboBox { SelectedValue: string id, Tag: string language })
        {
            return;
        }

        var speech = AppHost.Current.Settings.Speech;
        switch (language)
        {
            case "ar":
                speech.ArabicVoice = id;
                break;
            case "de":
                speech.GermanVoice = id;
                break;
            default:
                speech.EnglishVoice = id;
                break;
        }
    }

    private void OnRateChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // RateText can still be null when the slider's value changes while the page is being
        // built.
        if (_loading || !IsLoaded || RateText is null)
        {
            return;
        }

        AppHost.Current.Settings.Speech.Rate = e.NewValue;
        // One decimal place, so a rate of 1.5 shows as "1.5×" and 1 as "1.0×".
        RateText.Text = $"{e.NewValue:0.0}×";
    }

    private async void OnTest(object sender, RoutedEventArgs e)
    {
        // These buttons test the Windows voices, so the natural voices are
        // switched off while the sample is spoken.
        if (sender is Button { Tag: string language })
        {
            var speech = AppHost.Current.Settings.Speech;
            var natural = speech.Natural;
            // The earlier value is restored in the finally block, even when speaking throws,
            // rather than being set back to true.
            speech.Natural = false;
            try
            {
                await TestAsync(language);
            }
            finally
            {
                speech.Natural = natural;
            }
        }
    }
}
