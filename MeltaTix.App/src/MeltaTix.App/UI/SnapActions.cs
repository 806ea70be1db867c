namespace MeltaTix.App.UI;

/// <summary>What the overlay hands on without making a job of it.</summary>
internal enum OverlayOutput
{
    Copy,
    Save,
    ImageAi,
    Chat,
}

/// <summary>
/// The overlay's optional buttons: each is shown only when a handler is set. MeltaTix sets the
/// recording handler; the image-AI and chat handlers are for the maker's other apps that share the overlay.
/// </summary>
internal static class SnapActions
{
    /// <summary>Starts recording the area (virtual-desktop pixels); returns why it could not, or null.</summary>
    public static Func<System.Drawing.Rectangle, string?>? RecordHandler { get; set; }

    /// <summary>
    /// Both take the snap's image bytes. While a handler is null, its button stays hidden.
    /// </summary>
    public static Action<byte[]>? ImageAiHandler { get; set; }

    public static Action<byte[]>? ChatHandler { get; set; }
}
