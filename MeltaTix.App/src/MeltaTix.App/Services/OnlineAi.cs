using System.ComponentModel;
using System.Text.Json;
using MeltaTix.Core.Infrastructure;
using MeltaTix.Core.Online;
using Rigel.Shared;

namespace MeltaTix.App.Services;

/// <summary>
/// The online models: their settings, kept in a JSON file in the data folder with every key sealed
/// for the Windows user, and Snap's online path. Any change is saved and announced.
/// </summary>
internal static class OnlineAi
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static string _file = string.Empty;

    public static OnlineSettings Settings { get; private set; } = new();

    /// <summary>Raised after any change to the providers, models or keys.</summary>
    public static event Action? Changed;

    /// <summary>Snap's online path, reading the current settings and keys.</summary>
    public static OnlineVision Vision { get; } = new(() => Settings, Key);

    public static void Start(AppPaths paths)
    {
        _file = Path.Combine(paths.Root, "online.json");
        try
        {
            if (File.Exists(_file))
                Settings = JsonSerializer.Deserialize<OnlineSettings>(File.ReadAllText(_file), Json) ?? new OnlineSettings();
        }
        catch (Exception error) when (error is JsonException or IOException)
        {
            Log.Warn("Online settings could not be read; starting without providers", error);
        }
        Settings.PropertyChanged += OnChanged;
        foreach (var provider in Settings.Providers) provider.PropertyChanged += OnChanged;
    }

    /// <summary>Saves and announces a change made to the settings or a provider.</summary>
    public static void Touch()
    {
        SaveNow();
        Changed?.Invoke();
    }

    public static void SaveNow()
    {
        if (_file.Length == 0) return;
        try
        {
            File.WriteAllText(_file, JsonSerializer.Serialize(Settings, Json));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Log.Error("Saving the online settings failed", error);
        }
    }

    public static void AddProvider(OnlineProvider provider)
    {
        provider.PropertyChanged += OnChanged;
        Settings.Providers.Add(provider);
        Touch();
    }

    public static void RemoveProvider(OnlineProvider provider)
    {
        provider.PropertyChanged -= OnChanged;
        Settings.Providers.Remove(provider);
        Touch();
    }

    /// <summary>Seals and stores the provider's key; a blank key clears it.</summary>
    public static void SetKey(OnlineProvider provider, string key)
    {
        provider.ProtectedKey = string.IsNullOrWhiteSpace(key) ? string.Empty : WindowsIntegration.Protect(key.Trim());
        Touch();
    }

    /// <summary>The provider's key in plain text; empty when it has none.</summary>
    public static string Key(OnlineProvider provider) => WindowsIntegration.Unprotect(provider.ProtectedKey);

    /// <summary>Why a chosen model can't be used, or null when it can.</summary>
    public static string? Problem(string reference)
    {
        if (Settings.Find(reference) is not null) return null;
        if (!Settings.Enabled) return "Online models are switched off on the Online models page.";
        if (OnlineModelRef.Parse(reference) is not { } parsed) return "This is not an online model.";
        var provider = Settings.Providers.FirstOrDefault(p => p.Id == parsed.ProviderId);
        return provider is null ? "Its provider was removed."
            : !provider.Enabled ? $"{provider.Name} is switched off."
            : $"{provider.Name} no longer lists {parsed.ModelId}.";
    }

    /// <summary>"Provider · model" for a reference, as far as it is still known.</summary>
    public static string Describe(string reference)
    {
        if (OnlineModelRef.Parse(reference) is not { } parsed) return reference;
        var provider = Settings.Providers.FirstOrDefault(p => p.Id == parsed.ProviderId);
        return $"{provider?.Name ?? "Removed provider"} · {parsed.ModelId}";
    }

    private static void OnChanged(object? sender, PropertyChangedEventArgs e) => Touch();
}
