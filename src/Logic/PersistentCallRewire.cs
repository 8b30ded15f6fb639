/*
 * Finds which entries in a list of persistent calls point at PauseMenu.BackButtonPressed and
 * returns their positions in order; a null list gives none.
 */
using System.Collections.Generic;

namespace Overtime.Logic
{
    public static class PersistentCallRewire
    {
        public const string TargetType = "PauseMenu";
        public const string SharedMethod = "BackButtonPressed";

        /// <summary>Indices of the calls in the list that target PauseMenu.BackButtonPressed.</summary>
        public static IReadOnlyList<int> ToDisable(IReadOnlyList<(string targetType, string methodName)> calls)
        {
            var indices = new List<int>();
            if (calls == null) return indices;
            for (var i = 0; i < calls.Count; i++)
            {
                // Both names must match exactly, case included, so other methods on PauseMenu are
                // left alone.
                if (calls[i].targetType == TargetType && calls[i].methodName == SharedMethod) indices.Add(i);
            }
            return indices;
        }
    }
}
