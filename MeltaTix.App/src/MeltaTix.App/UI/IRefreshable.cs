namespace MeltaTix.App.UI;

/// <summary>A page that re-reads its state each time the main window shows it.</summary>
public interface IRefreshable
{
    void Refresh();
}
