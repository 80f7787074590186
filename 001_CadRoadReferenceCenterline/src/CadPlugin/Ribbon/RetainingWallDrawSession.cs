/*
 * Tracks one retaining-wall draw from its request to its outcome, then stores the wall data. A
 * caller builds a RetainingWallDrawRequest and calls TryBegin on the session state before drawing.
 * When the draw ends, the caller passes a RetainingWallDrawResult to Complete, and calling
 * Complete with no active draw throws. After the CAD work is committed,
 * RetainingWallPostCommitCache.TrySave writes the wall type, height and rows into freshly loaded
 * settings and reports any failure in its result instead of throwing.
 */
using System;
using System.Collections.Generic;
using CadRoadReferenceCenterline.CoreSettings;

namespace CadRoadReferenceCenterline.RetainingWall
{
    /// <summary>
    /// Immutable draw request.  The rows are cloned at the boundary so later editing
    /// cannot mutate the request.
    /// </summary>
    public sealed class RetainingWallDrawRequest
    {
        public RetainingWallDrawRequest(
            string wallTypeName,
            double targetHeight,
            IEnumerable<RetainingWallStandardRowSettings> rows)
        {
            // Whitespace-only names are rejected too, but an accepted name is stored untrimmed, so
            // a name with surrounding spaces keeps them.
            if (wallTypeName == null || wallTypeName.Trim().Length == 0)
            {
                throw new ArgumentException("Wall type is required.", "wallTypeName");
            }
            WallTypeName = wallTypeName;
            // The height is stored as given; no range check is made here.
            TargetHeight = targetHeight;
            var copied = new List<RetainingWallStandardRowSettings>();
            // A null row sequence yields an empty list, and null entries are skipped, so Rows
            // never contains null.
            if (rows != null)
            {
                foreach (var row in rows)
                {
                    if (row != null) { copied.Add(row.Clone()); }
                }
            }
            // The read-only wrapper makes Add or Remove through the IList interface throw
            // NotSupportedException.
            Rows = copied.AsReadOnly();
        }

        public string WallTypeName { get; private set; }
        public double TargetHeight { get; private set; }
        public IList<RetainingWallStandardRowSettings> Rows { get; private set; }
    }

    /// <summary>Draw outcome with its message.</summary>
    public sealed class RetainingWallDrawResult
    {
        private RetainingWallDrawResult(RetainingWallDrawOutcome outcome, string message)
        {
            Outcome = outcome;
            // A null message becomes an empty string, so Message is never null.
            Message = message ?? string.Empty;
        }
        public RetainingWallDrawOutcome Outcome { get; private set; }
        public string Message { get; private set; }

        public static RetainingWallDrawResult Succeeded(string message)
        {
            return new RetainingWallDrawResult(RetainingWallDrawOutcome.Success, message);
        }
        public static RetainingWallDrawResult Cancelled(string message)
        {
            return new RetainingWallDrawResult(RetainingWallDrawOutcome.Cancelled, message);
        }
        public static RetainingWallDrawResult SucceededWithWarning(string message)
        {
            return new RetainingWallDrawResult(RetainingWallDrawOutcome.SuccessWithWarning, message);
        }
        public static RetainingWallDrawResult Failed(string message)
        {
            return new RetainingWallDrawResult(RetainingWallDrawOutcome.Failed, message);
        }
    }

    /// <summary>
    /// Pure session state machine: at most one draw is active at a time.
    /// </summary>
    public sealed class RetainingWallDrawSessionState
    {
        public bool IsDrawing { get; private set; }
        public int AttemptCount { get; private set; }
        public int SuccessfulDrawCount { get; private set; }
        public string StatusMessage { get; private set; } = string.Empty;
        public RetainingWallDrawOutcome LastOutcome { get; private set; }

        public bool TryBegin()
        {
            // A second TryBegin while a draw is active returns false without touching the
            // counters, which is how only one draw runs at a time.
            if (IsDrawing) { return false; }
            IsDrawing = true;
            // AttemptCount counts every started draw, whatever its outcome.
            AttemptCount++;
            StatusMessage = "正在选择插入点并绘制……";
            return true;
        }

        public void Complete(RetainingWallDrawResult result)
        {
            // Both checks run before any state changes, so a null result leaves the session still
            // drawing.
            if (!IsDrawing) { throw new InvalidOperationException("No draw is active."); }
            if (result == null) { throw new ArgumentNullException("result"); }
            IsDrawing = false;
            LastOutcome = result.Outcome;
            StatusMessage = result.Message;
            // Warnings still count as successful draws; Cancelled and Failed only update the last
            // outcome and the message.
            if (result.Outcome == RetainingWallDrawOutcome.Success ||
                result.Outcome == RetainingWallDrawOutcome.SuccessWithWarning)
            {
                SuccessfulDrawCount++;
            }
        }
    }

    /// <summary>Non-throwing persistence result used after committed CAD work.</summary>
    public sealed class RetainingWallCacheSaveResult
    {
        internal RetainingWallCacheSaveResult(bool isSuccess, string errorMessage)
        {
            IsSuccess = isSuccess;
            ErrorMessage = errorMessage ?? string.Empty;
        }
        public bool IsSuccess { get; private set; }
        public string ErrorMessage { get; private set; }
    }

    /// <summary>
    /// Reloads the current settings immediately before writing the wall data back.
    /// A failed save is returned as data.
    /// </summary>
    public static class RetainingWallPostCommitCache
    {
        public static RetainingWallCacheSaveResult TrySave(
            Func<PluginSettings> loadFresh,
            Action<PluginSettings> save,
            string wallTypeName,
            double targetHeight,
            IEnumerable<RetainingWallStandardRowSettings> rows)
        {
            // Missing delegates are caller errors and throw. Every failure inside the try,
            // including a null load or a throwing save, comes back as an unsuccessful result that
            // carries the exception message.
            if (loadFresh == null) { throw new ArgumentNullException("loadFresh"); }
            if (save == null) { throw new ArgumentNullException("save"); }
            try
            {
                var current = loadFresh();
                if (current == null) { throw new InvalidOperationException("Settings load returned null."); }
                current.SetWallData(wallTypeName, targetHeight, rows);
                save(current);
                return new RetainingWallCacheSaveResult(true, string.Empty);
            }
            catch (Exception ex)
            {
                return new RetainingWallCacheSaveResult(false, ex.Message);
            }
        }
    }
}
