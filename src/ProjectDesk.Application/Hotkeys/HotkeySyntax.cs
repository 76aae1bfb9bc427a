namespace ProjectDesk.Application.Hotkeys;

/// <summary>
/// Parses, normalizes and validates user-facing hotkey text. The text form is a small token grammar:
/// <c>Modifier[+Modifier]+Key</c>, e.g. <c>Ctrl+F12</c> or <c>Ctrl+Alt+C</c>.
/// </summary>
public static class HotkeySyntax
{
    // MOD_* — values from the Win32 headers (winuser.h).
    internal const uint ModAlt = 0x0001;
    internal const uint ModCtrl = 0x0002;
    internal const uint ModShift = 0x0004;
    internal const uint ModWin = 0x0008;

    // --- Control virtual keys (wire values from winuser.h, expressed as char literals so the ---
    // --- intent is obvious rather than a bare magic number)                                  ---
    private const uint VkBack = '\x08';
    private const uint VkTab = '\x09';
    private const uint VkReturn = '\x0D';
    private const uint VkEscape = '\x1B';
    private const uint VkSpace = ' ';
    private const uint VkPrior = '\x21'; // Page Up
    private const uint VkNext = '\x22'; // Page Down
    private const uint VkEnd = '\x23';
    private const uint VkHome = '\x24';
    private const uint VkLeft = '\x25';
    private const uint VkUp = '\x26';
    private const uint VkRight = '\x27';
    private const uint VkDown = '\x28';
    private const uint VkInsert = '\x2D';
    private const uint VkDelete = '\x2E';
    private const uint VkOemMinus = '\xBD';
    private const uint VkOemPlus = '\xBB';
    private const uint VkOemComma = '\xBC';
    private const uint VkOemPeriod = '\xBE';

    /// <summary>
    /// Lookup ignores case, so "esc", "ESC" and "Esc" all map to VK_ESCAPE with the canonical
    /// spelling "Escape"; aliases share one canonical name so they normalize identically.
    /// </summary>
    private static readonly Dictionary<string, (uint Vk, string Canonical)> NamedKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Space"] = (VkSpace, "Space"), ["Tab"] = (VkTab, "Tab"),
        ["Escape"] = (VkEscape, "Escape"), ["Esc"] = (VkEscape, "Escape"),
        ["Enter"] = (VkReturn, "Enter"), ["Return"] = (VkReturn, "Enter"),
        ["Back"] = (VkBack, "Back"), ["Backspace"] = (VkBack, "Back"),
        ["Delete"] = (VkDelete, "Delete"), ["Insert"] = (VkInsert, "Insert"),
        ["Home"] = (VkHome, "Home"), ["End"] = (VkEnd, "End"),
        ["PageUp"] = (VkPrior, "PageUp"), ["PageDown"] = (VkNext, "PageDown"),
        ["Left"] = (VkLeft, "Left"), ["Up"] = (VkUp, "Up"), ["Right"] = (VkRight, "Right"), ["Down"] = (VkDown, "Down"),
        ["OemMinus"] = (VkOemMinus, "OemMinus"), ["OemPlus"] = (VkOemPlus, "OemPlus"),
        ["OemComma"] = (VkOemComma, "OemComma"), ["OemPeriod"] = (VkOemPeriod, "OemPeriod"),
    };

    /// <summary>
    /// Parses <paramref name="text"/> into a <see cref="HotkeySpec"/>. An empty or whitespace string
    /// yields a null spec with no error — that is how an action's hotkey is unassigned.
    /// </summary>
    public static bool TryParse(string? text, out HotkeySpec? spec, out string? error)
    {
        spec = null;
        error = null;

        if (string.IsNullOrWhiteSpace(text))
        {
            return true; // explicitly unassigned
        }

        // TrimEntries already trims each token and RemoveEmptyEntries drops blanks, so "Ctrl++C"
        // becomes two parts and "+" alone becomes zero parts.
        var parts = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A lone key such as "F12" or a lone modifier is rejected here, before any token is looked
        // at.
        if (parts.Length < 2)
        {
            error = "Use o formato Modificador+Tecla (ex.: Ctrl+Alt+C).";
            return false;
        }

        uint modifiers = 0;
        string? key = null;

        foreach (var part in parts)
        {
            var token = part.Trim();
            // Repeated modifiers just OR the same flag again, so "Ctrl+Ctrl+C" is accepted and
            // normalizes to "Ctrl+C".
            if (IsCtrl(token))
            {
                modifiers |= ModCtrl;
            }
            else if (token.Equals("Alt", StringComparison.OrdinalIgnoreCase))
            {
                modifiers |= ModAlt;
            }
            else if (token.Equals("Shift", StringComparison.OrdinalIgnoreCase))
            {
                modifiers |= ModShift;
            }
            else if (token.Equals("Win", StringComparison.OrdinalIgnoreCase)
                     || token.Equals("Windows", StringComparison.OrdinalIgnoreCase))
            {
                modifiers |= ModWin;
            }
            else
            {
                // Any token that is not a modifier counts as the key, so a second unrecognized
                // token fails here rather than as an unknown key.
                if (key is not null)
                {
                    error = "Informe apenas uma tecla principal (além dos modificadores).";
                    return false;
                }

                key = token;
            }
        }

        // All-modifier input like "Ctrl+Alt" reaches this point with a null key but still passes;
        // it fails at the next check.
        if (modifiers == 0)
        {
            error = "Inclua pelo menos um modificador (Ctrl, Alt, Shift ou Win).";
            return false;
        }

        // When key is null the message shows empty quotes, because that input had modifiers only.
        if (key is null || !TryParseVirtualKey(key, out var vk, out var canonicalKey))
        {
            error = $"Tecla não reconhecida: '{key}'.";
            return false;
        }

        // Normalizing puts modifiers in a fixed order, so "Shift+ctrl+a" and "Ctrl+Shift+A" give
        // the same text.
        var normalized = FormatNormalized(modifiers, canonicalKey);
        spec = new HotkeySpec(modifiers, vk, normalized);
        return true;
    }

    /// <summary>
    /// Parses <paramref name="text"/> into a non-null <see cref="HotkeySpec"/>. Returns
    /// <c>false</c> with an <paramref name="error"/> when <paramref name="text"/> is empty or invalid.
    /// </summary>
    public static bool TryParseRequired(string? text, out HotkeySpec spec, out string? error)
    {
        if (!TryParse(text, out var optional, out error))
        {
            spec = default;
            return false;
        }

        // A blank input parses successfully as "unassigned"; this method treats that as an error
        // instead.
        if (optional is null)
        {
            spec = default;
            error = "Atalho vazio.";
            return false;
        }

        spec = optional.Value;
        return true;
    }

    /// <summary>
    /// Reports the first conflict among the non-empty combinations of a name→hotkey-text map, or
    /// <c>null</c> when all are distinct. Two actions conflict when they normalize to the same
    /// modifiers+virtual-key (<see cref="HotkeySpec.ModifiersCore"/> + <see cref="HotkeySpec.VirtualKey"/>).
    /// </summary>
    /// <remarks>
    /// This is only the duplicate-assignment check. It does not ask Windows whether a parsed
    /// combination is already owned by another application.
    /// </remarks>
    public static string? FindConflicts(IReadOnlyDictionary<string, string?> namedHotkeys)
    {
        var specs = new List<(string Name, HotkeySpec Spec)>();
        // Parsing stops at the first invalid entry, so later entries are never checked for
        // conflicts.
        foreach (var (name, text) in namedHotkeys)
        {
            if (!TryParse(text, out var spec, out var parseError))
            {
                return $"Atalho inválido em {name}: {parseError}";
            }

            if (spec is not null)
            {
                specs.Add((name, spec.Value));
            }
        }

        // Pairwise comparison is quadratic in the number of assigned hotkeys; only the first
        // conflicting pair found is reported.
        for (var i = 0; i < specs.Count; i++)
        {
            for (var j = i + 1; j < specs.Count; j++)
            {
                if (specs[i].Spec.ModifiersCore == specs[j].Spec.ModifiersCore
                    && specs[i].Spec.VirtualKey == specs[j].Spec.VirtualKey)
                {
                    return $"Conflito: {specs[i].Name} e {specs[j].Name} usam {specs[i].Spec.NormalizedText}.";
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Normalizes every populated value in <paramref name="namedHotkeys"/> and checks cross-action
    /// conflicts. Unassigned entries (blank) remain explicitly unassigned in the normalized map.
    /// Keys are compared ordinally (case-insensitive).
    /// </summary>
    public static bool TryValidateSet(IReadOnlyDictionary<string, string?> namedHotkeys, out Dictionary<string, string> normalized, out string? error)
    {
        normalized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        error = null;

        foreach (var (name, text) in namedHotkeys)
        {
            // TryParse writes the error straight into the out parameter, which is then prefixed
            // with the entry name.
            if (!TryParse(text, out var spec, out error))
            {
                error = $"{name}: {error}";
                // On failure the caller always receives an empty map, never a partly filled one.
                normalized = new Dictionary<string, string>();
                return false;
            }

            // Names differing only in case collapse into one entry, the last one winning, because
            // the map is case-insensitive.
            normalized[name] = spec?.NormalizedText ?? string.Empty;
        }

        // The normalized texts are parsed again here; blank entries come back as unassigned and
        // are skipped by the conflict check.
        error = FindConflicts(normalized.ToDictionary(kv => kv.Key, kv => kv.Value));
        if (error is not null)
        {
            normalized = new Dictionary<string, string>();
            return false;
        }

        return true;
    }

    private static string FormatNormalized(uint modifiers, string key)
    {
        // Order Ctrl, Alt, Shift, Win is fixed regardless of input order; key goes last.
        var tokens = new List<string>(capacity: 4);
        if ((modifiers & ModCtrl) != 0)
        {
            tokens.Add("Ctrl");
        }

        if ((modifiers & ModAlt) != 0)
        {
            tokens.Add("Alt");
        }

        if ((modifiers & ModShift) != 0)
        {
            tokens.Add("Shift");
        }

        if ((modifiers & ModWin) != 0)
        {
            tokens.Add("Win");
        }

        tokens.Add(key);
        return string.Join('+', tokens);
    }

    private static bool IsCtrl(string token)
        => token.Equals("Ctrl", StringComparison.OrdinalIgnoreCase)
           || token.Equals("Control", StringComparison.OrdinalIgnoreCase);

    private static bool TryParseVirtualKey(string token, out uint vk, out string canonical)
    {
        vk = 0;
        canonical = token;

        // Single letters and digits map to their own uppercase character code, e.g. "c" gives
        // 0x43.
        if (token.Length == 1)
        {
            var c = char.ToUpperInvariant(token[0]);
            if (c is >= 'A' and <= 'Z')
            {
                vk = c; // 'A'..'Z' is 0x41..0x5A == VK_A..VK_Z
                canonical = c.ToString();
                return true;
            }

            if (c is >= '0' and <= '9')
            {
                vk = c; // top-row 0..9 is 0x30..0x39 == VK_0..VK_9
                canonical = c.ToString();
                return true;
            }
        }

        // Example: "f5" gives 0x70 + 4 = 0x74 with canonical "F5"; "F25" or "F0" falls through to
        // the named-key table and fails.
        if (token.Length >= 2 && (token[0] == 'F' || token[0] == 'f')
            && int.TryParse(token.AsSpan(1), out var fNumber) && fNumber is >= 1 and <= 24)
        {
            vk = (uint)(VK_F1 + (fNumber - 1)); // VK_F1 0x70 .. VK_F24 0x87, contiguous
            canonical = "F" + fNumber;
            return true;
        }

        if (NamedKeys.TryGetValue(token, out var named))
        {
            vk = named.Vk;
            canonical = named.Canonical;
            return true;
        }

        return false;
    }

    private const uint VK_F1 = 0x70;
}
