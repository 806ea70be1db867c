/*
 * Backs the Settings tab, bound to the whole settings object. It shows the global hotkey and, when
 * the hotkey is caught through a keyboard hook, explains the hook's limits. It offers to take the
 * Print Screen key from Windows through a per-user registry value. Changing the hotkey releases
 * it, shows a capture dialog and registers either the new binding or the old one again, saving
 * only a binding that registered. Other handlers set the screenshot folder and startup, open the
 * data, models and log locations, and unload the vision model.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Rigel.Shared;
using MeltaTix.App.Services;
using MeltaTix.Core.Settings;

namespace MeltaTix.App.UI.Pages;

public partial class SettingsPage : UserControl, IRefreshable
{
    /// <summary>
    /// Windows virtual-key code for Print Screen, compared with the hotkey's Key.
    /// </summary>
    private const int VkSnapshot = 0x2C;

    public SettingsPage()
    {
        InitializeComponent();
        Root.DataContext = AppHost.Current.Settings;
        DataPath.Text = $"{AppHost.Current.Paths.Root}\nModels: {AppHost.Current.Paths.SharedModelsRoot}";
    }

    public void Refresh()
    {
        HotkeyText.Text = AppHost.Current.Settings.General.Hotkey.ToString();
        HotkeyError.Text = string.Empty;
        // The take-over button is offered only when the hook is in use and the hotkey's key is
        // Print Screen.
        bool printScreen = App.Hotkey.UsingHook && AppHost.Current.Settings.General.Hotkey.Key == VkSnapshot;
        HotkeyInfo.Text = App.Hotkey.UsingHook
            ? "Windows (or another app) owns Print Screen, so MeltaTix catches the key with a keyboard hook. That works almost everywhere \u2014 but not while a game or program that runs as administrator is in front: Windows hides the keys from MeltaTix there. Fix: let MeltaTix own Print Screen (below), or choose a shortcut with Ctrl/Alt \u2014 those work everywhere."
            : string.Empty;
        TakePrintButton.Visibility = printScreen ? Visibility.Visible : Visibility.Collapsed;
        SaveFolderText.Text = AppHost.Current.Settings.General.EffectiveSaveFolder;
    }

    private void OnTakePrintScreen(object sender, RoutedEventArgs e)
    {
        try
        {
            using Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Control Panel\\Keyboard")!;
            // A DWORD 0 in this value turns off Windows' own use of Print Screen for screen
            // snipping.
            key.SetValue("PrintScreenKeyForSnippingEnabled", 0, RegistryValueKind.DWord);
        }
        catch (Exception ex)
        {
            HotkeyError.Text = "Could not change the Windows setting: " + ex.Message;
            return;
        }

        // Registers the same hotkey again; whether UsingHook is still set afterwards decides which
        // message follows.
        App.Hotkey.Register(AppHost.Current.Settings.General.Hotkey);
        // Refresh rewrites HotkeyInfo, so the message below must be set after it.
        Refresh();
        HotkeyInfo.Text = App.Hotkey.UsingHook
            ? "Done. Windows applies it after you sign out and in again \u2014 then Print Screen also works in games that run as administrator. If another app (Lightshot, OneDrive, Dropbox) owns the key, turn its Print Screen option off too."
            : "Done: MeltaTix now owns Print Screen directly, also in games that run as administrator.";
    }

    private void OnChangeSaveFolder(object sender, RoutedEventArgs e)
    {
        GeneralSettings general = AppHost.Current.Settings.General;
        OpenFolderDialog dialog = new()
        {
            Title = "Folder for screenshots",
            InitialDirectory = general.EffectiveSaveFolder,
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            general.SaveFolder = dialog.FolderName;
            Refresh();
        }
    }

    private void OnOpenSaveFolder(object sender, RoutedEventArgs e) =>
        Open(AppHost.Current.Settings.General.EffectiveSaveFolder);

    private void OnChangeHotkey(object sender, RoutedEventArgs e)
    {
        GeneralSettings general = AppHost.Current.Settings.General;
        // The current hotkey is released while the capture dialog is open; every path below
        // registers one again.
        App.Hotkey.Unregister();
        HotkeyCaptureWindow capture = new() { Owner = Window.GetWindow(this) };
        HotkeyBinding? chosen = capture.ShowDialog() == true ? capture.Result : null;
        // Cancelling the dialog makes the old hotkey the requested one again.
        HotkeyBinding requested = chosen ?? general.Hotkey;
        string? error = App.Hotkey.Register(requested);
        // After a cancel, an error from re-registering the old hotkey is not shown, and the
        // setting is rewritten with the same value.
        if (error is not null && chosen is not null)
        {
            HotkeyError.Text = error;
            // Restores the old binding; the rejected one is never stored in the settings.
            App.Hotkey.Register(general.Hotkey);
            return;
        }
        general.Hotkey = requested;
        Refresh();
    }

    /// <summary>
    /// Reads the setting rather than the checkbox, so it relies on the binding having already
    /// stored the new value.
    /// </summary>
    private void OnStartupChanged(object sender, RoutedEventArgs e) =>
        WindowsIntegration.SetStartWithWindows(AppHost.Current.Settings.General.StartWithWindows);

    private void OnOpenData(object sender, RoutedEventArgs e) => Open(AppHost.Current.Paths.Root);

    private void OnOpenModels(object sender, RoutedEventArgs e) => Open(AppHost.Current.Paths.SharedModelsRoot);

    private void OnOpenLog(object sender, RoutedEventArgs e)
    {
        // Nothing happens when no log path is set or the file does not exist yet.
        if (Log.FilePath is { } path && File.Exists(path))
        {
            Open(path);
        }
    }

    private void OnUnload(object sender, RoutedEventArgs e) => AppHost.Current.Vision.Unload();

    private static void Open(string path)
    {
        // A directory or an extensionless path is created itself; a file path creates only its
        // parent, e.g. "x\log.txt" creates "x".
        Directory.CreateDirectory(Directory.Exists(path) || !Path.HasExtension(path) ? path : Path.GetDirectoryName(path)!);
        // The shell opens a folder in a file window, or a file with its associated program.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}
