namespace SolnoRio.Loader.Core;

using System.Collections.Generic;

// One bound chord: what it does, its modifiers and key, and the text it was read from.
public sealed record GlobalShortcut(ShortcutAction Action, ShortcutModifiers Modifiers, int VirtualKey, string Text);

// Reads the shortcut settings and decides what every chord is for. Each chord is
// TryParse'd: what is wrong comes back as one flat string, ready for the
// problems list. A chord works or it is reported, and a reported chord is not bound.
//
// Accepted keys are a letter, a digit, and the function keys F1 to F24. Shift on
// its own only goes with a function key.
public sealed record ShortcutTable(IReadOnlyList<GlobalShortcut> Shortcuts, IReadOnlyList<string> Problems)
{
	// The three chords, in the order they are read.
	private static readonly (string Key, string Label, ShortcutAction Action)[] Settings =
	[
		("qol.shortcutBotMode", "Bot mode", ShortcutAction.BotMode),
		("qol.shortcutEco", "Eco mode", ShortcutAction.Eco),
		("qol.shortcutShow", "Show the account", ShortcutAction.Show)
	];

	// A chord the table will bind: a modifier and a key that means something, and
	// not already in the table. An empty setting is skipped.
	public static ShortcutTable Read(ISettingValues values)
	{
		System.ArgumentNullException.ThrowIfNull(values);

		var shortcuts = new List<GlobalShortcut>();
		var problems = new List<string>();

		foreach (var (key, label, action) in Settings)
		{
			var text = values.Text(key).Trim();
			if (text.Length is 0)
				continue;

			if (TryParse(text, out var modifiers, out var virtualKey) is false)
			{
				problems.Add(label + ": '" + text + "' is not a shortcut. Use a modifier and a key, like Ctrl+Alt+F1.");
				continue;
			}

			// Duplicates are matched on the parsed modifiers and key, not the text. "ctrl+a" and
			// "Control+A" clash, and the setting read first keeps the chord.
			if (shortcuts.Exists(shortcut => shortcut.Modifiers == modifiers && shortcut.VirtualKey == virtualKey))
			{
				problems.Add(label + ": '" + text + "' is already used by another shortcut.");
				continue;
			}

			shortcuts.Add(new GlobalShortcut(action, modifiers, virtualKey, text));
		}

		return new ShortcutTable(shortcuts, problems);
	}

	// A chord, read the way it was written: "Ctrl+Shift+F5". Returns false on
	// anything it does not know.
	public static bool TryParse(string text, out ShortcutModifiers modifiers, out int virtualKey)
	{
		System.ArgumentNullException.ThrowIfNull(text);

		modifiers = ShortcutModifiers.None;
		virtualKey = 0;

		var parts = text.Split('+', System.StringSplitOptions.TrimEntries);

		// The last part is always the key. A lone "F1" has no modifier and so fails.
		for (var i = 0; i < parts.Length - 1; i++)
		{
			var modifier = parts[i].ToUpperInvariant() switch
			{
				"CTRL" or "CONTROL" => ShortcutModifiers.Ctrl,
				"ALT" => ShortcutModifiers.Alt,
				"SHIFT" => ShortcutModifiers.Shift,
				_ => ShortcutModifiers.None
			};

			// An unknown word, an empty part as in "Ctrl++A", or a repeated modifier rejects the
			// whole chord.
			if (modifier is ShortcutModifiers.None || modifiers.HasFlag(modifier))
				return false;

			modifiers |= modifier;
		}

		// Shift on its own must pair with a function key (virtual key 0x70 or above). So
		// "Shift+F5" passes and "Shift+A" fails.
		return modifiers is not ShortcutModifiers.None
			&& TryKey(parts[^1].ToUpperInvariant(), out virtualKey)
			&& (modifiers is not ShortcutModifiers.Shift || virtualKey >= 0x70);
	}

	private static bool TryKey(string key, out int virtualKey)
	{
		virtualKey = 0;

		// A letter or a digit is its own Win32 virtual key. The key is read in
		// capitals, so "Ctrl+Alt+G" is the same chord as "Ctrl+Alt+g".
		if (key.Length is 1 && (char.IsAsciiLetterUpper(key[0]) || char.IsAsciiDigit(key[0])))
		{
			// The capital letter's code is its key code, so 'G' is 0x47.
			virtualKey = key[0];
			return true;
		}

		// Past that, it is a function key.
		if (key.Length is 2 or 3 && key[0] is 'F'
			&& int.TryParse(key[1..], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var number)
			&& number is >= 1 and <= 24)
		{
			// F1 to F24 run on from 0x70, so F12 is 0x70 + 11 = 0x7B. "F0", "F25" and "F+1" fail.
			virtualKey = 0x70 + number - 1;
			return true;
		}

		return false;
	}
}
