/*
 * Keeps a marker-delimited block of command aliases in AutoCAD's acad.pgp in step with the
 * plugin's shortcut settings. CreatePlan works on text alone: it normalizes the bindings, locates
 * the single managed block, collects aliases defined outside it, drops shortcuts that clash with
 * those aliases or with registered commands, and rebuilds the block. BeginApply reads the file,
 * stores the planned text in a temporary file, atomically swaps it in with a backup, checks the
 * bytes before and after the swap, and reloads aliases, calling TryRollback when a later step
 * fails. SaveAndApply calls BeginApply first, then saves the settings and calls Accept on the
 * returned attempt, or calls TryRollback if saving fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using CadRoadReferenceCenterline.CoreSettings;
using CadRoadReferenceCenterline.Plugin;
using Exception = System.Exception;

namespace CadRoadReferenceCenterline.Commands
{
    internal static class ShortcutAliasPgp
    {
        /// <summary>
        /// Each marker must appear as a whole line, once at most, with begin before end.
        /// TryFindManagedBlock rejects any other layout, so changing this text changes which
        /// existing files are accepted.
        /// </summary>
        internal const string BeginMarker = "; --- CAD ROAD TOOLS SHORTCUTS BEGIN ---";
        internal const string EndMarker = "; --- CAD ROAD TOOLS SHORTCUTS END ---";

        internal static ShortcutAliasPlan CreatePlan(string source, IEnumerable<ShortcutBinding> bindings)
        {
            // A null command lookup means conflicts with registered AutoCAD commands are not
            // checked, only conflicts with aliases in the file.
            return CreatePlan(source, bindings, null);
        }

        /// <summary>
        /// Reads no files. When any error is found, the plan has no accepted bindings and its
        /// updated text is the unchanged source, so callers can rely on IsValid before writing.
        /// </summary>
        internal static ShortcutAliasPlan CreatePlan(string source, IEnumerable<ShortcutBinding> bindings, Func<string, bool> registeredCommandExists)
        {
            source = source ?? string.Empty;
            var errors = new List<string>();
            var normalized = NormalizeBindings(bindings, errors);
            int begin;
            int endAfterMarker;
            if (!TryFindManagedBlock(source, out begin, out endAfterMarker, errors))
            {
                return new ShortcutAliasPlan(new List<ShortcutBinding>(), new List<string>(), new List<string>(), errors, source);
            }

            // The plugin's own block is cut out before aliases are scanned, so aliases it wrote
            // earlier are not reported as conflicts with themselves. The cut ends at the end
            // marker's last character, so that marker's line break stays in the external part.
            string externalPart = begin < 0 ? source : source.Remove(begin, endAfterMarker - begin);
            var externalAliases = ParseExternalAliases(externalPart);
            // Normalized shortcuts are already uppercase and the alias set ignores case, so "rd"
            // in settings conflicts with "Rd" in the file.
            var conflicts = normalized
                .Where(binding => binding.Shortcut.Length > 0 && externalAliases.Contains(binding.Shortcut))
                .Select(binding => binding.Shortcut)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(alias => alias, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var commandConflicts = new List<string>();
            if (registeredCommandExists != null)
            {
                // Each distinct non-empty shortcut is looked up once, in sorted order. A lookup
                // that throws becomes an error, not a conflict, and the error aborts the whole
                // plan.
                foreach (string shortcut in normalized.Where(binding => binding.Shortcut.Length > 0).Select(binding => binding.Shortcut).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value, StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        if (registeredCommandExists(shortcut))
                        {
                            commandConflicts.Add(shortcut);
                        }
                    }
                    catch (Exception exception)
                    {
                        errors.Add("无法检查 AutoCAD 命令名冲突 " + shortcut + "：" + exception.Message);
                    }
                }
            }

            // Errors from normalization or command lookup stop the plan here. The conflict lists
            // are still returned so they can be reported.
            if (errors.Count > 0)
            {
                return new ShortcutAliasPlan(new List<ShortcutBinding>(), conflicts, commandConflicts, errors, source);
            }

            var conflictSet = new HashSet<string>(conflicts, StringComparer.OrdinalIgnoreCase);
            conflictSet.UnionWith(commandConflicts);
            // Bindings with an empty shortcut stay accepted, meaning the command has no alias.
            // ReplaceManagedBlock writes no line for them.
            var accepted = normalized.Where(binding => binding.Shortcut.Length == 0 || !conflictSet.Contains(binding.Shortcut)).ToList();
            string updated = ReplaceManagedBlock(source, begin, endAfterMarker, accepted);
            return new ShortcutAliasPlan(accepted, conflicts, commandConflicts, errors, updated);
        }

        internal static ShortcutAliasBeginResult BeginApply(
            string path,
            IEnumerable<ShortcutBinding> bindings,
            Action reload)
        {
            // Uses the real file system and skips the registered-command check.
            return BeginApply(path, bindings, reload, null, new ShortcutPgpFileOperations());
        }

        internal static ShortcutAliasBeginResult BeginApply(
            string path,
            IEnumerable<ShortcutBinding> bindings,
            Action reload,
            Func<string, bool> registeredCommandExists)
        {
            return BeginApply(path, bindings, reload, registeredCommandExists, new ShortcutPgpFileOperations());
        }

        internal static ShortcutAliasBeginResult BeginApply(
            string path,
            IEnumerable<ShortcutBinding> bindings,
            Action reload,
            IShortcutPgpFileOperations files)
        {
            return BeginApply(path, bindings, reload, null, files);
        }

        /// <summary>
        /// Every failure returns a null attempt and an error message. Success returns the plan and
        /// an attempt, and the caller must then call Accept or TryRollback on that attempt.
        /// </summary>
        internal static ShortcutAliasBeginResult BeginApply(
            string path,
            IEnumerable<ShortcutBinding> bindings,
            Action reload,
            Func<string, bool> registeredCommandExists,
            IShortcutPgpFileOperations files)
        {
            // Both a missing file and a missing reload action are rejected before anything is read
            // or written.
            if (string.IsNullOrEmpty(path) || !files.Exists(path))
            {
                return new ShortcutAliasBeginResult(null, null, "未找到当前 AutoCAD 的 acad.pgp 文件。");
            }
            if (reload == null)
            {
                return new ShortcutAliasBeginResult(null, null, "未提供 acad.pgp 重新加载操作。");
            }

            ShortcutPgpText original;
            ShortcutAliasPlan plan;
            try
            {
                // Encoding.Default is only the fallback when no byte-order mark is found. The
                // original bytes are kept for the concurrency checks further down.
                original = files.ReadAllText(path, Encoding.Default);
            }
            catch (Exception exception)
            {
                return new ShortcutAliasBeginResult(null, null, "读取 acad.pgp 失败：" + exception.Message);
            }

            plan = CreatePlan(original.Text, bindings, registeredCommandExists);
            if (!plan.IsValid)
            {
                return new ShortcutAliasBeginResult(plan, null, string.Join("\n", plan.Errors.ToArray()));
            }

            // When the planned text equals the file's text, no temporary file or backup is made.
            // The aliases are still reloaded, and the attempt carries an empty backup path and the
            // original bytes.
            if (string.Equals(original.Text, plan.UpdatedText, StringComparison.Ordinal))
            {
                try
                {
                    reload();
                    return new ShortcutAliasBeginResult(plan, new ShortcutAliasApplyAttempt(plan, path, string.Empty, original.Bytes, files, reload), string.Empty);
                }
                catch (Exception exception)
                {
                    return new ShortcutAliasBeginResult(plan, null, "acad.pgp 内容未变化，但无法重新加载快捷命令：" + exception.Message);
                }
            }

            // Backup names never overwrite an existing file, so earlier backups stay on disk.
            string backupPath = CreateUniqueBackupPath(path, files);
            // The GUID keeps two runs against the same file from sharing a temporary name.
            string temporaryPath = path + ".roadtools." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // The text is written in the encoding detected on read and then read back, so the
                // expected bytes are exactly what ended up on disk, including any preamble.
                files.WriteAllText(temporaryPath, plan.UpdatedText, original.Encoding);
                var expected = files.ReadAllText(temporaryPath, Encoding.Default);
                var beforeReplace = files.ReadAllText(path, Encoding.Default);
                // If the file changed after the first read, the run is cancelled before the swap.
                // The finally block removes the temporary file.
                if (!BytesEqual(beforeReplace.Bytes, original.Bytes))
                {
                    return new ShortcutAliasBeginResult(plan, null, "acad.pgp 在写入前被其他程序修改，本次已取消。");
                }
                // File.Replace puts the temporary file in place and moves the previous file to the
                // backup path in one call. Metadata errors are ignored.
                files.Replace(temporaryPath, path, backupPath);
                // The attempt is created right after the swap, so every later failure can undo it
                // with TryRollback.
                var attempt = new ShortcutAliasApplyAttempt(plan, path, backupPath, expected.Bytes, files, reload);
                try
                {
                    var afterReplace = files.ReadAllText(path, Encoding.Default);
                    // A mismatch here means another writer changed the file after the swap. There
                    // is no rollback, so that writer's version is kept.
                    if (!BytesEqual(afterReplace.Bytes, expected.Bytes))
                    {
                        return new ShortcutAliasBeginResult(plan, null, "acad.pgp 在原子替换后又被其他程序修改，本次未加载也未保存快捷命令；已保留外部版本。");
                    }
                    var backup = files.ReadAllText(backupPath, Encoding.Default);
                    // The backup must match the bytes checked before the swap. Otherwise the file
                    // that was replaced was not the one that was verified, so the swap is undone.
                    if (!BytesEqual(backup.Bytes, original.Bytes))
                    {
                        string attemptError;
                        bool recovered = attempt.TryRollback(out attemptError);
                        return new ShortcutAliasBeginResult(plan, null, "acad.pgp 在原子替换边界被其他程序修改，本次未应用。" + (recovered ? "已恢复并发版本。" : attemptError));
                    }
                }
                catch (Exception exception)
                {
                    string rollbackError;
                    // Any exception during the checks after the swap leads to a rollback attempt,
                    // and the rollback outcome is added to the message.
                    bool recovered = attempt.TryRollback(out rollbackError);
                    return new ShortcutAliasBeginResult(plan, null, "acad.pgp 原子替换后的核对失败，本次未加载也未保存快捷命令。原因：" + exception.Message + (recovered ? "；已恢复原文件。" : "；" + rollbackError));
                }

                try
                {
                    // Aliases are reloaded only after both checks pass. A reload failure undoes
                    // the file change so the file and the loaded aliases do not drift apart.
                    reload();
                    return new ShortcutAliasBeginResult(plan, attempt, string.Empty);
                }
                catch (Exception exception)
                {
                    string rollbackError;
                    bool recovered = attempt.TryRollback(out rollbackError);
                    string error = "acad.pgp 已写入但无法重新加载，未应用快捷命令。原因：" + exception.Message;
                    error += recovered ? "；已从备份恢复原文件和原别名。" : "；" + rollbackError;
                    return new ShortcutAliasBeginResult(plan, null, error);
                }
            }
            catch (Exception exception)
            {
                // Reached only by failures before the attempt exists, such as writing the
                // temporary file, the pre-swap read, or Replace itself, so there is nothing to
                // roll back.
                return new ShortcutAliasBeginResult(plan, null, "原子写入 acad.pgp 失败：" + exception.Message);
            }
            finally
            {
                // Runs on every path. After a successful Replace the temporary file is normally
                // gone already, and the Exists check then skips the delete.
                TryDelete(temporaryPath, files);
            }
        }

        /// <summary>
        /// Collects every error instead of stopping at the first one. Flagged bindings are still
        /// added to the result, because CreatePlan discards the result whenever errors exist.
        /// Disabled bindings are left out silently. For example, " rd " becomes "RD".
        /// </summary>
        private static List<ShortcutBinding> NormalizeBindings(IEnumerable<ShortcutBinding> bindings, IList<string> errors)
        {
            var result = new List<ShortcutBinding>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var binding in bindings ?? Enumerable.Empty<ShortcutBinding>())
            {
                if (binding == null)
                {
                    errors.Add("快捷命令配置包含空项目。");
                    continue;
                }
                if (!binding.Enabled)
                {
                    continue;
                }
                string command = PluginSettings.NormalizeCommand(binding.CommandName);
                string rawShortcut = binding.Shortcut ?? string.Empty;
                string shortcut = rawShortcut.Trim().ToUpperInvariant();
                var definition = UserCommandCatalog.Find(command);
                if (definition == null || !definition.UserAssignableShortcut)
                {
                    errors.Add("目标命令不存在或不可配置：" + command);
                }
                if (!IsValidAlias(shortcut))
                {
                    errors.Add("快捷命令格式不正确（只允许首尾空白，内部不能有空白）：" + rawShortcut);
                }
                // Empty shortcuts are exempt from the duplicate check, so any number of commands
                // can have no alias.
                if (shortcut.Length > 0 && !seen.Add(shortcut))
                {
                    errors.Add("快捷命令重复（大小写不敏感）：" + shortcut);
                }
                // Rejects a shortcut that matches one of the plugin's own command names in
                // UserCommandCatalog, ignoring case.
                if (shortcut.Length > 0 && UserCommandCatalog.Commands.Any(item => string.Equals(item.CommandName, shortcut, StringComparison.OrdinalIgnoreCase)))
                {
                    errors.Add("快捷命令不能与正式命令同名：" + shortcut);
                }
                result.Add(new ShortcutBinding(command, shortcut));
            }
            return result;
        }

        /// <summary>
        /// Empty means no alias and is valid. Otherwise only A to Z, digits and underscore are
        /// allowed, and the first character cannot be a digit. Input is uppercased first, so "r1"
        /// passes as "R1", while "1R", "R D" and non-ASCII letters fail.
        /// </summary>
        private static bool IsValidAlias(string value)
        {
            if (value.Length == 0)
            {
                return true;
            }
            if (value[0] >= '0' && value[0] <= '9')
            {
                return false;
            }
            return value.All(character => (character >= 'A' && character <= 'Z') || (character >= '0' && character <= '9') || character == '_');
        }

        private static bool TryFindManagedBlock(string source, out int begin, out int endAfterMarker, IList<string> errors)
        {
            var beginLines = FindExactMarkerLines(source, BeginMarker);
            var endLines = FindExactMarkerLines(source, EndMarker);
            int beginSubstrings = CountOccurrences(source, BeginMarker);
            int endSubstrings = CountOccurrences(source, EndMarker);
            // The substring counts must equal the whole-line counts, so a marker with extra text
            // on its line, or embedded in another line, makes the file unmanageable. Also
            // required: at most one of each marker, both or neither present, and end after begin.
            if (beginSubstrings != beginLines.Count || endSubstrings != endLines.Count || beginLines.Count > 1 || endLines.Count > 1 || (beginLines.Count == 0) != (endLines.Count == 0) || (beginLines.Count == 1 && endLines[0].Start < beginLines[0].Start))
            {
                errors.Add("acad.pgp 中的插件快捷命令标记块必须是唯一、独占整行且顺序正确，未修改文件。");
                begin = -1;
                endAfterMarker = -1;
                return false;
            }
            // -1 means the file has no block yet, and ReplaceManagedBlock will then append one.
            begin = beginLines.Count == 0 ? -1 : beginLines[0].Start;
            endAfterMarker = endLines.Count == 0 ? -1 : endLines[0].ContentEnd;
            return true;
        }

        /// <summary>
        /// Start is the index of the line's first character. ContentEnd is the index just past its
        /// last character, before any line break.
        /// </summary>
        private sealed class MarkerLine
        {
            internal MarkerLine(int start, int contentEnd)
            {
                Start = start;
                ContentEnd = contentEnd;
            }

            internal int Start { get; private set; }
            internal int ContentEnd { get; private set; }
        }

        private static List<MarkerLine> FindExactMarkerLines(string source, string marker)
        {
            var result = new List<MarkerLine>();
            int position = 0;
            // Walks lines ending in \r\n, \n or \r. The <= bound also visits the empty final line
            // after a trailing break. For "A\r\nB", line "A" spans 0 to 1, the \r\n is skipped,
            // and line "B" spans 3 to 4.
            while (position <= source.Length)
            {
                int cursor = position;
                while (cursor < source.Length && source[cursor] != '\r' && source[cursor] != '\n')
                {
                    cursor++;
                }
                if (string.Equals(source.Substring(position, cursor - position), marker, StringComparison.Ordinal))
                {
                    result.Add(new MarkerLine(position, cursor));
                }
                if (cursor >= source.Length)
                {
                    break;
                }
                position = cursor + 1;
                if (source[cursor] == '\r' && position < source.Length && source[position] == '\n')
                {
                    position++;
                }
            }
            return result;
        }

        /// <summary>
        /// Counts non-overlapping ordinal matches.
        /// </summary>
        private static int CountOccurrences(string source, string value)
        {
            int count = 0, position = 0;
            while ((position = source.IndexOf(value, position, StringComparison.Ordinal)) >= 0)
            {
                count++;
                position += value.Length;
            }
            return count;
        }

        /// <summary>
        /// Counts only lines shaped like "alias, *command". Comment lines, lines without a leading
        /// alias, and lines whose command contains whitespace or a comma are skipped, and a
        /// trailing ";" comment is removed. For example, "  L, *LINE ; draw" yields "L", and
        /// "3A,*3DARRAY" yields "3A". Other validity rules are not checked here.
        /// </summary>
        private static HashSet<string> ParseExternalAliases(string source)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in source.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None))
            {
                string line = raw.TrimStart();
                if (line.Length == 0 || line.StartsWith(";", StringComparison.Ordinal))
                {
                    continue;
                }
                int comma = line.IndexOf(',');
                if (comma <= 0)
                {
                    continue;
                }
                string right = line.Substring(comma + 1).TrimStart();
                if (!right.StartsWith("*", StringComparison.Ordinal))
                {
                    continue;
                }
                string command = right.Substring(1).Trim();
                int comment = command.IndexOf(';');
                if (comment >= 0)
                {
                    command = command.Substring(0, comment).Trim();
                }
                if (command.Length == 0 || command.Any(char.IsWhiteSpace) || command.Contains(","))
                {
                    continue;
                }
                string alias = line.Substring(0, comma).Trim().ToUpperInvariant();
                if (alias.Length > 0)
                {
                    result.Add(alias);
                }
            }
            return result;
        }

        private static string ReplaceManagedBlock(string source, int begin, int endAfterMarker, IEnumerable<ShortcutBinding> bindings)
        {
            // Uses CRLF if the source contains it anywhere, otherwise LF.
            string lineEnding = source.IndexOf("\r\n", StringComparison.Ordinal) >= 0 ? "\r\n" : "\n";
            // Lines are sorted by shortcut ignoring case, so the same settings always produce the
            // same block text.
            var accepted = bindings.Where(binding => binding.Shortcut.Length > 0).OrderBy(binding => binding.Shortcut, StringComparer.OrdinalIgnoreCase).ToList();
            var block = new StringBuilder();
            // With no alias to write the block is empty, so an existing block, markers included,
            // is removed entirely.
            if (accepted.Count > 0)
            {
                block.Append(BeginMarker);
                foreach (var binding in accepted)
                {
                    block.Append(lineEnding);
                    block.Append(binding.Shortcut);
                    block.Append(", *");
                    block.Append(binding.CommandName);
                }
                block.Append(lineEnding);
                block.Append(EndMarker);
            }
            string blockText = block.ToString();
            if (begin >= 0)
            {
                // The text after the end marker, including its line break, is kept as it was.
                return source.Substring(0, begin) + blockText + source.Substring(endAfterMarker);
            }
            if (blockText.Length == 0)
            {
                return source;
            }
            // Either way one blank line comes before the new block: a source ending in a break
            // gets one more line ending, any other source gets two. An empty source gets no
            // separator.
            string separator = source.Length == 0 ? string.Empty : (source.EndsWith("\r", StringComparison.Ordinal) || source.EndsWith("\n", StringComparison.Ordinal) ? lineEnding : lineEnding + lineEnding);
            return source + separator + blockText + lineEnding;
        }

        /// <summary>
        /// Timestamp precision is milliseconds. If that name exists, "-1", "-2" and so on are
        /// appended until a free name is found.
        /// </summary>
        private static string CreateUniqueBackupPath(string path, IShortcutPgpFileOperations files)
        {
            string preferred = path + ".roadtools." + DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + ".bak";
            string result = preferred;
            int suffix = 1;
            while (files.Exists(result))
            {
                result = preferred + "-" + suffix.ToString(CultureInfo.InvariantCulture);
                suffix++;
            }
            return result;
        }

        /// <summary>
        /// Errors are swallowed so cleanup never replaces the result already being returned.
        /// </summary>
        private static void TryDelete(string path, IShortcutPgpFileOperations files)
        {
            try
            {
                if (files.Exists(path))
                {
                    files.Delete(path);
                }
            }
            catch (Exception)
            {
            }
        }

        private static bool BytesEqual(byte[] left, byte[] right)
        {
            // Null on either side counts as unequal, so a missing snapshot never passes a check.
            if (left == null || right == null || left.Length != right.Length)
            {
                return false;
            }
            for (int index = 0; index < left.Length; index++)
            {
                if (left[index] != right[index])
                {
                    return false;
                }
            }
            return true;
        }
    }

    internal sealed class ShortcutPgpText
    {
        /// <summary>
        /// Bytes are taken from Encoding.GetBytes, which writes no preamble, so they may differ
        /// from bytes read from a file that has one.
        /// </summary>
        internal ShortcutPgpText(string text, Encoding encoding) : this(text, encoding, encoding.GetBytes(text ?? string.Empty)) { }
        internal ShortcutPgpText(string text, Encoding encoding, byte[] bytes)
        {
            Text = text;
            Encoding = encoding;
            Bytes = bytes;
        }
        internal string Text { get; private set; }
        internal Encoding Encoding { get; private set; }
        internal byte[] Bytes { get; private set; }
    }

    internal sealed class ShortcutPgpFileOperations : IShortcutPgpFileOperations
    {
        public bool Exists(string path) { return File.Exists(path); }
        /// <summary>
        /// The file is read once into memory, so Text and Bytes come from the same snapshot.
        /// StreamReader detects a byte-order mark and otherwise uses the fallback, and
        /// CurrentEncoding holds the result after ReadToEnd.
        /// </summary>
        public ShortcutPgpText ReadAllText(string path, Encoding fallbackEncoding)
        {
            byte[] bytes = File.ReadAllBytes(path);
            using (var stream = new MemoryStream(bytes, false))
            using (var reader = new StreamReader(stream, fallbackEncoding, true))
            {
                return new ShortcutPgpText(reader.ReadToEnd(), reader.CurrentEncoding, bytes);
            }
        }
        public void WriteAllText(string path, string text, Encoding encoding) { File.WriteAllText(path, text, encoding); }
        /// <summary>
        /// The last argument tells File.Replace to ignore metadata merge errors.
        /// </summary>
        public void Replace(string sourcePath, string destinationPath, string backupPath) { File.Replace(sourcePath, destinationPath, backupPath, true); }
        /// <summary>
        /// Refuses to overwrite an existing destination.
        /// </summary>
        public void Copy(string sourcePath, string destinationPath) { File.Copy(sourcePath, destinationPath, false); }
        public void Delete(string path) { File.Delete(path); }
    }

    /// <summary>Command entry points for AutoCAD command aliases.</summary>
    public sealed class ShortcutCommands
    {
        /// <summary>
        /// Does nothing without an active document. The dialog gets the settings loaded from the
        /// default path together with the document's editor.
        /// </summary>
        [CommandMethod("RDSHORTCUT")]
        public void ConfigureShortcut()
        {
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; if (document == null) { return; }
            var store = new SettingsStore(SettingsStore.GetDefaultPath());
            using (var dialog = new ShortcutSettingsDialog(store.Load(), document.Editor)) { dialog.ShowDialog(); }
        }

        /// <summary>
        /// Applies the bindings already stored in the settings file, without showing a dialog.
        /// </summary>
        [CommandMethod("RDSHORTCUTAPPLY")]
        public void ApplySavedShortcuts()
        {
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; if (document == null) { return; }
            var settings = new SettingsStore(SettingsStore.GetDefaultPath()).Load();
            SaveAndApply(document.Editor, settings, settings.ShortcutBindings);
        }

        /// <summary>
        /// The order matters. acad.pgp is changed and reloaded first, the settings are saved next,
        /// and the attempt is accepted last. If saving throws, the in-memory bindings are reset to
        /// the value captured before saving and the acad.pgp change is rolled back, so the file and
        /// the settings stay matched.
        /// </summary>
        internal static ShortcutApplyResult SaveAndApply(Editor editor, PluginSettings settings, IList<ShortcutBinding> requestedBindings)
        {
            var begin = ShortcutAliasPgp.BeginApply(
                FindAcadPgp(),
                requestedBindings,
                ReloadAcadPgp,
                IsExistingAutoCadCommand);
            if (!begin.Succeeded)
            {
                var failure = ShortcutApplyResult.Failure(begin.Error);
                editor.WriteMessage("\n" + failure.Message);
                return failure;
            }

            var oldBindings = settings.ShortcutBindings;
            try
            {
                ShortcutSettingsPersistence.SaveAccepted(settings, begin.Plan.AcceptedBindings, SettingsStore.GetDefaultPath());
                begin.Attempt.Accept();
                var result = ShortcutApplyResult.Success(begin.Plan, begin.Attempt.BackupPath);
                editor.WriteMessage("\n" + result.Message);
                return result;
            }
            catch (Exception exception)
            {
                settings.ShortcutBindings = oldBindings;
                string rollbackError;
                bool recovered = begin.Attempt.TryRollback(out rollbackError);
                var result = ShortcutApplyResult.Failure("设置文件保存失败，快捷命令未保存。原因：" + exception.Message + (recovered ? "；acad.pgp 已恢复。" : "；" + rollbackError));
                editor.WriteMessage("\n" + result.Message);
                return result;
            }
        }

        /// <summary>
        /// Plans against the current acad.pgp without writing or reloading, reporting conflicts and
        /// errors only. File.ReadAllText detects a byte-order mark before falling back to
        /// Encoding.Default.
        /// </summary>
        internal static ShortcutApplyResult Check(IList<ShortcutBinding> requestedBindings)
        {
            string path = FindAcadPgp();
            if (string.IsNullOrEmpty(path))
            {
                return ShortcutApplyResult.Failure("未找到当前 AutoCAD 的 acad.pgp 文件。");
            }
            try
            {
                var plan = ShortcutAliasPgp.CreatePlan(File.ReadAllText(path, Encoding.Default), requestedBindings, IsExistingAutoCadCommand);
                if (!plan.IsValid)
                {
                    return ShortcutApplyResult.Failure(string.Join("\n", plan.Errors.ToArray()));
                }
                return ShortcutApplyResult.Checked(plan);
            }
            catch (Exception exception)
            {
                return ShortcutApplyResult.Failure("读取 acad.pgp 失败：" + exception.Message);
            }
        }

        /// <summary>
        /// Setting RE-INIT to 16 makes AutoCAD reload the PGP file, so new aliases take effect
        /// without a restart.
        /// </summary>
        private static void ReloadAcadPgp()
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("RE-INIT", 16);
        }

        /// <summary>
        /// The numeric result of IsCommandNameInUse is interpreted by
        /// ShortcutCommandLookupContract.
        /// </summary>
        private static bool IsExistingAutoCadCommand(string commandName)
        {
            return ShortcutCommandLookupContract.IsExistingCommandType((int)Utils.IsCommandNameInUse(commandName));
        }

        /// <summary>
        /// Returns an empty string without an active document, which makes BeginApply and Check
        /// report a missing file. Otherwise the resolver gets a lookup through AutoCAD's file
        /// search and File.Exists.
        /// </summary>
        private static string FindAcadPgp()
        {
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return string.Empty;
            }
            return ShortcutPgpPathResolver.Resolve(
                () => HostApplicationServices.Current.FindFile("acad.pgp", document.Database, FindFileHint.Default),
                File.Exists);
        }
    }
}
