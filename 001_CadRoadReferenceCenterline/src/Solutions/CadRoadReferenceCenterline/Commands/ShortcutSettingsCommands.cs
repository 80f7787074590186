/*
 * Turns a shortcut alias plan into a user-facing status message. The constructor is private, so
 * results come only from the three factories. Failure adds a fixed "not saved/not applied" prefix
 * to the given reason and sets Succeeded to false. Success (after saving) and Checked (validation
 * only) both build two lists with case-insensitive sorting: the accepted non-empty shortcuts, and
 * the rejected aliases. Both return Succeeded true even when some aliases were rejected, so
 * callers must read Message to see the conflicts.
 */
using System;
using System.Linq;
using CadRoadReferenceCenterline.CoreSettings;

namespace CadRoadReferenceCenterline.Commands
{
    /// <summary>
    /// 快捷键应用结果。
    /// </summary>
    internal sealed class ShortcutApplyResult
    {
        private ShortcutApplyResult(bool succeeded, string message)
        {
            Succeeded = succeeded;
            Message = message;
        }

        internal bool Succeeded { get; private set; }
        internal string Message { get; private set; }

        internal static ShortcutApplyResult Failure(string message)
        {
            return new ShortcutApplyResult(false, "快捷命令未保存/未应用：" + message);
        }

        internal static ShortcutApplyResult Success(ShortcutAliasPlan plan, string backupPath)
        {
            // Bindings with an empty Shortcut are left out, so a command without an alias appears
            // in neither list.
            string[] effective = plan.AcceptedBindings
                .Where(binding => binding.Shortcut.Length > 0)
                .Select(binding => binding.Shortcut)
                .OrderBy(alias => alias, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Merges both conflict sources and removes duplicates ignoring case, keeping the first
            // spelling. For example, "Rc" as a conflicting alias and "RC" as a command-name
            // conflict are reported once, as "Rc".
            string[] rejected = plan.ConflictingAliases
                .Concat(plan.CommandNameConflicts)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(alias => alias, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            string status = rejected.Length == 0
                ? "快捷命令已保存并在当前 AutoCAD 会话生效"
                : "无冲突快捷命令已保存并生效；以下项目与现有 PGP 别名或 AutoCAD 命令冲突，未保存/未应用：" + string.Join(", ", rejected);
            if (effective.Length > 0)
            {
                status += "。已应用：" + string.Join(", ", effective);
            }
            // The acad.pgp backup note is added only when a non-empty path was passed.
            if (!string.IsNullOrEmpty(backupPath))
            {
                status += "。acad.pgp 备份：" + backupPath;
            }

            return new ShortcutApplyResult(true, status + "。");
        }

        internal static ShortcutApplyResult Checked(ShortcutAliasPlan plan)
        {
            string[] effective = plan.AcceptedBindings
                .Where(binding => binding.Shortcut.Length > 0)
                .Select(binding => binding.Shortcut)
                .OrderBy(alias => alias, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            string[] rejected = plan.ConflictingAliases
                .Concat(plan.CommandNameConflicts)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(alias => alias, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            string status = rejected.Length == 0
                ? "配置有效"
                : "以下项目与现有 PGP 别名或 AutoCAD 命令冲突，保存时不会覆盖也不会保存：" + string.Join(", ", rejected);
            if (effective.Length > 0)
            {
                status += "。可应用：" + string.Join(", ", effective);
            }

            // Succeeded is true even when conflicts exist; the conflicts are reported only through
            // the message text.
            return new ShortcutApplyResult(true, status + "。");
        }
    }
}
