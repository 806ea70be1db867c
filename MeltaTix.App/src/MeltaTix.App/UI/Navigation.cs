using System.Windows;

namespace MeltaTix.App.UI;

/// <summary>Lets inline links jump to another page.</summary>
internal static class Navigation
{
    public static void Go(string page)
    {
        // Keeps text after the first dot: "Pages.history" becomes "history".
        var tag = page.Contains('.') ? page[(page.IndexOf('.') + 1)..] : page;
        (Application.Current.MainWindow as MainWindow)?.Navigate(tag);
    }
}
