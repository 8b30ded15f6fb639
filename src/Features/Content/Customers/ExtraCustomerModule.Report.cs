using System.Globalization;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Overtime.Logic;
using UnityEngine;

namespace Overtime.Features.Content.Customers
{
    internal sealed partial class ExtraCustomerModule
    {
        /// <summary>
        /// The report's icon array needs a slot for a pack customer's id. An empty slot of a written
        /// customer borrows the portrait of the customer's donor dialogue; a missing slot widens the
        /// array, filling the new slots the same way, from donors inside the old array only.
        /// </summary>
        private void MakeRoomForTheRow(EndOfDayReport report, int id)
        {
            Il2CppReferenceArray<Sprite>? icons = report == null ? null : report.npcIcons;
            if (icons == null || id < 0)
            {
                return;
            }

            if (id < icons.Length)
            {
                int donor = Donor(id, icons.Length);
                if (icons[id] == null && donor >= 0)
                {
                    icons[id] = icons[donor];
                }
                return;
            }

            Il2CppReferenceArray<Sprite> widened = new Il2CppReferenceArray<Sprite>(id + 1);
            for (int i = 0; i < icons.Length; i++)
            {
                widened[i] = icons[i];
            }
            for (int i = icons.Length; i <= id; i++)
            {
                int donor = Donor(i, icons.Length);
                if (donor >= 0)
                {
                    widened[i] = icons[donor];
                }
            }
            report.npcIcons = widened;
        }

        /// <summary>The donor dialogue of the written customer with this id, or -1 when it has none inside the array.</summary>
        private static int Donor(int id, int length)
        {
            CustomerSpec? spec = SpeakerRoster.Find(id.ToString(CultureInfo.InvariantCulture));
            return spec != null && int.TryParse(spec.DonorDialogueId, NumberStyles.Integer, CultureInfo.InvariantCulture, out int donor)
                   && donor >= 0 && donor < length ? donor : -1;
        }
    }
}
