/*
 * Limits how often the partial CUI menu refresh runs in response to WSCURRENT or MENUNAME changes.
 * TryBeginRefresh moves from idle to in progress, and CompleteRefresh moves on to awaiting a
 * settling Idle. ConsumeSettlingIdle returns to idle, and CancelRefresh returns to idle at once.
 * Every begun refresh counts toward the maximum until Reset.
 */
using System;

namespace CadRoadReferenceCenterline.Plugin
{
    internal sealed class PartialCuiMenuRefreshGate
    {
        private readonly int _maximumRefreshes;
        private int _refreshCount;
        private bool _refreshInProgress;
        private bool _awaitingSettlingIdle;

        internal PartialCuiMenuRefreshGate(int maximumRefreshes)
        {
            if (maximumRefreshes <= 0)
            {
                throw new ArgumentOutOfRangeException("maximumRefreshes");
            }
            _maximumRefreshes = maximumRefreshes;
        }

        internal int RefreshCount
        {
            get { return _refreshCount; }
        }

        internal bool IsAwaitingSettlingIdle
        {
            get { return _awaitingSettlingIdle; }
        }

        /// <summary>
        /// Example with a maximum of 2: once two refreshes have begun, a further "wscurrent" change
        /// is not scheduled; any other variable name never is.
        /// </summary>
        internal bool ShouldScheduleSystemVariableChange(string name)
        {
            return (string.Equals(name, "WSCURRENT", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "MENUNAME", StringComparison.OrdinalIgnoreCase)) &&
                !_refreshInProgress && !_awaitingSettlingIdle &&
                _refreshCount < _maximumRefreshes;
        }

        internal bool TryBeginRefresh()
        {
            if (_refreshInProgress || _awaitingSettlingIdle ||
                _refreshCount >= _maximumRefreshes)
            {
                return false;
            }
            _refreshCount++;
            _refreshInProgress = true;
            return true;
        }

        internal void CompleteRefresh()
        {
            // Completing without a begun refresh is a caller error and throws.
            if (!_refreshInProgress)
            {
                throw new InvalidOperationException(
                    "No partial CUI menu refresh is in progress.");
            }
            _refreshInProgress = false;
            _awaitingSettlingIdle = true;
        }

        /// <summary>
        /// The count is kept, so a cancelled attempt still uses one of the allowed refreshes.
        /// </summary>
        internal void CancelRefresh()
        {
            _refreshInProgress = false;
            _awaitingSettlingIdle = false;
        }

        /// <summary>
        /// True once per completed refresh, on the first call after CompleteRefresh.
        /// </summary>
        internal bool ConsumeSettlingIdle()
        {
            if (!_awaitingSettlingIdle)
            {
                return false;
            }
            _awaitingSettlingIdle = false;
            return true;
        }

        internal void Reset()
        {
            _refreshCount = 0;
            _refreshInProgress = false;
            _awaitingSettlingIdle = false;
        }
    }
}
