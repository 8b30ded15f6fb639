/*
 * Redirects the game's localized story texts to tonight's arc payload once the payload's night
 * matches the save's night. Show stores the payload and Refresh rewrites every registered page,
 * while Started registers the day-end notice and paper-slot pages as they appear and writes them
 * at once if a matching payload is already shown. Write picks the note or the paper, and Point
 * swaps the component's category and key, then raises Written with the text's id. Mail rows are
 * cloned under an inactive holder, and their buttons are rewired so that clicking one shows only
 * its own view. SceneChanged clears the per-scene lists, and Forget also drops the payload.
 */
using System;
using System.Collections.Generic;
using Fusion;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Overtime.Core;
using Overtime.Logic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Overtime.Features.Story;

/// <summary>
/// Points the game's story pages and the day-end notice at the text of tonight's arc payload,
/// and keeps the arc's mail rows opening their own views.
/// </summary>
internal sealed partial class ArcTextPresenter
{
    /// <summary>
    /// Page keys are compared with ordinary string equality against the key captured in Started.
    /// </summary>
    private const string DayEndPage = "Enjoy your shift!";
    private const string InboxSubject = "Subject";
    private const string InboxSender = "Sender Name";
    private const string ViewSender = "Sender";
    private const string ViewSubject = "Subject";
    private const string ViewText = "Text";
    private readonly ModuleLog _log;
    /// <summary>
    /// Reset to IntPtr.Zero on every scene change, together with the mail map.
    /// </summary>
    private IntPtr _mailFor;
    private GameObject _holder;
    private ArcTextPayload _shown;
    /// <summary>
    /// Ordinal set of messages already logged; nothing here clears it, so each distinct message is
    /// logged once for the presenter's lifetime.
    /// </summary>
    private readonly HashSet<string> _told = new(StringComparer.Ordinal);
    /// <summary>
    /// Open hides every View in this map before it shows the chosen one.
    /// </summary>
    private readonly Dictionary<string, (GameObject Row, GameObject View)> _mail = new(StringComparer.Ordinal);
    /// <summary>
    /// The key is captured at registration because Point overwrites text.key and turns off
    /// useTextComponentAsKey, so calling KeyOf again after a write would return the arc's key
    /// instead of the slot's.
    /// </summary>
    private readonly List<(LanguageText Text, string Key)> _pages = [];

    public ArcTextPresenter(ModuleLog log)
    {
        _log = log;
    }

    /// <summary>
    /// Raised after each successful Point, so the same id can fire again on every Refresh.
    /// </summary>
    public event Action<string> Written;
    public ArcTextPayload Shown => _shown;

    public void Show(ArcTextPayload payload)
    {
        _shown = payload;
        Refresh();
    }

    public void Refresh()
    {
        // A payload for another night is kept but not applied until the save reaches that night.
        if (_shown == null || _shown.Night != GameRefs.SaveNight)
        {
            return;
        }

        BuildInbox();
        // Walks backwards so that RemoveAt does not skip the entry after a removed one.
        for (var i = _pages.Count - 1; i >= 0; i--)
        {
            var (text, key) = _pages[i];
            // Entries whose native object is gone are pruned here instead of being written.
            if (text == null || text.WasCollected)
            {
                _pages.RemoveAt(i);
                continue;
            }

            Write(text, key);
        }
    }

    /// <summary>Registers a page whose key is the day-end notice or a paper slot, and writes it if tonight's payload is shown.</summary>
    public void Started(LanguageText text)
    {
        var key = KeyOf(text);
        // Any other key is ignored and never registered.
        if (key == null || (key != DayEndPage && !ArcTexts.IsPaperSlot(key, out _)))
        {
            return;
        }

        // Registered even when no payload is shown yet, so a later Show or Refresh still reaches
        // this page.
        _pages.Add((text, key));
        if (_shown != null && _shown.Night == GameRefs.SaveNight)
        {
            Write(text, key);
        }
    }

    public void SceneChanged()
    {
        // The payload in _shown survives this, so the same arc text is applied again to the next
        // scene's pages.
        _mail.Clear();
        _pages.Clear();
        _mailFor = IntPtr.Zero;
    }

    public void Forget()
    {
        SceneChanged();
        _shown = null;
    }

    private static string KeyOf(LanguageText text)
    {
        if (text == null)
        {
            return null;
        }

        return text.useTextComponentAsKey ? text.keyForUseTextComponentAsKey : text.key;
    }

    /// <summary>
    /// Writes the arc's note onto the day-end notice, or the arc's paper onto a paper slot.
    /// </summary>
    private void Write(LanguageText text, string key)
    {
        if (key == null)
        {
            return;
        }

        // The day-end notice only takes the arc's note on a day object that sends nobody in.
        if (key == DayEndPage)
        {
            // The note may be absent; in that case the notice keeps the game's text.
            var special = _shown.Note?.Text;
            if (special != null && QuietDayObject(text) && Point(text, special.Category, special.BodyKey))
            {
                Written?.Invoke(special.Id);
            }

            return;
        }

        var paper = _shown.Paper?.Text;
        if (paper == null || !ArcTexts.IsPaperSlot(key, out var slot))
        {
            return;
        }

        // A slot that needs a quiet page keeps its own text on a day object that spawns somebody.
        if (ArcTexts.NeedsAQuietPage(key) && !QuietDayObject(text))
        {
            LogOnce("tonight's paper sends somebody in, so its story stays and " + paper.Id + " waits for another page");
            return;
        }

        // The slot number from IsPaperSlot selects which of the paper's keys this page gets.
        if (Point(text, paper.Category, ArcTexts.KeyFor(paper, slot)))
        {
            Written?.Invoke(paper.Id);
        }
    }

    private bool Point(LanguageText text, string category, string key)
    {
        // When the row is missing, the component is left untouched and the message is logged only
        // once for each category and key pair.
        if (GameText.MiscRow(category, key) == null)
        {
            LogOnce(category + " / " + key + " is not in this machine's tables, so the page keeps its own words");
            return false;
        }

        // Component-as-key is switched off first so that SetText resolves the new id and key
        // instead of the component's own text.
        text.useTextComponentAsKey = false;
        text.id = category;
        text.key = key;
        text.SetText();
        return true;
    }

    /// <summary>
    /// True when the page's own day object spawns neither a customer nor a car, or when it has none.
    /// </summary>
    private static bool QuietDayObject(Component text)
    {
        // Passing true also searches inactive parents, so a page under a disabled day object is
        // still judged by that object.
        var day = text.GetComponentInParent<DayObjectManager>(true);
        return day == null || (!day.spawnsNpc && !day.spawnsCar);
    }

    /// <summary>
    /// Clones into a single inactive holder, created on first use, so each copy stays inactive in
    /// the hierarchy; worldPositionStays false keeps the source's local transform.
    /// </summary>
    private GameObject Asleep(GameObject source)
    {
        if (_holder == null)
        {
            _holder = new GameObject("Overtime Arc Mail Holder");
            _holder.SetActive(false);
        }

        return UnityEngine.Object.Instantiate(source, _holder.transform, worldPositionStays: false);
    }

    /// <summary>The first pair shaped like the game's own rows, because the live mail arrays can carry empty or differently shaped slots.</summary>
    private static int Template(Il2CppReferenceArray<GameObject> rows, Il2CppReferenceArray<GameObject> views)
    {
        if (rows == null || views == null)
        {
            return -1;
        }

        // Rows and views are paired by index and only up to the shorter array: with 5 rows and 3
        // views, only indices 0 to 2 are checked.
        for (var i = 0; i < rows.Length && i < views.Length; i++)
        {
            var row = rows[i];
            var view = views[i];
            // A view must have exactly three children, matching the Sender, Subject and Text
            // lookups below.
            if (row == null || view == null || view.transform.childCount != 3)
            {
                continue;
            }

            if (row.transform.Find(InboxSubject) != null && row.transform.Find(InboxSender) != null
                && view.transform.Find(ViewSender) != null && view.transform.Find(ViewSubject) != null
                && view.transform.Find(ViewText) != null && row.GetComponent<Button>() != null)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Does nothing when the child or the table row is missing; otherwise it gives the LanguageText
    /// the category and key, and writes the visible string directly as the row filled with the
    /// given names.
    /// </summary>
    private static void Line(GameObject root, string child, string category, string key, IReadOnlyList<string> names)
    {
        var holder = root.transform.Find(child);
        var template = GameText.MiscRow(category, key);
        if (holder == null || template == null)
        {
            return;
        }

        var text = holder.GetComponentInChildren<LanguageText>(true);
        if (text != null)
        {
            text.fontOnly = true;
            text.useTextComponentAsKey = false;
            text.id = category;
            text.key = key;
        }

        var tmp = holder.GetComponentInChildren<TMP_Text>(true);
        if (tmp != null)
        {
            tmp.text = ArcTexts.Fill(template, names);
        }
    }

    private void Rewire(GameObject row, GameObject view, EmailManager mail)
    {
        var button = row.GetComponent<Button>();
        var clicked = button == null ? null : button.onClick;
        if (clicked == null)
        {
            return;
        }

        // Inspector-assigned handlers are switched off rather than removed; listeners added at
        // runtime are not affected by this.
        for (var i = 0; i < clicked.GetPersistentEventCount(); i++)
        {
            clicked.SetPersistentListenerState(i, UnityEngine.Events.UnityEventCallState.Off);
        }

        // The managed closure captures this row's view and the manager, and is converted into an
        // Il2Cpp UnityAction for the button.
        clicked.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(new Action(() => Open(view, mail))));
    }

    private void Open(GameObject view, EmailManager mail)
    {
        if (view == null || mail == null)
        {
            return;
        }

        // Every day view and every arc view is hidden first, so the chosen view ends up as the
        // only one visible.
        var days = mail.viewEmailsByDay;
        if (days != null)
        {
            for (var i = 0; i < days.Length; i++)
            {
                if (days[i] != null)
                {
                    days[i].SetActive(false);
                }
            }
        }

        foreach (var made in _mail.Values)
        {
            if (made.View != null)
            {
                made.View.SetActive(false);
            }
        }

        view.SetActive(true);
        if (mail.newEmailNotif != null)
        {
            mail.newEmailNotif.SetActive(false);
        }
    }

    private void LogOnce(string message)
    {
        if (_told.Add(message))
        {
            _log.Info(message);
        }
    }
}
