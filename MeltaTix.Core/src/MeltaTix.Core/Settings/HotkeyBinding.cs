namespace MeltaTix.Core.Settings;

[Flags]
public enum HotkeyModifiers
{
    None = 0,
    Ctrl = 1,
    Alt = 2,
    Shift = 4,
    Win = 8,
}

/// <summary>A global shortcut: modifiers and a Windows virtual-key code.</summary>
public sealed record HotkeyBinding(HotkeyModifiers Modifiers, int Key)
{
    /// <summary>
    /// The virtual-key codes that IsValid accepts without a modifier; F13 to F24 are one contiguous
    /// range.
    /// </summary>
    private const int PrintScreen = 0x2C, Pause = 0x13, ScrollLock = 0x91, F13 = 0x7C, F24 = 0x87;

    /// <summary>Print Screen alone.</summary>
    public static HotkeyBinding Default { get; } = new(HotkeyModifiers.None, PrintScreen);

    /// <summary>A key with at least one modifier, or one of the keys that work alone: Print Screen,
    /// Pause, Scroll Lock and F13–F24.</summary>
    public bool IsValid => Key is > 0 and < 0xFF &&
        (Modifiers != HotkeyModifiers.None || Key is PrintScreen or Pause or ScrollLock or >= F13 and <= F24);

    public override string ToString()
    {
        // Modifiers always print in the order Ctrl, Alt, Shift, Win, whatever order the flags were
        // set in, e.g. "Ctrl + Shift + S".
        var parts = new List<string>();
        if (Modifiers.HasFlag(HotkeyModifiers.Ctrl)) parts.Add("Ctrl");
        if (Modifiers.HasFlag(HotkeyModifiers.Alt)) parts.Add("Alt");
        if (Modifiers.HasFlag(HotkeyModifiers.Shift)) parts.Add("Shift");
        if (Modifiers.HasFlag(HotkeyModifiers.Win)) parts.Add("Win");
        parts.Add(KeyName(Key));
        return string.Join(" + ", parts);
    }

    /// <summary>
    /// Digit and letter keys print as their own character, since their codes match ASCII; 0x70
    /// gives "F1", 0x7B "F12" and F24 "F24".
    /// </summary>
    private static string KeyName(int key) => key switch
    {
        PrintScreen => "Print Screen",
        Pause => "Pause",
        ScrollLock => "Scroll Lock",
        0x20 => "Space",
        0x2D => "Insert",
        0x2E => "Delete",
        0x24 => "Home",
        0x23 => "End",
        0x21 => "Page Up",
        0x22 => "Page Down",
        >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)key).ToString(),
        >= 0x70 and <= F24 => "F" + (key - 0x6F),
        _ => $"Key 0x{key:X2}",
    };
}
