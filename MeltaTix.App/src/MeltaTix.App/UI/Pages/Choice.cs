namespace MeltaTix.App.UI.Pages;

/// <summary>One option of a combo box on the Voices page: the stored value and what is shown.</summary>
public sealed record Choice(object Value, string Label);
