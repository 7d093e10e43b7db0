/*
 * Turns hotkey text into a modifier set plus one trigger key and back, and maps SharpHook key
 * codes to Windows virtual-key numbers so raw hook events can be matched. The key tables feed Vks,
 * and ByName is built from Vks, so only keys listed there can be parsed or matched.
 * HotkeyConfiguration reads the four role bindings from settings through TryParse, and Bound lists
 * the ones that are set for HotkeyService.
 */
using SharpHook.Native;
using EvlaVo.Helpers;
using EvlaVo.Services.System;

namespace EvlaVo.Services.Input;

/// <summary>
/// A hotkey as stored in settings: "+"-joined modifiers (Ctrl, Shift, Alt, Win) and one trigger
/// key named as SharpHook names it without "Vc" ("Ctrl+Shift+Space", "RightControl", "F9").
/// </summary>
internal sealed record HotkeyBinding(HotkeyModifiers Modifiers, KeyCode Trigger)
{
    // Left/right Ctrl, Alt, Shift, Win as the keyboard hook reports them.
    private static readonly (KeyCode Key, int Vk, HotkeyModifiers Modifier)[] ModifierKeys =
    [
        (KeyCode.VcLeftControl, 0xA2, HotkeyModifiers.Ctrl), (KeyCode.VcRightControl, 0xA3, HotkeyModifiers.Ctrl),
        (KeyCode.VcLeftAlt, 0xA4, HotkeyModifiers.Alt), (KeyCode.VcRightAlt, 0xA5, HotkeyModifiers.Alt),
        (KeyCode.VcLeftShift, 0xA0, HotkeyModifiers.Shift), (KeyCode.VcRightShift, 0xA1, HotkeyModifiers.Shift),
        (KeyCode.VcLeftMeta, 0x5B, HotkeyModifiers.Win), (KeyCode.VcRightMeta, 0x5C, HotkeyModifiers.Win),
    ];

    /// <summary>
    /// Must stay in alphabetical order: Vks gives entry i the code 'A' + i, so VcC maps to 0x43.
    /// </summary>
    private static readonly KeyCode[] Letters =
    [
        KeyCode.VcA, KeyCode.VcB, KeyCode.VcC, KeyCode.VcD, KeyCode.VcE, KeyCode.VcF, KeyCode.VcG, KeyCode.VcH, KeyCode.VcI,
        KeyCode.VcJ, KeyCode.VcK, KeyCode.VcL, KeyCode.VcM, KeyCode.VcN, KeyCode.VcO, KeyCode.VcP, KeyCode.VcQ, KeyCode.VcR,
        KeyCode.VcS, KeyCode.VcT, KeyCode.VcU, KeyCode.VcV, KeyCode.VcW, KeyCode.VcX, KeyCode.VcY, KeyCode.VcZ,
    ];

    private static readonly KeyCode[] Digits =
        [KeyCode.Vc0, KeyCode.Vc1, KeyCode.Vc2, KeyCode.Vc3, KeyCode.Vc4, KeyCode.Vc5, KeyCode.Vc6, KeyCode.Vc7, KeyCode.Vc8, KeyCode.Vc9];

    /// <summary>
    /// Entry i maps to 0x70 + i, so F1 is 0x70 and F9 is 0x78.
    /// </summary>
    private static readonly KeyCode[] FunctionKeys =
    [
        KeyCode.VcF1, KeyCode.VcF2, KeyCode.VcF3, KeyCode.VcF4, KeyCode.VcF5, KeyCode.VcF6, KeyCode.VcF7, KeyCode.VcF8,
        KeyCode.VcF9, KeyCode.VcF10, KeyCode.VcF11, KeyCode.VcF12, KeyCode.VcF13, KeyCode.VcF14, KeyCode.VcF15,
        KeyCode.VcF16, KeyCode.VcF17, KeyCode.VcF18, KeyCode.VcF19, KeyCode.VcF20, KeyCode.VcF21, KeyCode.VcF22,
        KeyCode.VcF23, KeyCode.VcF24,
    ];

    private static readonly (KeyCode Key, int Vk)[] Punctuation =
    [
        (KeyCode.VcSpace, 0x20), (KeyCode.VcBackquote, 0xC0), (KeyCode.VcMinus, 0xBD), (KeyCode.VcEquals, 0xBB),
        (KeyCode.VcOpenBracket, 0xDB), (KeyCode.VcCloseBracket, 0xDD), (KeyCode.VcBackslash, 0xDC),
        (KeyCode.VcSemicolon, 0xBA), (KeyCode.VcQuote, 0xDE), (KeyCode.VcComma, 0xBC), (KeyCode.VcPeriod, 0xBE),
        (KeyCode.VcSlash, 0xBF),
    ];

    private static readonly (KeyCode Key, int Vk)[] OtherKeys =
    [
        (KeyCode.VcEnter, 0x0D), (KeyCode.VcTab, 0x09), (KeyCode.VcEscape, 0x1B), (KeyCode.VcBackspace, 0x08),
        (KeyCode.VcInsert, 0x2D), (KeyCode.VcDelete, 0x2E), (KeyCode.VcHome, 0x24), (KeyCode.VcEnd, 0x23),
        (KeyCode.VcPageUp, 0x21), (KeyCode.VcPageDown, 0x22), (KeyCode.VcPause, 0x13), (KeyCode.VcScrollLock, 0x91),
        (KeyCode.VcCapsLock, 0x14), (KeyCode.VcPrintScreen, 0x2C),
    ];

    /// <summary>
    /// One lookup over all tables. ToDictionary throws on a repeated key, so a key listed in two
    /// tables would make the type fail to initialize.
    /// </summary>
    internal static readonly IReadOnlyDictionary<KeyCode, int> Vks =
        Letters.Select((k, i) => (k, 'A' + i))
            .Concat(Digits.Select((k, i) => (k, '0' + i)))
            .Concat(FunctionKeys.Select((k, i) => (k, 0x70 + i)))
            .Concat(Punctuation).Concat(OtherKeys)
            .Concat(ModifierKeys.Select(m => (m.Key, m.Vk)))
            .ToDictionary(p => p.Item1, p => p.Item2);

    /// <summary>
    /// Names are the KeyCode names without their "Vc" prefix, matched ignoring case, so
    /// "rightcontrol" finds VcRightControl.
    /// </summary>
    private static readonly Dictionary<string, KeyCode> ByName =
        Vks.Keys.ToDictionary(k => k.ToString()[2..], StringComparer.OrdinalIgnoreCase);

    /// <summary>Keys that type text; as a trigger they would fire while typing.</summary>
    internal static bool IsTypingKey(KeyCode key)
        => Letters.Contains(key) || Digits.Contains(key) || Punctuation.Any(p => p.Key == key);

    /// <summary>
    /// Left and right keys give the same flag; a vk not in ModifierKeys yields the default
    /// HotkeyModifiers value.
    /// </summary>
    internal static HotkeyModifiers ModifierOfVk(int vk) => ModifierKeys.FirstOrDefault(m => m.Vk == vk).Modifier;

    internal bool IsModifierTrigger => ModifierKeys.Any(m => m.Key == Trigger);

    /// <summary>
    /// Tokens may come in any order and empty ones are dropped, so " shift + ctrl++space" parses
    /// like "Ctrl+Shift+Space". Modifier words are checked before key names, so "Ctrl" is always a
    /// modifier while "LeftControl" can only be the trigger. binding stays null unless the result
    /// is None.
    /// </summary>
    internal static HotkeyBindingError TryParse(string? text, out HotkeyBinding? binding)
    {
        binding = null;
        if (string.IsNullOrWhiteSpace(text)) return HotkeyBindingError.Empty;
        var modifiers = HotkeyModifiers.None;
        KeyCode? trigger = null;
        foreach (var token in text.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var modifier = token.ToLowerInvariant() switch
            {
                "ctrl" or "control" => HotkeyModifiers.Ctrl,
                "shift" => HotkeyModifiers.Shift,
                "alt" => HotkeyModifiers.Alt,
                "win" or "windows" => HotkeyModifiers.Win,
                _ => HotkeyModifiers.None,
            };
            if (modifier != HotkeyModifiers.None)
            {
                // A repeat is rejected even through an alias, as in "Ctrl+Control+A".
                if (modifiers.HasFlag(modifier)) return HotkeyBindingError.DuplicateModifier;
                modifiers |= modifier;
            }
            else if (token.Equals("altgr", StringComparison.OrdinalIgnoreCase)) return HotkeyBindingError.UnsupportedModifier;
            else if (!ByName.TryGetValue(token, out var key)) return HotkeyBindingError.UnknownToken;
            else if (trigger != null) return HotkeyBindingError.MultipleTriggers;
            else trigger = key;
        }
        if (trigger is not { } t) return HotkeyBindingError.NoTrigger;
        var candidate = new HotkeyBinding(modifiers, t);
        // A modifier key may only trigger alone: "Shift+RightControl" is rejected.
        if (candidate.IsModifierTrigger && modifiers != HotkeyModifiers.None) return HotkeyBindingError.ModifierTriggerWithModifiers;
        // Letters, digits and punctuation need Ctrl: "Alt+Space" and "Shift+A" fail,
        // "Ctrl+Alt+Space" passes; F-keys and the OtherKeys keys need no modifier.
        if (IsTypingKey(t) && !modifiers.HasFlag(HotkeyModifiers.Ctrl)) return HotkeyBindingError.TypingKeyNeedsCtrl;
        binding = candidate;
        return HotkeyBindingError.None;
    }

    /// <summary>
    /// Modifiers are written with their enum names in enum value order, then the trigger without
    /// "Vc", which TryParse accepts again; Ctrl with VcF9 prints as "Ctrl+F9".
    /// </summary>
    public override string ToString()
        => string.Join('+', Enum.GetValues<HotkeyModifiers>().Where(m => m != HotkeyModifiers.None && Modifiers.HasFlag(m))
            .Select(m => m.ToString()).Append(Trigger.ToString()[2..]));
}

internal sealed record HotkeyConfiguration(HotkeyBinding Recording, HotkeyBinding? PasteLast, HotkeyBinding? RedoLast, HotkeyBinding? GenerateImage)
{
    internal static readonly HotkeyBinding DefaultRecording = new(HotkeyModifiers.None, KeyCode.VcRightControl);

    internal static string SettingKey(HotkeyRole role) => "hotkey" + role;

    /// <summary>
    /// Text that fails to parse leaves a role unbound, except Recording, which falls back to
    /// DefaultRecording. GenerateImage defaults to empty text, which parses as Empty, so it is
    /// unbound unless set. A stored but invalid PasteLast value unbinds it instead of restoring
    /// "Ctrl+Alt+V".
    /// </summary>
    internal static HotkeyConfiguration Load(SettingsService settings)
    {
        HotkeyBinding? Read(HotkeyRole role, string fallback)
            => HotkeyBinding.TryParse(settings.GetString(SettingKey(role), fallback), out var b) == HotkeyBindingError.None ? b : null;
        return new(Read(HotkeyRole.Recording, DefaultRecording.ToString()) ?? DefaultRecording,
            Read(HotkeyRole.PasteLast, "Ctrl+Alt+V"), Read(HotkeyRole.RedoLast, "Ctrl+Alt+R"), Read(HotkeyRole.GenerateImage, ""));
    }

    /// <summary>
    /// Recording comes first, and Rebind appends prompt bindings after these; when two bindings
    /// share a trigger and modifiers, the earlier one wins in Handle.
    /// </summary>
    internal IEnumerable<(HotkeyRole Role, HotkeyBinding Binding)> Bound()
    {
        yield return (HotkeyRole.Recording, Recording);
        if (PasteLast != null) yield return (HotkeyRole.PasteLast, PasteLast);
        if (RedoLast != null) yield return (HotkeyRole.RedoLast, RedoLast);
        if (GenerateImage != null) yield return (HotkeyRole.GenerateImage, GenerateImage);
    }
}
