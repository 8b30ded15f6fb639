namespace Overtime.Core;

using Overtime.Logic;

// Reads of the game's own dialogue database.
internal static class GameText {
	// One category's entry for a name, or null when the database has none.
	private static JSONAccess.DialogueEntry Entry(string category, string name) {
		var access = JSONAccess.Instance;
		// No database instance, or a database not yet loaded, is treated as having no entries.
		var cache = access == null ? null : access._cacheByCategory;
		if (cache == null || name == null || !cache.ContainsKey(category)) return null;
		var entries = cache[category]?.entries;
		if (entries == null) return null;
		for (int i = 0; i < entries.Count; i++) {
			var entry = entries[i];
			// Names match exactly and with case; the first match wins.
			if (entry != null && string.Equals(entry.name, name, System.StringComparison.Ordinal)) return entry;
		}
		return null;
	}

	// Whether a dialogue id has an entry.
	public static bool HasDialogue(string id) {
		return Entry("DIALOGUE", id) != null;
	}

	// Whether a MISC category has a non-blank row under a key.
	public static bool HasMiscRow(string category, string key) {
		var entry = Entry("MISC", category);
		if (entry?.values == null) return false;
		for (int i = 0; i < entry.values.Count; i++) {
			var value = entry.values[i];
			if (value != null && string.Equals(value.key, key, System.StringComparison.Ordinal))
				return !string.IsNullOrWhiteSpace(value.value);
		}
		return false;
	}

	// A MISC row's text, or null when it is missing or blank.
	public static string MiscRow(string category, string key) {
		var entry = Entry("MISC", category);
		if (entry?.values == null) return null;
		for (int i = 0; i < entry.values.Count; i++) {
			var value = entry.values[i];
			if (value != null && string.Equals(value.key, key, System.StringComparison.Ordinal)) return string.IsNullOrWhiteSpace(value.value) ? null : value.value;
		}
		return null;
	}

	// The lines a dialogue id has, counted from the keys of its non-blank rows; fallback when there are none.
	public static int DialogueLineCount(string id, int fallback) {
		var entry = Entry("DIALOGUE", id);
		if (entry?.values == null) return fallback;
		var names = new System.Collections.Generic.List<string>(entry.values.Count);
		for (int i = 0; i < entry.values.Count; i++) {
			var value = entry.values[i];
			// Blank rows are left out before counting, so a dialogue made only of blank rows gives
			// the fallback.
			if (value != null && !string.IsNullOrWhiteSpace(value.value)) names.Add(value.key);
		}
		var count = PhoneScripts.LinesIn(names);
		return count > 0 ? count : fallback;
	}

	// A MISC row's own entry, or null when there is none.
	public static JSONAccess.ValueEntry MiscValue(string category, string key) {
		var entry = Entry("MISC", category);
		if (entry?.values == null) return null;
		for (int i = 0; i < entry.values.Count; i++) {
			var value = entry.values[i];
			if (value != null && string.Equals(value.key, key, System.StringComparison.Ordinal)) return value;
		}
		return null;
	}

	// The game's own entry for a dialogue id, or null when the database has no such id.
	public static JSONAccess.DialogueEntry DialogueEntry(string id) {
		return Entry("DIALOGUE", id);
	}

	// A copy of what the game has under a category and name, or null when it has nothing there.
	public static ContentEntry Copy(string category, string name) {
		var entry = Entry(category, name);
		if (entry?.values == null) return null;
		var copy = new ContentEntry(entry.name);
		for (int i = 0; i < entry.values.Count; i++) {
			var value = entry.values[i];
			// Blank values are copied as they are; only null rows are dropped.
			if (value != null) copy.Values.Add(new ContentValue(value.key, value.value));
		}
		return copy;
	}
}
