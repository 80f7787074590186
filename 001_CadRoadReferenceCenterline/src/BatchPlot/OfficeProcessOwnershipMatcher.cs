/*
 * Identifies the one Office process a caller has just started by comparing process snapshots taken
 * before and after creation. Each process is keyed by upper-cased name, id and UTC start ticks, so
 * a reused id with a different start time counts as a different process. A process qualifies when
 * its name matches, its key is absent from both the before snapshot and the protected keys, and it
 * started no earlier than the creation time. FindUniqueNewProcess returns it only when exactly one
 * process qualifies; CountEligibleNewProcesses returns how many do.
 */
namespace CadRoadReferenceCenterline.BatchPlot
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public sealed class OfficeProcessOwnershipEvidence
    {
        /// <summary>
        /// Ids of zero or below throw. ToUniversalTime treats Local and Unspecified kinds as local
        /// time, and leaves Utc values unchanged.
        /// </summary>
        public OfficeProcessOwnershipEvidence(
            int processId,
            string processName,
            DateTime startUtc)
        {
            if (processId <= 0)
            {
                throw new ArgumentOutOfRangeException("processId");
            }
            ProcessId = processId;
            ProcessName = (processName ?? string.Empty).ToUpperInvariant();
            StartUtc = startUtc.ToUniversalTime();
        }

        public int ProcessId { get; private set; }

        public string ProcessName { get; private set; }

        public DateTime StartUtc { get; private set; }

        /// <summary>
        /// Name "ABC", id 1234 gives "ABC:1234:" followed by the start time ticks.
        /// </summary>
        public string Key
        {
            get
            {
                return ProcessName + ":" + ProcessId + ":" + StartUtc.Ticks;
            }
        }
    }

    public static class OfficeProcessOwnershipMatcher
    {
        public static OfficeProcessOwnershipEvidence FindUniqueNewProcess(
            string expectedName,
            IEnumerable<OfficeProcessOwnershipEvidence> before,
            IEnumerable<OfficeProcessOwnershipEvidence> current,
            IEnumerable<string> protectedKeys,
            DateTime createStartedUtc)
        {
            HashSet<string> old = new HashSet<string>(
                (before ?? new OfficeProcessOwnershipEvidence[0]).Select(
                    delegate(OfficeProcessOwnershipEvidence x) { return x.Key; }),
                StringComparer.Ordinal);
            HashSet<string> protectedSet = new HashSet<string>(
                protectedKeys ?? new string[0],
                StringComparer.Ordinal);
            // Upper-cased the same way as ProcessName so the comparison below is case-insensitive
            // in effect.
            string name = (expectedName ?? string.Empty).ToUpperInvariant();
            // Take(2) stops after a second match, which is enough to tell one candidate from
            // several.
            List<OfficeProcessOwnershipEvidence> eligible = (current
                ?? new OfficeProcessOwnershipEvidence[0])
                .Where(delegate(OfficeProcessOwnershipEvidence x)
                {
                    return x.ProcessName == name
                        && !old.Contains(x.Key)
                        && !protectedSet.Contains(x.Key)
                        && x.StartUtc >= createStartedUtc;
                })
                .Take(2)
                .ToList();
            // Zero candidates or more than one return null, so an ambiguous ownership is never
            // guessed.
            if (eligible.Count != 1)
            {
                return null;
            }
            return eligible[0];
        }

        /// <summary>
        /// Applies the same filter as FindUniqueNewProcess but counts every match.
        /// </summary>
        public static int CountEligibleNewProcesses(
            string expectedName,
            IEnumerable<OfficeProcessOwnershipEvidence> before,
            IEnumerable<OfficeProcessOwnershipEvidence> current,
            IEnumerable<string> protectedKeys,
            DateTime createStartedUtc)
        {
            HashSet<string> old = new HashSet<string>(
                (before ?? new OfficeProcessOwnershipEvidence[0]).Select(
                    delegate(OfficeProcessOwnershipEvidence x) { return x.Key; }),
                StringComparer.Ordinal);
            HashSet<string> protectedSet = new HashSet<string>(
                protectedKeys ?? new string[0],
                StringComparer.Ordinal);
            string name = (expectedName ?? string.Empty).ToUpperInvariant();
            return (current ?? new OfficeProcessOwnershipEvidence[0])
                .Count(delegate(OfficeProcessOwnershipEvidence x)
                {
                    return x.ProcessName == name
                        && !old.Contains(x.Key)
                        && !protectedSet.Contains(x.Key)
                        && x.StartUtc >= createStartedUtc;
                });
        }
    }
}
