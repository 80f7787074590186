/*
 * Decides whether the plugin's own popup menus are on the live menu bar and which ones are
 * missing. The planner compares items only through the caller's sameIdentity callback. It returns
 * an ambiguous plan with a diagnostic when the owned set is the wrong size, holds nulls or
 * duplicates, or an owned popup appears more than once on the bar. Otherwise the plan lists the
 * owned indexes with no match, and IsAlreadyMounted is true when that list is empty.
 */
using System;
using System.Collections.Generic;

namespace CadRoadReferenceCenterline.Plugin
{
    internal sealed class PartialCuiOwnedPopupMountPlan
    {
        internal PartialCuiOwnedPopupMountPlan(
            bool isAmbiguous,
            int[] missingIndexes,
            string diagnostic)
        {
            IsAmbiguous = isAmbiguous;
            // Nulls are normalized so callers can read MissingIndexes.Length and Diagnostic
            // without checks.
            MissingIndexes = missingIndexes ?? new int[0];
            Diagnostic = diagnostic ?? string.Empty;
        }

        internal bool IsAmbiguous { get; private set; }
        internal int[] MissingIndexes { get; private set; }
        internal string Diagnostic { get; private set; }

        internal bool IsAlreadyMounted
        {
            get { return !IsAmbiguous && MissingIndexes.Length == 0; }
        }
    }

    internal static class PartialCuiOwnedPopupMountPlanner
    {
        internal static PartialCuiOwnedPopupMountPlan Build(
            object[] ownedPopups,
            object[] liveMenuBar,
            int expectedOwnedCount,
            Func<object, object, bool> sameIdentity)
        {
            if (ownedPopups == null)
            {
                throw new ArgumentNullException("ownedPopups");
            }
            if (liveMenuBar == null)
            {
                throw new ArgumentNullException("liveMenuBar");
            }
            if (sameIdentity == null)
            {
                throw new ArgumentNullException("sameIdentity");
            }
            if (expectedOwnedCount <= 0)
            {
                throw new ArgumentOutOfRangeException("expectedOwnedCount");
            }
            if (ownedPopups.Length != expectedOwnedCount)
            {
                return Ambiguous(
                    "Owned popup count must be exactly " + expectedOwnedCount +
                    "; Actual=" + ownedPopups.Length + ".");
            }

            // Pairwise check; a null later in the array is caught by the inner test and reported
            // as a missing identity before the outer loop reaches it.
            for (int i = 0; i < ownedPopups.Length; i++)
            {
                if (ownedPopups[i] == null)
                {
                    return Ambiguous("Owned popup is null at index " + i + ".");
                }
                for (int j = i + 1; j < ownedPopups.Length; j++)
                {
                    if (ownedPopups[j] == null || sameIdentity(ownedPopups[i], ownedPopups[j]))
                    {
                        return Ambiguous(
                            "Owned popup identity is missing or duplicated at indexes " +
                            i + " and " + j + ".");
                    }
                }
            }

            // Example: owned A, B, C against a bar [X, B, null, A] gives match counts 1, 1, 0, so
            // MissingIndexes is [2]; a bar holding B twice would make the plan ambiguous instead.
            List<int> missing = new List<int>();
            for (int i = 0; i < ownedPopups.Length; i++)
            {
                int count = 0;
                for (int j = 0; j < liveMenuBar.Length; j++)
                {
                    if (liveMenuBar[j] != null && sameIdentity(ownedPopups[i], liveMenuBar[j]))
                    {
                        count++;
                    }
                }
                if (count > 1)
                {
                    return Ambiguous(
                        "Owned popup appears more than once in the live menu bar at owned index " +
                        i + ".");
                }
                if (count == 0)
                {
                    missing.Add(i);
                }
            }

            return new PartialCuiOwnedPopupMountPlan(false, missing.ToArray(),
                string.Empty);
        }

        /// <summary>
        /// Ambiguous plans carry no missing indexes, so IsAlreadyMounted is false only because of
        /// the flag.
        /// </summary>
        private static PartialCuiOwnedPopupMountPlan Ambiguous(string diagnostic)
        {
            return new PartialCuiOwnedPopupMountPlan(true, new int[0], diagnostic);
        }
    }
}
