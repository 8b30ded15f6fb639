using System;
using UnityEngine;

namespace Overtime.Features.Story;

internal sealed partial class ArcTextPresenter
{
    /// <summary>
    /// Puts tonight's arc mails into the computer's inbox: each a copy of the game's own row and
    /// view, worded from the arc's keys, newest first, made once per inbox.
    /// </summary>
    private void BuildInbox()
    {
        var mail = EmailManager.Instance;
        if (mail == null || _shown.Mail.Count == 0)
        {
            return;
        }

        // Another email manager is another scene's inbox, and rows made for the old one are gone.
        if (mail.Pointer != _mailFor)
        {
            _mail.Clear();
            _mailFor = mail.Pointer;
        }

        var rows = mail.inboxEmailsByDay;
        var views = mail.viewEmailsByDay;
        var template = Template(rows, views);
        if (template < 0)
        {
            LogOnce("the inbox has no row shaped like the game's own, so tonight's arc mail is not shown");
            return;
        }

        foreach (var shown in _shown.Mail)
        {
            var text = shown.Text;
            if (text == null || _mail.ContainsKey(text.Id))
            {
                continue;
            }

            var row = Asleep(rows[template]);
            var view = Asleep(views[template]);
            row.name = "Overtime Mail " + text.Id;
            view.name = "Overtime Mail View " + text.Id;
            Line(row, InboxSubject, text.Category, text.SubjectKey, shown.Names);
            Line(row, InboxSender, text.Category, text.SenderKey, shown.Names);
            Line(view, ViewSender, text.Category, text.FromKey, shown.Names);
            Line(view, ViewSubject, text.Category, text.SubjectLineKey, shown.Names);
            Line(view, ViewText, text.Category, text.BodyKey, shown.Names);

            // Moved out of the sleeping holder beside the game's own, the row on top of the list
            // and the view closed until its row is clicked.
            row.transform.SetParent(rows[template].transform.parent, false);
            row.transform.SetAsFirstSibling();
            view.transform.SetParent(views[template].transform.parent, false);
            view.SetActive(false);
            row.SetActive(true);
            Rewire(row, view, mail);
            _mail[text.Id] = (row, view);

            if (shown.IsNew && mail.newEmailNotif != null)
            {
                mail.newEmailNotif.SetActive(true);
            }
            Written?.Invoke(text.Id);
        }
    }
}
