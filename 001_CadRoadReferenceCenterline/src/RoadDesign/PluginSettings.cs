/*
 * Holds the plug-in's persisted user settings as a data contract and repairs them in place, so the
 * values other code reads stay in range. The constructor fills defaults and builds the
 * per-wall-type row lists from the older lower/upper wall fields. Normalize replaces missing,
 * non-finite or out-of-range values and migrates data by comparing the stored SchemaVersion with
 * CurrentSchemaVersion, then stamps the current version. Each wall type, "Balanced" or "Gravity"
 * (any other name is treated as gravity), keeps its own rows, target height, calculation input and
 * engineering draft; the Get/Set methods hand out and take in clones and validate them. Shortcut
 * bindings are reduced to uppercase, space-free tokens so conflicts are found case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using CadRoadReferenceCenterline.BatchPlot;
using CadRoadReferenceCenterline.RetainingWall;

namespace CadRoadReferenceCenterline.CoreSettings
{
    /// <summary>
    /// DataContractSerializer does not run this constructor when it reads a file, so members
    /// missing from an older file come back as 0, false or null rather than the defaults below;
    /// Normalize is what turns those into usable values.
    /// </summary>
    [DataContract]
    public sealed class PluginSettings
    {
        /// <summary>
        /// Normalize branches on the version read from a file: files at 3 or below get their row
        /// base slopes migrated, at 4 or below lose the batch-plot target, at 5 or below lose the
        /// calculation inputs, and at 6 or below get fresh engineering drafts.
        /// </summary>
        public const int CurrentSchemaVersion = 7;

        /// <summary>
        /// The order of assignments matters: the legacy wall fields are set before
        /// CreateRowsFromLegacyFields reads them, and the calculation inputs are created before the
        /// engineering drafts that are built from them.
        /// </summary>
        public PluginSettings()
        {
            SchemaVersion = CurrentSchemaVersion;
            CenterlineSampleInterval = 0.5;
            CurveMergeSampleInterval = 0.1;
            LastWallType = "Gravity";
            LastWallHeight = 6.0;
            WallLowerHeight = 4.0;
            WallUpperHeight = 8.0;
            WallLowerBaseWidth = 3.0;  // legacy only
            WallUpperBaseWidth = 5.0;  // legacy only
            WallLowerTopWidth = 0.8;
            WallUpperTopWidth = 1.0;
            WallLowerBenchWidth = 1.0;
            WallUpperBenchWidth = 1.5;
            WallLowerBenchHeight = 2.0;
            WallUpperBenchHeight = 4.0;
            WallAtlasName = string.Empty;
            WallAtlasCode = string.Empty;
            WallAtlasVersion = string.Empty;
            WallAtlasPage = string.Empty;
            WallLowerUpperBackSlope = 0.1;
            WallUpperUpperBackSlope = 0.1;
            WallLowerLowerBackSlope = 0.2;
            WallUpperLowerBackSlope = 0.2;
            WallLowerBaseSlopePercent = 0.0;
            WallUpperBaseSlopePercent = 0.0;
            WallLowerToeHeight = 0.3;
            WallUpperToeHeight = 0.4;
            WallLowerToeWidth = 0.6;
            WallUpperToeWidth = 0.8;
            WallLowerFaceSlope = 0.1;
            WallUpperFaceSlope = 0.1;
            // The two default rows come from the lower (4 m) and upper (8 m) legacy fields; their
            // UpperWallHeight is height minus bench height, 4 - 2 = 2 and 8 - 4 = 4.
            WallRows = CreateRowsFromLegacyFields();
            // The per-type lists go through the legacy base-slope conversion; with the default 0
            // percent the resulting BaseSlopeRatioX is 0. Each list holds its own row objects, so
            // editing one wall type does not change the other.
            BalancedWallRows = CloneRowsWithLegacyBaseSlopeMigration(WallRows);
            GravityWallRows = CloneRowsWithLegacyBaseSlopeMigration(WallRows);
            // Both wall types start from the same 6 m height as LastWallHeight.
            BalancedWallTargetHeight = LastWallHeight;
            GravityWallTargetHeight = LastWallHeight;
            ShortcutBindings = CreateDefaultShortcuts();
            // These settings are appended after the schema-4 contract.
            // Their explicit unconfigured defaults preserve the older
            // Save As behavior.
            BatchPlotDeviceName = string.Empty;
            BatchPlotCanonicalMediaName = string.Empty;
            BatchPlotColorDependentStyleSheetName = string.Empty;
            BatchPlotOutputExtension = string.Empty;
            BatchPlotOutputKind = BatchPlotOutputKind.Unconfigured;
            // Each wall type gets its own input object, and its engineering draft is created from
            // that same object.
            BalancedWallCalculationInput = new RetainingWallCalculationInput();
            GravityWallCalculationInput = new RetainingWallCalculationInput();
            BalancedWallEngineeringDraft =
                RetainingWallEngineeringDraftSettings.CreateMissing(
                    BalancedWallCalculationInput);
            GravityWallEngineeringDraft =
                RetainingWallEngineeringDraftSettings.CreateMissing(
                    GravityWallCalculationInput);
            CoordinateMarkTextHeight = 2.5;
            // The elevation drawing defaults are repeated as fallbacks in Normalize, so a change
            // here should be matched there.
            RetainingWallElevationElevationScale = 0.01;
            RetainingWallElevationSectionScale = 0.01;
            RetainingWallElevationDrawDrainHoles = false;
            RetainingWallElevationDrainHoleOffsetFromBottom = 1.0;
            RetainingWallElevationDrainHolePattern = 0;
            RetainingWallElevationDrainHoleHorizontalSpacing = 2.0;
            RetainingWallElevationDrainHoleVerticalSpacing = 2.0;
            RetainingWallElevationDrainHoleSize = 0.1;
            RetainingWallAnnotationTextHeight = 2.5;
        }

        /// <summary>
        /// Holds the version of the file that was loaded until Normalize overwrites it with
        /// CurrentSchemaVersion.
        /// </summary>
        [DataMember(Order = 1)]
        public int SchemaVersion { get; set; }

        [DataMember(Order = 2)]
        public double CenterlineSampleInterval { get; set; }

        [DataMember(Order = 3)]
        public double CurveMergeSampleInterval { get; set; }

        [DataMember(Order = 4)]
        public string LastWallType { get; set; }

        [DataMember(Order = 5)]
        public double LastWallHeight { get; set; }

        [DataMember(Order = 6)]
        public List<ShortcutBinding> ShortcutBindings { get; set; }

        [DataMember(Order = 7)]
        public double WallLowerHeight { get; set; }

        [DataMember(Order = 8)]
        public double WallUpperHeight { get; set; }

        /// <summary>
        /// Still stored and normalized, but CreateRowsFromLegacyFields does not copy the base
        /// widths into rows.
        /// </summary>
        [DataMember(Order = 9)]
        public double WallLowerBaseWidth { get; set; }

        [DataMember(Order = 10)]
        public double WallUpperBaseWidth { get; set; }

        [DataMember(Order = 11)]
        public double WallLowerTopWidth { get; set; }

        [DataMember(Order = 12)]
        public double WallUpperTopWidth { get; set; }

        [DataMember(Order = 13)]
        public double WallLowerBenchWidth { get; set; }

        [DataMember(Order = 14)]
        public double WallUpperBenchWidth { get; set; }

        [DataMember(Order = 15)]
        public double WallLowerBenchHeight { get; set; }

        [DataMember(Order = 16)]
        public double WallUpperBenchHeight { get; set; }

        [DataMember(Order = 17)]
        public string WallAtlasName { get; set; }

        [DataMember(Order = 18)]
        public string WallAtlasCode { get; set; }

        [DataMember(Order = 19)]
        public string WallAtlasVersion { get; set; }

        [DataMember(Order = 20)]
        public string WallAtlasPage { get; set; }

        [DataMember(Order = 21)]
        public double WallLowerUpperBackSlope { get; set; }

        [DataMember(Order = 22)]
        public double WallUpperUpperBackSlope { get; set; }

        [DataMember(Order = 23)]
        public double WallLowerLowerBackSlope { get; set; }

        [DataMember(Order = 24)]
        public double WallUpperLowerBackSlope { get; set; }

        [DataMember(Order = 25)]
        public double WallLowerBaseSlopePercent { get; set; }

        [DataMember(Order = 26)]
        public double WallUpperBaseSlopePercent { get; set; }

        [DataMember(Order = 27)]
        public double WallLowerToeHeight { get; set; }

        [DataMember(Order = 28)]
        public double WallUpperToeHeight { get; set; }

        [DataMember(Order = 29)]
        public double WallLowerToeWidth { get; set; }

        [DataMember(Order = 30)]
        public double WallUpperToeWidth { get; set; }

        [DataMember(Order = 31)]
        public double WallLowerFaceSlope { get; set; }

        [DataMember(Order = 32)]
        public double WallUpperFaceSlope { get; set; }

        // Schema 3+ aggregate rows. Legacy lower/upper fields remain as the
        // fallback source of the first two rows during migration.
        [DataMember(Order = 33)]
        public List<RetainingWallStandardRowSettings> WallRows { get; set; }

        /// <summary>
        /// IsRequired = false lets files written before this member existed still load; the member
        /// then arrives as null and Normalize rebuilds the list.
        /// </summary>
        [DataMember(Order = 34, IsRequired = false)]
        public List<RetainingWallStandardRowSettings> BalancedWallRows { get; set; }

        [DataMember(Order = 35, IsRequired = false)]
        public List<RetainingWallStandardRowSettings> GravityWallRows { get; set; }

        /// <summary>
        /// An absent value arrives as 0, which is below the 2 m minimum, so Normalize replaces it
        /// with LastWallHeight.
        /// </summary>
        [DataMember(Order = 36, IsRequired = false)]
        public double BalancedWallTargetHeight { get; set; }

        [DataMember(Order = 37, IsRequired = false)]
        public double GravityWallTargetHeight { get; set; }

        // Batch-plot identity cache.
        [DataMember(Order = 38, IsRequired = false)]
        public string BatchPlotDeviceName { get; set; }

        [DataMember(Order = 39, IsRequired = false)]
        public string BatchPlotCanonicalMediaName { get; set; }

        [DataMember(Order = 40, IsRequired = false)]
        public string BatchPlotColorDependentStyleSheetName { get; set; }

        /// <summary>
        /// Only Unconfigured, PdfFile and FileOutput survive Normalize; any other stored number is
        /// reset to Unconfigured.
        /// </summary>
        [DataMember(Order = 41, IsRequired = false)]
        public BatchPlotOutputKind BatchPlotOutputKind { get; set; }

        [DataMember(Order = 42, IsRequired = false)]
        public RetainingWallCalculationInput BalancedWallCalculationInput { get; set; }

        [DataMember(Order = 43, IsRequired = false)]
        public RetainingWallCalculationInput GravityWallCalculationInput { get; set; }

        [DataMember(Order = 44, IsRequired = false)]
        public RetainingWallEngineeringDraftSettings BalancedWallEngineeringDraft { get; set; }

        [DataMember(Order = 45, IsRequired = false)]
        public RetainingWallEngineeringDraftSettings GravityWallEngineeringDraft { get; set; }

        /// <summary>
        /// Only kept together with a PdfFile or FileOutput kind; Normalize clears it for
        /// Unconfigured.
        /// </summary>
        [DataMember(Order = 46, IsRequired = false)]
        public string BatchPlotOutputExtension { get; set; }

        [DataMember(Order = 47, IsRequired = false)]
        public double CoordinateMarkTextHeight { get; set; }

        [DataMember(Order = 48, IsRequired = false)]
        public double RetainingWallElevationElevationScale { get; set; }

        [DataMember(Order = 49, IsRequired = false)]
        public double RetainingWallElevationSectionScale { get; set; }

        [DataMember(Order = 50, IsRequired = false)]
        public bool RetainingWallElevationDrawDrainHoles { get; set; }

        [DataMember(Order = 51, IsRequired = false)]
        public double RetainingWallElevationDrainHoleOffsetFromBottom { get; set; }

        /// <summary>
        /// Only 0 and 1 are accepted; Normalize resets any other value to 0.
        /// </summary>
        [DataMember(Order = 52, IsRequired = false)]
        public int RetainingWallElevationDrainHolePattern { get; set; }

        [DataMember(Order = 53, IsRequired = false)]
        public double RetainingWallElevationDrainHoleHorizontalSpacing { get; set; }

        [DataMember(Order = 54, IsRequired = false)]
        public double RetainingWallElevationDrainHoleVerticalSpacing { get; set; }

        [DataMember(Order = 55, IsRequired = false)]
        public double RetainingWallElevationDrainHoleSize { get; set; }

        /// <summary>
        /// The constructor does not create this, so it stays null until set elsewhere; Normalize
        /// only normalizes it when it is present.
        /// </summary>
        [DataMember(Order = 56, IsRequired = false)]
        public RetainingWallElevationDialogSettings RetainingWallElevationDialog { get; set; }

        [DataMember(Order = 57, IsRequired = false)]
        public double RetainingWallAnnotationTextHeight { get; set; }
        /// <summary>
        /// Returns the same defaults as the constructor, without running Normalize.
        /// </summary>
        public static PluginSettings CreateDefault()
        {
            return new PluginSettings();
        }

        /// <summary>
        /// Safe to call repeatedly: a second call sees the current schema version and only
        /// re-checks values. Every schema branch below reads originalSchemaVersion, not
        /// SchemaVersion, which is overwritten first.
        /// </summary>
        public void Normalize()
        {
            // Saved before SchemaVersion is overwritten on the same line, because every migration
            // branch further down depends on the version that was read.
            int originalSchemaVersion = SchemaVersion;
            SchemaVersion = CurrentSchemaVersion; CenterlineSampleInterval = NormalizePositive(CenterlineSampleInterval, 0.5);
            // Out-of-range persisted values fall back to the 0.1 default.
            CurveMergeSampleInterval = NormalizeSplineInterval(CurveMergeSampleInterval, 0.1);
            CoordinateMarkTextHeight = NormalizePositive(CoordinateMarkTextHeight, 2.5);
            RetainingWallElevationElevationScale = NormalizePositive(RetainingWallElevationElevationScale, 0.01);
            RetainingWallElevationSectionScale = NormalizePositive(RetainingWallElevationSectionScale, 0.01);
            RetainingWallElevationDrainHoleOffsetFromBottom = NormalizePositive(RetainingWallElevationDrainHoleOffsetFromBottom, 1.0);
            RetainingWallElevationDrainHoleHorizontalSpacing = NormalizePositive(RetainingWallElevationDrainHoleHorizontalSpacing, 2.0);
            RetainingWallElevationDrainHoleVerticalSpacing = NormalizePositive(RetainingWallElevationDrainHoleVerticalSpacing, 2.0);
            RetainingWallElevationDrainHoleSize = NormalizePositive(RetainingWallElevationDrainHoleSize, 0.1);
            RetainingWallAnnotationTextHeight = NormalizeAnnotationTextHeight(RetainingWallAnnotationTextHeight);
            if (RetainingWallElevationDrainHolePattern != 0 && RetainingWallElevationDrainHolePattern != 1)
            {
                RetainingWallElevationDrainHolePattern = 0;
            }
            if (RetainingWallElevationDialog != null) RetainingWallElevationDialog.Normalize();
            // NormalizeRange clamps rather than rejects: 25 becomes 20, 1 becomes 2, and only NaN
            // or infinity falls back to 6.
            LastWallHeight = NormalizeRange(LastWallHeight, 6.0, 2.0, 20.0);
            LastWallType = NormalizeWallType(LastWallType);
            WallLowerHeight = NormalizeRange(WallLowerHeight, 4.0, 2.0, 20.0);
            WallUpperHeight = NormalizeRange(WallUpperHeight, 8.0, 2.0, 20.0);
            // Heights are clamped first, so a lower 25 and upper 20 become 20 and 20, and the pair
            // is then reset. Any pair where the upper height is not strictly greater, such as 8
            // and 8, goes back to 4 and 8.
            if (WallUpperHeight <= WallLowerHeight)
            {
                WallLowerHeight = 4.0;
                WallUpperHeight = 8.0;
            }
            WallLowerBaseWidth = NormalizePositive(WallLowerBaseWidth, 3.0);
            WallUpperBaseWidth = NormalizePositive(WallUpperBaseWidth, 5.0);
            WallLowerTopWidth = NormalizePositive(WallLowerTopWidth, 0.8);
            WallUpperTopWidth = NormalizePositive(WallUpperTopWidth, 1.0);
            WallLowerBenchWidth = NormalizePositive(WallLowerBenchWidth, 1.0);
            WallUpperBenchWidth = NormalizePositive(WallUpperBenchWidth, 1.5);
            WallLowerBenchHeight = NormalizePositive(WallLowerBenchHeight, 2.0);
            WallUpperBenchHeight = NormalizePositive(WallUpperBenchHeight, 4.0);
            // Null atlas strings become empty, and surrounding whitespace is removed.
            WallAtlasName = (WallAtlasName ?? string.Empty).Trim();
            WallAtlasCode = (WallAtlasCode ?? string.Empty).Trim();
            WallAtlasVersion = (WallAtlasVersion ?? string.Empty).Trim();
            WallAtlasPage = (WallAtlasPage ?? string.Empty).Trim();
            // Slopes may be zero or negative; only NaN and infinity are replaced.
            WallLowerUpperBackSlope = NormalizeFinite(WallLowerUpperBackSlope, 0.1);
            WallUpperUpperBackSlope = NormalizeFinite(WallUpperUpperBackSlope, 0.1);
            WallLowerLowerBackSlope = NormalizeFinite(WallLowerLowerBackSlope, 0.2);
            WallUpperLowerBackSlope = NormalizeFinite(WallUpperLowerBackSlope, 0.2);
            WallLowerBaseSlopePercent = NormalizeFinite(WallLowerBaseSlopePercent, 0.0);
            WallUpperBaseSlopePercent = NormalizeFinite(WallUpperBaseSlopePercent, 0.0);
            WallLowerToeHeight = NormalizePositive(WallLowerToeHeight, 0.3);
            WallUpperToeHeight = NormalizePositive(WallUpperToeHeight, 0.4);
            WallLowerToeWidth = NormalizePositive(WallLowerToeWidth, 0.6);
            WallUpperToeWidth = NormalizePositive(WallUpperToeWidth, 0.8);
            WallLowerFaceSlope = NormalizeFinite(WallLowerFaceSlope, 0.1);
            WallUpperFaceSlope = NormalizeFinite(WallUpperFaceSlope, 0.1);
            // Built after the legacy fields above have been repaired, so these two fallback rows
            // are always valid. The legacy base slope is always read as a percentage here.
            var legacyRows = NormalizeRows(CreateRowsFromLegacyFields(), migrateLegacyBaseSlope: true, normalizeBalancedFields: true);
            // Stored WallRows are preferred. Only files at schema 3 or below had base slopes
            // stored as percentages, so only they are converted to a ratio. If fewer than two
            // usable rows remain, the legacy rows are used.
            var selectedRows = NormalizeRowsOrNull(WallRows, migrateLegacyBaseSlope: originalSchemaVersion <= 3, normalizeBalancedFields: true) ?? CloneRows(legacyRows);
            // Per-type lists have no legacy percentage to migrate; a missing list or one with
            // fewer than two rows comes back null.
            var normalizedBalancedRows = NormalizeRowsOrNull(BalancedWallRows, migrateLegacyBaseSlope: false, normalizeBalancedFields: true);
            // Gravity rows skip the balanced-only fields, so their UpperWallHeight, BenchWidth and
            // LowerBackSlope are left unchanged.
            var normalizedGravityRows = NormalizeRowsOrNull(GravityWallRows, migrateLegacyBaseSlope: false, normalizeBalancedFields: false);
            // A file at schema 3 or below had no per-type lists, so both types inherit the shared
            // WallRows. Newer files that lost a list fall back to the legacy rows.
            if (normalizedBalancedRows == null) normalizedBalancedRows = CloneRows(originalSchemaVersion <= 3 ? selectedRows : legacyRows);
            if (normalizedGravityRows == null) normalizedGravityRows = CloneRows(originalSchemaVersion <= 3 ? selectedRows : legacyRows);
            BalancedWallRows = normalizedBalancedRows;
            GravityWallRows = normalizedGravityRows;
            // Runs after LastWallHeight has been clamped, so the fallback is always between 2 and
            // 20.
            BalancedWallTargetHeight = NormalizeTargetHeight(BalancedWallTargetHeight, LastWallHeight);
            GravityWallTargetHeight = NormalizeTargetHeight(GravityWallTargetHeight, LastWallHeight);
            // WallRows is stored as a separate copy so it does not share row objects with the
            // per-type lists built from it.
            WallRows = CloneRows(selectedRows);
            // Only a null list is replaced; an existing empty list stays empty.
            ShortcutBindings = ShortcutBindings ?? CreateDefaultShortcuts();
            // Schema 4 had no value for these fields. Preserve older behavior
            // by always prompting/choosing Save As until a later schema-5 save
            // stores an actual resolved target.
            if (originalSchemaVersion <= 4)
            {
                BatchPlotDeviceName = string.Empty;
                BatchPlotCanonicalMediaName = string.Empty;
                BatchPlotColorDependentStyleSheetName = string.Empty;
                BatchPlotOutputExtension = string.Empty;
                BatchPlotOutputKind = BatchPlotOutputKind.Unconfigured;
            }
            else
            {
                // Schema 5 and later: values are kept but trimmed. A style sheet name that is not
                // empty and does not end in ".ctb" is cleared, so "mono.stb" becomes empty while
                // "mono.ctb" is kept.
                BatchPlotDeviceName = NormalizeText(BatchPlotDeviceName);
                BatchPlotCanonicalMediaName = NormalizeText(BatchPlotCanonicalMediaName);
                BatchPlotColorDependentStyleSheetName =
                    NormalizeStyleSheet(BatchPlotColorDependentStyleSheetName, ".ctb");
                if (BatchPlotOutputKind != BatchPlotOutputKind.Unconfigured
                    && BatchPlotOutputKind != BatchPlotOutputKind.PdfFile
                    && BatchPlotOutputKind != BatchPlotOutputKind.FileOutput)
                {
                    BatchPlotOutputKind = BatchPlotOutputKind.Unconfigured;
                }
                string normalizedExtension;
                // The extension is parsed once. The branches below decide whether the output kind
                // can keep it.
                bool hadValidExtension =
                    PlotFileExtension.TryNormalize(BatchPlotOutputExtension, out normalizedExtension);
                // A PDF target keeps only a valid PDF extension. Anything else leaves the kind as
                // PdfFile with an empty extension.
                if (BatchPlotOutputKind == BatchPlotOutputKind.PdfFile)
                {
                    BatchPlotOutputExtension = hadValidExtension && PlotFileExtension.IsPdf(normalizedExtension)
                        ? normalizedExtension
                        : string.Empty;
                }
                else if (BatchPlotOutputKind == BatchPlotOutputKind.FileOutput)
                {
                    // A PDF or extensionless file output is downgraded to
                    // Save As in place.
                    if (!hadValidExtension || PlotFileExtension.IsPdf(normalizedExtension))
                    {
                        BatchPlotOutputKind = BatchPlotOutputKind.Unconfigured;
                        BatchPlotOutputExtension = string.Empty;
                    }
                    else
                    {
                        BatchPlotOutputExtension = normalizedExtension;
                    }
                }
                else
                {
                    // An Unconfigured kind never carries an extension.
                    BatchPlotOutputExtension = string.Empty;
                }
            }
            // Files at schema 5 or below get fresh default inputs for both types, even if the file
            // holds values for them.
            if (originalSchemaVersion <= 5)
            {
                BalancedWallCalculationInput = new RetainingWallCalculationInput();
                GravityWallCalculationInput = new RetainingWallCalculationInput();
            }
            else
            {
                // A null input, or one whose Validate throws an ArgumentException, is replaced by
                // a fresh default input.
                BalancedWallCalculationInput =
                    NormalizeCalculationInput(BalancedWallCalculationInput);
                GravityWallCalculationInput =
                    NormalizeCalculationInput(GravityWallCalculationInput);
            }
            // Runs after the calculation inputs are settled, because the drafts are created from,
            // or checked against, those inputs.
            if (originalSchemaVersion <= 6)
            {
                BalancedWallEngineeringDraft =
                    RetainingWallEngineeringDraftSettings.CreateMissing(
                        BalancedWallCalculationInput);
                GravityWallEngineeringDraft =
                    RetainingWallEngineeringDraftSettings.CreateMissing(
                        GravityWallCalculationInput);
            }
            else
            {
                BalancedWallEngineeringDraft =
                    RetainingWallEngineeringDraftSettings.NormalizeOrMissing(
                        BalancedWallEngineeringDraft,
                        BalancedWallCalculationInput);
                GravityWallEngineeringDraft =
                    RetainingWallEngineeringDraftSettings.NormalizeOrMissing(
                        GravityWallEngineeringDraft,
                        GravityWallCalculationInput);
            }
            // Runs after a null list has been replaced, so the loop always has a list to walk.
            foreach (var binding in ShortcutBindings)
            {
                binding.CommandName = NormalizeCommand(binding.CommandName);
                binding.Shortcut = NormalizeShortcut(binding.Shortcut);
            }
        }

        /// <summary>
        /// Returns a new list of cloned rows, so editing the result does not change the stored
        /// settings. Any wall type other than "Balanced", including null, reads the gravity rows.
        /// </summary>
        public IList<RetainingWallStandardRowSettings> GetWallRows(string wallType)
        {
            return CloneRows(string.Equals(NormalizeWallType(wallType), "Balanced", StringComparison.OrdinalIgnoreCase)
                ? BalancedWallRows
                : GravityWallRows);
        }

        /// <summary>
        /// Reads the stored value as it is; it is only range-checked by Normalize and SetWallData.
        /// </summary>
        public double GetWallTargetHeight(string wallType)
        {
            return string.Equals(NormalizeWallType(wallType), "Balanced", StringComparison.OrdinalIgnoreCase)
                ? BalancedWallTargetHeight
                : GravityWallTargetHeight;
        }

        /// <summary>
        /// All checks run before anything is assigned, so a rejected call leaves the settings
        /// unchanged.
        /// </summary>
        public void SetWallData(string wallType, double targetHeight, IEnumerable<RetainingWallStandardRowSettings> rows)
        {
            var normalizedWallType = NormalizeWallType(wallType);
            bool balanced = string.Equals(normalizedWallType, "Balanced", StringComparison.OrdinalIgnoreCase);
            // Nulls are dropped, rows are normalized and sorted by height, and the balanced-only
            // fields are checked only for balanced walls. No base-slope conversion is done because
            // callers already supply a ratio.
            var normalizedRows = NormalizeRowsOrNull(rows, migrateLegacyBaseSlope: false, normalizeBalancedFields: balanced);
            if (normalizedRows == null) throw new ArgumentException("At least two retaining-wall rows are required.", "rows");
            // Unlike LastWallHeight, an out-of-range target height is rejected rather than
            // clamped. Both 2.0 and 20.0 are accepted.
            if (double.IsNaN(targetHeight) || double.IsInfinity(targetHeight) || targetHeight < 2.0 || targetHeight > 20.0)
                throw new ArgumentOutOfRangeException("targetHeight", "Target wall height must be a finite value from 2 m to 20 m.");
            if (balanced) { BalancedWallRows = normalizedRows; BalancedWallTargetHeight = targetHeight; }
            else { GravityWallRows = normalizedRows; GravityWallTargetHeight = targetHeight; }
            // Stores the trimmed name with the caller's casing, for example "balanced", or
            // "Gravity" for an unrecognized name.
            LastWallType = normalizedWallType;
        }

        /// <summary>
        /// A null or invalid stored input yields a fresh default input. The stored field is not
        /// changed, and the caller receives a clone.
        /// </summary>
        public RetainingWallCalculationInput GetWallCalculationInput(string wallType)
        {
            var input = NormalizeCalculationInput(string.Equals(
                NormalizeWallType(wallType), "Balanced", StringComparison.OrdinalIgnoreCase)
                    ? BalancedWallCalculationInput
                    : GravityWallCalculationInput);
            return input.Clone();
        }

        /// <summary>
        /// The caller's object is cloned and validated against 20.0, the same upper bound used for
        /// wall heights here, before anything is stored. The type's engineering draft is then
        /// re-checked against the new input through NormalizeOrMissing.
        /// </summary>
        public void SetWallCalculationInput(string wallType, RetainingWallCalculationInput input)
        {
            if (input == null) throw new ArgumentNullException("input");
            var copy = input.Clone();
            copy.Validate(20.0);
            if (string.Equals(NormalizeWallType(wallType), "Balanced", StringComparison.OrdinalIgnoreCase))
            {
                BalancedWallCalculationInput = copy;
                BalancedWallEngineeringDraft =
                    RetainingWallEngineeringDraftSettings.NormalizeOrMissing(
                        BalancedWallEngineeringDraft, copy);
            }
            else
            {
                GravityWallCalculationInput = copy;
                GravityWallEngineeringDraft =
                    RetainingWallEngineeringDraftSettings.NormalizeOrMissing(
                        GravityWallEngineeringDraft, copy);
            }
        }

        /// <summary>
        /// Read-only: the draft is re-checked against a normalized copy of the input and a clone is
        /// returned, while the stored draft and input stay as they are.
        /// </summary>
        public RetainingWallEngineeringDraftSettings GetWallEngineeringDraft(string wallType)
        {
            bool balanced = string.Equals(NormalizeWallType(wallType), "Balanced", StringComparison.OrdinalIgnoreCase);
            var input = balanced ? BalancedWallCalculationInput : GravityWallCalculationInput;
            return RetainingWallEngineeringDraftSettings.NormalizeOrMissing(
                balanced ? BalancedWallEngineeringDraft : GravityWallEngineeringDraft,
                NormalizeCalculationInput(input)).Clone();
        }

        /// <summary>
        /// The snapshot is built from the cloned, re-checked draft, not from the stored object.
        /// </summary>
        public WallEngineeringDraftSnapshot GetWallEngineeringSnapshot(string wallType)
        {
            return GetWallEngineeringDraft(wallType).CreateSnapshot();
        }

        /// <summary>
        /// Both the draft and its LegacyPrototypeInput are validated before either field is
        /// assigned, so a failure changes nothing. On success, the prototype input replaces the
        /// type's calculation input.
        /// </summary>
        public void SetWallEngineeringDraft(string wallType, RetainingWallEngineeringDraftSettings draft)
        {
            if (draft == null) throw new ArgumentNullException("draft");
            var copy = draft.Clone();
            copy.Validate();
            var prototypeInput = copy.LegacyPrototypeInput.Clone();
            prototypeInput.Validate(20.0);
            if (string.Equals(NormalizeWallType(wallType), "Balanced", StringComparison.OrdinalIgnoreCase))
            {
                BalancedWallCalculationInput = prototypeInput;
                BalancedWallEngineeringDraft = copy;
            }
            else
            {
                GravityWallCalculationInput = prototypeInput;
                GravityWallEngineeringDraft = copy;
            }
        }

        /// <summary>
        /// Unlike NormalizePositive, zero is kept; only negative, NaN or infinite values use the
        /// fallback.
        /// </summary>
        private static double NormalizeNonNegative(double value, double fallback)
        {
            return double.IsNaN(value) || double.IsInfinity(value) || value < 0.0 ? fallback : value;
        }


        /// <summary>
        /// Only an ArgumentException from Validate counts as invalid input. A valid input is
        /// returned as a clone, so the stored object is not shared.
        /// </summary>
        private static RetainingWallCalculationInput NormalizeCalculationInput(RetainingWallCalculationInput value)
        {
            if (value == null) return new RetainingWallCalculationInput();
            try { value.Validate(20.0); return value.Clone(); }
            catch (ArgumentException) { return new RetainingWallCalculationInput(); }
        }

        private static double NormalizeFinite(double value, double fallback)
        {
            return double.IsNaN(value) || double.IsInfinity(value) ? fallback : value;
        }

        /// <summary>
        /// Calls Normalize first, which changes the whole settings object, not just the shortcuts.
        /// Disabled bindings and empty shortcuts are ignored; for example, two enabled bindings "
        /// rw" and "RW" both become "RW", which is returned once. Results are sorted
        /// case-insensitively.
        /// </summary>
        public IList<string> FindShortcutConflicts()
        {
            Normalize();
            return ShortcutBindings
                .Where(x => x.Enabled && !string.IsNullOrEmpty(x.Shortcut))
                .GroupBy(x => x.Shortcut, StringComparer.OrdinalIgnoreCase)
                .Where(x => x.Count() > 1)
                .Select(x => x.Key)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Trims the text, strips leading underscores and uppercases it, so "_rdwall " becomes
        /// "RDWALL".
        /// </summary>
        public static string NormalizeCommand(string command)
        {
            return (command ?? string.Empty).Trim().TrimStart('_').ToUpperInvariant();
        }

        /// <summary>
        /// Inner spaces are removed as well, so "r w" becomes "RW".
        /// </summary>
        public static string NormalizeShortcut(string shortcut)
        {
            // Shortcut matching is case-insensitive. Normalize persisted
            // values to one canonical representation so conflict detection
            // and command lookup cannot diverge between case variants
            // (for example "rc" and "RC").
            return (shortcut ?? string.Empty).Trim().Replace(" ", string.Empty).ToUpperInvariant();
        }

        private static string NormalizeText(string value)
        {
            return (value ?? string.Empty).Trim();
        }

        /// <summary>
        /// An empty value is allowed and means no style sheet. The extension check ignores case.
        /// </summary>
        private static string NormalizeStyleSheet(string value, string extension)
        {
            value = NormalizeText(value);
            if (value.Length > 0
                && !value.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }
            return value;
        }

        /// <summary>
        /// Zero counts as invalid here, so a member missing from an older file, which arrives as 0,
        /// takes the fallback.
        /// </summary>
        private static double NormalizePositive(double value, double fallback)
        {
            return double.IsNaN(value) || double.IsInfinity(value) || value <= 0.0 ? fallback : value;
        }

        /// <summary>
        /// The range is inclusive: 0.1 and 100 are kept, while 0.05 or 150 become 2.5.
        /// </summary>
        private static double NormalizeAnnotationTextHeight(double value)
        {
            const double defaultValue = 2.5;
            const double minimum = 0.1;
            const double maximum = 100.0;
            return double.IsNaN(value) || double.IsInfinity(value) ||
                value < minimum || value > maximum
                    ? defaultValue : value;
        }

        // Non-finite or out-of-range persisted values fall back to the
        // given default.
        private static double NormalizeSplineInterval(double value, double fallback)
        {
            // The range is inclusive from 0.01 to 5.0, so 0.005 or 6.0 become the fallback.
            return double.IsNaN(value) || double.IsInfinity(value) || value < 0.01 || value > 5.0
                ? fallback : value;
        }

        /// <summary>
        /// Finite values are clamped into the range rather than replaced; only NaN and infinity use
        /// the fallback.
        /// </summary>
        private static double NormalizeRange(double value, double fallback, double minimum, double maximum)
        {
            return double.IsNaN(value) || double.IsInfinity(value) ? fallback : Math.Max(minimum, Math.Min(maximum, value));
        }

        /// <summary>
        /// Rejects rather than clamps: 25 becomes the fallback, not 20.
        /// </summary>
        private static double NormalizeTargetHeight(double value, double fallback)
        {
            return double.IsNaN(value) || double.IsInfinity(value) || value < 2.0 || value > 20.0 ? fallback : value;
        }

        /// <summary>
        /// Keeps the caller's casing of a recognized name, so every comparison against "Balanced"
        /// elsewhere in the class must ignore case. Null, empty or unknown names become "Gravity".
        /// </summary>
        private static string NormalizeWallType(string value)
        {
            value = (value ?? string.Empty).Trim();
            return string.Equals(value, "Balanced", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "Gravity", StringComparison.OrdinalIgnoreCase)
                    ? value
                    : "Gravity";
        }

        /// <summary>
        /// Builds exactly two rows, lower then upper. UpperWallHeight is height minus bench height,
        /// with a floor of 0.001: height 4 with bench height 5 gives 0.001 instead of -1.
        /// </summary>
        private List<RetainingWallStandardRowSettings> CreateRowsFromLegacyFields()
        {
            return new List<RetainingWallStandardRowSettings>
            {
                new RetainingWallStandardRowSettings { Height = WallLowerHeight, TopWidth = WallLowerTopWidth, UpperBackSlope = WallLowerUpperBackSlope, UpperWallHeight = Math.Max(0.001, WallLowerHeight - WallLowerBenchHeight), BenchWidth = WallLowerBenchWidth, LowerBackSlope = WallLowerLowerBackSlope, BaseSlopePercent = WallLowerBaseSlopePercent, ToeHeight = WallLowerToeHeight, ToeWidth = WallLowerToeWidth, FaceSlope = WallLowerFaceSlope },
                new RetainingWallStandardRowSettings { Height = WallUpperHeight, TopWidth = WallUpperTopWidth, UpperBackSlope = WallUpperUpperBackSlope, UpperWallHeight = Math.Max(0.001, WallUpperHeight - WallUpperBenchHeight), BenchWidth = WallUpperBenchWidth, LowerBackSlope = WallUpperLowerBackSlope, BaseSlopePercent = WallUpperBaseSlopePercent, ToeHeight = WallUpperToeHeight, ToeWidth = WallUpperToeWidth, FaceSlope = WallUpperFaceSlope }
            };
        }

        /// <summary>
        /// Null means a fallback is needed: either no source list, or fewer than two non-null rows
        /// after normalization.
        /// </summary>
        private static List<RetainingWallStandardRowSettings> NormalizeRowsOrNull(IEnumerable<RetainingWallStandardRowSettings> source, bool migrateLegacyBaseSlope, bool normalizeBalancedFields)
        {
            if (source == null) return null;
            var rows = NormalizeRows(source, migrateLegacyBaseSlope, normalizeBalancedFields);
            return rows.Count >= 2 ? rows : null;
        }

        /// <summary>
        /// Null entries are skipped, and each row is normalized on its Clone result rather than on
        /// the source item. Rows are then sorted by normalized height, ascending.
        /// </summary>
        private static List<RetainingWallStandardRowSettings> NormalizeRows(IEnumerable<RetainingWallStandardRowSettings> source, bool migrateLegacyBaseSlope, bool normalizeBalancedFields)
        {
            return source.Where(x => x != null).Select(x => NormalizeWallRow(x.Clone(), migrateLegacyBaseSlope, normalizeBalancedFields)).OrderBy(x => x.Height).ToList();
        }

        /// <summary>
        /// A null source gives an empty list, not null.
        /// </summary>
        private static List<RetainingWallStandardRowSettings> CloneRows(IEnumerable<RetainingWallStandardRowSettings> source)
        {
            return source == null ? new List<RetainingWallStandardRowSettings>() : source.Where(x => x != null).Select(x => x.Clone()).ToList();
        }

        /// <summary>
        /// Used only by the constructor. The rows are treated as legacy percentages and converted
        /// to ratios, then normalized and sorted.
        /// </summary>
        private static List<RetainingWallStandardRowSettings> CloneRowsWithLegacyBaseSlopeMigration(IEnumerable<RetainingWallStandardRowSettings> source)
        {
            return NormalizeRows(source, migrateLegacyBaseSlope: true, normalizeBalancedFields: true);
        }

        /// <summary>
        /// Height is normalized first because the UpperWallHeight fallback depends on it: height 6
        /// gives a fallback of 3. When migrating, any stored BaseSlopeRatioX is overwritten by the
        /// converted percentage.
        /// </summary>
        private static RetainingWallStandardRowSettings NormalizeWallRow(RetainingWallStandardRowSettings row, bool migrateLegacyBaseSlope, bool normalizeBalancedFields)
        {
            row.Height = NormalizeRange(row.Height, 4.0, 2.0, 20.0);
            row.TopWidth = NormalizePositive(row.TopWidth, 0.8);
            row.UpperBackSlope = NormalizeFinite(row.UpperBackSlope, 0.1);
            if (normalizeBalancedFields)
            {
                row.UpperWallHeight = NormalizePositive(row.UpperWallHeight, row.Height / 2.0);
                row.BenchWidth = NormalizePositive(row.BenchWidth, 1.0);
                row.LowerBackSlope = NormalizeFinite(row.LowerBackSlope, 0.2);
            }
            row.BaseSlopeRatioX = migrateLegacyBaseSlope ? ConvertLegacyBaseSlopePercent(row.BaseSlopePercent) : NormalizeBaseSlopeRatioX(row.BaseSlopeRatioX);
            row.ToeHeight = NormalizePositive(row.ToeHeight, 0.3);
            row.ToeWidth = NormalizePositive(row.ToeWidth, 0.6);
            // Negative or non-finite toe slopes fall back to a vertical toe face.
            row.ToeSlope = NormalizeNonNegative(row.ToeSlope, 0.0);
            row.FaceSlope = NormalizeFinite(row.FaceSlope, 0.1);
            return row;
        }

        /// <summary>
        /// A percentage p becomes a ratio of 100 / p: 5 gives 20, 50 gives 2, and -10 gives -10.
        /// Zero is treated as "no slope" and returns 0 instead of dividing by zero.
        /// </summary>
        private static double ConvertLegacyBaseSlopePercent(double percent)
        {
            // Preserve the historically finite legacy range only.  Excessive or
            // non-finite percentages are rejected rather than becoming a large
            // ratioX.
            if (double.IsNaN(percent) || double.IsInfinity(percent) || Math.Abs(percent) > 50.0 || percent == 0.0)
            {
                return 0.0;
            }
            // Because percentages above 50 in magnitude are rejected, every nonzero result has a
            // magnitude of at least 2, which passes the check in NormalizeBaseSlopeRatioX.
            return 100.0 / percent;
        }

        private static double NormalizeBaseSlopeRatioX(double ratioX)
        {
            // Zero and valid ratios are retained.  Non-finite values and
            // near-zero ratios fall back to zero.
            return double.IsNaN(ratioX) || double.IsInfinity(ratioX) || ratioX != 0.0 && Math.Abs(ratioX) < 2.0 ? 0.0 : ratioX;
        }


        /// <summary>
        /// Returns a new list on each call, so the default bindings are never shared between
        /// settings objects.
        /// </summary>
        private static List<ShortcutBinding> CreateDefaultShortcuts()
        {
            return new List<ShortcutBinding>
            {
                new ShortcutBinding("RDCENTERLINE", "RDC"),
                new ShortcutBinding("RDMERGECURVES", "RMC"),
                new ShortcutBinding("RDAREA", "RA"),
                new ShortcutBinding("RDBATCHPLOT", "RBP"),
                new ShortcutBinding("RDWALL", "RW")
            };
        }
    }
}
