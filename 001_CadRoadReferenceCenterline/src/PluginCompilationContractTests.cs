/*
 * Keeps the retaining-wall elevation dialog's input per drawing session and tracks what ground
 * data has been recognized for it. The generic cache stores copies made by a supplied delegate
 * under a lock, keyed ordinally by session identity, and hands back a fresh copy on restore. The
 * input model holds scales, drain-hole and ground settings and an ordered list of control-section
 * rows, converts to and from remembered settings, and produces validation errors and point inputs.
 * Recognized alignment, terrain, ground plan and the read-attempt flag form one snapshot tied to
 * the rows' chainages. Structural row edits, distance changes or a chainage mismatch found by the
 * recognition getters drop the whole snapshot.
 */
namespace CadRoadReferenceCenterline.Plugin
{
    /// <summary>
    /// Maps a drawing-session identity to a stored draft, with dictionary access serialized by one
    /// lock. T is constrained to a reference type so that Restore can return null for an unknown
    /// identity.
    /// </summary>
    internal sealed class RetainingWallElevationSessionDraftCache<T>
        where T : class
    {
        /// <summary>
        /// Copy delegate used both on Save and on Restore, so the stored entry and every returned
        /// draft are distinct objects, as far as the delegate produces independent copies.
        /// </summary>
        private readonly System.Func<T, T> _copy;
        private readonly object _sync = new object();
        /// <summary>
        /// Ordinal comparison: identities that differ only by case or culture rules are kept as
        /// separate entries.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, T> _drafts =
            new System.Collections.Generic.Dictionary<string, T>(System.StringComparer.Ordinal);

        internal RetainingWallElevationSessionDraftCache(System.Func<T, T> copy)
        {
            if (copy == null)
                throw new System.ArgumentNullException("copy");
            _copy = copy;
        }

        internal void Save(string drawingSessionIdentity, T draft)
        {
            if (string.IsNullOrEmpty(drawingSessionIdentity))
                throw new System.ArgumentException(
                    "图纸会话标识不能为空。",
                    "drawingSessionIdentity");
            if (draft == null)
                throw new System.ArgumentNullException("draft");

            // The copy is taken before the lock, so a slow copy does not hold up other sessions.
            // State is captured at this moment, and later edits to the caller's draft are not seen
            // by the cache.
            T snapshot = _copy(draft);
            lock (_sync)
            {
                // Indexer assignment replaces an earlier draft for the same identity instead of
                // throwing as Add would.
                _drafts[drawingSessionIdentity] = snapshot;
            }
        }

        internal T Restore(string drawingSessionIdentity)
        {
            if (string.IsNullOrEmpty(drawingSessionIdentity))
                throw new System.ArgumentException(
                    "图纸会话标识不能为空。",
                    "drawingSessionIdentity");

            T draft;
            lock (_sync)
            {
                // The copy runs inside the lock so the entry cannot be replaced mid-copy. Two
                // restores of the same identity yield two separate objects, and an unknown
                // identity yields null.
                return _drafts.TryGetValue(drawingSessionIdentity, out draft)
                    ? _copy(draft)
                    : null;
            }
        }
    }

    /// <summary>
    /// Dialog input for retaining-wall elevation parameters.
    /// </summary>
    public sealed class RetainingWallElevationInputModel
    {
        /// <summary>
        /// Decides which of the three elevation fields each row computes from the other two (see
        /// CalculatedField and SetInputMode).
        /// </summary>
        private RetainingWallElevationInputMode _inputMode;
        /// <summary>
        /// Non-null only while the rows' summed chainages still match this alignment's vertex
        /// chainages. It gates all ground work.
        /// </summary>
        private RetainingWallAlignmentRecognition _recognizedAlignment;
        /// <summary>
        /// Terrain supplied by the host. It can stay null even after a read attempt, and it is
        /// never carried into a session draft copy.
        /// </summary>
        private Terrain.TerrainSurface _recognizedTerrain;
        /// <summary>
        /// Built from alignment samples, row chainages and terrain. It is null after invalidation
        /// or when either ground width is not positive and finite.
        /// </summary>
        private Algorithms.RetainingWallAlignmentTerrainPlan _groundPlan;
        /// <summary>
        /// Set when ApplyRecognizedTerrain runs, even with a null terrain. It is cleared with each
        /// invalidation and when SetGroundWidths drops the plan.
        /// </summary>
        private bool _terrainReadAttempted;

        public RetainingWallElevationInputModel()
        {
            // Default mode: wall height and top elevation are entered, and bottom elevation is the
            // computed field.
            _inputMode = RetainingWallElevationInputMode.WallHeightAndTopElevation;
            WallType = Domain.RetainingWallType.Gravity;
            ElevationScale = 0.01;
            SectionScale = 0.01;
            AnnotationTextHeight = 2.5;
            DrawDrainHoles = false;
            DrainHoleOffsetFromBottom = 1.0;
            DrainHolePattern = Algorithms.RetainingWallDrainHolePattern.Square;
            DrainHoleHorizontalSpacing = 2.0;
            DrainHoleVerticalSpacing = 2.0;
            DrainHoleSize = 0.1;
            IncludeGroundLines = false;
            GroundLeftWidth = 10.0;
            GroundRightWidth = 10.0;

            // Starts with two empty rows, the minimum RemoveSection keeps and Validate requires.
            ControlSections = new System.Collections.Generic.List<
                RetainingWallElevationInputRow>();
            ControlSections.Add(new RetainingWallElevationInputRow());
            ControlSections.Add(new RetainingWallElevationInputRow());
        }

        public Domain.RetainingWallType WallType { get; set; }
        public double ElevationScale { get; set; }
        public double SectionScale { get; set; }
        public double AnnotationTextHeight { get; set; }
        public bool DrawDrainHoles { get; set; }
        public double DrainHoleOffsetFromBottom { get; set; }
        public Algorithms.RetainingWallDrainHolePattern DrainHolePattern
        {
            get;
            set;
        }
        public double DrainHoleHorizontalSpacing { get; set; }
        public double DrainHoleVerticalSpacing { get; set; }
        public double DrainHoleSize { get; set; }
        public bool OutputQuantityTable { get; set; }
        public bool IncludeGroundLines { get; set; }
        public double GroundLeftWidth { get; set; }
        public double GroundRightWidth { get; set; }

        /// <summary>
        /// The list instance never changes, but callers can add or remove rows through it without
        /// going through InvalidateGroundRecognition. The count and chainage check in
        /// EnsureRecognitionMatchesControlSections catches that on the next recognition read.
        /// </summary>
        public System.Collections.Generic.IList<RetainingWallElevationInputRow>
            ControlSections { get; private set; }

        internal RetainingWallElevationInputMode InputMode
        {
            get { return _inputMode; }
        }

        internal bool HasRecognizedAlignment
        {
            get
            {
                // Checks first so an alignment made stale by direct row edits is dropped before
                // the answer is given. The same pattern is repeated in each recognition getter
                // below.
                EnsureRecognitionMatchesControlSections();
                return _recognizedAlignment != null;
            }
        }

        internal bool HasRecognizedTerrain
        {
            get
            {
                EnsureRecognitionMatchesControlSections();
                return _recognizedTerrain != null;
            }
        }

        internal bool TerrainReadAttempted
        {
            get
            {
                EnsureRecognitionMatchesControlSections();
                return _terrainReadAttempted;
            }
        }

        internal Algorithms.RetainingWallAlignmentTerrainPlan GroundPlan
        {
            get
            {
                EnsureRecognitionMatchesControlSections();
                return _groundPlan;
            }
        }

        internal bool HasGroundPlan
        {
            get
            {
                EnsureRecognitionMatchesControlSections();
                return _groundPlan != null;
            }
        }

        /// <summary>
        /// A plan that exists but is marked Unavailable still counts as no ground data. Only
        /// Complete or Partial availability qualifies.
        /// </summary>
        internal bool HasGroundData
        {
            get
            {
                EnsureRecognitionMatchesControlSections();
                return _groundPlan != null &&
                    (_groundPlan.Availability ==
                        Algorithms.RetainingWallGroundAvailability.Complete ||
                     _groundPlan.Availability ==
                        Algorithms.RetainingWallGroundAvailability.Partial);
            }
        }

        /// <summary>
        /// The retained side comes from the recognized alignment itself, so this is true exactly
        /// when an alignment is held.
        /// </summary>
        internal bool HasRetainedSide
        {
            get
            {
                EnsureRecognitionMatchesControlSections();
                return _recognizedAlignment != null;
            }
        }

        internal bool ShouldMirrorSections
        {
            get
            {
                EnsureRecognitionMatchesControlSections();
                return _recognizedAlignment != null &&
                    _recognizedAlignment.MirrorSection;
            }
        }

        internal Algorithms.RetainingWallRetainedSide? RetainedSide
        {
            get
            {
                EnsureRecognitionMatchesControlSections();
                return _recognizedAlignment == null
                    ? (Algorithms.RetainingWallRetainedSide?)null
                    : _recognizedAlignment.RetainedSide;
            }
        }

        /// <summary>
        /// Combines which side of the alignment line is retained with whether the section is
        /// mirrored. Without an alignment it returns a single "not recognized" text.
        /// </summary>
        internal string GetRetainedSideStatusText()
        {
            EnsureRecognitionMatchesControlSections();
            return _recognizedAlignment == null
                ? "挡土侧：未识别"
                : "挡土侧："
                + (_recognizedAlignment.RetainedSide ==
                    Algorithms.RetainingWallRetainedSide.Left
                    ? "定位线左侧"
                    : "定位线右侧")
                + (_recognizedAlignment.MirrorSection
                    ? "（断面已镜像）"
                    : "（断面保持原向）");
        }

        /// <summary>
        /// Field-by-field copy. Rows use their own draft copy, the alignment uses its host-neutral
        /// snapshot copy, the ground plan goes through RetainingWallGroundSnapshot.Copy, and
        /// terrain is left null.
        /// </summary>
        internal RetainingWallElevationInputModel CreateSessionDraftCopy()
        {
            var copy = new RetainingWallElevationInputModel();
            copy.WallType = WallType;
            copy.ElevationScale = ElevationScale;
            copy.SectionScale = SectionScale;
            copy.AnnotationTextHeight = AnnotationTextHeight;
            copy.DrawDrainHoles = DrawDrainHoles;
            copy.DrainHoleOffsetFromBottom = DrainHoleOffsetFromBottom;
            copy.DrainHolePattern = DrainHolePattern;
            copy.DrainHoleHorizontalSpacing = DrainHoleHorizontalSpacing;
            copy.DrainHoleVerticalSpacing = DrainHoleVerticalSpacing;
            copy.DrainHoleSize = DrainHoleSize;
            copy.OutputQuantityTable = OutputQuantityTable;
            copy.IncludeGroundLines = IncludeGroundLines;
            copy.GroundLeftWidth = GroundLeftWidth;
            copy.GroundRightWidth = GroundRightWidth;
            // Assigned directly rather than through SetInputMode, so the copied rows are not
            // passed through ApplyInputMode a second time.
            copy._inputMode = _inputMode;
            // The new model's constructor already added two default rows; they are removed so the
            // copy has exactly the source's row count.
            copy.ControlSections.Clear();
            for (int index = 0; index < ControlSections.Count; index++)
            {
                copy.ControlSections.Add(ControlSections[index]
                    .CreateSessionDraftCopy());
            }
            copy._recognizedAlignment = _recognizedAlignment == null
                ? null
                : _recognizedAlignment.CreateHostNeutralSnapshotCopy();
            // Database-bound COM state cannot be cloned by value. The active
            // drawing workflow must reacquire or refresh terrain identity.
            copy._recognizedTerrain = null;
            copy._groundPlan = Algorithms.RetainingWallGroundSnapshot.Copy(
                _groundPlan);
            // The read-attempt flag is kept although terrain is not. A restored draft therefore
            // reports that terrain was read but has no terrain object until the workflow supplies
            // one again.
            copy._terrainReadAttempted = _terrainReadAttempted;
            return copy;
        }

        /// <summary>
        /// Persists wall type, scales, drain-hole settings and rows only. Annotation text height,
        /// quantity-table output, ground-line settings and input mode are not written, so they
        /// return to constructor defaults or, for the mode, are inferred on load.
        /// </summary>
        public CoreSettings.RetainingWallElevationDialogSettings
            ToRememberedSettings()
        {
            var settings = new CoreSettings.RetainingWallElevationDialogSettings();
            // Any wall type other than Balanced is stored as the Gravity text.
            settings.WallType = WallType == Domain.RetainingWallType.Balanced
                ? "Balanced" : "Gravity";
            settings.ElevationScale = ElevationScale;
            settings.SectionScale = SectionScale;
            settings.DrawDrainHoles = DrawDrainHoles;
            settings.DrainHoleOffsetFromBottom = DrainHoleOffsetFromBottom;
            // Stored as the enum's integer value. FromRememberedSettings maps only 1 back to
            // Staggered.
            settings.DrainHolePattern = (int)DrainHolePattern;
            settings.DrainHoleHorizontalSpacing = DrainHoleHorizontalSpacing;
            settings.DrainHoleVerticalSpacing = DrainHoleVerticalSpacing;
            settings.DrainHoleSize = DrainHoleSize;
            for (int index = 0; index < ControlSections.Count; index++)
            {
                RetainingWallElevationInputRow row = ControlSections[index];
                settings.ControlSections.Add(row.ToRememberedSettings());
            }
            return settings;
        }

        public static RetainingWallElevationInputModel FromRememberedSettings(
            CoreSettings.RetainingWallElevationDialogSettings remembered)
        {
            if (remembered == null)
                throw new System.ArgumentNullException("remembered");

            // Normalize runs on the caller's settings object itself before any value is read from
            // it.
            remembered.Normalize();
            var model = new RetainingWallElevationInputModel();
            // The match is case-insensitive. Any other text, including null, yields Gravity.
            model.WallType = string.Equals(
                remembered.WallType, "Balanced", System.StringComparison.OrdinalIgnoreCase)
                ? Domain.RetainingWallType.Balanced
                : Domain.RetainingWallType.Gravity;
            model.ElevationScale = remembered.ElevationScale;
            model.SectionScale = remembered.SectionScale;
            model.DrawDrainHoles = remembered.DrawDrainHoles;
            model.DrainHoleOffsetFromBottom = remembered.DrainHoleOffsetFromBottom;
            // Any integer other than 1 falls back to Square.
            model.DrainHolePattern = remembered.DrainHolePattern == 1
                ? Algorithms.RetainingWallDrainHolePattern.Staggered
                : Algorithms.RetainingWallDrainHolePattern.Square;
            model.DrainHoleHorizontalSpacing = remembered.DrainHoleHorizontalSpacing;
            model.DrainHoleVerticalSpacing = remembered.DrainHoleVerticalSpacing;
            model.DrainHoleSize = remembered.DrainHoleSize;
            // Removes the two constructor rows so the row count equals the remembered list. An
            // empty remembered list leaves zero rows, which Validate then reports.
            model.ControlSections.Clear();
            for (int index = 0; index < remembered.ControlSections.Count; index++)
            {
                model.ControlSections.Add(
                    RetainingWallElevationInputRow.FromRememberedSettings(
                        remembered.ControlSections[index]));
            }
            // Mode is not persisted. It is inferred from the first row's automatically calculated
            // field and then pushed to every row through SetInputMode.
            model.SetInputMode(InferInputMode(model.ControlSections));
            return model;
        }

        internal void SetInputMode(RetainingWallElevationInputMode mode)
        {
            // Rejects any integer cast to the enum that is not one of the three defined modes,
            // before state changes.
            if (mode != RetainingWallElevationInputMode.WallHeightAndTopElevation &&
                mode != RetainingWallElevationInputMode.TopAndBottomElevation &&
                mode != RetainingWallElevationInputMode.WallHeightAndBottomElevation)
            {
                throw new System.ArgumentOutOfRangeException("mode");
            }

            // Mode is stored first and then reapplied to each existing row. Rows added later are
            // not updated until the next SetInputMode or ApplyRecognizedAlignment.
            _inputMode = mode;
            for (int index = 0; index < ControlSections.Count; index++)
                ControlSections[index].ApplyInputMode(mode);
        }

        /// <summary>
        /// Inverse of InferInputMode. With top and bottom entered, wall height is computed; with
        /// height and bottom entered, top is computed; otherwise bottom is computed.
        /// </summary>
        internal RetainingWallElevationInputField CalculatedField
        {
            get
            {
                if (_inputMode == RetainingWallElevationInputMode.TopAndBottomElevation)
                    return RetainingWallElevationInputField.WallHeight;
                if (_inputMode == RetainingWallElevationInputMode.WallHeightAndBottomElevation)
                    return RetainingWallElevationInputField.TopElevation;
                return RetainingWallElevationInputField.BottomElevation;
            }
        }

        public void AddSection()
        {
            // Adding a row changes the row count, so the recognized snapshot can no longer line up
            // with the alignment vertices and is dropped.
            InvalidateGroundRecognition();
            ControlSections.Add(new RetainingWallElevationInputRow());
        }

        public void InsertSection(int index)
        {
            InvalidateGroundRecognition();
            // The index is clamped: -3 inserts at the start, and an index past the end appends.
            ControlSections.Insert(
                index < 0 ? 0 : System.Math.Min(index, ControlSections.Count),
                new RetainingWallElevationInputRow());
        }

        public bool RemoveSection(int index)
        {
            // A rejected removal, whether it would leave fewer than two rows or uses a bad index,
            // returns false and leaves recognition untouched.
            if (ControlSections.Count <= 2 || index < 0 ||
                index >= ControlSections.Count)
            {
                return false;
            }

            InvalidateGroundRecognition();
            ControlSections.RemoveAt(index);
            return true;
        }

        internal void SetDistanceFromPrevious(int rowIndex, double? value)
        {
            // Delegates with a null display text, so only the value changes.
            SetDistanceFromPrevious(rowIndex, value, null);
        }

        internal void SetDistanceFromPrevious(
            int rowIndex,
            double? value,
            string text)
        {
            if (rowIndex < 0 || rowIndex >= ControlSections.Count)
                throw new System.ArgumentOutOfRangeException("rowIndex");
            // The first row is the chainage origin, so any value given for it is forced to null.
            if (rowIndex == 0) value = null;
            double? oldValue = ControlSections[rowIndex].DistanceFromPrevious;
            // Nullable equality makes null equal null. NaN never equals itself, so setting NaN
            // always counts as a change and always invalidates.
            if (oldValue == value)
            {
                // An unchanged value keeps the recognition/ground snapshot and
                // only refreshes the display text when one is supplied.
                if (text != null)
                    ControlSections[rowIndex].SetDistanceFromPrevious(value, text);
                return;
            }
            // A new distance shifts the chainage of this row and every later row, so the snapshot
            // is dropped before the row is updated.
            InvalidateGroundRecognition();
            ControlSections[rowIndex].SetDistanceFromPrevious(value, text);
        }

        /// <summary>
        /// Rewrites the rows to follow the alignment. For vertex chainages 0, 12.5 and 30 there end
        /// up three rows with distances null, 12.5 and 17.5. Terrain and the read flag are reset,
        /// and the plan is rebuilt without terrain.
        /// </summary>
        internal void ApplyRecognizedAlignment(
            RetainingWallAlignmentRecognition recognition)
        {
            if (recognition == null)
                throw new System.ArgumentNullException("recognition");
            System.Collections.Generic.IList<double> chainages =
                recognition.VertexChainages;
            // Fewer than two vertices is rejected before any row is touched.
            if (chainages.Count < 2)
                throw new System.ArgumentException(
                    "定位线至少需要两个有效顶点。", "recognition");
            Algorithms.RetainingWallAlignmentTerrainWorkflow.Build(
                recognition.Samples,
                chainages,
                null,
                new Algorithms.RetainingWallGroundOptions
                {
                    IncludeGroundLines = false
                });

            // Missing rows are added empty and surplus rows are removed from the end, so the
            // values of removed rows are lost. Surviving rows keep their elevation values and get
            // new distances.
            while (ControlSections.Count < chainages.Count)
                ControlSections.Add(new RetainingWallElevationInputRow());
            while (ControlSections.Count > chainages.Count)
                ControlSections.RemoveAt(ControlSections.Count - 1);

            for (int index = 0; index < chainages.Count; index++)
            {
                RetainingWallElevationInputRow row = ControlSections[index];
                // Apply the recognized chainage before reapplying the input
                // mode so no row keeps values from a previous alignment.
                row.DistanceFromPrevious = index == 0
                    ? (double?)null
                    : chainages[index] - chainages[index - 1];
                ControlSections[index].ApplyInputMode(_inputMode);
            }
            // Assigned only after the distances are written, so the row chainages already agree
            // with the alignment when later reads check them.
            _recognizedAlignment = recognition;
            _recognizedTerrain = null;
            _terrainReadAttempted = false;
            RebuildGroundPlan();
        }

        internal void ApplyRecognizedTerrain(Terrain.TerrainSurface terrain)
        {
            // Runs the staleness check first, so an alignment made stale by row edits leads to the
            // exception below instead of being used.
            EnsureRecognitionMatchesControlSections();
            if (_recognizedAlignment == null)
                throw new System.InvalidOperationException("请先识别定位线。");
            // A host may deliberately supply no terrain object. Record that a
            // choice was made so validation does not report the controls as
            // untouched.
            _recognizedTerrain = terrain;
            _terrainReadAttempted = true;
            RebuildGroundPlan();
        }

        /// <summary>
        /// Widths are always stored. The ground plan is touched only when a width actually changed
        /// and an alignment is held. Exact comparison means a NaN width always counts as changed.
        /// </summary>
        internal void SetGroundWidths(double leftWidth, double rightWidth)
        {
            EnsureRecognitionMatchesControlSections();
            bool changed = GroundLeftWidth != leftWidth ||
                GroundRightWidth != rightWidth;
            GroundLeftWidth = leftWidth;
            GroundRightWidth = rightWidth;
            if (!changed || _recognizedAlignment == null)
                return;
            // A non-positive or non-finite width drops the plan and the read flag, so the host
            // must read terrain again after correcting it.
            if (!IsPositiveFinite(leftWidth) || !IsPositiveFinite(rightWidth))
            {
                _groundPlan = null;
                _terrainReadAttempted = false;
                return;
            }
            // The plan is rebuilt when terrain is held, or when the plan was Unavailable anyway.
            // Otherwise, as after a draft copy drops terrain, the plan is discarded and the
            // terrain read must be redone.
            if (_recognizedTerrain != null ||
                (_groundPlan != null &&
                    _groundPlan.Availability ==
                        Algorithms.RetainingWallGroundAvailability.Unavailable))
            {
                RebuildGroundPlan();
            }
            else
            {
                _groundPlan = null;
                _terrainReadAttempted = false;
            }
        }

        internal double? GetGroundElevation(int rowIndex)
        {
            // Uses the sample on the alignment line. The result is null when there is no plan, no
            // center sample, or the sample has no value.
            Algorithms.RetainingWallGroundSample centerSample =
                GetGroundCenterSample(rowIndex);
            return centerSample == null || !centerSample.HasValue
                ? (double?)null
                : centerSample.Elevation;
        }

        internal Terrain.TerrainElevationQueryStatus? GetGroundQueryStatus(
            int rowIndex)
        {
            Algorithms.RetainingWallGroundSample centerSample =
                GetGroundCenterSample(rowIndex);
            // Null means no center sample exists. A status is returned even when the sample has no
            // elevation.
            return centerSample == null
                ? (Terrain.TerrainElevationQueryStatus?)null
                : centerSample.QueryStatus;
        }

        internal Algorithms.RetainingWallGroundProfile GetCrossSectionGroundProfile(
            int rowIndex)
        {
            EnsureRecognitionMatchesControlSections();
            // Cross sections are indexed per row because the plan is built from one chainage per
            // row. An index outside them returns null.
            if (_groundPlan == null || rowIndex < 0 ||
                rowIndex >= _groundPlan.CrossSections.Count)
            {
                return null;
            }
            return _groundPlan.CrossSections[rowIndex].Profile;
        }

        internal string GetGroundRowStatus(int rowIndex)
        {
            EnsureRecognitionMatchesControlSections();
            // Checks run in a fixed order and the first failure wins: ground lines disabled, no
            // alignment, terrain not read, no usable terrain, then the row's own query status.
            if (!IncludeGroundLines)
                return "未启用";
            if (_recognizedAlignment == null)
                return "未识别定位线";
            if (!_terrainReadAttempted)
                return "未读取地形";
            // An Unavailable plan counts as "no terrain" only when no terrain object is held.
            if (_groundPlan == null ||
                (_recognizedTerrain == null &&
                 _groundPlan.Availability ==
                     Algorithms.RetainingWallGroundAvailability.Unavailable))
            {
                return "无可用地形";
            }
            Terrain.TerrainElevationQueryStatus? status =
                GetGroundQueryStatus(rowIndex);
            return status == null
                ? "无可用数据"
                : GroundQueryStatusText(status.Value);
        }

        internal static string GroundQueryStatusText(
            Terrain.TerrainElevationQueryStatus status)
        {
            switch (status)
            {
                case Terrain.TerrainElevationQueryStatus.Success:
                    return "查询成功";
                case Terrain.TerrainElevationQueryStatus.OutsideBoundary:
                    return "超出地形边界";
                case Terrain.TerrainElevationQueryStatus.InsideHole:
                    return "位于地形孔洞";
                // Any other status, including values added to the enum later, falls back to the
                // generic "no data" text.
                default:
                    return "无可用数据";
            }
        }

        public void SetElevationValue(
            int rowIndex,
            RetainingWallElevationInputField field,
            double? value)
        {
            // An out-of-range row index throws from the list indexer. Elevation edits do not
            // affect chainage, so recognition is kept.
            RetainingWallElevationInputRow row = ControlSections[rowIndex];
            // The text uses the "R" round-trip format in the invariant culture, so it parses back
            // to the same double. A null value stores empty text.
            row.SetUserValue(field, value,
                value.HasValue
                    ? value.Value.ToString(
                        "R", System.Globalization.CultureInfo.InvariantCulture)
                    : string.Empty);
            // Called after every edit so the row can update the field its input mode computes.
            row.CompleteMissingValue();
        }

        public void SetElevationValue(
            int rowIndex,
            RetainingWallElevationInputField field,
            string text)
        {
            // An empty or whitespace-only entry clears the value to null.
            string trimmed = (text ?? string.Empty).Trim();
            double parsed;
            double? value;
            if (trimmed.Length == 0)
            {
                value = null;
            }
            else if (double.TryParse(
                trimmed, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture, out parsed) ||
                     double.TryParse(
                         trimmed, System.Globalization.NumberStyles.Float,
                         System.Globalization.CultureInfo.InvariantCulture, out parsed))
            {
                value = parsed;
            }
            else
            {
                // Unparsable text becomes NaN rather than null, so the field is marked as entered
                // but invalid, and the trimmed text is kept with it.
                value = double.NaN;
            }

            RetainingWallElevationInputRow row = ControlSections[rowIndex];
            row.SetUserValue(field, value, trimmed);
            row.CompleteMissingValue();
        }

        /// <summary>
        /// Sums the distances of rows 1 through rowIndex, skipping null distances and ignoring row
        /// 0. Distances null, 10, null, 5 give a chainage of 15 for row 3. A negative index gives
        /// 0, and an index past the end sums all rows.
        /// </summary>
        public double GetChainage(int rowIndex)
        {
            double chainage = 0.0;
            for (int index = 1; index <= rowIndex && index < ControlSections.Count;
                 index++)
            {
                if (ControlSections[index].DistanceFromPrevious.HasValue)
                    chainage += ControlSections[index].DistanceFromPrevious.Value;
            }
            return chainage;
        }

        /// <summary>
        /// Model-wide errors carry row index -1 and per-row errors carry the row's index. An empty
        /// read-only list means the input is valid.
        /// </summary>
        public System.Collections.Generic.IList<RetainingWallElevationValidationError>
            Validate(System.Collections.Generic.IEnumerable<
                CoreSettings.RetainingWallStandardRowSettings> standardRows)
        {
            EnsureRecognitionMatchesControlSections();
            var errors = new System.Collections.Generic.List<
                RetainingWallElevationValidationError>();
            if (!IsPositiveFinite(ElevationScale))
                errors.Add(new RetainingWallElevationValidationError(-1, "立面比例必须大于 0。"));
            if (!IsPositiveFinite(SectionScale))
                errors.Add(new RetainingWallElevationValidationError(-1, "断面比例必须大于 0。"));
            // Text height must lie between 0.1 and 100 inclusive.
            if (!IsAnnotationTextHeight(AnnotationTextHeight))
                errors.Add(new RetainingWallElevationValidationError(-1, "标注字高必须在 0.1 到 100 之间。"));
            if (ControlSections.Count < 2)
                errors.Add(new RetainingWallElevationValidationError(-1, "至少需要两个控制断面。"));
            if (DrawDrainHoles)
            {
                if (!IsPositiveFinite(DrainHoleOffsetFromBottom))
                    errors.Add(new RetainingWallElevationValidationError(
                        -1, "泄水孔距墙底必须大于 0。"));
                if (!IsPositiveFinite(DrainHoleHorizontalSpacing))
                    errors.Add(new RetainingWallElevationValidationError(
                        -1, "泄水孔水平间距必须大于 0。"));
                if (!IsPositiveFinite(DrainHoleVerticalSpacing))
                    errors.Add(new RetainingWallElevationValidationError(
                        -1, "泄水孔垂直间距必须大于 0。"));
                if (!IsPositiveFinite(DrainHoleSize))
                    errors.Add(new RetainingWallElevationValidationError(
                        -1, "泄水孔尺寸必须大于 0。"));
            }
            // Ground widths and recognition are checked only when ground lines are enabled.
            if (IncludeGroundLines)
            {
                if (!IsPositiveFinite(GroundLeftWidth))
                    errors.Add(new RetainingWallElevationValidationError(
                        -1, "地面横断左侧宽度必须大于 0。"));
                if (!IsPositiveFinite(GroundRightWidth))
                    errors.Add(new RetainingWallElevationValidationError(
                        -1, "地面横断右侧宽度必须大于 0。"));
                if (_recognizedAlignment == null)
                    errors.Add(new RetainingWallElevationValidationError(
                        -1, "已勾选地面线，请先点击“识别定位线”。"));
                else if (_groundPlan == null)
                    errors.Add(new RetainingWallElevationValidationError(
                        -1, "地面数据已失效，请重新识别定位线并读取地形。"));
            }

            double minimumHeight;
            double maximumHeight;
            GetHeightRange(standardRows, out minimumHeight, out maximumHeight);

            for (int rowIndex = 0; rowIndex < ControlSections.Count; rowIndex++)
            {
                RetainingWallElevationInputRow row = ControlSections[rowIndex];
                // The first control is the 0.0 origin; its distance is not checked.
                if (rowIndex > 0 &&
                    (!row.DistanceFromPrevious.HasValue ||
                     !IsPositiveFinite(row.DistanceFromPrevious.Value)))
                {
                    errors.Add(new RetainingWallElevationValidationError(
                        rowIndex, "距前断面必须大于 0。"));
                }

                string elevationError = row.GetElevationError();
                if (!string.IsNullOrEmpty(elevationError))
                {
                    errors.Add(new RetainingWallElevationValidationError(
                        rowIndex, elevationError));
                }

                // Applied only when a height is present. With no usable standard rows the range
                // spans every double, so any finite height passes, and NaN compares false on both
                // sides and is never flagged here.
                if (row.WallHeight.HasValue &&
                    (row.WallHeight.Value < minimumHeight ||
                     row.WallHeight.Value > maximumHeight))
                {
                    errors.Add(new RetainingWallElevationValidationError(
                        rowIndex,
                        "墙高 " + row.WallHeight.Value.ToString(
                            "0.###", System.Globalization.CultureInfo.InvariantCulture) +
                        " 超出标准断面数据范围。"));
                }
            }
            return errors.AsReadOnly();
        }

        public System.Collections.Generic.IList<
            Algorithms.RetainingWallElevationPointInput> CreatePointInputs()
        {
            var points = new System.Collections.Generic.List<
                Algorithms.RetainingWallElevationPointInput>();
            // One point per row, in row order, carrying both the numeric values and the text the
            // user entered.
            for (int index = 0; index < ControlSections.Count; index++)
            {
                RetainingWallElevationInputRow row = ControlSections[index];
                // The first control row is the chainage 0.0 origin even when a
                // host supplies an obsolete leading distance.
                points.Add(new Algorithms.RetainingWallElevationPointInput
                {
                    DistanceFromPrevious = index == 0 ? 0.0 : row.DistanceFromPrevious,
                    WallHeight = row.WallHeight,
                    TopElevation = row.TopElevation,
                    BottomElevation = row.BottomElevation,
                    WallHeightText = row.WallHeightText,
                    TopElevationText = row.TopElevationText,
                    BottomElevationText = row.BottomElevationText
                });
            }
            return points.AsReadOnly();
        }

        /// <summary>
        /// Standard heights 3, 6 and 4.5 give a range of 3 to 6. Null rows are skipped.
        /// </summary>
        private static void GetHeightRange(
            System.Collections.Generic.IEnumerable<
                CoreSettings.RetainingWallStandardRowSettings> rows,
            out double minimum,
            out double maximum)
        {
            minimum = double.MaxValue;
            maximum = double.MinValue;
            if (rows != null)
            {
                foreach (CoreSettings.RetainingWallStandardRowSettings row in rows)
                {
                    if (row == null)
                        continue;
                    minimum = System.Math.Min(minimum, row.Height);
                    maximum = System.Math.Max(maximum, row.Height);
                }
            }
            // When no row contributed, the range is widened to the full double range so that the
            // height check never fails.
            if (minimum == double.MaxValue)
            {
                minimum = double.MinValue;
                maximum = double.MaxValue;
            }
        }

        private static bool IsPositiveFinite(double value)
        {
            // Zero, negatives, NaN and both infinities all fail.
            return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0.0;
        }

        private static bool IsAnnotationTextHeight(double value)
        {
            return IsPositiveFinite(value) && value >= 0.1 && value <= 100.0;
        }

        /// <summary>
        /// Only the first row is consulted. A null or empty list, or a first row with no calculated
        /// field, gives the default mode.
        /// </summary>
        private static RetainingWallElevationInputMode InferInputMode(
            System.Collections.Generic.IList<RetainingWallElevationInputRow> rows)
        {
            if (rows != null && rows.Count > 0)
            {
                RetainingWallElevationInputField? calculated =
                    rows[0].AutomaticallyCalculatedField;
                if (calculated == RetainingWallElevationInputField.WallHeight)
                    return RetainingWallElevationInputMode.TopAndBottomElevation;
                if (calculated == RetainingWallElevationInputField.TopElevation)
                    return RetainingWallElevationInputMode.WallHeightAndBottomElevation;
            }
            return RetainingWallElevationInputMode.WallHeightAndTopElevation;
        }

        /// <summary>
        /// Clears all four recognition fields together so that an alignment, terrain, plan or read
        /// flag never outlives the others.
        /// </summary>
        private void InvalidateGroundRecognition()
        {
            _recognizedAlignment = null;
            _recognizedTerrain = null;
            _groundPlan = null;
            _terrainReadAttempted = false;
        }

        /// <summary>
        /// Compares the vertex count with the row count, then each row's summed chainage with its
        /// vertex chainage within 1e-8. Any mismatch drops the snapshot, so the getters that call
        /// this can change state.
        /// </summary>
        private void EnsureRecognitionMatchesControlSections()
        {
            if (_recognizedAlignment == null)
                return;
            if (_recognizedAlignment.VertexChainages.Count !=
                ControlSections.Count)
            {
                InvalidateGroundRecognition();
                return;
            }
            for (int index = 0; index < ControlSections.Count; index++)
            {
                double expected = _recognizedAlignment.VertexChainages[index];
                if (System.Math.Abs(GetChainage(index) - expected) > 0.00000001)
                {
                    InvalidateGroundRecognition();
                    return;
                }
            }
        }

        /// <summary>
        /// With no alignment or with invalid widths, the plan is cleared instead of being built.
        /// </summary>
        private void RebuildGroundPlan()
        {
            if (_recognizedAlignment == null)
            {
                _groundPlan = null;
                return;
            }
            if (!IsPositiveFinite(GroundLeftWidth) ||
                !IsPositiveFinite(GroundRightWidth))
            {
                _groundPlan = null;
                return;
            }

            // Chainages come from the rows' summed distances, not directly from the alignment
            // vertices, so the plan follows any distance the rows now hold.
            var chainages = new System.Collections.Generic.List<double>();
            for (int index = 0; index < ControlSections.Count; index++)
                chainages.Add(GetChainage(index));

            // When the section is mirrored, swap the left and right widths
            // and reverse the cross-section normal.
            bool mirror = _recognizedAlignment.MirrorSection;
            // Terrain may be null here, as after ApplyRecognizedAlignment. Cross sections are
            // sampled at a fixed interval of 1.0.
            _groundPlan = Algorithms.RetainingWallAlignmentTerrainWorkflow.Build(
                _recognizedAlignment.Samples,
                chainages,
                _recognizedTerrain,
                new Algorithms.RetainingWallGroundOptions
                {
                    IncludeGroundLines = true,
                    LeftWidth = mirror ? GroundRightWidth : GroundLeftWidth,
                    RightWidth = mirror ? GroundLeftWidth : GroundRightWidth,
                    CrossSectionSampleInterval = 1.0,
                    ReverseCrossSectionNormal = mirror
                });
        }

        /// <summary>
        /// Finds the sample lying on the alignment, where the abscissa is 0 within 1e-8. The first
        /// match wins, and null is returned when there is no profile or no such sample.
        /// </summary>
        private Algorithms.RetainingWallGroundSample GetGroundCenterSample(
            int rowIndex)
        {
            Algorithms.RetainingWallGroundProfile profile =
                GetCrossSectionGroundProfile(rowIndex);
            if (profile == null)
                return null;
            for (int index = 0; index < profile.Samples.Count; index++)
            {
                if (System.Math.Abs(profile.Samples[index].Abscissa) <= 0.00000001)
                    return profile.Samples[index];
            }
            return null;
        }
    }
}
