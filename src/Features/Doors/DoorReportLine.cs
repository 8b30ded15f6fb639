using System.Collections.Generic;
using Overtime.Core;
using Overtime.Logic;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Overtime.Features.Doors
{
    /// <summary>
    /// Puts the line about what the doors cost the store on the end of day
    /// report, as a copy of the humans killed line laid underneath the quota
    /// line.
    /// </summary>
    internal sealed class DoorReportLine
    {
        private readonly ModuleLog _log;
        /// <summary>
        /// The report object's native pointer, kept so the same report is not given a second line.
        /// </summary>
        private nint _shownOn;

        private readonly HashSet<string> _told = new();
        private int _shownNight = -1;

        public DoorReportLine(ModuleLog log)
        {
            _log = log;
        }

        public DoorReport Report { get; set;}

        /// <summary>
        /// Adds the doors' line to this report, once per report and night, when
        /// the report is tonight's.
        /// </summary>
        public void Show(EndOfDayReport report)
        {
            var line = Report;
            var ticket = EODReportValues.Instance;
            if (report == null || line == null || ticket == null || ticket.curDay != line.Night ||
                !DoorReport.ShouldShow(_shownNight, _shownOn, (long) report.Pointer, line.Night))
                return;

            // The humans killed line, and the quota line whichever way the night went.
            var above = report.noTickDownObj;
            // Only one of the two quota lines exists on a given night, so either one serves as the
            // anchor.
            var quota = report.quotaReached != null ? report.quotaReached : report.quotaMissed;
            if (above == null || quota == null)
            {
                Once("the report has no humans killed line to copy, so the doors are not on it");
                return;
            }

            var text = line.Compose(new System.Func<string, string>(key => GameText.MiscRow("UI Text 4", key)));
            if (text == null)
            {
                Once("the doors' report rows are not in this machine's tables, so the doors are not on the report");
                return;
            }

            // The quota line's ancestor that sits beside the humans killed line.
            var bonus = quota.transform;
            while (bonus.parent != null && bonus.parent != above.transform.parent) bonus = bonus.parent;
            var source = above.GetComponent<RectTransform>();
            var below = bonus.GetComponent<RectTransform>();
            if (source == null || below == null || bonus.parent != above.transform.parent)
            {
                Once("the report's lines are not laid out the way they were, so the doors are not on it");
                return;
            }

            // Recorded before building, so a failure partway through still blocks a second attempt
            // on this report.
            _shownOn = report.Pointer;
            _shownNight = line.Night;

            var third = Object.Instantiate(above, above.transform.parent, false);
            third.name = "Overtime Doors Line";

            foreach (var language in third.GetComponentsInChildren<LanguageText>(true))
                Object.DestroyImmediate(language);
            var plate = third.GetComponentInChildren<TMP_Text>(true);
            if (plate == null) { Object.Destroy(third); return; }

            // The new line continues the spacing from the killed line to the quota line one more
            // step down.
            var step = below.anchoredPosition - source.anchoredPosition;
            third.GetComponent<RectTransform>().anchoredPosition = below.anchoredPosition + step;

            // Room for a longer line: a larger plate, word wrapping, and print
            // that may shrink to half the copied line's size.
            var print = plate.fontSize > 0f ? plate.fontSize : 36f;
            var rect = plate.rectTransform;
            rect.sizeDelta = new Vector2(rect.sizeDelta.x * 1.6f, rect.sizeDelta.y * 1.6f);
            plate.enableWordWrapping = true;
            plate.enableAutoSizing = true;
            plate.fontSizeMax = print;
            plate.fontSizeMin = print * 0.5f;
            plate.text = text;
            third.SetActive(true);
            _log.Info("night " + line.Night + " report: " + text);
        }

        private void Once(string message)
        {
            if (_told.Add(message)) _log.Info(message);
        }
    }
}
