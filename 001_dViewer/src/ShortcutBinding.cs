/*
 * Represents a keyboard shortcut as a WPF key plus modifier flags. It converts the shortcut
 * between key events, raw Win32 key messages, display text and a storage string. Key events go
 * through GetActualKey and window messages through TryGetKeyFromWindowMessage to recover the real
 * key before Matches compares it. ToStorageString and Parse round-trip through '+'-joined enum
 * names, with lone '+' and '-' handled as special forms.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace d_Viewer;

public readonly struct ShortcutBinding : IEquatable<ShortcutBinding>
{
    /// <summary>
    /// Win32 key-down, system key-down (sent while Alt is held) and IME key-down messages; every
    /// other message is rejected.
    /// </summary>
    private const int WmKeyDown = 0x0100;
    private const int WmSysKeyDown = 0x0104;
    private const int WmImeKeyDown = 0x0290;
    /// <summary>
    /// VK_PROCESSKEY stands in for the real key while an IME handles the keystroke.
    /// </summary>
    private const int VkProcessKey = 0xE5;
    private const uint MapvkVscToVkEx = 3;

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKey(uint code, uint mapType);

    [DllImport("imm32.dll")]
    private static extern uint ImmGetVirtualKey(nint hwnd);

    public Key Key { get; init; }

    public ModifierKeys Modifiers { get; init; }

    public ShortcutBinding(Key key, ModifierKeys modifiers = ModifierKeys.None)
    {
        Key = key;
        Modifiers = modifiers;
    }

    public bool Matches(Key key, ModifierKeys modifiers) => Key == key && Modifiers == modifiers;

    public static Key GetActualKey(KeyEventArgs e)
    {
        // WPF reports Alt combinations as Key.System and IME or dead-key input as placeholders;
        // the real key is in the matching property.
        return e.Key switch
        {
            Key.System => e.SystemKey,
            Key.ImeProcessed => e.ImeProcessedKey,
            Key.DeadCharProcessed => e.DeadCharProcessedKey,
            _ => e.Key,
        };
    }

    public static bool TryGetKeyFromWindowMessage(nint hwnd, int message, nint wParam, nint lParam, out Key key)
    {
        key = Key.None;
        if (message != WmKeyDown && message != WmSysKeyDown && message != WmImeKeyDown)
        {
            return false;
        }

        int virtualKey = wParam.ToInt32();
        if (virtualKey == VkProcessKey)
        {
            // Ask the IME which key it consumed. Zero or another VK_PROCESSKEY means it gave
            // nothing usable, so the scan code in lParam is used instead.
            uint imeVirtualKey = ImmGetVirtualKey(hwnd);
            if (imeVirtualKey is not 0 and not VkProcessKey)
            {
                virtualKey = (int)imeVirtualKey;
            }
            else
            {
                long keyData = lParam.ToInt64();
                // lParam bits 16–23 hold the scan code and bit 24 flags an extended key, which
                // MapVirtualKey expects as an 0xE0 high byte; for example, an extended scan code
                // 0x4B becomes 0xE04B.
                uint scanCode = (uint)((keyData >> 16) & 0xFF);
                if ((keyData & (1L << 24)) != 0)
                {
                    scanCode |= 0xE000;
                }

                uint mappedVirtualKey = MapVirtualKey(scanCode, MapvkVscToVkEx);
                if (mappedVirtualKey == 0)
                {
                    return false;
                }

                virtualKey = (int)mappedVirtualKey;
            }
        }

        key = KeyInterop.KeyFromVirtualKey(virtualKey);
        // Fails when the code has no WPF key or still resolves to the IME placeholder.
        return key is not Key.None and not Key.ImeProcessed;
    }

    public bool Equals(ShortcutBinding other) => Key == other.Key && Modifiers == other.Modifiers;

    public override bool Equals(object? obj) => obj is ShortcutBinding other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Key, Modifiers);

    /// <summary>
    /// Modifiers come out in the fixed order Ctrl, Alt, Shift, Win, followed by the key. In storage
    /// form the key is its enum name, so Parse can read it back; otherwise the display name is
    /// used, so Ctrl+Subtract shows as "Ctrl+-".
    /// </summary>
    public static string FormatText(ShortcutBinding binding, bool storage = false)
    {
        var parts = new List<string>();
        ModifierKeys modifiers = binding.Modifiers;

        if (modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
        parts.Add(storage ? binding.Key.ToString() : GetKeyDisplayName(binding.Key, binding.Modifiers));

        return string.Join("+", parts);
    }

    public static string ToStorageString(ShortcutBinding binding)
    {
        // Shift+OemPlus and bare OemMinus are stored as the single characters that Parse checks
        // first. Other bindings use the storage form, so Ctrl+OemPlus becomes "Ctrl+OemPlus".
        if (binding.Key == Key.OemPlus && binding.Modifiers == ModifierKeys.Shift)
        {
            return "+";
        }

        if (binding.Key == Key.OemMinus && binding.Modifiers == ModifierKeys.None)
        {
            return "-";
        }

        return FormatText(binding, storage: true);
    }

    public static ShortcutBinding Parse(string value, ShortcutBinding fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        value = value.Trim();
        // This check runs before splitting, because splitting "+" on '+' would leave no parts.
        if (value == "+")
        {
            return new ShortcutBinding(Key.OemPlus, ModifierKeys.Shift);
        }

        if (value == "-")
        {
            return new ShortcutBinding(Key.OemMinus, ModifierKeys.None);
        }

        // Empty entries are dropped, so "Ctrl++" reduces to "Ctrl", has no key, and returns
        // fallback.
        string[] parts = value.Split(
            '+',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (parts.Length == 0)
        {
            return fallback;
        }

        ModifierKeys modifiers = ModifierKeys.None;
        Key? key = null;
        // Modifier names are case-insensitive and OR-ed together, so repeats do no harm. Any other
        // part must parse as a Key accepted by IsAssignableShortcutKey or it is ignored, and a
        // later valid key replaces an earlier one. For example, "ctrl+shift+s" gives S with
        // Control|Shift.
        foreach (string part in parts)
        {
            switch (part.ToUpperInvariant())
            {
                case "CTRL":
                case "CONTROL":
                    modifiers |= ModifierKeys.Control;
                    continue;
                case "ALT":
                    modifiers |= ModifierKeys.Alt;
                    continue;
                case "SHIFT":
                    modifiers |= ModifierKeys.Shift;
                    continue;
                case "WIN":
                case "WINDOWS":
                    modifiers |= ModifierKeys.Windows;
                    continue;
            }

            if (Enum.TryParse(part, ignoreCase: true, out Key parsedKey) && MainWindowViewModel.IsAssignableShortcutKey(parsedKey))
            {
                key = parsedKey;
            }
        }

        return key is null ? fallback : new ShortcutBinding(key.Value, modifiers);
    }

    /// <summary>
    /// OemPlus shows as "+" only together with Shift; otherwise its enum name is shown.
    /// </summary>
    private static string GetKeyDisplayName(Key key, ModifierKeys modifiers)
    {
        return key switch
        {
            Key.OemPlus when modifiers.HasFlag(ModifierKeys.Shift) => "+",
            Key.Add => "+",
            Key.Subtract => "-",
            Key.OemMinus => "-",
            _ => key.ToString(),
        };
    }
}
