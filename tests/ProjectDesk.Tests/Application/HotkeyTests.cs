/*
 * Checks HotkeySyntax: parsing hotkey text into Win32 modifier flags and a virtual-key code, its
 * normalized spelling, and the error text for refused input. It also validates a whole
 * action-to-hotkey set, including conflicts between actions.
 */
using ProjectDesk.Application.Hotkeys;

namespace ProjectDesk.Tests.Application;

public sealed class HotkeyTests
{
    /// <summary>The settings' hotkey set is normalized per action and checked for duplicates across actions.</summary>
    [Fact]
    public void Settings_set_is_normalized_and_a_repeated_combination_is_refused()
    {
        // Modifiers come out ordered Ctrl, Alt, Shift, Win, and key names are title-cased. A blank
        // entry is accepted and stored as an empty string.
        Assert.True(HotkeySyntax.TryValidateSet(
            new Dictionary<string, string?> { ["Capturar"] = "alt+CONTROL+c", ["Overlay"] = " ", ["Restaurar"] = "Shift+Win+f5" },
            out var normalized, out var error));
        Assert.Null(error);
        Assert.Equal(new Dictionary<string, string> { ["Capturar"] = "Ctrl+Alt+C", ["Overlay"] = "", ["Restaurar"] = "Shift+Win+F5" }, normalized);

        // Texts that normalize to the same combination fail with both action names in the error,
        // and the normalized map comes back empty.
        Assert.False(HotkeySyntax.TryValidateSet(
            new Dictionary<string, string?> { ["Capturar"] = "Ctrl+Alt+C", ["Restaurar"] = "Alt+Ctrl+c" }, out normalized, out error));
        Assert.Equal("Conflito: Capturar e Restaurar usam Ctrl+Alt+C.", error);
        Assert.Empty(normalized);

        // A set error is prefixed by the action's name, and a key with no modifier is refused.
        Assert.False(HotkeySyntax.TryValidateSet(new Dictionary<string, string?> { ["Overlay"] = "F9" }, out _, out error));
        Assert.Equal("Overlay: Use o formato Modificador+Tecla (ex.: Ctrl+Alt+C).", error);
    }

    [Theory]
    [InlineData("Ctrl+Alt+C", 0x3u, 0x43u, "Ctrl+Alt+C")]
    [InlineData("shift + ctrl + 7", 0x6u, 0x37u, "Ctrl+Shift+7")]
    [InlineData("Win+F24", 0x8u, 0x87u, "Win+F24")]
    [InlineData("Ctrl+Ctrl+esc", 0x2u, 0x1Bu, "Ctrl+Escape")]
    [InlineData("Alt+PageDown", 0x1u, 0x22u, "Alt+PageDown")]
    [InlineData("Ctrl+OemMinus", 0x2u, 0xBDu, "Ctrl+OemMinus")]
    public void Text_parses_to_the_win32_modifiers_and_virtual_key(string text, uint modifiers, uint vk, string normalized)
    {
        Assert.True(HotkeySyntax.TryParseRequired(text, out var spec, out var error));
        Assert.Equal((modifiers, vk, normalized, (string?)null), (spec.Modifiers, spec.VirtualKey, spec.NormalizedText, error));
    }

    [Theory]
    [InlineData("F12", "Use o formato Modificador+Tecla (ex.: Ctrl+Alt+C).")]
    [InlineData("Ctrl+A+B", "Informe apenas uma tecla principal (além dos modificadores).")]
    [InlineData("Ctrl+Alt", "Tecla não reconhecida: ''.")]
    [InlineData("Ctrl+F25", "Tecla não reconhecida: 'F25'.")]
    [InlineData("", "Atalho vazio.")]
    public void Invalid_text_is_refused_with_its_reason(string text, string expected)
    {
        Assert.False(HotkeySyntax.TryParseRequired(text, out _, out var error));
        Assert.Equal(expected, error);
    }
}
