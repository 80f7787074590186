/*
 * Validates a batch of plot frames and output options, groups the frames into output files
 * according to the chosen mode, and gives each group a unique, Windows-legal target path. Build
 * first collects every validation problem from the output directory, the inputs, the mode, the
 * extension, multi-page support and the snapshot of existing outputs, and returns a failure result
 * with no groups if any problem was found. Only after that does it group, name and allocate paths.
 * A file name comes from a suggestion or a mode-dependent fallback, is cleaned of illegal
 * characters and prefixed, and is then deduplicated against one reserved-path set. That set starts
 * from the existing outputs and grows as each group claims a path. The remaining types are
 * immutable plan records, plot-device inventory and configuration holders, and PlotFileExtension,
 * which normalizes extensions for the planner and the inventory alike.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace CadRoadReferenceCenterline.BatchPlot
{
    public static class PdfOutputPlanBuilder
    {
        /// <summary>
        /// The 255 limit applies to a single file name and is checked only during allocation. The
        /// 259 limit applies to a whole path and is checked both when paths are normalized and when
        /// target paths are allocated.
        /// </summary>
        public const int MaximumWindowsFileNameLength = 255;
        public const int MaximumClassicWindowsPathLength = 259;

        /// <summary>
        /// Only null arguments throw. Every other problem becomes a PdfOutputPlanError, so one call
        /// reports all problems at once. A result that carries errors always has an empty Groups
        /// collection.
        /// </summary>
        public static PdfOutputPlanResult Build(IEnumerable<PdfOutputPlanInput> inputs,
                                                PdfOutputPlanOptions options)
        {
            if (inputs == null) { throw new ArgumentNullException("inputs"); }
            if (options == null) { throw new ArgumentNullException("options"); }

            List<PdfOutputPlanError> errors = new List<PdfOutputPlanError>();
            // An invalid directory yields an empty string plus an error. The early return below
            // then guarantees that the empty string never reaches Path.Combine.
            string outputDirectory = NormalizeRequiredDirectory(options.OutputDirectory, errors);
            List<PdfOutputPlanMember> members = ValidateAndSnapshotInputs(inputs, errors);
            ValidateMode(options.Mode, errors);
            string outputExtension;
            if (!PlotFileExtension.TryNormalize(options.OutputExtension, out outputExtension))
            {
                errors.Add(Error(
                    PdfOutputPlanErrorCode.InvalidOutputExtension,
                    "文件输出扩展名无效。",
                    null));
            }
            // Every mode except OnePerFrame puts several frames into one file. An invalid mode
            // value also passes this test, so it can add this error alongside InvalidMode.
            if (options.Mode != PdfOutputPlanMode.OnePerFrame
                && !options.SupportsMultiPageFile)
            {
                errors.Add(Error(
                    PdfOutputPlanErrorCode.MultiPageFileUnsupported,
                    "当前文件输出设备未验证多页能力；只能选择每框单独。",
                    null));
            }

            // Seeding the reserved set with existing outputs keeps new targets from colliding with
            // them. Entries are stored as collision keys and compared case-insensitively.
            HashSet<string> reservedPaths = NormalizeExistingPaths(options.ExistingOutputPaths,
                                                                  errors);
            if (errors.Count > 0) { return Failure(options.Mode, errors); }

            // Members are already sorted by Sequence, so the groups, and the order in which they
            // claim paths, follow sequence order.
            List<List<PdfOutputPlanMember>> memberGroups = Group(members, options.Mode);
            var groups = new List<PdfOutputPlanGroup>(memberGroups.Count);
            for (int index = 0; index < memberGroups.Count; index++)
            {
                List<PdfOutputPlanMember> group = memberGroups[index];
                string suggestion = SelectSuggestion(group, options.Mode,
                                                     options.CombinedSuggestedFileName);
                string fallback = CreateFallbackName(group, options.Mode);
                string preferred = CreateOutputFileName(suggestion, fallback,
                                                        options.FileNamePrefix,
                                                        outputExtension);
                string targetPath;
                PdfOutputPlanError allocationError;
                // A successful allocation adds its key to reservedPaths, so later groups in this
                // loop see it. For example, two groups that both prefer Plan.pdf get Plan.pdf and
                // Plan_002.pdf.
                if (!TryAllocateTargetPath(outputDirectory, preferred, reservedPaths,
                                           out targetPath, out allocationError))
                {
                    errors.Add(allocationError);
                    // The loop continues rather than returning, so allocation errors for the
                    // remaining groups are reported too. Any error still turns the final result
                    // into a failure.
                    continue;
                }
                // The multi-sheet flag depends only on the mode, so a OnePerDrawing group that
                // holds a single frame is still marked multi-sheet.
                groups.Add(new PdfOutputPlanGroup(
                    targetPath,
                    options.Mode != PdfOutputPlanMode.OnePerFrame,
                    group,
                    outputExtension,
                    options.SupportsMultiPageFile));
            }

            if (errors.Count > 0) { return Failure(options.Mode, errors); }
            return new PdfOutputPlanResult(options.Mode, groups, errors);
        }

        /// <summary>
        /// Copies each non-null input into an immutable member, so later edits to the caller's
        /// objects cannot change the plan. Members are added even when their fields produced
        /// errors, because any error makes Build return before they are used. The list is returned
        /// sorted by Sequence in ascending order.
        /// </summary>
        private static List<PdfOutputPlanMember> ValidateAndSnapshotInputs(
            IEnumerable<PdfOutputPlanInput> inputs,
            IList<PdfOutputPlanError> errors)
        {
            List<PdfOutputPlanMember> members = new List<PdfOutputPlanMember>();
            // Used only as a set of sequences already seen; the bool value is never read.
            Dictionary<long, bool> sequences = new Dictionary<long, bool>();
            int position = 0;
            foreach (PdfOutputPlanInput input in inputs)
            {
                if (input == null)
                {
                    errors.Add(Error(
                        PdfOutputPlanErrorCode.NullInput,
                        "PDF输出计划第 "
                            + position.ToString(CultureInfo.InvariantCulture)
                            + " 项为空。",
                        null));
                    // The position counts null entries as well, so the number in the message is
                    // the zero-based index within the enumeration.
                    position++;
                    continue;
                }
                // A duplicate is reported but still added as a member, so the remaining fields of
                // that input are still checked.
                if (sequences.ContainsKey(input.Sequence))
                {
                    errors.Add(Error(PdfOutputPlanErrorCode.DuplicateSequence,
                        "PDF输出计划存在重复Sequence: "
                            + input.Sequence.ToString(CultureInfo.InvariantCulture) + "。",
                        input.Sequence));
                }
                else
                {
                    sequences.Add(input.Sequence, true);
                }
                // If normalization fails, the raw text stays in the member. That is harmless
                // because the recorded error prevents planning.
                string path = input.DrawingPath ?? string.Empty;
                if (path.Trim().Length == 0)
                {
                    errors.Add(Error(PdfOutputPlanErrorCode.MissingDrawingPath,
                        "Sequence " + input.Sequence.ToString(CultureInfo.InvariantCulture)
                            + " 缺少图纸路径。", input.Sequence));
                }
                else
                {
                    string normalizedPath, pathError;
                    if (!TryNormalizeAbsoluteWindowsPath(path, false,
                                                        out normalizedPath, out pathError))
                    {
                        // The error code is chosen by comparing against the exact long-path
                        // message that TryNormalizeAbsoluteWindowsPath sets, so the two string
                        // literals must stay identical.
                        errors.Add(Error(
                            pathError == "路径超过Windows经典长度限制。"
                                ? PdfOutputPlanErrorCode.PathTooLong
                                : PdfOutputPlanErrorCode.InvalidDrawingPath,
                            "Sequence "
                                + input.Sequence.ToString(CultureInfo.InvariantCulture)
                                + " 的图纸路径无效: " + pathError, input.Sequence));
                    }
                    else
                    {
                        path = normalizedPath;
                    }
                }
                string layout = (input.Layout ?? string.Empty).Trim();
                if (layout.Length == 0)
                {
                    errors.Add(Error(PdfOutputPlanErrorCode.MissingLayout,
                        "Sequence " + input.Sequence.ToString(CultureInfo.InvariantCulture)
                            + " 缺少布局名。", input.Sequence));
                }
                string handle = (input.Handle ?? string.Empty).Trim();
                if (handle.Length == 0)
                {
                    errors.Add(Error(PdfOutputPlanErrorCode.MissingHandle,
                        "Sequence " + input.Sequence.ToString(CultureInfo.InvariantCulture)
                            + " 缺少图框Handle。", input.Sequence));
                }
                // The suggested name is stored untrimmed and uncleaned; cleaning happens later in
                // CreateOutputFileName.
                members.Add(new PdfOutputPlanMember(
                    input.Sequence, path, layout, handle,
                    input.SuggestedFileName ?? string.Empty));
                position++;
            }
            // Because position counts nulls too, a sequence made only of nulls produces NullInput
            // errors but not EmptyInput.
            if (position == 0)
            {
                errors.Add(Error(PdfOutputPlanErrorCode.EmptyInput,
                    "PDF输出计划至少需要一个图框。", null));
            }
            members.Sort((left, right) => left.Sequence.CompareTo(right.Sequence));
            return members;
        }

        /// <summary>
        /// An enum variable can hold any integer through a cast, so the three known values are
        /// checked explicitly.
        /// </summary>
        private static void ValidateMode(PdfOutputPlanMode mode,
                                         IList<PdfOutputPlanError> errors)
        {
            if (mode != PdfOutputPlanMode.OnePerFrame
                && mode != PdfOutputPlanMode.OnePerDrawing
                && mode != PdfOutputPlanMode.OneCombinedFile)
            {
                errors.Add(Error(PdfOutputPlanErrorCode.InvalidMode,
                    "PDF输出模式无效: " + ((int)mode).ToString(CultureInfo.InvariantCulture) + "。",
                    null));
            }
        }

        /// <summary>
        /// The directory is normalized with allowRoot set to true, so a bare drive root such as D:\
        /// is accepted as an output directory.
        /// </summary>
        private static string NormalizeRequiredDirectory(string directory,
                                                         IList<PdfOutputPlanError> errors)
        {
            string normalized, error;
            if (!TryNormalizeAbsoluteWindowsPath(directory, true,
                                                out normalized, out error))
            {
                errors.Add(Error(
                    error == "路径超过Windows经典长度限制。"
                        ? PdfOutputPlanErrorCode.PathTooLong
                        : PdfOutputPlanErrorCode.InvalidOutputDirectory,
                    "PDF输出目录无效: " + error, null));
                return string.Empty;
            }
            return normalized;
        }

        private static HashSet<string> NormalizeExistingPaths(
            IEnumerable<string> paths,
            IList<PdfOutputPlanError> errors)
        {
            // Case-insensitive comparison, combined with the collision key, treats paths that
            // differ only in letter case as the same file.
            HashSet<string> reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A null snapshot means nothing is reserved. Null or blank entries inside the snapshot
            // fail normalization and are reported by their position.
            if (paths == null) { return reserved; }
            int position = 0;
            foreach (string path in paths)
            {
                string normalized, error;
                if (!TryNormalizeAbsoluteWindowsPath(path, false,
                                                     out normalized, out error))
                {
                    errors.Add(Error(PdfOutputPlanErrorCode.InvalidExistingOutputPath,
                        "现有输出快照第 "
                            + position.ToString(CultureInfo.InvariantCulture)
                            + " 项无效: " + error, null));
                }
                else
                {
                    reserved.Add(ToWindowsCollisionKey(normalized));
                }
                position++;
            }
            return reserved;
        }

        /// <summary>
        /// OneCombinedFile makes one group holding every member, and OnePerFrame makes one group
        /// per member. Otherwise the mode is OnePerDrawing, because the mode has already been
        /// validated, and members are grouped by drawing path in order of first appearance.
        /// </summary>
        private static List<List<PdfOutputPlanMember>> Group(
            IList<PdfOutputPlanMember> members, PdfOutputPlanMode mode)
        {
            List<List<PdfOutputPlanMember>> groups =
                new List<List<PdfOutputPlanMember>>();
            if (mode == PdfOutputPlanMode.OneCombinedFile)
            {
                groups.Add(new List<PdfOutputPlanMember>(members));
                return groups;
            }
            if (mode == PdfOutputPlanMode.OnePerFrame)
            {
                for (int index = 0; index < members.Count; index++)
                {
                    groups.Add(new List<PdfOutputPlanMember> { members[index] });
                }
                return groups;
            }

            // Keys are the normalized drawing paths compared without regard to case, so
            // C:\A\Road.dwg and c:\a\ROAD.DWG form one group.
            Dictionary<string, List<PdfOutputPlanMember>> byPath =
                new Dictionary<string, List<PdfOutputPlanMember>>(
                    StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < members.Count; index++)
            {
                PdfOutputPlanMember member = members[index];
                List<PdfOutputPlanMember> group;
                if (!byPath.TryGetValue(member.DrawingPath, out group))
                {
                    group = new List<PdfOutputPlanMember>();
                    byPath.Add(member.DrawingPath, group);
                    groups.Add(group);
                }
                group.Add(member);
            }
            return groups;
        }

        /// <summary>
        /// The combined suggestion wins only in OneCombinedFile mode and only when it is not blank.
        /// Otherwise the first member, which has the lowest sequence, with a non-blank suggestion
        /// is used. An empty result makes CreateOutputFileName fall back.
        /// </summary>
        private static string SelectSuggestion(IList<PdfOutputPlanMember> members,
                                               PdfOutputPlanMode mode,
                                               string combinedSuggestion)
        {
            if (mode == PdfOutputPlanMode.OneCombinedFile
                && !IsNullOrWhiteSpace(combinedSuggestion))
            {
                return combinedSuggestion;
            }
            for (int index = 0; index < members.Count; index++)
            {
                if (!IsNullOrWhiteSpace(members[index].SuggestedFileName))
                {
                    return members[index].SuggestedFileName;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// The "000" format pads to at least three digits: sequence 7 gives a suffix of _007, while
        /// 1234 stays 1234. The indexing into members[0] relies on every group holding at least one
        /// member.
        /// </summary>
        private static string CreateFallbackName(IList<PdfOutputPlanMember> members,
                                                 PdfOutputPlanMode mode)
        {
            if (mode == PdfOutputPlanMode.OneCombinedFile) { return "批量打印"; }
            if (mode == PdfOutputPlanMode.OnePerDrawing)
            {
                // In OnePerDrawing mode, C:\d\Road.dwg yields Road. A blank drawing name falls
                // through to the sequence-based name.
                string drawingName = Path.GetFileNameWithoutExtension(members[0].DrawingPath);
                if (!IsNullOrWhiteSpace(drawingName)) { return drawingName; }
            }
            return "批量打印_"
                + members[0].Sequence.ToString("000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Worked example: suggestion Sheet:1.dwg with prefix P and extension .pdf. Cleaning gives
        /// Sheet_1.dwg, removing the extension gives Sheet_1, the prefix gives P_Sheet_1, and the
        /// result is P_Sheet_1.pdf. A bare name such as CON with no prefix becomes _CON.pdf.
        /// </summary>
        private static string CreateOutputFileName(string suggestion,
                                                   string fallback,
                                                   string prefix,
                                                   string outputExtension)
        {
            // The suggestion's own extension is removed first, so a suggestion of A.pdf does not
            // become A.pdf.pdf. The fallback is cleaned but keeps any dots it contains.
            string name = RemoveFinalExtension(CleanWindowsFileComponent(suggestion))
                .TrimEnd(' ', '.');
            // A suggestion that is blank, or that reduces to nothing after trimming spaces and
            // dots, is replaced by the fallback.
            if (name.Length == 0)
            {
                name = CleanWindowsFileComponent(fallback).TrimEnd(' ', '.');
            }
            string cleanPrefix = CleanWindowsFileComponent(prefix).TrimEnd(' ', '.');
            if (cleanPrefix.Length > 0) { name = cleanPrefix + "_" + name; }
            name = name.TrimEnd(' ', '.');
            // The device-name test looks at the text before the first dot, so NUL.v2 is also given
            // a leading underscore.
            if (IsReservedWindowsDeviceName(name)) { name = "_" + name; }
            return name + outputExtension;
        }

        /// <summary>
        /// Each invalid character is replaced one for one with an underscore, and leading and
        /// trailing whitespace is then trimmed. Null or empty input gives an empty string.
        /// </summary>
        private static string CleanWindowsFileComponent(string value)
        {
            if (String.IsNullOrEmpty(value)) { return string.Empty; }
            StringBuilder builder = new StringBuilder(value.Length);
            for (int index = 0; index < value.Length; index++)
            {
                char character = value[index];
                builder.Append(IsInvalidWindowsFileNameCharacter(character)
                    ? '_' : character);
            }
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Characters below 32 are control characters; the others are the punctuation Windows
        /// forbids in names. The fixed list keeps results the same on any host platform.
        /// </summary>
        private static bool IsInvalidWindowsFileNameCharacter(char character)
        {
            return character < 32
                || character == '<' || character == '>' || character == ':'
                || character == '"' || character == '/' || character == '\\'
                || character == '|' || character == '?' || character == '*';
        }

        /// <summary>
        /// Requiring separator &gt; 0 keeps a name that starts with a dot, such as .plot, intact. A
        /// name like a.b.c loses only its last part and becomes a.b.
        /// </summary>
        private static string RemoveFinalExtension(string value)
        {
            int separator = value.LastIndexOf('.');
            return separator > 0 ? value.Substring(0, separator) : value;
        }

        /// <summary>
        /// The first attempt uses the name unchanged. Later attempts insert a counter before the
        /// extension: Plan.pdf, then Plan_002.pdf, then Plan_003.pdf. Each candidate is checked for
        /// length, and no truncation is done. A name that fits on the first attempt can fail once a
        /// suffix is added, ending allocation with an error. On success the chosen key is added to
        /// the caller's set.
        /// </summary>
        private static bool TryAllocateTargetPath(string directory,
                                                  string fileName,
                                                  HashSet<string> reservedPaths,
                                                  out string targetPath,
                                                  out PdfOutputPlanError error)
        {
            string baseName = Path.GetFileNameWithoutExtension(fileName);
            string extension = Path.GetExtension(fileName);
            for (int attempt = 1; attempt < int.MaxValue; attempt++)
            {
                string candidateName = attempt == 1
                    ? fileName
                    : baseName + "_" + attempt.ToString("000", CultureInfo.InvariantCulture)
                        + extension;
                if (candidateName.Length > MaximumWindowsFileNameLength)
                {
                    targetPath = string.Empty;
                    error = Error(PdfOutputPlanErrorCode.FileNameTooLong,
                        "输出文件名超过Windows的255字符限制: " + candidateName, null);
                    return false;
                }
                string candidatePath = Path.Combine(directory, candidateName);
                // The directory has already lost any trailing separator during normalization, so
                // Path.Combine inserts exactly one separator.
                if (candidatePath.Length > MaximumClassicWindowsPathLength)
                {
                    targetPath = string.Empty;
                    error = Error(PdfOutputPlanErrorCode.PathTooLong,
                        "输出目标路径超过Windows经典259字符限制: "
                            + candidatePath, null);
                    return false;
                }
                // Candidates are compared by collision key, not raw text, so Plan.pdf and PLAN.PDF
                // count as the same file.
                string collisionKey = ToWindowsCollisionKey(candidatePath);
                if (!reservedPaths.Contains(collisionKey))
                {
                    reservedPaths.Add(collisionKey);
                    targetPath = candidatePath;
                    error = null;
                    return true;
                }
            }
            targetPath = string.Empty;
            error = Error(PdfOutputPlanErrorCode.FileNameTooLong,
                "无法为文件输出分配不冲突的文件名。", null);
            return false;
        }

        /// <summary>
        /// Relative paths are rejected before Path.GetFullPath runs, so they are never resolved
        /// against the current directory. GetFullPath then collapses "." and ".." segments, and the
        /// alternate separators are converted. The result must fit the classic limit, must not be a
        /// bare root unless allowRoot is set, and must have legal components. On failure, error
        /// holds the reason and normalized is empty.
        /// </summary>
        private static bool TryNormalizeAbsoluteWindowsPath(string path,
                                                           bool allowRoot,
                                                           out string normalized,
                                                           out string error)
        {
            normalized = string.Empty;
            error = string.Empty;
            if (IsNullOrWhiteSpace(path)) { error = "路径为空。"; return false; }
            string value = path.Trim();
            if (!IsFullyQualifiedWindowsPath(value))
            {
                error = "必须提供绝对Windows路径。";
                return false;
            }
            try
            {
                normalized = Path.GetFullPath(value).Replace(
                    Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            }
            catch (Exception exception)
            {
                // Only the exceptions typical of malformed paths are converted into errors; any
                // other exception propagates.
                if (exception is ArgumentException
                    || exception is NotSupportedException
                    || exception is PathTooLongException)
                {
                    error = exception is PathTooLongException
                        ? "路径超过Windows经典长度限制。"
                        : "路径格式不合法。";
                    return false;
                }
                throw;
            }
            // The length is measured after normalization, so ".." segments have already been
            // collapsed when the limit is applied.
            if (normalized.Length > MaximumClassicWindowsPathLength)
            {
                error = "路径超过Windows经典长度限制。";
                return false;
            }

            // The root is, for example, C:\ or \\srv\share. Comparing both values without trailing
            // separators rejects C:\ itself when allowRoot is false, so a drawing or existing
            // output cannot be a bare drive.
            string root = Path.GetPathRoot(normalized) ?? string.Empty;
            if (!allowRoot
                && string.Equals(normalized.TrimEnd(Path.DirectorySeparatorChar),
                                 root.TrimEnd(Path.DirectorySeparatorChar),
                                 StringComparison.OrdinalIgnoreCase))
            {
                error = "路径不能只包含根目录。";
                return false;
            }
            if (!HasValidWindowsPathComponents(normalized, root))
            {
                error = "路径包含Windows不允许的名称、尾点或尾空格。";
                return false;
            }
            // The separator is trimmed only beyond the root, so D:\Out\ becomes D:\Out while C:\
            // keeps its backslash.
            if (allowRoot && normalized.Length > root.Length)
            {
                normalized = normalized.TrimEnd(Path.DirectorySeparatorChar);
            }
            return true;
        }

        /// <summary>
        /// On a host whose separator is '/', any path starting with a slash counts as absolute. A
        /// UNC path needs both a server and a share segment, so \\srv\share passes and \\srv fails.
        /// The drive form needs a letter, a colon and a separator, so C:file is rejected.
        /// </summary>
        private static bool IsFullyQualifiedWindowsPath(string path)
        {
            if (Path.DirectorySeparatorChar == '/') { return path.StartsWith("/", StringComparison.Ordinal); }
            if (path.StartsWith("\\\\", StringComparison.Ordinal))
            {
                string[] machineAndShare = path.Substring(2).Split(
                    new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                return machineAndShare.Length >= 2;
            }
            return path.Length >= 3 && Char.IsLetter(path[0]) && path[1] == ':'
                && (path[2] == '\\' || path[2] == '/');
        }

        /// <summary>
        /// Only the part after the root is checked, so the colon in C: is not flagged. Empty
        /// segments are dropped, and each remaining component must not end in a space or dot, be a
        /// device name, or contain a forbidden character.
        /// </summary>
        private static bool HasValidWindowsPathComponents(string path, string root)
        {
            string rest = path.Substring(root.Length);
            string[] components = rest.Split(
                new char[] { Path.DirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries);
            for (int index = 0; index < components.Length; index++)
            {
                string component = components[index];
                if (component.EndsWith(" ", StringComparison.Ordinal)
                    || component.EndsWith(".", StringComparison.Ordinal)
                    || IsReservedWindowsDeviceName(component))
                {
                    return false;
                }
                for (int offset = 0; offset < component.Length; offset++)
                {
                    if (IsInvalidWindowsFileNameCharacter(component[offset]))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Only the text before the first dot counts, with trailing spaces and dots trimmed. So
        /// com1.txt and "AUX .pdf" are reserved. COM0 is not reserved, because the fourth character
        /// must be a digit from 1 to 9.
        /// </summary>
        private static bool IsReservedWindowsDeviceName(string component)
        {
            int extensionIndex = component.IndexOf('.');
            string name = extensionIndex < 0
                ? component : component.Substring(0, extensionIndex);
            name = name.TrimEnd(' ', '.');
            if (String.Equals(name, "CON", StringComparison.OrdinalIgnoreCase)
                || String.Equals(name, "PRN", StringComparison.OrdinalIgnoreCase)
                || String.Equals(name, "AUX", StringComparison.OrdinalIgnoreCase)
                || String.Equals(name, "NUL", StringComparison.OrdinalIgnoreCase)
                || String.Equals(name, "CLOCK$", StringComparison.OrdinalIgnoreCase)
                || String.Equals(name, "CONIN$", StringComparison.OrdinalIgnoreCase)
                || String.Equals(name, "CONOUT$", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (name.Length == 4)
            {
                if ((name.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
                    && name[3] >= '1' && name[3] <= '9')
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Rebuilds the path as the root without its trailing separator, followed by each component
        /// with trailing spaces and dots trimmed. This matches how Windows ignores those characters
        /// in names. The set's comparer handles letter case.
        /// </summary>
        private static string ToWindowsCollisionKey(string normalizedPath)
        {
            string root = Path.GetPathRoot(normalizedPath) ?? string.Empty;
            string[] components = normalizedPath.Substring(root.Length).Split(
                new char[] { Path.DirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries);
            StringBuilder canonical = new StringBuilder(
                root.TrimEnd(Path.DirectorySeparatorChar));
            for (int index = 0; index < components.Length; index++)
            {
                canonical.Append(Path.DirectorySeparatorChar);
                canonical.Append(components[index].TrimEnd(' ', '.'));
            }
            return canonical.ToString();
        }

        /// <summary>
        /// The errors are copied into a new list, and Groups is empty even if some groups were
        /// already allocated before a later failure.
        /// </summary>
        private static PdfOutputPlanResult Failure(PdfOutputPlanMode mode,
                                                   IList<PdfOutputPlanError> errors)
        {
            return new PdfOutputPlanResult(
                mode,
                new List<PdfOutputPlanGroup>(),
                new List<PdfOutputPlanError>(errors));
        }

        private static PdfOutputPlanError Error(PdfOutputPlanErrorCode code,
                                               string message,
                                               long? sequence)
        {
            return new PdfOutputPlanError(code, message, sequence);
        }

        /// <summary>
        /// Blank means null, or nothing left after Trim removes leading and trailing white space.
        /// </summary>
        private static bool IsNullOrWhiteSpace(string value)
        {
            return value == null || value.Trim().Length == 0;
        }
    }

    /// <summary>
    /// A mutable request record. Its strings default to empty, but the builder also treats nulls as
    /// empty, and Sequence defaults to zero.
    /// </summary>
    public sealed class PdfOutputPlanInput
    {
        public long Sequence { get; set; }
        public string DrawingPath { get; set; }
        public string Layout { get; set; }
        public string Handle { get; set; }
        public string SuggestedFileName { get; set; }

        public PdfOutputPlanInput()
        {
            DrawingPath = string.Empty;
            Layout = string.Empty;
            Handle = string.Empty;
            SuggestedFileName = string.Empty;
        }
    }

    /// <summary>
    /// The defaults ask for .pdf output with multi-page support and no reserved paths. The empty
    /// OutputDirectory fails validation, so a caller must always set it.
    /// </summary>
    public sealed class PdfOutputPlanOptions
    {
        public PdfOutputPlanOptions()
        {
            OutputDirectory = string.Empty;
            FileNamePrefix = string.Empty;
            CombinedSuggestedFileName = string.Empty;
            ExistingOutputPaths = new string[0];
            OutputExtension = ".pdf";
            SupportsMultiPageFile = true;
        }

        public string OutputDirectory { get; set; }
        public PdfOutputPlanMode Mode { get; set; }
        public string FileNamePrefix { get; set; }
        public string CombinedSuggestedFileName { get; set; }
        public IEnumerable<string> ExistingOutputPaths { get; set; }
        public string OutputExtension { get; set; }
        public bool SupportsMultiPageFile { get; set; }
    }

    /// <summary>
    /// An immutable snapshot of one validated input. Layout and Handle are trimmed, and DrawingPath
    /// is normalized when planning succeeds.
    /// </summary>
    public sealed class PdfOutputPlanMember
    {
        internal PdfOutputPlanMember(long sequence,
                                     string drawingPath,
                                     string layout,
                                     string handle,
                                     string suggestedFileName)
        {
            Sequence = sequence;
            DrawingPath = drawingPath;
            Layout = layout;
            Handle = handle;
            SuggestedFileName = suggestedFileName;
        }

        public long Sequence { get; private set; }
        public string DrawingPath { get; private set; }
        public string Layout { get; private set; }
        public string Handle { get; private set; }
        public string SuggestedFileName { get; private set; }
    }

    /// <summary>
    /// The shorter constructor assumes .pdf output and a device that supports multi-page files.
    /// Members is a read-only wrapper over the list passed in, not a copy.
    /// </summary>
    public sealed class PdfOutputPlanGroup
    {
        internal PdfOutputPlanGroup(string targetPath,
                                   bool requiresMultiSheet,
                                   IList<PdfOutputPlanMember> members)
            : this(targetPath, requiresMultiSheet, members, ".pdf", true)
        {
        }

        internal PdfOutputPlanGroup(string targetPath,
                                   bool requiresMultiSheet,
                                   IList<PdfOutputPlanMember> members,
                                   string outputExtension,
                                   bool supportsMultiPageFile)
        {
            TargetPath = targetPath;
            RequiresMultiSheet = requiresMultiSheet;
            Members = new ReadOnlyCollection<PdfOutputPlanMember>(members);
            OutputExtension = outputExtension;
            SupportsMultiPageFile = supportsMultiPageFile;
        }

        public string TargetPath { get; private set; }
        public bool RequiresMultiSheet { get; private set; }
        public ReadOnlyCollection<PdfOutputPlanMember> Members { get; private set; }
        public string OutputExtension { get; private set; }
        public bool SupportsMultiPageFile { get; private set; }
    }

    public sealed class PdfOutputPlanError
    {
        internal PdfOutputPlanError(PdfOutputPlanErrorCode code,
                                   string message,
                                   long? sequence)
        {
            Code = code;
            Message = message;
            Sequence = sequence;
        }

        public PdfOutputPlanErrorCode Code { get; private set; }
        public string Message { get; private set; }
        public long? Sequence { get; private set; }
    }

    /// <summary>
    /// IsSuccess is derived from Errors. RequiresMultiSheet is derived from the mode alone, so it
    /// holds even for a failure result with no groups.
    /// </summary>
    public sealed class PdfOutputPlanResult
    {
        internal PdfOutputPlanResult(PdfOutputPlanMode mode,
                                    IList<PdfOutputPlanGroup> groups,
                                    IList<PdfOutputPlanError> errors)
        {
            Mode = mode;
            Groups = new ReadOnlyCollection<PdfOutputPlanGroup>(groups);
            Errors = new ReadOnlyCollection<PdfOutputPlanError>(errors);
        }

        public PdfOutputPlanMode Mode { get; private set; }
        public ReadOnlyCollection<PdfOutputPlanGroup> Groups { get; private set; }
        public ReadOnlyCollection<PdfOutputPlanError> Errors { get; private set; }
        public bool IsSuccess { get { return Errors.Count == 0; } }
        public bool RequiresMultiSheet
        {
            get
            {
                return Mode == PdfOutputPlanMode.OnePerDrawing
                    || Mode == PdfOutputPlanMode.OneCombinedFile;
            }
        }
    }

    /// <summary>
    /// Mutable settings whose defaults are empty strings and Unconfigured kinds.
    /// </summary>
    public sealed class BatchPlotOutputSettings
    {
        public BatchPlotOutputSettings()
        {
            DeviceName = string.Empty;
            CanonicalMediaName = string.Empty;
            ColorDependentStyleSheetName = string.Empty;
            OutputExtension = string.Empty;
            OutputKind = BatchPlotOutputKind.Unconfigured;
            DestinationKind = BatchPlotDestinationKind.Unconfigured;
            WindowsPrinterQueue = string.Empty;
        }

        public string DeviceName { get; set; }
        public string CanonicalMediaName { get; set; }
        public string ColorDependentStyleSheetName { get; set; }
        public string OutputExtension { get; set; }
        public BatchPlotOutputKind OutputKind { get; set; }
        public BatchPlotDestinationKind DestinationKind { get; set; }
        public string WindowsPrinterQueue { get; set; }
    }

    /// <summary>
    /// Adds a leading dot if missing, requires a total length of 2 to 32 characters and no further
    /// dot, rejects separators, the platform's invalid file-name characters and control characters,
    /// and lowercases the result. For example, PDF becomes .pdf, while tar.gz and a lone "." fail.
    /// </summary>
    public static class PlotFileExtension
    {
        public static bool TryNormalize(string value, out string extension)
        {
            extension = string.Empty;
            string text = (value ?? string.Empty).Trim();
            if (text.Length == 0) { return false; }
            if (text[0] != '.') { text = "." + text; }
            if (text.Length < 2 || text.Length > 32) { return false; }
            if (text.IndexOf('.', 1) >= 0) { return false; }
            char[] invalid = Path.GetInvalidFileNameChars();
            for (int index = 1; index < text.Length; index++)
            {
                char character = text[index];
                if (character == Path.DirectorySeparatorChar
                    || character == Path.AltDirectorySeparatorChar
                    || Array.IndexOf(invalid, character) >= 0
                    || Char.IsControl(character))
                {
                    return false;
                }
            }
            extension = text.ToLowerInvariant();
            return true;
        }

        /// <summary>
        /// Because normalization lowercases and adds the dot, "pdf", ".PDF" and " .Pdf " all count
        /// as PDF.
        /// </summary>
        public static bool IsPdf(string value)
        {
            string extension;
            return TryNormalize(value, out extension)
                && String.Equals(extension, ".pdf", StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Null names are stored as empty strings.
    /// </summary>
    public sealed class PlotMediaInventoryItem
    {
        public PlotMediaInventoryItem(string canonicalName, string localeName)
        {
            CanonicalName = canonicalName ?? string.Empty;
            LocaleName = localeName ?? string.Empty;
        }

        public string CanonicalName { get; private set; }
        public string LocaleName { get; private set; }
    }

    /// <summary>
    /// The constructor chain defaults the extension to .pdf for the PdfFile capability and to empty
    /// otherwise. An extension that fails normalization is stored as empty instead of throwing.
    /// Media is copied with null entries dropped.
    /// </summary>
    public sealed class PlotDeviceInventoryItem
    {
        public PlotDeviceInventoryItem(string deviceName,
                                      IEnumerable<PlotMediaInventoryItem> media)
            : this(deviceName, media, PlotDeviceOutputCapability.Unknown)
        {
        }

        public PlotDeviceInventoryItem(string deviceName,
                                      IEnumerable<PlotMediaInventoryItem> media,
                                      PlotDeviceOutputCapability outputCapability)
            : this(deviceName, media, outputCapability,
                   outputCapability == PlotDeviceOutputCapability.PdfFile
                       ? ".pdf" : string.Empty)
        {
        }

        public PlotDeviceInventoryItem(string deviceName,
                                      IEnumerable<PlotMediaInventoryItem> media,
                                      PlotDeviceOutputCapability outputCapability,
                                      string defaultFileExtension)
        {
            DeviceName = deviceName ?? string.Empty;
            Media = media == null
                ? new List<PlotMediaInventoryItem>()
                : new List<PlotMediaInventoryItem>(media).Where(x => x != null).ToList();
            OutputCapability = outputCapability;
            string extension;
            DefaultFileExtension = PlotFileExtension.TryNormalize(
                defaultFileExtension, out extension) ? extension : string.Empty;
        }

        public string DeviceName { get; private set; }
        public IList<PlotMediaInventoryItem> Media { get; private set; }
        public PlotDeviceOutputCapability OutputCapability { get; private set; }
        public string DefaultFileExtension { get; private set; }
    }

    /// <summary>
    /// Both constructors copy every collection into a new list, turn null collections into empty
    /// ones and drop null entries. The two-argument form leaves InstalledPrinterQueues empty.
    /// </summary>
    public sealed class PlotEnvironmentInventory
    {
        public PlotEnvironmentInventory(
            IEnumerable<PlotDeviceInventoryItem> devices,
            IEnumerable<string> colorDependentStyleSheets)
        {
            Initialize(devices, colorDependentStyleSheets, null);
        }

        public PlotEnvironmentInventory(
            IEnumerable<PlotDeviceInventoryItem> devices,
            IEnumerable<string> colorDependentStyleSheets,
            IEnumerable<string> installedPrinterQueues)
        {
            Initialize(devices, colorDependentStyleSheets, installedPrinterQueues);
        }

        private void Initialize(IEnumerable<PlotDeviceInventoryItem> devices,
                                IEnumerable<string> colorDependentStyleSheets,
                                IEnumerable<string> installedPrinterQueues)
        {
            Devices = devices == null
                ? new List<PlotDeviceInventoryItem>()
                : new List<PlotDeviceInventoryItem>(devices)
                    .Where(x => x != null).ToList();
            ColorDependentStyleSheets = Clean(colorDependentStyleSheets);
            InstalledPrinterQueues = Clean(installedPrinterQueues);
        }

        public IList<PlotDeviceInventoryItem> Devices { get; private set; }
        public IList<string> ColorDependentStyleSheets { get; private set; }
        public IList<string> InstalledPrinterQueues { get; private set; }

        private static IList<string> Clean(IEnumerable<string> source)
        {
            return source == null
                ? new List<string>()
                : new List<string>(source).Where(x => x != null).ToList();
        }
    }

    /// <summary>
    /// The shorter constructor assumes file output with no printer queue. A null queue is stored as
    /// empty, while every other string is stored as given.
    /// </summary>
    public sealed class ResolvedPlotConfiguration
    {
        internal ResolvedPlotConfiguration(string deviceName,
                                           string canonicalMediaName,
                                           string styleSheetName,
                                           DrawingPlotStyleMode styleMode,
                                           BatchPlotOutputKind outputKind,
                                           string outputExtension,
                                           bool supportsMultiPageFile)
            : this(deviceName, canonicalMediaName, styleSheetName,
                   styleMode, outputKind, outputExtension, supportsMultiPageFile,
                   BatchPlotDestinationKind.FileOutput, string.Empty)
        {
        }

        internal ResolvedPlotConfiguration(string deviceName,
                                           string canonicalMediaName,
                                           string styleSheetName,
                                           DrawingPlotStyleMode styleMode,
                                           BatchPlotOutputKind outputKind,
                                           string outputExtension,
                                           bool supportsMultiPageFile,
                                           BatchPlotDestinationKind destinationKind,
                                           string windowsPrinterQueue)
        {
            DeviceName = deviceName;
            CanonicalMediaName = canonicalMediaName;
            StyleSheetName = styleSheetName;
            StyleMode = styleMode;
            OutputKind = outputKind;
            OutputExtension = outputExtension;
            SupportsMultiPageFile = supportsMultiPageFile;
            DestinationKind = destinationKind;
            WindowsPrinterQueue = windowsPrinterQueue ?? string.Empty;
        }

        public string DeviceName { get; private set; }
        public string CanonicalMediaName { get; private set; }
        public string StyleSheetName { get; private set; }
        public DrawingPlotStyleMode StyleMode { get; private set; }
        public BatchPlotOutputKind OutputKind { get; private set; }
        public string OutputExtension { get; private set; }
        public bool SupportsMultiPageFile { get; private set; }
        public BatchPlotDestinationKind DestinationKind { get; private set; }
        public string WindowsPrinterQueue { get; private set; }
    }
}
