/*
 * Atomic one-shot int flag: Schedule sets 1, and TryConsume resets it to 0, returning true only to
 * the caller that saw 1.
 */
using System.Threading;

namespace CadRoadReferenceCenterline.Plugin
{
    internal static class InitialIdleOneShotGate
    {
        internal static void Schedule(ref int scheduled)
        {
            Interlocked.Exchange(ref scheduled, 1);
        }

        internal static bool TryConsume(ref int scheduled)
        {
            return Interlocked.Exchange(ref scheduled, 0) == 1;
        }
    }
}
