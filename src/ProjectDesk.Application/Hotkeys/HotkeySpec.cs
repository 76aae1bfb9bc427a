using ProjectDesk.Win32;

namespace ProjectDesk.Application.Hotkeys;

/// <summary>
/// An immutable hotkey combination. <see cref="Modifiers"/> and <see cref="VirtualKey"/> are the
/// compact binary form (the <c>MOD_*</c> flags plus the Windows virtual-key code) used for
/// comparison; <see cref="NormalizedText"/> is the stable human form.
/// </summary>
public readonly record struct HotkeySpec(uint Modifiers, uint VirtualKey, string NormalizedText)
{
    /// <summary>
    /// The modifier flags with <c>MOD_NOREPEAT</c> (0x4000) cleared, so two combinations that differ
    /// only in that flag compare equal.
    /// </summary>
    public uint ModifiersCore => Modifiers & ModifierMask;

    /// <summary>
    /// Every bit except 0x4000 survives, so all four modifier flags and any other set bits still
    /// take part in equality.
    /// </summary>
    private const uint ModifierMask = ~NativeMethods.MOD_NOREPEAT;
}
