/*
 * Patches card setup and text lookups so that photo ids past the counter's arrays, names without a
 * signature and blank end-of-day report rows get fallbacks. Before SetIDValues runs, CardPatch's
 * prefix records in _cards how many cards the counter can show. PhotoIdPatch rewrites photo id
 * lookups only while that count is set. CardPatch's postfix then clears the count and shows the
 * signature only when CardSignatures.Signed accepts the name. ReportRowPatch passes rows of the
 * two report tables through ReportRowText, and every patch reaches the module through the static
 * _live that Apply sets and Revert clears.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Overtime.Core;
using Overtime.Logic;
using UnityEngine;
using UnityEngine.UI;

namespace Overtime.Features.Content
{
    // Covers card photo ids that point past the counter's arrays, signatures for names that have none, and
    // blank end-of-day report rows.
    internal sealed class ContentFallbackModule : ModuleBase
    {
        private const string PhotoIdKey = "PHOTO ID";
        /// <summary>
        /// Null while the module is off, and each patch returns early on null.
        /// </summary>
        private static ContentFallbackModule _live;
        /// <summary>
        /// HashSet.Add returns false on a repeat key, so each message is logged once; nothing here
        /// ever clears the set.
        /// </summary>
        private readonly HashSet<string> _told = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// -1 means no card is being set up; CardComingUp sets it to 0 or more, and CardPatch's
        /// postfix or Revert puts it back.
        /// </summary>
        private int _cards = -1;

        public ContentFallbackModule() : base("Fallbacks")
        {
        }

        protected override IEnumerable<Type> PatchTypes
        {
            get { return new[] { typeof(CardPatch), typeof(PhotoIdPatch), typeof(ReportRowPatch) }; }
        }

        protected override void Apply()
        {
            _live = this;
        }

        protected override void Revert()
        {
            _live = null;
            _cards = -1;
        }

        // How many cards the counter can show: the smaller of the photo and signature arrays.
        private void CardComingUp(TransactionManager counter)
        {
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Sprite> photos = counter == null ? null : counter.idPhotos;
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Sprite> signatures = counter == null ? null : counter.signatures;
            // A missing counter or array gives 0; with 12 photos and 10 signatures it gives 10.
            _cards = photos == null || signatures == null ? 0 : Math.Min(photos.Length, signatures.Length);
        }

        private string PhotoIdFor(string name, string photoId)
        {
            string resolved = IdCardPlan.PhotoIdToUse(photoId, _cards);
            // A change is detected by reference, so a returned string counts as a replacement only
            // if it is a different instance from the one passed in.
            if (!ReferenceEquals(resolved, photoId) && _told.Add("card " + name))
            {
                Log.Warning("the record for " + name + " gave the card photo id '" + photoId
                    + "', so it went up with no card instead of the last customer's");
            }
            return resolved;
        }

        private string ReportRow(string entry, string row, string shown)
        {
            string resolved = ReportRowText.Resolve(entry, row, shown);
            if (!ReferenceEquals(resolved, shown) && _told.Add(entry + " " + row))
            {
                Log.Info(entry + " row " + row + " was blank here, so it reads " + resolved);
            }
            return resolved;
        }

        [HarmonyPatch(typeof(TransactionManager), "SetIDValues")]
        internal static class CardPatch
        {
            /// <summary>
            /// Runs before SetIDValues, so the photo id lookups made inside it see the count.
            /// </summary>
            private static void Prefix(TransactionManager __instance)
            {
                if (_live != null)
                {
                    _live.CardComingUp(__instance);
                }
            }

            private static void Postfix(TransactionManager __instance, string name)
            {
                if (_live == null)
                {
                    return;
                }
                // Cleared before the signature check, so photo id lookups outside card setup pass
                // through untouched.
                _live._cards = -1;
                Image signature = __instance == null || __instance.card == null ? null : __instance.card.signature;
                if (signature != null)
                {
                    signature.enabled = CardSignatures.Signed(name);
                }
            }
        }

        // Only while a card is being set up: the photo id is checked against the number of cards available.
        [HarmonyPatch(typeof(JSONAccess), "GetIDDatabaseText")]
        internal static class PhotoIdPatch
        {
            private static void Postfix(string id, string key, ref string __result)
            {
                ContentFallbackModule live = _live;
                // _cards below zero means the lookup came from outside SetIDValues.
                if (live == null || live._cards < 0 || !string.Equals(key, PhotoIdKey, StringComparison.Ordinal))
                {
                    return;
                }
                __result = live.PhotoIdFor(id, __result);
            }
        }

        // The end-of-day report names and descriptions get a fallback for blank rows.
        [HarmonyPatch(typeof(JSONAccess), "GetMiscText")]
        internal static class ReportRowPatch
        {
            /// <summary>
            /// High priority runs this postfix ahead of lower-priority postfixes on GetMiscText,
            /// which then see the resolved text.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            private static void Postfix(string id, string key, ref string __result)
            {
                ContentFallbackModule live = _live;
                if (live == null || !(string.Equals(id, "EOD Report Names", StringComparison.Ordinal) || string.Equals(id, "EOD Report Descs", StringComparison.Ordinal)))
                {
                    return;
                }
                __result = live.ReportRow(id, key, __result);
            }
        }
    }
}
