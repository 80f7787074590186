/*
 * Supports the shortcut settings flow around acad.pgp: a range check on the host's numeric
 * command-lookup result, resolving the acad.pgp path with an empty-string fallback, saving
 * accepted bindings into plugin settings, and the objects that carry a computed alias plan and a
 * started write. ShortcutAliasApplyAttempt keeps the backup path and the exact bytes it wrote.
 * Until Accept is called, TryRollback can put the backup back and detect whether another program
 * changed the file in the meantime. ShortcutAliasBeginResult pairs the plan with that attempt, or
 * with an error when there is no attempt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CadRoadReferenceCenterline.CoreSettings;

namespace CadRoadReferenceCenterline.Commands
{
    /// <summary>
    /// AutoCAD 命令存在性契约。
    /// </summary>
    internal static class ShortcutCommandLookupContract
    {
        /// <summary>
        /// 只有枚举值 0 表示命令不存在。
        /// </summary>
        internal static bool IsExistingCommandType(int commandType)
        {
            if (commandType == 0)
            {
                return false;
            }

            if (commandType >= 1 && commandType <= 5)
            {
                return true;
            }

            // Only 1 through 5 count as existing; any other nonzero value, including a negative
            // one, throws instead of being treated as present or absent.
            throw new InvalidOperationException(
                "AutoCAD 命令查询返回了未知命令类型：" + commandType.ToString(
                    CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// 将宿主语言相关的文本文件查找值退化为受控路径。
    /// </summary>
    internal static class ShortcutPgpPathResolver
    {
        /// <summary>
        /// 宿主查找失败、不完整或路径无效时返回空字符串以使用默认路径。
        /// </summary>
        internal static string Resolve(Func<string> hostFindFile, Func<string, bool> fileExists)
        {
            if (hostFindFile == null || fileExists == null)
            {
                return string.Empty;
            }

            // Every failure inside this block also yields an empty string rather than an
            // exception, so callers only need to test for empty.
            try
            {
                var path = hostFindFile();
                if (string.IsNullOrEmpty(path) || path.Trim().Length == 0)
                {
                    return string.Empty;
                }

                // GetFullPath resolves a relative result against the current directory and can
                // throw on a malformed path, which the catch turns into an empty result.
                var candidate = System.IO.Path.GetFullPath(path);
                // Only the file name acad.pgp is accepted, compared case-insensitively: a path
                // ending in ACAD.PGP passes, one ending in acad.pgp.bak does not.
                if (!string.Equals(
                    System.IO.Path.GetFileName(candidate),
                    "acad.pgp",
                    StringComparison.OrdinalIgnoreCase))
                {
                    return string.Empty;
                }

                return fileExists(candidate) ? candidate : string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// 快捷键设置持久化的唯一规则；CAD 写入成功后只提交已被界面确认的规范绑定。
    /// </summary>
    internal static class ShortcutSettingsPersistence
    {
        internal static void SaveAccepted(
            PluginSettings settings,
            IEnumerable<ShortcutBinding> acceptedBindings,
            string path)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            // A null sequence saves an empty list; each binding is rebuilt from its CommandName,
            // Shortcut and Enabled, so the stored list holds new objects, not the caller's
            // instances.
            settings.ShortcutBindings = (acceptedBindings ?? Enumerable.Empty<ShortcutBinding>()).Select(
                binding => new ShortcutBinding(binding.CommandName, binding.Shortcut) { Enabled = binding.Enabled }).ToList();
            new SettingsStore(path).Save(settings);
        }
    }

    /// <summary>
    /// 已计算且可预览的 acad.pgp 别名写入计划。
    /// </summary>
    internal sealed class ShortcutAliasPlan
    {
        internal ShortcutAliasPlan(
            IList<ShortcutBinding> acceptedBindings,
            IList<string> conflictingAliases,
            IList<string> commandNameConflicts,
            IList<string> errors,
            string updatedText)
        {
            AcceptedBindings = acceptedBindings;
            ConflictingAliases = conflictingAliases;
            CommandNameConflicts = commandNameConflicts;
            Errors = errors;
            UpdatedText = updatedText;
        }

        internal IList<ShortcutBinding> AcceptedBindings { get; private set; }
        internal IList<string> ConflictingAliases { get; private set; }
        internal IList<string> CommandNameConflicts { get; private set; }
        internal IList<string> Errors { get; private set; }
        internal string UpdatedText { get; private set; }
        internal bool IsValid
        {
            get
            {
                // Validity depends only on Errors; entries in the two conflict lists do not by
                // themselves make the plan invalid.
                return Errors.Count == 0;
            }
        }
    }

    /// <summary>
    /// 备份后待替换文本文件的尝试状态。
    /// </summary>
    internal sealed class ShortcutAliasApplyAttempt
    {
        private readonly IShortcutPgpFileOperations _files;
        private readonly Action _reload;
        private readonly string _path;
        private readonly string _backupPath;
        /// <summary>
        /// The content this attempt wrote to acad.pgp; rollback expects to find exactly these bytes
        /// in the file it displaces.
        /// </summary>
        private readonly byte[] _appliedBytes;
        /// <summary>
        /// Once set by Accept, this makes TryRollback a successful no-op.
        /// </summary>
        private bool _accepted;

        internal ShortcutAliasApplyAttempt(
            ShortcutAliasPlan plan,
            string path,
            string backupPath,
            byte[] appliedBytes,
            IShortcutPgpFileOperations files,
            Action reload)
        {
            Plan = plan;
            _path = path;
            _backupPath = backupPath;
            _appliedBytes = appliedBytes;
            _files = files;
            _reload = reload;
        }

        internal ShortcutAliasPlan Plan { get; private set; }
        internal string BackupPath
        {
            get
            {
                return _backupPath;
            }
        }
        internal bool ChangedFile
        {
            get
            {
                // An empty backup path means the file was never changed, so there is nothing to
                // roll back.
                return !string.IsNullOrEmpty(_backupPath);
            }
        }

        internal void Accept()
        {
            _accepted = true;
        }

        internal bool TryRollback(out string error)
        {
            // Both cases report success without touching the disk.
            if (_accepted || !ChangedFile)
            {
                error = string.Empty;
                return true;
            }

            var candidate = _backupPath;
            byte[] restoreBytes;
            try
            {
                // The backup's bytes are the content the rollback must leave in acad.pgp.
                restoreBytes = _files.ReadAllText(candidate, System.Text.Encoding.Default).Bytes;
            }
            catch (Exception ex)
            {
                error =
                    "无法读取 acad.pgp 原始备份，未执行回滚：" + ex.Message +
                    "；备份：" + _backupPath;
                return false;
            }
            // Each pass swaps the current candidate into acad.pgp and checks that the displaced
            // file holds the expected bytes. On a mismatch, the displaced file is treated as an
            // external version and becomes the next candidate. After 8 passes the rollback gives
            // up.
            var expected = _appliedBytes;
            for (var attempt = 0; attempt < 8; attempt++)
            {
                // The candidate is copied to a uniquely named temp file, and that copy is handed
                // to Replace, so the candidate file itself stays in place.
                var restoreCandidate = _path + ".roadtools.restore-" + Guid.NewGuid().ToString("N") + ".tmp";
                // The displaced name is made unique, so a leftover from an earlier rollback is
                // never overwritten.
                var displaced = CreateUniquePath(_path + ".roadtools.rollback-displaced-" + attempt.ToString(CultureInfo.InvariantCulture) + ".bak");
                ShortcutPgpText replaced;
                try
                {
                    _files.Copy(candidate, restoreCandidate);
                    _files.Replace(restoreCandidate, _path, displaced);
                }
                catch (Exception ex)
                {
                    error = "无法原子恢复 acad.pgp：" + ex.Message + "；原始备份：" + _backupPath + "；候选恢复文件：" + candidate;
                    return false;
                }
                finally
                {
                    // The temp copy is removed whether or not Replace succeeded; TryDelete
                    // swallows any failure.
                    TryDelete(restoreCandidate);
                }

                try
                {
                    replaced = _files.ReadAllText(displaced, System.Text.Encoding.Default);
                }
                catch (Exception ex)
                {
                    error = "acad.pgp 已替换为恢复候选，但无法核对被替换版本；未报告回滚成功。被替换版本保存在：" + displaced + "；请完全重启 AutoCAD。原因：" + ex.Message;
                    return false;
                }

                // Example: A was written, B is the backup, then another program wrote C. Pass 0
                // puts B in place and displaces C; C differs from A, so C becomes the candidate
                // and B is expected. Pass 1 puts C back and displaces B, which matches, and the
                // candidate check below reports the concurrent change while C stays in acad.pgp.
                if (BytesEqual(replaced.Bytes, expected))
                {
                    try
                    {
                        // A re-read after the swap catches a write that landed between Replace and
                        // this check.
                        var verification = _files.ReadAllText(_path, System.Text.Encoding.Default);
                        if (!BytesEqual(verification.Bytes, restoreBytes))
                        {
                            error = "acad.pgp 在回滚替换后又被其他程序修改；已保留外部版本，未报告回滚成功。";
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        error = "无法核对回滚后的 acad.pgp；未报告回滚成功。原因：" + ex.Message;
                        return false;
                    }

                    // Reaching this point on a later pass means an external version, not the
                    // backup, was restored, so success is not reported.
                    if (!string.Equals(candidate, _backupPath, StringComparison.OrdinalIgnoreCase))
                    {
                        error = "回滚边界检测到并发修改；已恢复外部版本，未覆盖用户内容。请完全重启 AutoCAD。外部版本：" + candidate;
                        return false;
                    }

                    try
                    {
                        // Success is reported only after the host reload of the restored aliases
                        // also runs without throwing.
                        _reload();
                        error = string.Empty;
                        return true;
                    }
                    catch (Exception ex)
                    {
                        error = "acad.pgp 已恢复，但旧别名无法重新加载；请完全重启 AutoCAD。原因：" + ex.Message;
                        return false;
                    }
                }

                // Shift the chain: the bytes just written are what the next pass expects to
                // displace, and the displaced file is what it restores next.
                expected = restoreBytes;
                candidate = displaced;
                restoreBytes = replaced.Bytes;
            }
            error = "acad.pgp 在回滚期间持续被并发修改；未报告成功。最新捕获版本：" + candidate;
            return false;
        }

        private string CreateUniquePath(string prefix)
        {
            var path = prefix;
            var number = 1;
            // Appends -1, -2 and so on until a free name is found, for example x.bak, then
            // x.bak-1.
            while (_files.Exists(path))
            {
                path = prefix + "-" + number.ToString(CultureInfo.InvariantCulture);
                number++;
            }
            return path;
        }

        private void TryDelete(string path)
        {
            try
            {
                if (_files.Exists(path))
                {
                    _files.Delete(path);
                }
            }
            catch (Exception)
            {
                // 临时文件路径是唯一的；保留它比再次抛异常更安全。
            }
        }

        private static bool BytesEqual(byte[] left, byte[] right)
        {
            // Null or different-length arrays compare unequal, so two null arrays also count as
            // different.
            if (left == null || right == null || left.Length != right.Length)
            {
                return false;
            }
            for (var index = 0; index < left.Length; index++)
            {
                if (left[index] != right[index])
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// 已开始的 acad.pgp 别名应用；之后可独立执行回滚。
    /// </summary>
    internal sealed class ShortcutAliasBeginResult
    {
        internal ShortcutAliasBeginResult(ShortcutAliasPlan plan, ShortcutAliasApplyAttempt attempt, string error)
        {
            Plan = plan;
            Attempt = attempt;
            Error = error ?? string.Empty;
        }

        internal ShortcutAliasPlan Plan { get; private set; }
        internal ShortcutAliasApplyAttempt Attempt { get; private set; }
        internal string Error { get; private set; }
        internal bool Succeeded
        {
            get
            {
                // Success means only that an attempt is present; Error has already been normalized
                // from null to empty.
                return Attempt != null;
            }
        }
    }
}
