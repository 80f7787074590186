/*
 * Two helpers for waiting on plot state. RunWithFinalWait runs an action and then a final wait,
 * whether or not the action fails. WaitUntilReady polls a readiness check against a
 * caller-supplied clock until the check passes or the timeout runs out. Timing, sleeping and state
 * text all come in through delegates.
 */
using System;

namespace CadRoadReferenceCenterline.BatchPlot
{
    /// <summary>Bounds cleanup waits and preserves the original control failure.</summary>
    public static class PlotStateWaitBarrier
    {
        public static void RunWithFinalWait(Action action, Action finalWait)
        {
            if (action == null) throw new ArgumentNullException("action");
            if (finalWait == null) throw new ArgumentNullException("finalWait");
            // If the action threw, a failure in finalWait is stored in original.Data under
            // PlotStateWaitAfterFailure, and the action's exception keeps propagating. If the
            // action succeeded, finalWait's exception propagates instead.
            Exception original = null;
            try
            {
                action();
            }
            catch (Exception ex)
            {
                original = ex;
                throw;
            }
            finally
            {
                try
                {
                    finalWait();
                }
                catch (Exception finalEx)
                {
                    if (original == null) throw;
                    original.Data["PlotStateWaitAfterFailure"] = finalEx.Message;
                }
            }
        }

        public static void WaitUntilReady(
            string stage,
            Func<bool> isReady,
            Func<string> currentState,
            Func<long> elapsedMilliseconds,
            Action<int> sleep,
            int timeoutMilliseconds,
            int pollMilliseconds)
        {
            if (string.IsNullOrEmpty(stage)) throw new ArgumentException("Wait stage is required.", "stage");
            if (isReady == null) throw new ArgumentNullException("isReady");
            if (currentState == null) throw new ArgumentNullException("currentState");
            if (elapsedMilliseconds == null) throw new ArgumentNullException("elapsedMilliseconds");
            if (sleep == null) throw new ArgumentNullException("sleep");
            if (timeoutMilliseconds < 0) throw new ArgumentOutOfRangeException("timeoutMilliseconds");
            if (pollMilliseconds <= 0) throw new ArgumentOutOfRangeException("pollMilliseconds");

            // Readiness is tested before the clock is read, so a state that is already ready
            // returns at once, even with a zero timeout. The timeout is compared with the caller's
            // elapsed value, and the caller decides where that count starts.
            while (!isReady())
            {
                long elapsed = elapsedMilliseconds();
                if (elapsed >= timeoutMilliseconds)
                {
                    throw new TimeoutException(
                        "PlotStateWaitTimeout; Stage=" + stage +
                        "; ElapsedMs=" + elapsed.ToString() +
                        "; State=" + currentState());
                }

                // Never sleeps longer than the time left. With timeout 1000, poll 200 and elapsed
                // 900, it sleeps 100, so the next check falls near the deadline. Here remaining is
                // positive and at most the int timeout, so the cast to int fits.
                long remaining = timeoutMilliseconds - elapsed;
                sleep((int)Math.Min((long)pollMilliseconds, remaining));
            }
        }
    }
}
