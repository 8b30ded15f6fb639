namespace Overtime.Core;

using System.Collections.Generic;
using TMPro;
using Overtime.Config;
using Overtime.Logic;
using UnityEngine;
using UnityEngine.UI;

// A named config choice drawn as one of the lobby screen's own rows: a clone of a template row, its dropdown
// filled with the choices and bound to the config, placed right after another row.
internal sealed class LobbyChoiceRow {
	private const string RowPrefix = "Overtime ";
	private readonly OvertimeConfig _config;
	private readonly IReadOnlyList<string> _choices;
	private readonly IReadOnlyList<string> _labels;
	private TMP_Dropdown _dropdown;

	public LobbyChoiceRow(OvertimeConfig config, string title, string section, string key, IReadOnlyList<string> choices) : this(config, title, section, key, choices, null) { }

	public LobbyChoiceRow(OvertimeConfig config, string title, string section, string key, IReadOnlyList<string> choices, IReadOnlyList<string> labels) {
		_config = config;
		Title = title;
		Section = section;
		Key = key;
		_choices = choices;
		// Labels of a different length from the choices are ignored and the choice strings are
		// shown instead, so each option keeps its index.
		_labels = labels != null && labels.Count == choices.Count ? labels : choices;
	}

	public string Title { get; }
	internal string Section { get; }
	internal string Key { get; }
	/// <summary>
	/// The prefixed name is how Attach finds the row again on a screen that already has it.
	/// </summary>
	internal string RowName { get { return RowPrefix + Title; } }
	internal bool Built { get { return _dropdown != null; } }

	public void Show(CreateLobbySettings screen) {
		LobbyScreenRows.Show(screen, this);
	}

	// Shows the configured choice, or the schema's default when the configured one is not in the list.
	public void Refresh() {
		if (_dropdown == null) return;
		var index = IndexOf(_config.GetChoice(Section, Key));
		if (index < 0) index = IndexOf(ConfigSchema.Find(Section, Key)?.DefaultValue as string);
		// With neither the configured value nor the default in the list, the first choice is
		// shown. Setting it without notify keeps the config unchanged.
		_dropdown.SetValueWithoutNotify(index < 0 ? 0 : index);
		_dropdown.RefreshShownValue();
	}

	internal Selectable Control { get { return _dropdown; } }
	internal RectTransform Root {
		// The row is the dropdown's parent, so its RectTransform is the one returned.
		get { return _dropdown == null ? null : _dropdown.transform.parent.GetComponent<RectTransform>(); }
	}
	internal void Forget() { _dropdown = null; }

	// Reuses the row when the screen already has it, and builds it otherwise.
	internal bool Attach(Transform parent, Transform template, Transform after) {
		var built = parent.Find(RowName);
		// A row found by name whose dropdown is missing leaves Built false.
		_dropdown = built != null ? built.GetComponentInChildren<TMP_Dropdown>(true) : Build(parent, template, after);
		return _dropdown != null;
	}

	// Narrower than the template, the caption and item texts shrink to fit.
	internal void Resize(float width, float templateWidth) {
		var rect = _dropdown.GetComponent<RectTransform>();
		rect.sizeDelta = new Vector2(width, rect.sizeDelta.y);
		// At or over the template width the texts keep their size.
		if (width >= templateWidth) return;
		ShrinkToFit(_dropdown.captionText);
		ShrinkToFit(_dropdown.itemText);
	}

	private int IndexOf(string choice) {
		for (int i = 0; i < _choices.Count; i++) {
			// Case is ignored, so a configured value that differs from a choice only in case still
			// selects it.
			if (string.Equals(_choices[i], choice, System.StringComparison.OrdinalIgnoreCase)) return i;
		}
		return -1;
	}

	private TMP_Dropdown Build(Transform parent, Transform template, Transform after) {
		var row = UnityEngine.Object.Instantiate(template.gameObject, parent);
		row.name = RowName;
		try {
			return Wire(row, after);
		} catch {
			// A half-wired clone is not left on the screen.
			UnityEngine.Object.Destroy(row);
			throw;
		}
	}

	private TMP_Dropdown Wire(GameObject row, Transform after) {
		var dropdown = row.GetComponentInChildren<TMP_Dropdown>(true);
		if (dropdown == null) {
			UnityEngine.Object.Destroy(row);
			return null;
		}
		FontOnly(row);
		// A fresh event drops every listener the clone brought along from its template.
		dropdown.onValueChanged = new TMP_Dropdown.DropdownEvent();
		dropdown.ClearOptions();
		var options = new Il2CppSystem.Collections.Generic.List<string>();
		foreach (var label in _labels) options.Add(label);
		dropdown.AddOptions(options);
		dropdown.onValueChanged.AddListener(Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction<int>>((System.Action<int>)OnPicked));
		var caption = TitleOf(row, dropdown);
		if (caption != null) caption.text = Title;
		// The row is put directly after the given one, shifting the rows below it down.
		row.transform.SetSiblingIndex(after.GetSiblingIndex() + 1);
		return dropdown;
	}

	private void OnPicked(int index) {
		// An index outside the choices leaves the config untouched.
		if (index < 0 || index >= _choices.Count) return;
		_config.SetChoice(Section, Key, _choices[index]);
	}

	private static void ShrinkToFit(TMP_Text text) {
		// A text that already auto-sizes keeps its own limits.
		if (text == null || text.enableAutoSizing) return;
		text.fontSizeMax = text.fontSize;
		// Auto sizing may go down to 60% of the current size; a size of 20 can shrink to 12.
		text.fontSizeMin = text.fontSize * 0.6f;
		text.enableAutoSizing = true;
	}

	// The clone's translated texts are set to keep only their font, so the title written here stays.
	private static void FontOnly(GameObject row) {
		var texts = row.GetComponentsInChildren<LanguageText>(true);
		for (int i = 0; i < texts.Length; i++) {
			var text = texts[i];
			text.enabled = false;
			text.fontOnly = true;
			// OnEnable and SetText run again while the component is disabled, so the font is
			// applied without the translated text.
			text.OnEnable();
			text.SetText();
		}
	}

	// The row's title: the child named Title, or else the first text that is not part of the dropdown.
	private static TMP_Text TitleOf(GameObject row, TMP_Dropdown dropdown) {
		var named = row.transform.Find("Title");
		var text = named != null ? named.GetComponent<TMP_Text>() : null;
		if (text != null) return text;
		var texts = row.GetComponentsInChildren<TMP_Text>(true);
		for (int i = 0; i < texts.Length; i++) {
			// Texts inside the dropdown, like its caption and items, are never taken for the
			// title.
			if (!texts[i].transform.IsChildOf(dropdown.transform)) return texts[i];
		}
		return null;
	}

}
