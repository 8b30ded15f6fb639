using System.Collections.Generic;
using System.Linq;
using Overtime.Core;
using Overtime.Logic;
using UnityEngine;

namespace Overtime.Features.StoreLife;

// The board's note: "Enjoy your shift!" is the manager's set-up note on a board paper, and on a night with
// store rules it carries them instead (StoreLifeNote). The words are composed from the night's orders,
// written into the game's own text table under the "StoreLife Board Live" row, and the text is pointed at
// that row so the game's own SetText shows them.
internal sealed class BoardNote
{
    private readonly ModuleLog _log;
    /// <summary>
    /// Set-up notes seen on board papers; dead ones are dropped at the next Show.
    /// </summary>
    private readonly List<LanguageText> _notes = new();
    /// <summary>
    /// Messages already logged, so each is logged once per run.
    /// </summary>
    private readonly HashSet<string> _told = new();
    private StoreLifeState? _shown;

    public BoardNote(ModuleLog log)
    {
        _log = log;
    }

    public void Started(LanguageText? text)
    {
        // Only the set-up note on a board paper is taken.
        if (text == null || KeyOf(text) != "Enjoy your shift!" || text.GetComponentInParent<DayObjectManager>(true) == null)
        {
            return;
        }

        // Written at once in case the night's orders were shown before this note started.
        _notes.Add(text);
        Write(text);
    }

    public void Show(StoreLifeState state)
    {
        _shown = state;
        // Backwards, so removing a collected note does not skip the next one.
        for (var i = _notes.Count - 1; i >= 0; i--)
        {
            var text = _notes[i];
            if (text == null || text.WasCollected)
            {
                _notes.RemoveAt(i);
                continue;
            }

            Write(text);
        }
    }

    /// <summary>
    /// The shown orders stay, so notes on the new scene still get them.
    /// </summary>
    public void SceneChanged()
    {
        _notes.Clear();
    }

    // Left armed, it would write old orders on a later board.
    public void Forget()
    {
        _notes.Clear();
        _shown = null;
    }

    private void Write(LanguageText text)
    {
        // Only the night the orders belong to is written, whether it is the night being played or
        // the saved one.
        if (_shown == null || (GameRefs.CurrentNight != _shown.Night && GameRefs.SaveNight != _shown.Night))
        {
            return;
        }

        // Only the set-up note, or a note this already wrote, is written over.
        var key = KeyOf(text);
        if (key != "Enjoy your shift!" && key != "StoreLife Board Live")
        {
            return;
        }

        // The night's orders and note make the words; Row reads other rows of the text table for
        // them.
        var composed = StoreLifeNote.Compose(_shown.Orders.Select(o => o.Order), _shown.Note, Row);
        JSONAccess.ValueEntry? row = GameText.MiscValue("Diagetic Text", "StoreLife Board Live");
        if (composed == null || row == null)
        {
            // Without the row there is nowhere to put the words; without composed words the note
            // is left as the game wrote it.
            if (row == null)
            {
                Once("StoreLife Board Live is not in this machine's tables, so the board note keeps its own words");
            }

            return;
        }

        // The row is written before the text is pointed at it, so the first SetText already reads
        // the night's words.
        row.value = composed;
        // The text is pointed at the row, so its own SetText reads the night's words.
        text.useTextComponentAsKey = false;
        text.id = "Diagetic Text";
        text.key = "StoreLife Board Live";
        // An inactive text is not set now; it reads the row when it is set later.
        if (text.isActiveAndEnabled)
        {
            text.SetText();
        }

        Once("night " + _shown.Night + ": the board note is " + (_shown.Orders.Any(o => o.Order.Moment == OrderMoment.Nightly) ? "tonight's orders" : StoreLifeNote.QuietKey(_shown.Note)));
    }

    private static string? Row(string key)
    {
        var value = GameText.MiscValue("Diagetic Text", key)?.value;
        // An empty or missing row gives null, never the missing marker.
        return !string.IsNullOrEmpty(value) && !MissingText.IsMissing(value) ? value : null;
    }

    // The key a language text reads through (the text component's own key where the text itself is the key).
    private static string KeyOf(LanguageText text) =>
        text.useTextComponentAsKey ? text.keyForUseTextComponentAsKey : text.key;

    private void Once(string message)
    {
        if (_told.Add(message))
        {
            _log.Info(message);
        }
    }
}
