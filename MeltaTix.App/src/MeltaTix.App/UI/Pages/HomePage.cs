/*
 * Shows a status summary: the snap hotkey, the AI model status, which text engine will read snaps
 * and the installed Windows OCR languages. A setup card appears while the vision model is not
 * ready. Refresh rereads all of this from settings and services each time it is called. The snap
 * button hides the window, then starts capture through the dispatcher 250 ms later.
 */
using System.Windows;
using System.Windows.Controls;
using MeltaTix.App.Services;
using MeltaTix.Core.Settings;

namespace MeltaTix.App.UI.Pages;

public partial class HomePage : UserControl, IRefreshable
{
    public HomePage()
    {
        InitializeComponent();
    }

    public void Refresh()
    {
        var settings = AppHost.Current.Settings;
        HotkeyText.Text = settings.General.Hotkey.ToString();
        ModelStatus.Text = AppHost.Current.Vision.Status;
        // Any other engine value resolves by readiness: the AI model when it is ready, otherwise
        // Windows OCR.
        EngineStatus.Text = settings.Vision.TextEngine switch
        {
            TextEngine.WindowsOcr => "Windows OCR",
            TextEngine.Model => "AI model",
            _ => settings.Vision.IsReady ? "Automatic → AI model" : "Automatic → Windows OCR",
        };

        // An exception while querying OCR languages is reported the same way as having none
        // installed.
        try
        {
            var languages = WindowsOcr.InstalledLanguages;
            OcrStatus.Text = languages.Count == 0 ? "None installed" : string.Join(", ", languages);
        }
        catch (Exception)
        {
            OcrStatus.Text = "None installed";
        }

        SetupCard.Visibility = settings.Vision.IsReady ? Visibility.Collapsed : Visibility.Visible;
        SetupText.Text = "Download Qwen3-VL 4B (Q8) under AI models. It reads Arabic reliably (Windows OCR often has no Arabic installed), handles tables and writes the image prompts. Text extraction already works without it through Windows OCR.";
    }

    /// <summary>
    /// Does nothing when the page is not hosted in a MainWindow.
    /// </summary>
    private void OnGoModels(object sender, RoutedEventArgs e) => (Window.GetWindow(this) as MainWindow)?.Navigate("models");

    private void OnSnap(object sender, RoutedEventArgs e)
    {
        // Hide this window first so it can never end up in a snap; the capture starts a beat later.
        Window.GetWindow(this)?.Hide();
        Dispatcher.BeginInvoke(async () =>
        {
            await Task.Delay(250);
            App.Capture.Start();
        });
    }
}
