/*
 * Supplies fixed app identity strings and a version read once from the assembly's informational
 * version attribute.
 */
using System.Reflection;

namespace MeltaTix.App.Services;

internal static class AppInfo
{
    public const string Name = "MeltaTix";
    public const string Author = "Lansanor Abu Evrenix Lanvotec";
    public const string AuthorUrl = "https://ixdavik.com";

    /// <summary>
    /// Falls back to the literal when the assembly carries no informational version attribute.
    /// </summary>
    public static string Version { get; } =
        typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? "1.1.0";
}
